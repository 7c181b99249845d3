/*
 * Passes a player's skill upgrade request to the skill system. A refusal is reported as
 * SkillRejected, or as SkillUnavailable when no skill system was supplied.
 */
using BrileTec.Shared.Events;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Skills;
using System.Numerics;

namespace BrileTec.Simulation.Input;

internal sealed class UpgradeSkillInputCommandHandler : ISimulationCommandHandler<UpgradeSkillInputCommand>
{
    private readonly SkillSystem? _skillSystem;

    public UpgradeSkillInputCommandHandler(SkillSystem? skillSystem)
    {
        _skillSystem = skillSystem;
    }

    public void Apply(UpgradeSkillInputCommand command, SimulationCommandContext context)
    {
        if (_skillSystem == null)
        {
            // messageType is left at its default, Info, the same type the later rejection passes
            // explicitly.
            context.NotifyRejected(
                command.PlayerId,
                CommandRejectionReason.SkillUnavailable,
                "Skills unavailable right now.");
            return;
        }

        // The lookup result goes to TryUpgradeSkill as is; this handler makes no existence, spawn
        // or alive check.
        var player = context.Context.GetPlayerIfExists(command.PlayerId);

        if (!_skillSystem.TryUpgradeSkill(player, command.SkillTemplateId, out var error))
        {
            context.NotifyRejected(
                command.PlayerId,
                CommandRejectionReason.SkillRejected,
                error ?? "Skill investment denied.",
                GameMessageType.Info);
        }
    }
}
