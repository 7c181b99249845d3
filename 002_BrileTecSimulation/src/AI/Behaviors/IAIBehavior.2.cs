/*
 * Contract for an AI behavior: a per-tick update for one agent, and clearing the data it keeps for
 * an agent id.
 */
namespace BrileTec.Simulation.AI.Behaviors;

public interface IAIBehavior
{
    void Update(AIAgentState agent, AIBehaviorContext context, int currentTick);
    void ClearAgentData(int agentId);
}
