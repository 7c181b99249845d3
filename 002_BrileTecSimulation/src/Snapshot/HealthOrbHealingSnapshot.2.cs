/*
 * Immutable value holding one player's pulsed healing progress from a pickup.
 */
namespace BrileTec.Simulation.Snapshot;

public readonly record struct HealthOrbHealingSnapshot(
    int PickupId,
    int PlayerId,
    int CollectedTick,
    int CompletedPulses,
    int TotalPulses,
    int DurationTicks,
    float PulseAmount,
    int Generation);
