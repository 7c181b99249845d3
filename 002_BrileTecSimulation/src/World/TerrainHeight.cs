using System.Runtime.CompilerServices;
using System.Numerics;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.World;

/// <summary>
/// Deterministic terrain elevation sampler keyed by server seed, arena index,
/// and world position rather than prompt or room names.
/// </summary>
public static class TerrainHeight
{
    public const float MaxBuildableCellRise = 0.35f;
    /// <summary>
    /// Hills for every arena of a layout are planned together on the first request. They are kept
    /// only as long as that layout instance is alive.
    /// </summary>
    private static readonly ConditionalWeakTable<MultiArenaLayout, IReadOnlyList<TerrainHill>[]> Cache = new();

    public static IReadOnlyList<TerrainHill> Hills(MultiArenaLayout multiArena, int arenaIndex)
    {
        // A null layout or an out-of-range index yields no hills, so Sample returns flat ground at
        // 0.
        if (multiArena == null || arenaIndex < 0 || arenaIndex >= MultiArenaLayout.ArenaCount)
            return Array.Empty<TerrainHill>();
        return Cache.GetValue(multiArena, static layout =>
        {
            var all = new IReadOnlyList<TerrainHill>[MultiArenaLayout.ArenaCount];
            for (var i = 0; i < all.Length; i++)
                all[i] = HillTerrainPlanner.Plan(layout, i);
            return all;
        })[arenaIndex];
    }

    public static float Sample(MultiArenaLayout multiArena, int arenaIndex,
        float worldX, float worldZ)
    {
        var hills = Hills(multiArena, arenaIndex);
        // Starting at 0 keeps height from going negative. Where hills overlap, the taller one wins
        // and heights are never summed.
        var height = 0f;
        for (var i = 0; i < hills.Count; i++)
            height = MathF.Max(height, hills[i].Sample(worldX, worldZ));
        return height;
    }

    /// Measures local slope over the navigation/building cell rather than a
    /// hill's nominal gradient. A tall-thin dome therefore cannot be built on
    /// even at its rim merely because the large-footprint slope is gentle.
    public static float CellRise(MultiArenaLayout multiArena, int arenaIndex,
        float worldX, float worldZ, float cellSize)
    {
        // Samples a 3x3 grid at the cell's center, edge midpoints and corners. The size is clamped
        // to 0.1 so a zero or negative size still spans a little. For example, cellSize 2.5
        // samples at offsets of ±1.25.
        var half = MathF.Max(0.1f, cellSize) * 0.5f;
        var low = float.MaxValue;
        var high = float.MinValue;
        for (var ox = -1; ox <= 1; ox++)
        for (var oz = -1; oz <= 1; oz++)
        {
            var height = Sample(multiArena, arenaIndex,
                worldX + ox * half, worldZ + oz * half);
            low = MathF.Min(low, height);
            high = MathF.Max(high, height);
        }
        return high - low;
    }

    public static bool IsBuildableCell(MultiArenaLayout multiArena, int arenaIndex,
        float worldX, float worldZ, float cellSize)
    {
        return CellRise(multiArena, arenaIndex, worldX, worldZ, cellSize)
            <= MaxBuildableCellRise;
    }
}
