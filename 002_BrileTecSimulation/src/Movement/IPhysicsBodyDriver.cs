/*
 * Contract for a physics body driver bound to a PhysicsMovementSystem through Attach. It syncs
 * players and agents, pre-steps with game time, clears all bodies, and captures or logs
 * diagnostics.
 */
using System.Collections.Generic;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Core;

namespace BrileTec.Simulation.Movement
{
    public interface IPhysicsBodyDriver
    {
        void Attach(PhysicsMovementSystem owner);
        void PreStep(SimulationGameTime gameTime);
        void SyncFromPhysics();
        void SyncToPhysics(IReadOnlyList<PlayerState> players, IReadOnlyList<AIAgentState> agents);
        void ClearAllBodies();
        IReadOnlyList<PhysicsSceneBodyDiagnostic> CaptureSceneBodyDiagnostics();
        void LogPerTickDiagnostics();
    }
}
