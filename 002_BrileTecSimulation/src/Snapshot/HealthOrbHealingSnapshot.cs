/*
 * Immutable record structs hold tick-based snapshots of loot stacks, loot containers and health
 * orb healing, and compare by value.
 */
using System.Collections.Generic;
using System.Numerics;

namespace BrileTec.Simulation.Snapshot;

public readonly record struct LootStackSnapshot(
    int TemplateId,
    int Quantity,
    int Durability
);

/// <summary>
/// Presentation is not a positional parameter, so it is set only through an object initializer and
/// is otherwise default; Items is compared through the list's own Equals.
/// </summary>
public readonly record struct LootContainerSnapshot(
    int ContainerId,
    Vector3 Position,
    int SpawnTick,
    int ExpireTick,
    int OwnerPlayerId,
    int ProtectedUntilTick,
    IReadOnlyList<LootStackSnapshot> Items
)
{
    /* Optional presentation payload for the container. */
    public DropPresentationSnapshot Presentation { get; init; } = default;
}

public readonly record struct HealthOrbHealingSnapshot(
    int PickupId,
    int PlayerId,
    int CollectedTick,
    int CompletedPulses,
    int TotalPulses,
    int DurationTicks,
    float PulseAmount,
    int Generation
);
