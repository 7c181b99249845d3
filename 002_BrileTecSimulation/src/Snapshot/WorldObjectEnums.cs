/*
 * Enumerations for why a world object is removed, pickup presentation flags, and removable object
 * kinds.
 */
using System;

namespace BrileTec.Simulation.Snapshot
{
    public enum WorldObjectRemovalReason : byte
    {
        Collected = 1,
        Expired = 2,
        Destroyed = 3,
    }

    /// <summary>
    /// The flags combine; for example, CreatureLoot|HealthOrb is 6, and None is zero.
    /// </summary>
    [Flags]
    public enum WorldPickupPresentationFlags : byte
    {
        None = 0,
        AnnounceOnSpawn = 1,
        CreatureLoot = 2,
        HealthOrb = 4,
    }

    public enum WorldRemovableObjectKind : byte
    {
        GoldDrop = 1,
        LootContainer = 2,
        WorldPickup = 3,
    }
}
