using BrileTec.Simulation.AI;
using BrileTec.Simulation.Scenario;

namespace BrileTec.Simulation.World;

public enum InstanceLifecycleState : byte
{
    /// <summary>
    /// Matched and reserved, but the authored terrain / walls / gate geometry
    /// has not been stood up yet. No roster member is admitted to the field.
    /// </summary>
    Queued = 0,
    /// <summary>
    /// Warmup sits between Queued and Active.
    /// </summary>
    Warmup = 1,
    /// <summary>
    /// The world clock is advancing.
    /// </summary>
    Active = 2,
    /// <summary>
    /// Every resolution signal has latched the terminal outcome, but the region
    /// stays mounted so clients can receive the outcome. Newly routed populated
    /// entry is refused.
    /// </summary>
    Resolved = 3,
    /// <summary>
    /// Archived is the last lifecycle value.
    /// </summary>
    Archived = 4,
}
