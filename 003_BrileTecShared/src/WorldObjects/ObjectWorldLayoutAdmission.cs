/*
 * Computes encoded byte sizes of layout sections from inventory counts and rejects inventories or
 * serialized output above a 16 MiB ceiling. Every size method first checks that each count is
 * nonnegative, then sums in checked arithmetic, so overflow raises OverflowException instead of
 * wrapping. RequireAuthoredGeometryFits applies the wall/spawn floor to the ceiling from counts
 * alone, while RequireSerializedLayoutBytes judges the real byte length once serialization has
 * run.
 */
namespace BrileTec.Shared.WorldObjects;

/// <summary>Owns the exact, complete layout-bundle byte bounds before each serializer allocates.</summary>
public readonly record struct ObjectWorldLayoutCounts(
    long Walls,
    long Spawns,
    long Covers,
    long DecorativeWalls,
    long Pillars,
    long Doors,
    bool HasWallRoles,
    bool HasCoverPolicies);

public static class ObjectWorldLayoutAdmission
{
    /// <summary>
    /// 16,777,216 bytes (16 MiB); both the authored floor and the serialized length are held to
    /// this one ceiling.
    /// </summary>
    public const int MaximumLayoutBytes = 16_777_216;

    public static long GetAuthoredGeometryLowerBoundBytes(long wallCount, long spawnCount)
    {
        RequireCount(wallCount, nameof(wallCount));
        RequireCount(spawnCount, nameof(spawnCount));
        // Walls cost 24 bytes each and spawns 12, so 10 walls and 5 spawns give 240 + 60 = 300;
        // covers, pillars, doors and optional sections are left out, making this a floor.
        return checked((wallCount * 24) + (spawnCount * 12));
    }

    public static long RequireAuthoredGeometryFits(long wallCount, long spawnCount)
    {
        long minimum = GetAuthoredGeometryLowerBoundBytes(wallCount, spawnCount);
        if (minimum > MaximumLayoutBytes)
        {
            throw new InvalidDataException(
                "Authored wall/spawn inventory exceeds the complete layout byte limit.");
        }

        return minimum;
    }

    public static long GetLegacyArenaEncodedSize(in ObjectWorldLayoutCounts counts)
    {
        RequireCount(counts.Walls, nameof(counts.Walls));
        RequireCount(counts.Spawns, nameof(counts.Spawns));
        RequireCount(counts.Covers, nameof(counts.Covers));
        RequireCount(counts.DecorativeWalls, nameof(counts.DecorativeWalls));
        RequireCount(counts.Pillars, nameof(counts.Pillars));
        RequireCount(counts.Doors, nameof(counts.Doors));
        // A fixed 40 bytes, then 24 per wall, 12 per spawn and 24 per cover, decorative wall or
        // pillar; each optional section adds an 8-byte prefix plus 1 per wall for roles, 25 per
        // door, or 1 per cover for policies. Example: 2 walls, 1 spawn, 1 cover, no doors, roles
        // on, policies off gives 40 + 48 + 12 + 24 + (8 + 2) = 134.
        return checked(40
            + (counts.Walls * 24)
            + (counts.Spawns * 12)
            + (((counts.Covers + counts.DecorativeWalls) + counts.Pillars) * 24)
            + (counts.HasWallRoles ? checked(8 + counts.Walls) : 0)
            + (counts.Doors > 0 ? checked(8 + (counts.Doors * 25)) : 0)
            + (counts.HasCoverPolicies ? checked(8 + counts.Covers) : 0));
    }

    public static long GetMultiArenaMetadataEncodedSize(long arenaCount, long teleportCount)
    {
        RequireCount(arenaCount, nameof(arenaCount));
        RequireCount(teleportCount, nameof(teleportCount));
        // 32 fixed bytes plus 17 per arena and 24 per teleport; 3 arenas and 2 teleports give 32 +
        // 51 + 48 = 131.
        return checked(32 + (arenaCount * 17) + (teleportCount * 24));
    }

    public static void RequireSerializedLayoutBytes(long actualBytes)
    {
        // Zero is rejected along with oversize, so an empty serialization never passes; exactly
        // 16,777,216 bytes is still allowed.
        if (actualBytes <= 0 || actualBytes > MaximumLayoutBytes)
        {
            throw new InvalidDataException(
                "Serialized static layout is empty or exceeds the complete layout byte limit.");
        }
    }

    private static void RequireCount(long count, string name)
    {
        if (count < 0)
        {
            throw new ArgumentOutOfRangeException(
                name,
                "Layout inventory count must be nonnegative.");
        }
    }
}
