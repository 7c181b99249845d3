using System.Runtime.CompilerServices;
using BrileTec.Shared.Procedural;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.World;

/// <summary>One low elliptical swell in a war zone. The surface is a smoothstep bell that blends
/// back to the ground plane beyond the flank.</summary>
public readonly record struct TerrainHill(int ArenaIndex, float CenterX, float CenterZ,
    float RadiusX, float RadiusZ, float RotationRadians, float Height, float Flank, ulong RimSeed)
{
    public float Sample(float worldX, float worldZ)
    {
        // Rotate into the ellipse's own axes, then normalise so a disc of radius 1 is the hill core.
        var dx = worldX - CenterX;
        var dz = worldZ - CenterZ;
        if (RotationRadians != 0f)
        {
            var cos = MathF.Cos(-RotationRadians);
            var sin = MathF.Sin(-RotationRadians);
            var rx = dx * cos - dz * sin;
            dz = dx * sin + dz * cos;
            dx = rx;
        }
        var u = dx / RadiusX;
        var v = dz / RadiusZ;
        var radial = MathF.Sqrt(u * u + v * v);
        // The exact centre returns full height.
        if (radial <= 0f) return Height;

        // A deterministic rim wobble turns the ellipse's rim into an organic mound.
        var wobble = 1f + 0.12f * EnvironmentNoise.SampleHeight(worldX, worldZ, RimSeed, 0.035f, 1f);
        // Distance past the rim measured along the shorter axis: elliptical and rotated hills get a
        // smooth skirt everywhere, not just where RadiusX and RadiusZ happen to agree.
        var shortRadius = MathF.Max(1f, MathF.Min(RadiusX, RadiusZ));
        // Flank is taken in normalised units; e.g. Flank 6 over short radius 12 gives 0.5, the
        // floor.
        var flank = MathF.Max(0.5f, Flank / shortRadius);
        // The wobble scales the rim between 0.88 and 1.12 if the noise stays within -1 to 1, which
        // OuterRadius assumes with its 1.12 factor.
        var t = (radial - wobble) / flank;
        if (t <= 0f) return Height;
        if (t >= 1f) return 0f;
        // Cubic Hermite: value and slope meet the plane at t == 1.
        var blend = 1f - t * t * (3f - 2f * t);
        return Height * blend;
    }

    /// <summary>The farthest the hill's surface reaches from its centre, rim plus skirt.</summary>
    public float OuterRadius => MathF.Max(RadiusX, RadiusZ) * 1.12f + Flank;
}

/// <summary>Plans a couple of hills for a war arena from (world seed, arena index) alone, so every
/// rebuild sees the same terrain.</summary>
public static class HillTerrainPlanner
{
    public const float MinHeight = 1.8f;
    public const float MaxHeight = 3.2f;
    public const float MinRadius = 13f;
    public const float MaxRadius = 26f;
    public const float MinFlank = 5.5f;
    public const float MaxFlank = 9f;
    // Keep hills on an interior ring, leaving the perimeter flat.
    public const float InnerRingFactor = 0.34f;
    public const float OuterRingFactor = 0.76f;
    private const int MinHills = 2;
    private const int MaxHills = 4;
    private const int Attempts = 60;
    private const float KeepClearPadding = 3f;

    private static readonly TerrainHill[] None = Array.Empty<TerrainHill>();

