/*
 * Applies hotbar skill assignments by passing them to SkillSystem.TryAssignSkill and sending the
 * player a rejection when the assignment fails.
 */
using BrileTec.Shared.Events;
using BrileTec.Simulation.Skills;

namespace BrileTec.Simulation.Input;

internal sealed class AssignSkillSlotInputCommandHandler : ISimulationCommandHandler<AssignSkillSlotInputCommand>
{
    private readonly SkillSystem? _skillSystem;

    public AssignSkillSlotInputCommandHandler(SkillSystem? skillSystem)
    {
        _skillSystem = skillSystem;
    }

    public void Apply(AssignSkillSlotInputCommand command, SimulationCommandContext context)
    {
        if (_skillSystem == null)
        {
            // When no skill system exists, the player gets a Fail-level notice instead of having
            // the command silently dropped.
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.SkillUnavailable, "Skills unavailable right now.", GameMessageType.Fail);
            return;
        }

        // The player lookup may return null, and that value is passed to the skill system without
        // a check here.
        var player = context.Context.GetPlayerIfExists(command.PlayerId);
        if (!_skillSystem.TryAssignSkill(player, command.HotbarSlot, command.SkillTemplateId, out var reason))
        {
            // A denial is shown at Info level, milder than the unavailable case, and uses the
            // system's reason text when one is supplied.
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.SkillRejected, reason ?? "Skill assignment denied.", GameMessageType.Info);
        }
    }
}
