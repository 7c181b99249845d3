/*
 * Plans the forest scenery once at type load and keeps only the scatter placements that stay
 * inside the arena bounds and off roads and the fixed clearings. The same placements drive
 * collision. AddCollision turns trees and rocks into cover props, and CollisionKeys records their
 * exact center and size so IsCollisionProxy can recognise those props later. Road spans become
 * rectangular trodden-path features. Static fields initialise in declaration order, so Clearings
 * must stay above Placements and Placements above CollisionKeys.
 */
using System.Linq;
using System.Numerics;
using BrileTec.Shared.Navigation;
using BrileTec.Shared.Procedural;

namespace BrileTec.Simulation.World;

public static class LastCartForestLayout
{
    /// <summary>
    /// Circles given as (X, Z, Radius) that are kept free of scenery. IsClear widens each radius by
    /// the footprint.
    /// </summary>
    private static readonly (float X, float Z, float Radius)[] Clearings =
    [
        (-62, -50, 7), (-48, 12, 8), (-52, 30, 6),
        (10, -8, 8), (16, 1, 9), (22, -4, 7),
        (52, 12, 9), (67, 36, 5),
        (-40, 20, 4), (-33, 30, 4), (76, 12, 4)
    ];

    public static IReadOnlyList<ScatterPlacement> Placements { get; } = Build();

    private static IReadOnlyList<ScatterPlacement> Build()
    {
        var profile = new ScatterDensityProfile(3.8f, 0.94f, 650, 0.08f, 0, 0.6f, 0, 0f);
        var raw = EnvironmentScatterPlanner.Plan(0, 0, 200, profile)
            .Where(p => IsClear(p.X, p.Z, EnvironmentScatterPlanner.ScatterFootprint(p.Kind, p.Scale)))
            .ToArray();
        return Array.AsReadOnly(raw);
    }

    public static bool IsClear(float x, float z, float footprint)
    {
        // For example, x = 90 with footprint 6 reaches 96 and is rejected, as is anything that
        // touches the bound.
        if (MathF.Abs(x) + footprint >= 96f ||
            MathF.Abs(z) + footprint >= 96f)
        {
            return false;
        }
        if (!LastCartRoadGeometry.IsSceneryClear(x, z, footprint))
        {
            return false;
        }
        foreach (var (cx, cz, r) in Clearings)
        {
            var rr = r + footprint;
            // Squared distances avoid a square root. With clearing (16, 1, 9) and footprint 1, the
            // point (24, 1) gives 64 < 100 and is rejected.
            if ((x - cx) * (x - cx) + (z - cz) * (z - cz) < rr * rr)
            {
                return false;
            }
        }
        return true;
    }

    internal static void AddCollision(ArenaLayout arena)
    {
        foreach (var placement in Placements)
        {
            if (placement.Kind == ScatterKind.Bush)
            {
                continue;
            }
            // Bushes add no collision. Trees get a trunk box, every other kind gets a rock box,
            // and only rocks are low-jumpable. Each call appends the props again.
            var box = placement.Kind == ScatterKind.Tree
                ? EnvironmentScatterPlanner.ResolveTreeTrunkCollisionBox(placement.X, placement.Z, placement.Scale)
                : EnvironmentScatterPlanner.ResolveRockCollisionBox(placement.X, placement.Z, placement.Scale);
            arena.CoverProps.Add(new CoverProp(
                new Stride.Core.Mathematics.Vector3(box.CenterX, box.CenterY, box.CenterZ),
                new Stride.Core.Mathematics.Vector3(box.SizeX, box.SizeY, box.SizeZ))
            {
                IsLowJumpable = placement.Kind == ScatterKind.Rock,
                IsRoundedFootprint = true
            });
        }
    }

    private static readonly HashSet<(Stride.Core.Mathematics.Vector3 Center, Stride.Core.Mathematics.Vector3 Size)>
        CollisionKeys = BuildCollisionKeys();

    public static bool IsCollisionProxy(CoverProp cover) =>
        CollisionKeys.Contains((cover.Center, cover.Size));

    /// <summary>
    /// Runs AddCollision on a throwaway arena, so the keys match exactly what AddCollision
    /// produces. A prop that is moved or resized no longer matches.
    /// </summary>
    private static HashSet<(Stride.Core.Mathematics.Vector3 Center, Stride.Core.Mathematics.Vector3 Size)> BuildCollisionKeys()
    {
        var arena = new ArenaLayout();
        AddCollision(arena);
        return arena.CoverProps.Select(p => (p.Center, p.Size)).ToHashSet();
    }

    public static IReadOnlyList<ArenaTerrainFeature> RoadFeatures { get; } = BuildRoadFeatures();

    private static IReadOnlyList<ArenaTerrainFeature> BuildRoadFeatures()
    {
        var features = new List<ArenaTerrainFeature>();
        foreach (var road in LastCartRoadGeometry.Roads)
        {
            foreach (var span in road.Spans)
            {
                // A span from (0, 0) to (10, 0) gives center (5, 0) on X and Z, a length argument
                // of 5.15 and rotation 0.
                var d = span.B - span.A;
                var center = (span.A + span.B) * 0.5f;
                features.Add(new ArenaTerrainFeature(
                    0,
                    ArenaTerrainFeatureKind.TroddenPath,
                    ArenaTerrainFeatureShape.Rectangle,
                    new Stride.Core.Mathematics.Vector3(center.X, 0, center.Y),
                    d.Length() * 0.5f + 0.15f,
                    span.HalfWidth,
                    MathF.Atan2(d.Y, d.X),
                    span.Strength)
                {
                    RouteSpan = span
                });
            }
        }
        return features.AsReadOnly();
    }
}
