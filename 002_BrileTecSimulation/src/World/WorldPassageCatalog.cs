/*
 * Expands a fixed table of arena connections into directed passage lanes that callers look up by
 * endpoints, edge or position. Each seam pair gives four lanes, a main and a trail lane in each
 * direction, with the reverse lanes on the opposite edge. A seam point sits 102 units from the
 * arena center on its edge, shifted along that edge by the lane offset.
 */
using System.Collections.Generic;
using Stride.Core.Mathematics;
using BrileTec.Simulation.World;
using BrileTec.Shared.GameData;

namespace BrileTec.Simulation.World;

/// <summary>
/// One directed passage lane.
/// </summary>
public sealed record WorldPassage(int Source, int Destination, ArenaEdge Edge, float Offset, PassageLane Lane)
{
    public const float SeamLocal = 102f;
    /// <summary>
    /// The offset runs along Z for X edges and along X for Z edges. PosZ and any unnamed edge value
    /// fall to the last arm. Example: PosX with offset 45 around center (0, 0, 0) gives (102, 0.1,
    /// 45).
    /// </summary>
    public Vector3 SeamPoint(Vector3 center) => Edge switch
    {
        ArenaEdge.NegX => new(center.X - SeamLocal, 0.1f, center.Z + Offset),
        ArenaEdge.PosX => new(center.X + SeamLocal, 0.1f, center.Z + Offset),
        ArenaEdge.NegZ => new(center.X + Offset, 0.1f, center.Z - SeamLocal),
        _ => new(center.X + Offset, 0.1f, center.Z + SeamLocal),
    };
}

public static class WorldPassageCatalog
{
    // Resolved corridors expressed as arena-local directed seam lanes. Each record creates
    // main and underground routes in both directions; their offsets differ.
    static readonly (int A, int B, ArenaEdge EdgeA, float Offset)[] Seams =
    [
        (0, 4, ArenaEdge.PosX, 45f), (4, 1, ArenaEdge.PosX, -45f),
        (0, 5, ArenaEdge.NegZ, -40f), (5, 6, ArenaEdge.PosX, 45f), (4, 6, ArenaEdge.NegZ, 45f),
        (1, 7, ArenaEdge.NegZ, -30f), (6, 7, ArenaEdge.PosX, 60f), (7, 3, ArenaEdge.NegZ, 25f),
        (5, 2, ArenaEdge.NegZ, -30f), (2, 9, ArenaEdge.PosX, -30f),
        (6, 9, ArenaEdge.NegZ, 50f), (9, 3, ArenaEdge.PosX, 50f),
    ];

    static WorldPassage[] BuildLanes()
    {
        // Each seam adds exactly four lanes, so the twelve seams give 48 and this capacity is
        // exact.
        var lanes = new List<WorldPassage>(Seams.Length * 4);
        foreach (var seam in Seams)
        {
            var opposite = seam.EdgeA switch
            {
                ArenaEdge.NegX => ArenaEdge.PosX,
                ArenaEdge.PosX => ArenaEdge.NegX,
                ArenaEdge.NegZ => ArenaEdge.PosZ,
                _ => ArenaEdge.NegZ,
            };
            // Main lanes always sit at the middle of the edge. Trail lanes use the seam
            // offset, with the same value in both directions.
            lanes.Add(new(seam.A, seam.B, seam.EdgeA, 0f, PassageLane.Main));
            lanes.Add(new(seam.B, seam.A, opposite, 0f, PassageLane.Main));
            lanes.Add(new(seam.A, seam.B, seam.EdgeA, seam.Offset, PassageLane.Trail));
            lanes.Add(new(seam.B, seam.A, opposite, seam.Offset, PassageLane.Trail));
        }
        return lanes.ToArray();
    }

    /// <summary>
    /// Built once at type initialization. The order follows the seam table; within each seam it is
    /// main A to B, main B to A, trail A to B, then trail B to A.
    /// </summary>
    public static IReadOnlyList<WorldPassage> All { get; } = System.Array.AsReadOnly(BuildLanes());

    public static WorldPassage? Find(int source, int destination) => Find(source, destination, PassageLane.Main);

    /// <summary>
    /// A linear scan that returns the first match. In this table each source, destination and lane
    /// combination occurs once.
    /// </summary>
    public static WorldPassage? Find(int source, int destination, PassageLane lane)
    {
        foreach (var passage in All)
            if (passage.Source == source && passage.Destination == destination && passage.Lane == lane)
                return passage;
        return null;
    }

    /// <summary>
    /// For one direction this yields the main lane before the trail lane, because of the build
    /// order.
    /// </summary>
    public static IEnumerable<WorldPassage> Lanes(int source, int destination)
    {
        foreach (var passage in All)
            if (passage.Source == source && passage.Destination == destination)
                yield return passage;
    }

    /// <summary>Main-lane entries only.</summary>
    public static IReadOnlyList<ArenaEdge> MainLaneEdges(int arena)
    {
        // Keeps distinct edges in first-seen order; an arena with no lanes gets an empty list.
        var edges = new List<ArenaEdge>(4);
        foreach (var passage in All)
            if (passage.Source == arena && passage.Lane == PassageLane.Main && !edges.Contains(passage.Edge))
                edges.Add(passage.Edge);
        return edges;
    }

    public static bool TryGetRoadLinkedNeighbor(MultiArenaLayout world, int arena, ArenaEdge edge, out int neighbor)
    {
        neighbor = -1;
        // Both conditions must hold: the layout reports a neighbor across the edge, and some lane
        // of either kind leaves this arena on that edge toward that same neighbor.
        if (world is null || (uint)arena >= MultiArenaLayout.ArenaCount || !world.TryGetEdgeNeighbor(arena, edge, out var adjacent))
            return false;
        foreach (var passage in All)
        {
            if (passage.Source != arena || passage.Edge != edge || passage.Destination != adjacent)
                continue;
            neighbor = adjacent;
            return true;
        }
        return false;
    }

    public static WorldPassage? At(MultiArenaLayout world, int arena, float x, float z, float radius = 7.5f)
    {
        // The unsigned cast rejects negative arenas as well as those past the layout's arenas, before
        // ArenaCenters is indexed.
        if ((uint)arena >= MultiArenaLayout.ArenaCount) return null;
        // The best distance starts at the squared radius, so only seam points within the radius
        // qualify. Because the comparison allows equality, a later lane at the same distance
        // replaces an earlier one.
        WorldPassage? found = null; float best = radius * radius;
        foreach (var passage in All) if (passage.Source == arena)
        {
            var p = passage.SeamPoint(world.ArenaCenters[arena]); float dx = x - p.X, dz = z - p.Z, d = dx * dx + dz * dz;
            if (d <= best) { found = passage; best = d; }
        }
        return found;
    }

    /// <summary>
    /// Arena 2 counts as closed in addition to whatever the special-region catalog reports.
    /// </summary>
    public static bool IsClosedRegion(int arena) => arena == 2 || SpecialRegionCatalog.IsSpecialRegion(arena);
}
