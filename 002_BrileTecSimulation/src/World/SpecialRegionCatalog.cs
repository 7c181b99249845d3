using System;
using System.Collections.Generic;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.World;

/// <summary>
/// A partitioned sub-arena: a bounded, roofed region whose interior is hidden from the outer map
/// and which a party can enter only together.
/// </summary>
public sealed record SpecialRegionDefinition(
    int ArenaIndex,
    string Key,
    int HostArena,
    Vector2 EntranceLocal,
    Vector2 ReturnLocal,
    Vector2 ArrivalLocal,
    int MaxPartySize = 5,
    bool HiddenOnMap = true,
    bool FullyRoofed = true);

/// <summary>
/// Lookups scan All linearly by ArenaIndex; the first match wins if indices repeat.
/// </summary>
public static class SpecialRegionCatalog
{
    public const int DefaultMaxPartySize = 5;

    /// <summary>Undercroft: entrance at host-relative local (45, -63), return gate at (-75, 0).</summary>
    public static IReadOnlyList<SpecialRegionDefinition> All { get; } = Array.AsReadOnly(new[]
    {
        new SpecialRegionDefinition(
            ArenaIndex: 8,
            Key: "undercroft",
            HostArena: 0,
            EntranceLocal: new Vector2(45f, -63f),
            ReturnLocal: new Vector2(-75f, 0f),
            ArrivalLocal: new Vector2(-70f, 0f))
    });

    public static bool IsSpecialRegion(int arena) => TryGet(arena, out _);

    public static bool TryGet(int arena, out SpecialRegionDefinition region)
    {
        foreach (SpecialRegionDefinition candidate in All)
        {
            if (candidate.ArenaIndex == arena)
            {
                region = candidate;
                return true;
            }
        }

        // The region is null when false is returned, so read it only after a true result.
        region = null!;
        return false;
    }

    /// <summary>
    /// Null means the arena is not a special region, not a party size of zero.
    /// </summary>
    public static int? MaxPartySizeFor(int arena)
        => TryGet(arena, out SpecialRegionDefinition region) ? region.MaxPartySize : null;

    private static readonly (int ArenaIndex, float X, float Z)[] LegacyCenters =
    {
        (8, 0f, -204f)
    };

    /// <summary>Migration for positions saved before relocation: coordinates near an arena's old
    /// centre become the same relative offset from its current centre. Idempotent (no-op once
    /// already inside the current arena).</summary>
    public static bool TryRelocateLegacyPosition(MultiArenaLayout world, int arena, ref float x, ref float z)
    {
        // The unsigned cast rejects negative indices and indices of 10 or more in one test,
        // guarding the ArenaCenters and ArenaSizes lookups.
        if (world == null || (uint)arena >= 10u)
        {
            return false;
        }

        Vector3 currentCenter = world.ArenaCenters[arena];
        float half = world.ArenaSizes[arena] * 0.5f;

        // A point already inside the current bounds is left alone. This is what makes a second
        // call a no-op.
        if (MathF.Abs(x - currentCenter.X) <= half && MathF.Abs(z - currentCenter.Z) <= half)
        {
            return false;
        }

        foreach ((int idx, float oldX, float oldZ) in LegacyCenters)
        {
            if (idx != arena || MathF.Abs(x - oldX) > half || MathF.Abs(z - oldZ) > half)
            {
                continue;
            }

            // The offset from the old centre is kept. With the old centre (0, -204), a point at
            // (10, -200) moves to the current centre plus (10, 4).
            x = x + (currentCenter.X - oldX);
            z = z + (currentCenter.Z - oldZ);
            return true;
        }

        return false;
    }
}
