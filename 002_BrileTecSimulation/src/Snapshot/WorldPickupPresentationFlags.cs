/*
 * Bit flags in a byte that describe how a world pickup is presented.
 */
using System;

namespace BrileTec.Simulation.Snapshot;

[Flags]
public enum WorldPickupPresentationFlags : byte
{
    None = 0,
    AnnounceOnSpawn = 1 << 0,
    CreatureLoot = 1 << 1
}
