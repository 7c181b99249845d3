/*
 * A per-tick agent update, plus a hook that drops any data stored under an agent id.
 */
namespace BrileTec.Simulation.AI.Behaviors
{
    public interface IAIBehavior
    {
        void Update(AIAgentState agent, AIBehaviorContext context, int currentTick);
        void ClearAgentData(int agentId);
    }
}
