/*
 * An immutable simulation event for a wave moving from one WaveState to another, carrying the wave
 * number and the tick of the change.
 */
using BrileTec.Shared.Wave;

namespace BrileTec.Shared.Events;

public readonly record struct WaveStateChangedEvent(int WaveNumber, WaveState PreviousState, WaveState NewState, int Tick) : ISimulationEvent
{
    public int WaveNumber { get; init;} = WaveNumber;
    public WaveState PreviousState { get; init;} = PreviousState;
    public WaveState NewState { get; init;} = NewState;
    public int Tick { get; init;} = Tick;
}
