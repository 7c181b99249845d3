/*
 * Builds the fixed list of travel endpoints and provides lookups by id, by an arena's waystone,
 * and by closeness in world space. Each listed site becomes a waystone whose id is one more than
 * its arena. Each special region adds an entrance in its host arena with id 100 plus the region's
 * arena, and a return point inside the region with id 200 plus that arena. Positions are stored
 * relative to an arena center and turned into world coordinates against the layout's centers at
 * query time.
 */
namespace BrileTec.Simulation.World;

/// <summary>Immutable travel endpoint record.</summary>
public sealed record TravelTerminal(
    int Id,
    TravelTerminalKind Kind,
    int Arena,
    float LocalX,
    float LocalZ,
    int LinkedArena,
    float Radius = TravelTerminalCatalog.DefaultRadius)
{
    /// <summary>
    /// Height is fixed at 0.1 and does not follow terrain.
    /// </summary>
    public Stride.Core.Mathematics.Vector3 Position(
        Stride.Core.Mathematics.Vector3 center)
        => new(center.X + LocalX, 0.1f, center.Z + LocalZ);
}

/// <summary>The single source of travel terminals.</summary>
public static class TravelTerminalCatalog
{
    /// <summary>Default reach radius of a terminal.</summary>
    public const float DefaultRadius = 3.2f;
    /// <summary>Movement-only arrival grace for hills and walls.</summary>
    public const float GraceDistance = 1.5f;

    /// <summary>
    /// Arena 8 has no waystone.
    /// </summary>
    private static readonly (int Arena, float X, float Z)[] WaystoneSites = new[]
    {
        (0, -8.0f, -8.0f),
        (1, -10.0f, 8.0f),
        (2, 8.0f, 62.0f),
        (3, -10.0f, 50.0f),
        (4, 10.0f, 8.0f),
        (5, -8.0f, 8.0f),
        (6, 8.0f, 12.0f),
        (7, -8.0f, -8.0f),
        (9, 8.0f, 8.0f),
    };

    /// <summary>
    /// Built once when the type is first used and exposed only through a read-only wrapper.
    /// </summary>
    public static IReadOnlyList<TravelTerminal> All { get; } = Array.AsReadOnly(Build());

    private static TravelTerminal[] Build()
    {
        var all = new List<TravelTerminal>();
        foreach ((int arena, float x, float z) in WaystoneSites)
        {
            // For example, arena 3 gets id 4. A `LinkedArena` of -1 marks a waystone.
            all.Add(new TravelTerminal(1 + arena, TravelTerminalKind.Waystone,
                arena, x, z, -1, DefaultRadius));
        }
        foreach (SpecialRegionDefinition region in SpecialRegionCatalog.All)
        {
            // The region vector's Y serves as Z. The undercroft entrance gets id 108, in arena 0
            // at (45, -63).
            all.Add(new TravelTerminal(100 + region.ArenaIndex, TravelTerminalKind.RegionEntrance,
                region.HostArena, region.EntranceLocal.X, region.EntranceLocal.Y,
                region.ArenaIndex, DefaultRadius));
            all.Add(new TravelTerminal(200 + region.ArenaIndex, TravelTerminalKind.RegionReturn,
                region.ArenaIndex, region.ReturnLocal.X, region.ReturnLocal.Y,
                region.ArenaIndex, DefaultRadius));
        }
        return all.ToArray();
    }

    public static TravelTerminal? Find(int id)
    {
        foreach (TravelTerminal t in All) if (t.Id == id) return t;
        return null;
    }

    public static TravelTerminal? WaystoneOf(int arena)
    {
        foreach (TravelTerminal t in All)
            if (t.Arena == arena && t.Kind == TravelTerminalKind.Waystone) return t;
        return null;
    }

    /// <summary>
    /// At most one terminal, or null.  Player y is ignored by construction.
    /// </summary>
    public static TravelTerminal? At(MultiArenaLayout? world,
        float worldX, float worldZ, float grace = 0f)
    {
        if (world is null) return null;
        TravelTerminal? hit = null;
        float best = float.MaxValue;
        foreach (TravelTerminal t in All)
        {
            if ((uint)t.Arena >= 10) continue;
            Stride.Core.Mathematics.Vector3 p = t.Position(world.ArenaCenters[t.Arena]);
            float dx = worldX - p.X, dz = worldZ - p.Z;
            float d2 = dx * dx + dz * dz;
            float reach = t.Radius + grace;
            // A strict less-than keeps the earlier terminal on an exact tie, so the nearest one in
            // reach wins. With grace 1.5, reach is 4.7 and `d2` must be at most 22.09.
            if (d2 <= reach * reach && d2 < best) { best = d2; hit = t; }
        }
        return hit;
    }
}