    public static IReadOnlyList<TerrainHill> Plan(MultiArenaLayout multiArena, int arenaIndex)
    {
        // Indices 10 and up are rejected; hubs get no hills.
        if (multiArena is null || arenaIndex < 0 || arenaIndex >= 10)
            return None;
        if (IsHub(multiArena.ArenaThemes[arenaIndex]))
            return None;

        var center = multiArena.ArenaCenters[arenaIndex];
        var half = multiArena.ArenaSizes[arenaIndex] * 0.5f;
        // Seeded by arena index alone, so the same arena always gets the same plan.
        var rng = new DeterministicRng(DeterministicRng.HashSeed("terrain-hills", arenaIndex));
        // Yields 2 to 4 hills; the Min guards a unit value of exactly 1.
        var count = MinHills + (int)(rng.NextUnit() * (MaxHills - MinHills + 1));
        count = Math.Min(count, MaxHills);

        // Keep-clear set: the generator's own feature plans and lake, plus the arena's rooms,
        // open courts and clear regions.
        var features = ArenaTerrainFeaturePlanner.Plan(multiArena);
        // When no lake resolves, the returned zone is relied on to have RadiusX of 0 so the lake
        // check is skipped.
        _ = WaterTerrainPlanner.TryResolveLakeForArena(multiArena, arenaIndex, out var lake);

        var rooms = new List<(float MinX, float MinZ, float MaxX, float MaxZ)>(
            ArenaBlueprintCatalog.GetInteriorRegionsWorld(arenaIndex, center.X, center.Z));
        // Outdoor courts are kept clear of hills as well.
        rooms.AddRange(ArenaBlueprintCatalog.GetOpenCourtRegionsWorld(arenaIndex, center.X, center.Z));

        // Authored arena openings must stay clear of hills, with a little padding around them.
        var clearRegions = new List<(float MinX, float MinZ, float MaxX, float MaxZ)>();
        const float openingPadding = 1.25f;
        foreach (var region in ArenaClearRegionCatalog.Regions(arenaIndex))
        {
            clearRegions.Add((
                center.X + MultiArenaLayout.CellToLocal(region.MinX) - openingPadding,
                center.Z + MultiArenaLayout.CellToLocal(region.MinZ) - openingPadding,
                center.X + MultiArenaLayout.CellToLocal(region.MaxXExclusive) + openingPadding,
                center.Z + MultiArenaLayout.CellToLocal(region.MaxZExclusive) + openingPadding));
        }

        var hills = new List<TerrainHill>(count);
        // Up to 60 placements are tried; fewer hills than planned, or none, are returned if space
        // runs out.
        for (var attempt = 0; attempt < Attempts && hills.Count < count; attempt++)
        {
            var angle = rng.NextRange(0f, MathF.PI * 2f);
            var ring = rng.NextRange(InnerRingFactor, OuterRingFactor) * half;
            var cx = center.X + MathF.Cos(angle) * ring;
            var cz = center.Z + MathF.Sin(angle) * ring;
            var radiusX = rng.NextRange(MinRadius, MaxRadius);
            // Z radius is 62 to 100 percent of X, so RadiusX is the longer axis.
            var radiusZ = radiusX * rng.NextRange(0.62f, 1f);
            var flank = rng.NextRange(MinFlank, MaxFlank);
            var hill = new TerrainHill(
                arenaIndex, cx, cz, radiusX, radiusZ,
                rng.NextRange(0f, MathF.PI),
                rng.NextRange(MinHeight, MaxHeight),
                flank,
                DeterministicRng.HashSeed("hill-rim", arenaIndex * 31 + hills.Count));

            var reach = hill.OuterRadius + KeepClearPadding;
            // The whole reach must sit 6 units inside the arena edge on each axis.
            if (MathF.Abs(cx - center.X) + reach > half - 6f ||
                MathF.Abs(cz - center.Z) + reach > half - 6f)
            {
                continue;
            }
            if (Blocked(hill, reach, features, rooms, clearRegions, lake, multiArena, arenaIndex, center, half))
                continue;
            var overlaps = false;
            foreach (var other in hills)
            {
                var dx = other.CenterX - cx;
                var dz = other.CenterZ - cz;
                // Hills keep apart by this one's padded reach plus the other's outer radius.
                if (dx * dx + dz * dz < MathF.Pow(reach + other.OuterRadius, 2f))
                {
                    overlaps = true;
                    break;
                }
            }
            if (!overlaps)
                hills.Add(hill);
        }
        // An empty result shares the static empty array.
        return hills.Count > 0 ? hills : None;
    }

