/*
 * Applies passive-slot commands by passing them to SkillSystem.TryAssignPassiveSkill and turning
 * any failure into a rejection sent to the issuing player.
 */
using BrileTec.Shared.Events;
using BrileTec.Simulation.Skills;

namespace BrileTec.Simulation.Input;

internal sealed class AssignPassiveSkillSlotInputCommandHandler : ISimulationCommandHandler<AssignPassiveSkillSlotInputCommand>
{
    private readonly SkillSystem? _skillSystem;

    public AssignPassiveSkillSlotInputCommandHandler(SkillSystem? skillSystem)
    {
        _skillSystem = skillSystem;
    }

    public void Apply(AssignPassiveSkillSlotInputCommand command, SimulationCommandContext context)
    {
        if (_skillSystem == null)
        {
            // When no skill system exists, the player gets a Fail-level notice instead of having
            // the command silently dropped.
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.SkillUnavailable, "Skills unavailable right now.", GameMessageType.Fail);
            return;
        }

        // The result of GetPlayerIfExists goes straight to the skill system without a null check
        // here.
        var player = context.Context.GetPlayerIfExists(command.PlayerId);
        if (!_skillSystem.TryAssignPassiveSkill(player, command.PassiveSlot, command.SkillTemplateId, out var reason))
        {
            // A denial from the skill system is shown at Info level, milder than the unavailable
            // case. The system's reason text is used when one is supplied.
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.SkillRejected, reason ?? "Passive assignment denied.", GameMessageType.Info);
        }
    }
}
