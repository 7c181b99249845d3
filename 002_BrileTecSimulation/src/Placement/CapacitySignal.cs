namespace BrileTec.Simulation.Placement;


/// <summary>
/// Non-blocking capacity signal from the simulation to the transport layer.
/// Written on the simulation thread, read on transport threads. Fields are
/// plain references/values written atomically; no locks, no allocations.
/// </summary>
public sealed class CapacitySignal
{
    /// <summary>Arena population ceiling; <c>int.MaxValue</c> when admission is unlimited.</summary>
    public volatile int SoftCapPerArena = int.MaxValue;

    /// <summary>Whether the server is currently applying admission throttling.</summary>
    public volatile bool AdmissionThrottled;
}
