/*
 * Requests an upgrade of the skill identified by template id for the issuing player.
 */
namespace BrileTec.Simulation.Input;

public sealed class UpgradeSkillInputCommand : PlayerOrderedInputCommand
{
    public int SkillTemplateId { get; }

    public UpgradeSkillInputCommand(int tick, int playerId, int skillTemplateId, int commandId = 0)
        : base(tick, playerId, commandId)
    {
        SkillTemplateId = skillTemplateId;
    }
}
