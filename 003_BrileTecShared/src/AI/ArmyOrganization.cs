/*
 * Immutable records that hold a saved army layout: squad groups with role, placement, home point
 * and commander state, plus army-wide commander and deputy keys, an identity counter and an AI
 * flag.
 */
using BrileTec.Shared.GameData;

namespace BrileTec.Shared.AI;

public sealed record PersistedSquadGroup(int Id, bool Manual, CreatureClass Family, SquadCombatRole Role,
    int Arena, int Battle, SquadStance Stance, SquadPositionMode Position, float HomeX, float HomeZ,
    SquadOrganization Organization, bool Automatic = false, bool CenterPinned = false)
{
    public int LeadershipEpoch { get; init; }
    public CommanderActivity Activity { get; init; }
    /// <summary>
    /// Set to an empty array when no decisions are given, rather than null.
    /// </summary>
    public CommanderDecisionReceipt[] Decisions { get; init; } = [];
}

public sealed record ArmyOrganization(int Version = 1,
    int NextIdentity = 1,
    string CommanderGroupKey = "", int Epoch = 0, bool AiEnabled = false)
{
    /// <summary>
    /// Empty by default, like the commander key.
    /// </summary>
    public string DeputyGroupKey { get; init; } = "";
    public string OwnerIdentity { get; init; } = "";
    public PersistedSquadGroup[] Groups { get; init; } = [];
}

/// <summary>
/// DeputyGroupId is 0 when no deputy is given.
/// </summary>
public sealed record ArmyCommandView(int CommanderId, int CommanderGroupId, int Epoch,
    bool AiEnabled, string Status, int DeputyGroupId = 0);
