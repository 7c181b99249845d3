/*
 * Immutable value for an item dropped in the shared world, holding its template, quantity,
 * position, spawn tick and pickup radius, with three boolean markers folded into one flags value.
 */
using System.Numerics;

namespace BrileTec.Simulation.Snapshot;

/// <summary>
/// Shared-world drop item snapshot.
/// </summary>
public readonly record struct WorldPickupSnapshot(
    int PickupId,
    int ItemTemplateId,
    int Quantity,
    Vector3 Position,
    int SpawnTick,
    float CollectionRadius,
    bool AnnounceOnSpawn = false,
    bool IsCreatureLoot = false)
{
    /// <summary>
    /// Not a constructor parameter, so it stays null unless set in an initializer.
    /// </summary>
    public DropPresentationSnapshot? Presentation { get; init; }

    public bool IsHealthOrb { get; init; }

    /// <summary>
    /// Recomputed on each read by OR-ing one flag per true boolean. For example, a creature-loot
    /// health orb gives CreatureLoot | HealthOrb, and all false gives None.
    /// </summary>
    public WorldPickupPresentationFlags PresentationFlags =>
        (AnnounceOnSpawn ? WorldPickupPresentationFlags.AnnounceOnSpawn : WorldPickupPresentationFlags.None) |
        (IsCreatureLoot ? WorldPickupPresentationFlags.CreatureLoot : WorldPickupPresentationFlags.None) |
        (IsHealthOrb ? WorldPickupPresentationFlags.HealthOrb : WorldPickupPresentationFlags.None);
}
