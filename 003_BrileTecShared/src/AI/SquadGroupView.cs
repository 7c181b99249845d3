/*
 * Read-only record of one squad's id, family and role; Automation and Organization may be null,
 * while Decisions defaults to an empty array.
 */
using BrileTec.Shared.GameData;

namespace BrileTec.Shared.AI
{
    public readonly record struct SquadGroupView(
        int Id,
        bool Manual,
        CreatureClass Family,
        SquadCombatRole Role)
    {
        public SquadAutomationView? Automation { get; init; }
        public SquadOrganization? Organization { get; init; }
        public CommanderDecisionReceipt[] Decisions { get; init; } = [];
    }
}
