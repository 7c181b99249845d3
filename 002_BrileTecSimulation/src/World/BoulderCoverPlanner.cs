using BrileTec.Shared.Procedural;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.World;

/// <summary>
/// Deterministic placement of an arena's boulders and crags: solid cover that is added to the
/// arena walls. Counts follow the theme's density (given for a 140-wide arena and scaled by area),
/// positions are drawn in the ring between the boulder inner ring and the outer scatter ring, and
/// a rock is refused near a pad, the lake, a spawn, a wall, an enclosed room, a legacy clear zone,
/// a path, or another rock.
/// </summary>
public static class BoulderCoverPlanner
{
    private const int AttemptsPerRock = 8;
    private const float BoulderMinWidth = 2.4f;
    private const float BoulderMaxWidth = 4f;
    private const float BoulderMinHeight = 1.6f;
    private const float BoulderMaxHeight = 2.6f;
    private const float CragMinWidth = 5f;
    private const float CragMaxWidth = 8f;
    private const float CragMinHeight = 3.5f;
    private const float CragMaxHeight = 5.5f;
    private const float RockSpacing = 2f;

    public static IReadOnlyList<BoulderPlacement> Plan(
        ArenaLayout layout,
        Vector3 center,
        float arenaSize,
        IReadOnlyList<TeleportPad> pads,
        MultiArenaLayout multiArena,
        ScatterDensityProfile density,
        IReadOnlyList<ArenaTerrainFeature> features,
        IReadOnlyList<(float X, float Z, float Radius)> clearZones)
    {
        var result = new List<BoulderPlacement>();
        float half = arenaSize * 0.5f;
        if (half < 4f)
            return result;

        float areaRatio = arenaSize / 140f * (arenaSize / 140f);
        int boulders = (int)MathF.Round(Math.Max(0, density.BouldersAt140) * areaRatio);
        int crags = (int)MathF.Round(Math.Max(0, density.CragsAt140) * areaRatio);
        float inner = half * density.BoulderInnerRingFactor;
        float outer = half * EnvironmentScatterPlanner.OuterRingFactor;
        bool hasLake = WaterTerrainPlanner.TryResolveLakeForArena(multiArena, layout.ArenaIndex, out var lake);
        var rng = new DeterministicRng(DeterministicRng.HashSeed("boulder-cover", layout.ArenaIndex));

        // Crags first: they are the larger pieces and claim their ground before the boulders.
        Place(crags, RockCoverClass.Crag, CragMinWidth, CragMaxWidth, CragMinHeight, CragMaxHeight);
        Place(boulders, RockCoverClass.Outcrop, BoulderMinWidth, BoulderMaxWidth, BoulderMinHeight, BoulderMaxHeight);
        return result;

        void Place(int count, RockCoverClass rockClass, float minWidth, float maxWidth, float minHeight, float maxHeight)
        {
            int placed = 0;
            for (int attempt = 0; attempt < count * AttemptsPerRock && placed < count; attempt++)
            {
                // Every attempt draws the same five values in the same order, so a rejection never
                // shifts the draws of the next attempt.
                float angle = rng.NextRange(0f, MathF.Tau);
                float radius = rng.NextRange(inner, MathF.Max(inner, outer));
                float width = rng.NextRange(minWidth, maxWidth);
                float depth = rng.NextRange(minWidth, maxWidth);
                float height = rng.NextRange(minHeight, maxHeight);
                float x = center.X + MathF.Cos(angle) * radius;
                float z = center.Z + MathF.Sin(angle) * radius;
                float footprint = MathF.Max(width, depth);
                if (IsRefused(x, z, footprint, width, depth))
                    continue;
                result.Add(new BoulderPlacement(new Vector3(x, height * 0.5f, z), new Vector3(width, height, depth), result.Count, rockClass));
                placed++;
            }
        }

        bool IsRefused(float x, float z, float footprint, float width, float depth)
        {
            if (ArenaGenerator.IsRockSuppressedByAnyPad(x, z, footprint, pads, hasLake, lake.Center.X, lake.Center.Z, lake.RadiusX, lake.RadiusZ)
                || ArenaGenerator.IsRockNearAnySpawn(x, z, footprint, layout.SpawnPoints)
                || WallCollisionHelper.IsScatterOnAnyWall(layout.Walls, x, z, footprint)
                || ArenaBlueprintCatalog.IsScatterInsideEnclosedRoom(layout.ArenaIndex, center.X, center.Z, x, z, footprint))
                return true;
            foreach (var (zoneX, zoneZ, zoneRadius) in clearZones)
            {
                float reach = zoneRadius + footprint * 0.5f;
                if ((x - zoneX) * (x - zoneX) + (z - zoneZ) * (z - zoneZ) < reach * reach)
                    return true;
            }
            foreach (var feature in features)
            {
                if (ArenaTerrainFeaturePlanner.IsPathKind(feature.Kind) && feature.Contains(x, z, layout.ArenaIndex))
                    return true;
            }
            foreach (var other in result)
            {
                if (MathF.Abs(other.Center.X - x) < (other.Size.X + width) * 0.5f + RockSpacing
                    && MathF.Abs(other.Center.Z - z) < (other.Size.Z + depth) * 0.5f + RockSpacing)
                    return true;
            }
            return false;
        }
    }
}
