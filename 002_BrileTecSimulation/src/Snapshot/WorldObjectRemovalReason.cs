/*
 * Byte-backed reasons a world object is removed, numbered from 1.
 */
namespace BrileTec.Simulation.Snapshot;

public enum WorldObjectRemovalReason : byte
{
    Collected = 1,
    Expired = 2,
    Destroyed = 3
}
