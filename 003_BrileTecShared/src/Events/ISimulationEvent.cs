namespace BrileTec.Shared.Events;

/// <summary>
/// Marker for the event payloads published on the simulation's event bus.
/// </summary>
public interface ISimulationEvent
{
}
