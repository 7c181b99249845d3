/*
 * Describes hidden special regions that sit inside a host arena, and gives height data for
 * walkable hills. `SpecialRegionCatalog` looks up region records by arena index and can move a
 * point that lies around an alternate arena center back into the arena's current square.
 * `TerrainHeight` plans the hills of all ten arenas once for each layout and caches them. It then
 * samples height as the tallest hill at a point, and measures how much the ground rises across a
 * building cell.
 */
using System.Collections.ObjectModel;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.World;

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

public static class SpecialRegionCatalog
{
    /// <summary>
    /// Alternate center coordinates for each arena, used only by `TryRelocateLegacyPosition`.
    /// </summary>
    private static readonly (int Arena, float X, float Z)[] LegacyCenters =
    [
        (8, 0f, -204f)
    ];

    public const int DefaultMaxPartySize = 5;

    public static IReadOnlyList<SpecialRegionDefinition> All { get; } =
        new ReadOnlyCollection<SpecialRegionDefinition>([
            new SpecialRegionDefinition(8, "undercroft", 0, new(45f, -63f), new(-75f, 0f), new(-70f, 0f))
        ]);

    public static bool IsSpecialRegion(int arena) => TryGet(arena, out _);

    /// <summary>
    /// A linear scan where the first match wins. When nothing matches, `region` is set to null, so
    /// callers must check the return value before using it.
    /// </summary>
    public static bool TryGet(int arena, out SpecialRegionDefinition region)
    {
        foreach (SpecialRegionDefinition candidate in All)
        {
            if (candidate.ArenaIndex != arena)
            {
                continue;
            }

            region = candidate;
            return true;
        }

        region = null!;
        return false;
    }

    /// <summary>
    /// Returns null for an ordinary arena, so "no cap" can be told apart from a region's cap.
    /// </summary>
    public static int? MaxPartySizeFor(int arena) =>
        TryGet(arena, out SpecialRegionDefinition region) ? region.MaxPartySize : null;
    public static bool TryRelocateLegacyPosition(
        MultiArenaLayout world,
        int arena,
        ref float x,
        ref float z)
    {
        // The unsigned cast also rejects negative arena numbers, which keeps `ArenaCenters`
        // indexing in range 0..9.
        if (world is null || (uint)arena >= 10)
        {
            return false;
        }

        Stride.Core.Mathematics.Vector3 center = world.ArenaCenters[arena];
        float half = world.ArenaSizes[arena] * 0.5f;
        // A point already inside the arena's current square is left untouched.
        if (MathF.Abs(x - center.X) <= half && MathF.Abs(z - center.Z) <= half)
        {
            return false;
        }

        foreach ((int candidateArena, float oldCenterX, float oldCenterZ) in LegacyCenters)
        {
            // The current arena's half-size is tested around the alternate center. For arena 8,
            // the point (3, -200) passes when half is at least 4.
            if (candidateArena != arena
                || MathF.Abs(x - oldCenterX) > half
                || MathF.Abs(z - oldCenterZ) > half)
            {
                continue;
            }

            // Moving by the difference between the two centers keeps the point's offset. The
            // example point ends at (center.X + 3, center.Z + 4).
            x += center.X - oldCenterX;
            z += center.Z - oldCenterZ;
            return true;
        }

        return false;
    }
}

/// <summary>Read-only non-blocking navigable hill profiles.</summary>
public static class TerrainHeight
{
    public const float MaxBuildableCellRise = 0.35f;
    /// <summary>
    /// The cache is keyed weakly by layout, so cached hills live only as long as that layout
    /// object.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<MultiArenaLayout, IReadOnlyList<TerrainHill>[]> Cache = new();

    public static IReadOnlyList<TerrainHill> Hills(MultiArenaLayout? multiArena, int arenaIndex)
    {
        if (multiArena is null || arenaIndex < 0 || arenaIndex >= 10) return Array.Empty<TerrainHill>();
        // The first request for a layout plans all ten arenas at once, and later calls only index
        // into that result.
        var all = Cache.GetValue(multiArena, layout => {
                var arr = new IReadOnlyList<TerrainHill>[10];
                for (int i=0;i<arr.Length;i++) arr[i]=HillTerrainPlanner.Plan(layout,i);
                return arr;
            });
        return all[arenaIndex];
    }
    public static float Sample(MultiArenaLayout? multiArena, int arenaIndex, float worldX, float worldZ)
    {
        var hills = Hills(multiArena, arenaIndex);
        float height = 0f;
        // Taking the maximum from a floor of 0 means overlapping hills never stack, and a point
        // with no hill reads as 0.
        for (int i = 0; i < hills.Count; i++) height = MathF.Max(height, hills[i].Sample(worldX, worldZ));
        return height;
    }

    /// <summary>The nine-point local height rise across a cell.</summary>
    public static float CellRise(
        MultiArenaLayout? multiArena,
        int arenaIndex,
        float worldX,
        float worldZ,
        float cellSize)
    {
        // Clamping means a zero or negative cell size still samples a 0.1-wide square, with half
        // equal to 0.05.
        float half = MathF.Max(0.1f, cellSize) * 0.5f;
        float low = float.MaxValue;
        float high = float.MinValue;
        // A 3×3 grid covers the center, the edge midpoints and the corners. With cellSize 2 the
        // offsets are -1, 0 and 1 on each axis.
        for (int xi = -1; xi <= 1; xi++)
        for (int zi = -1; zi <= 1; zi++)
        {
            float h = Sample(multiArena, arenaIndex,
                worldX + xi * half,
                worldZ + zi * half);
            low = MathF.Min(low, h);
            high = MathF.Max(high, h);
        }
        return high - low;
    }
    public static bool IsBuildableCell(
        MultiArenaLayout? multiArena,
        int arenaIndex,
        float worldX,
        float worldZ,
        float cellSize)
        => CellRise(multiArena, arenaIndex, worldX, worldZ, cellSize) <= MaxBuildableCellRise;
}
