/*
 * Contract for a driver that attaches to the movement system, syncs players and agents to and from
 * a physics scene, clears bodies and reports diagnostics, plus the kinds of body it tracks.
 */
using System.Collections.Generic;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Core;

namespace BrileTec.Simulation.Movement;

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

public enum PhysicsBodyKind : byte
{
    Player,
    Tower,
    Agent,
    Wall,
    Cover,
    /// <summary>
    /// Unknown sits at 255, well away from the sequential kinds that start at 0.
    /// </summary>
    Unknown = 255
}
