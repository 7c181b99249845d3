/*
 * Byte-backed kinds of removable world object, numbered from 1.
 */
namespace BrileTec.Simulation.Snapshot;

public enum WorldRemovableObjectKind : byte
{
    GoldDrop = 1,
    LootContainer = 2,
    WorldPickup = 3
}
