/*
 * Places fixed travel terminals by offsets from arena centers, building the catalog once from the
 * authored waystone sites and the special-region catalog. Lookups scan that list linearly, and At
 * returns the closest terminal whose radius plus grace covers a world point.
 */
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.World;

/// <summary>
/// A metadata-identified logical surface terminal. It is deliberately not a
/// BuiltStructurePart: built-wall, roof, foundation, and collider rules must
/// never mistake it for an artifact or an ordinary player object.
/// </summary>
public sealed record TravelTerminal(
    int Id,
    TravelTerminalKind Kind,
    int Arena,
    float LocalX,
    float LocalZ,
    int LinkedArena,
    float Radius = 3.2f)
{
    /// <summary>
    /// Height is always 0.1 whatever the terrain; only X and Z come from the arena center plus the
    /// local offset.
    /// </summary>
    public Vector3 Position(Vector3 center)
        => new(center.X + LocalX, 0.1f, center.Z + LocalZ);
}

public static class TravelTerminalCatalog
{
    public const float DefaultRadius = 3.2f;
    public const float GraceDistance = 1.5f;

    /// Authored fixed sites.
    private static readonly (int Arena, float X, float Z)[] WaystoneSites =
    {
        (0, -8f, -8f), (1, -10f, 8f), (2, 8f, 62f), (3, -10f, 50f),
        (4, 10f, 8f), (5, -8f, 8f), (6, 8f, 12f), (7, -8f, -8f), (9, 8f, 8f)
    };

    public static IReadOnlyList<TravelTerminal> All { get; } = Array.AsReadOnly(Build());

    private static TravelTerminal[] Build()
    {
        var terminals = new List<TravelTerminal>();
        // Waystone ids are 1 plus the arena and their LinkedArena is -1, so site (9, 8, 8) gets id
        // 10.
        foreach (var (arena, x, z) in WaystoneSites)
            terminals.Add(new TravelTerminal(1 + arena, TravelTerminalKind.Waystone, arena, x, z, -1));
        foreach (var region in SpecialRegionCatalog.All)
        {
            // Each region adds a descent in its host arena (id 100 plus the region index) and a
            // return inside the region (id 200 plus it); region 8 gives ids 108 and 208.
            terminals.Add(new TravelTerminal(100 + region.ArenaIndex, TravelTerminalKind.Descent,
                region.HostArena, region.EntranceLocal.X, region.EntranceLocal.Y, region.ArenaIndex));
            terminals.Add(new TravelTerminal(200 + region.ArenaIndex, TravelTerminalKind.Return,
                region.ArenaIndex, region.ReturnLocal.X, region.ReturnLocal.Y, region.ArenaIndex));
        }
        return terminals.ToArray();
    }

    public static TravelTerminal Find(int id)
    {
        foreach (var terminal in All)
            if (terminal.Id == id) return terminal;
        return null;
    }

    public static TravelTerminal WaystoneOf(int arena)
    {
        foreach (var terminal in All)
            if (terminal.Arena == arena && terminal.Kind == TravelTerminalKind.Waystone) return terminal;
        return null;
    }

    public static TravelTerminal At(MultiArenaLayout world, float worldX, float worldZ, float grace = 0f)
    {
        if (world == null) return null;
        TravelTerminal best = null;
        var bestSquared = float.MaxValue;
        foreach (var terminal in All)
        {
            // Skips terminals whose arena would index past ArenaCenters.
            if ((uint)terminal.Arena >= MultiArenaLayout.ArenaCount) continue;
            var position = terminal.Position(world.ArenaCenters[terminal.Arena]);
            var dx = worldX - position.X;
            var dz = worldZ - position.Z;
            var squared = dx * dx + dz * dz;
            // Grace widens every radius: 3.2 plus 1.5 gives limit 4.7, so squared distances up to
            // 22.09 qualify.
            var limit = terminal.Radius + grace;
            // The strict comparison keeps the earlier terminal in list order when two are equally
            // close.
            if (squared > limit * limit || squared >= bestSquared) continue;
            bestSquared = squared;
            best = terminal;
        }
        return best;
    }
}
