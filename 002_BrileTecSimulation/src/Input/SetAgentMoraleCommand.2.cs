/*
 * Sets an AI agent's morale fields from an ordered command whose source entity is the agent
 * itself. The handler applies the courage scale clamped to a fixed range, and copies the avenge
 * target and expiry tick as given.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Numerics;
using System.Runtime.CompilerServices;
using BrileTec.Simulation.AI;

namespace BrileTec.Simulation.Input;

public sealed class SetAgentMoraleCommand : IOrderedCommand
{
    public int Tick { get; }
    public int EntityId { get; }
    public int SourceEntityId => EntityId;
    public ushort CourageScaleQ8 { get; }
    public int AvengeTargetId { get; }
    public int ExpiresAtTick { get; }
    public int CommandId { get; }

    public SetAgentMoraleCommand(
        int tick,
        int entityId,
        ushort courageScaleQ8,
        int avengeTargetId = 0,
        int expiresAtTick = 0,
        int commandId = 0)
    {
        Tick = tick;
        EntityId = entityId;
        CourageScaleQ8 = courageScaleQ8;
        AvengeTargetId = avengeTargetId;
        ExpiresAtTick = expiresAtTick;
        CommandId = commandId;
    }
}

internal sealed class SetAgentMoraleCommandHandler : ISimulationCommandHandler<SetAgentMoraleCommand>
{
    /// <summary>
    /// Clamp bounds for CourageScaleQ8: 500 becomes 384, 50 becomes 128, and 200 passes unchanged.
    /// </summary>
    private const ushort MinCourageQ8 = 128;
    private const ushort MaxCourageQ8 = 384;

    public void Apply(SetAgentMoraleCommand command, SimulationCommandContext context)
    {
        AIAgentState agent = context.Context.GetAgentIfExists(command.EntityId);
        // A missing or dead agent is ignored, and no rejection notice is sent.
        if (agent == null || !agent.IsAlive)
            return;

        agent.MoraleCourageScaleQ8 = Math.Clamp(command.CourageScaleQ8, MinCourageQ8, MaxCourageQ8);
        // Both values are copied unchecked, so the defaults of 0 are stored as 0.
        agent.MoraleAvengeTargetId = command.AvengeTargetId;
        agent.MoraleExpiresAtTick = command.ExpiresAtTick;
    }
}
