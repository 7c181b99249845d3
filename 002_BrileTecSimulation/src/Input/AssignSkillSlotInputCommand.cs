/*
 * Requests that a skill template be bound to a hotbar slot for the issuing player. Both values are
 * stored exactly as given.
 */
namespace BrileTec.Simulation.Input;

public sealed class AssignSkillSlotInputCommand : PlayerOrderedInputCommand
{
    public int HotbarSlot { get; }
    public int SkillTemplateId { get; }

    public AssignSkillSlotInputCommand(int tick, int playerId, int hotbarSlot, int skillTemplateId, int commandId = 0)
        : base(tick, playerId, commandId)
    {
        HotbarSlot = hotbarSlot;
        SkillTemplateId = skillTemplateId;
    }
}
