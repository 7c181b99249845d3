using System.Numerics;

namespace BrileTec.Simulation.AI.Behaviors;

/// <summary>
/// Tells the caller how to go on after control handling this tick.
/// </summary>
public enum ControlDirective : byte
{
    None,
    /// <summary>Fully handled this tick; ExecuteSharedAttack must not run.</summary>
    Handled,
    /// <summary>Keep chasing toward a point; return false from ExecuteMovement (no movement write).</summary>
    Pursue,
    /// <summary>Pursue this tick, then fall through to ExecuteSharedAttack (same-tick strike).</summary>
    PursueAndStrike
}
