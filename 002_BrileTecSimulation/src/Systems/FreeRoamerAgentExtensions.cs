/*
 * Supplies the health ratio at which an AI agent flees, and falls back to 0.2 when the agent's own
 * ratio is zero or negative.
 */
using System.Numerics;
using BrileTec.Shared.AI;
using BrileTec.Shared.World;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Systems;

internal static class FreeRoamerAgentExtensions
{
    public static float FleeRatioOrDefault(this AIAgentState agent)
    {
        return agent.Agent.FleeHealthRatio > 0f ? agent.Agent.FleeHealthRatio : 0.2f;
    }
}
