/*
 * Contract for per-observer tactical observations. Observe returns concentration entries for an
 * agent at a tick, while Remove and Clear drop stored data for one actor or for all.
 */
using System.Collections.Generic;
using BrileTec.Shared.AI;
using BrileTec.Simulation.AI.Behaviors;

namespace BrileTec.Simulation.AI
{
    internal interface ITacticalObservationCapture
    {
        void Remove(int actorId);
        void Clear();
        int CommittedDefenders(int observerId, int targetId);
        IReadOnlyList<TacticalConcentration> Observe(AIAgentState observer, AIBehaviorContext context, int tick);
    }
}
