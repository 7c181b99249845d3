using System;

namespace BrileTec.Simulation.Input;

/// <summary>
/// Sets an agent's morale control: courage scale, avenge target and expiry tick.
/// </summary>
public sealed class SetAgentMoraleCommand : IOrderedCommand
{
    /// <inheritdoc />
    public int Tick { get; }
    /// <inheritdoc />
    public int EntityId { get; }
    /// <summary>Courage scale in Q8 fixed point; the handler clamps it.</summary>
    public ushort CourageScaleQ8 { get; }
    public int AvengeTargetId { get; }
    public int ExpiresAtTick { get; }
    public int CommandId { get; }
    public int SourceEntityId => EntityId;

    /// <summary>
    /// Defaults of 0 leave no avenge target and no expiry tick set.
    /// </summary>
    public SetAgentMoraleCommand(int tick, int entityId, ushort courageScaleQ8,
        int avengeTargetId = 0, int expiresAtTick = 0, int commandId = 0)
    {
        Tick = tick;
        EntityId = entityId;
        CourageScaleQ8 = courageScaleQ8;
        AvengeTargetId = avengeTargetId;
        ExpiresAtTick = expiresAtTick;
        CommandId = commandId;
    }
}

/// <summary>
/// Applies morale control through the ordinary command drain. Missing or dead agents are
/// ignored. Courage is clamped to the Q8 range [128, 384].
/// </summary>
internal sealed class SetAgentMoraleCommandHandler : ISimulationCommandHandler<SetAgentMoraleCommand>
{
    private const ushort MinCourageQ8 = 128;
    private const ushort MaxCourageQ8 = 384;

    public void Apply(SetAgentMoraleCommand command, SimulationCommandContext context)
    {
        var agent = context.Context.GetAgentIfExists(command.EntityId);
        // Dead agents are skipped as well, so morale is never written onto a corpse.
        if (agent == null || !agent.IsAlive)
            return;
        // For example, a requested 512 (2.0x) is stored as 384 (1.5x), and 64 is stored as 128.
        agent.MoraleCourageScaleQ8 = Math.Clamp(command.CourageScaleQ8, MinCourageQ8, MaxCourageQ8);
        agent.MoraleAvengeTargetId = command.AvengeTargetId;
        agent.MoraleExpiresAtTick = command.ExpiresAtTick;
    }
}