    public static bool IsHub(ArenaTheme theme) => theme is ArenaTheme.AldetoHub or ArenaTheme.ArcaneVillage or ArenaTheme.MerchantDock or ArenaTheme.GuildHall;

    private static bool Blocked(TerrainHill hill, float reach,
        IReadOnlyList<ArenaTerrainFeature> features,
        IReadOnlyList<(float MinX, float MinZ, float MaxX, float MaxZ)> rooms,
        IReadOnlyList<(float MinX, float MinZ, float MaxX, float MaxZ)> clearRegions,
        WaterZone lake, MultiArenaLayout multiArena, int arenaIndex, Vector3 center, float half)
    {
        for (var i = 0; i < rooms.Count; i++)
        {
            if (RectNear(rooms[i], hill.CenterX, hill.CenterZ, reach))
                return true;
        }
        for (var i = 0; i < clearRegions.Count; i++)
        {
            if (RectNear(clearRegions[i], hill.CenterX, hill.CenterZ, reach))
                return true;
        }
        for (var i = 0; i < features.Count; i++)
        {
            var feature = features[i];
            if (feature.ArenaIndex != arenaIndex)
                continue;
            // Only paths and these listed feature kinds keep hills away; other features may lie
            // under a hill.
            if (!ArenaTerrainFeaturePlanner.IsPathKind(feature.Kind) &&
                feature.Kind is not (ArenaTerrainFeatureKind.CampFireGround or ArenaTerrainFeatureKind.CastleCourtyard
                or ArenaTerrainFeatureKind.RuneGlow or ArenaTerrainFeatureKind.VioletRuneChamber
                or ArenaTerrainFeatureKind.MoltenDais))
            {
                continue;
            }
            var dx = feature.Center.X - hill.CenterX;
            var dz = feature.Center.Z - hill.CenterZ;
            var keepClear = MathF.Max(feature.RadiusX, feature.RadiusZ) + reach;
            if (dx * dx + dz * dz < keepClear * keepClear)
                return true;
        }
        // Travel pads and terminals stay clear of hills.
        foreach (var edge in MultiArenaLayout.GetActivePadEdges(arenaIndex))
        {
            var pad = MultiArenaLayout.ComputePadPosition(center, half * 2f, edge);
            // Pads need 10 extra units of clearance, terminals 6.
            if (Near(pad.X, pad.Z, hill.CenterX, hill.CenterZ, reach + 10f)) return true;
        }
        foreach (var terminal in TravelTerminalCatalog.All)
        {
            if (terminal.Arena == arenaIndex &&
                Near(center.X + terminal.LocalX, center.Z + terminal.LocalZ,
                     hill.CenterX, hill.CenterZ, reach + 6f)) return true;
        }
        if (lake.RadiusX > 0f && lake.ArenaIndex == arenaIndex)
        {
            // Keep hills off the ground around the lake's shoreline.
            var dx = hill.CenterX - lake.Center.X;
            var dz = hill.CenterZ - lake.Center.Z;
            // The lake's largest radius plus 25 percent keeps the shore flat as well.
            var keepClear = MathF.Max(lake.RadiusX, lake.RadiusZ) * 1.25f + reach;
            if (dx * dx + dz * dz < keepClear * keepClear)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Treats the hill as a square of half-size reach around its centre, which is enough for a
    /// conservative overlap test.
    /// </summary>
    private static bool RectNear((float MinX, float MinZ, float MaxX, float MaxZ) rect,
        float x, float z, float reach) =>
        x + reach > rect.MinX && x - reach < rect.MaxX &&
        z + reach > rect.MinZ && z - reach < rect.MaxZ;

    private static bool Near(float ax, float az, float bx, float bz, float reach)
    {
        var dx = ax - bx;
        var dz = az - bz;
        return dx * dx + dz * dz < reach * reach;
    }
}
