/*
 * Requests that a skill template be placed in one of the player's passive slots. Slot index and
 * template id are stored exactly as given.
 */
namespace BrileTec.Simulation.Input;

public sealed class AssignPassiveSkillSlotInputCommand : PlayerOrderedInputCommand
{
    public int PassiveSlot { get; }
    public int SkillTemplateId { get; }

    public AssignPassiveSkillSlotInputCommand(int tick, int playerId, int passiveSlot, int skillTemplateId, int commandId = 0)
        : base(tick, playerId, commandId)
    {
        PassiveSlot = passiveSlot;
        SkillTemplateId = skillTemplateId;
    }
}
