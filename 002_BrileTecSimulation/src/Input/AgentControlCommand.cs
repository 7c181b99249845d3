/*
 * Packs the target agent id, the override to apply, the tick and an optional command id into one
 * ordered command, and reports the agent itself as the source entity.
 */
using BrileTec.Simulation.AI;

namespace BrileTec.Simulation.Input;

/// <summary>
/// Overrides an NPC agent's objective for testing and scripted behavior.
/// </summary>
public sealed class AgentControlCommand : IOrderedCommand, ICommand
{
    public int Tick { get; }
    public int AgentEntityId { get; }
    public AgentControlOverride Override { get; }
    public int CommandId { get; }
    public int SourceEntityId => AgentEntityId;

    public AgentControlCommand(int tick, int agentEntityId, AgentControlOverride @override, int commandId = 0)
    {
        Tick = tick;
        AgentEntityId = agentEntityId;
        Override = @override;
        CommandId = commandId;
    }
}
