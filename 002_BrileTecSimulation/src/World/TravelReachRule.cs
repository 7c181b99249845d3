namespace BrileTec.Simulation.World;

/// <summary>
/// Pure reachability over the fixed metric graph and special-region hosts.
/// Transitions never reroll: the catalog is authored, while non-transit
/// traversal is still evaluated by the caller on every call.
/// </summary>
public static class TravelReachRule
{
    /// <summary>
    /// Returns a bitmask with bit i set for arena i, so it holds at most 32 arenas. An out-of-range
    /// start returns 0.
    /// </summary>
    public static int Reachable(int startArena, Func<int, int, bool> canCross, Func<int, bool> canEnterRegion)
    {
        ArgumentNullException.ThrowIfNull(canCross);
        ArgumentNullException.ThrowIfNull(canEnterRegion);
        if ((uint)startArena >= MultiArenaLayout.ArenaCount) return 0;

        // A start inside a special region searches the passage graph from its host.
        var startGraphArena = SpecialRegionCatalog.TryGet(startArena, out var special)
            ? special.HostArena : startArena;
        var mask = Bit(startGraphArena) | Bit(startArena);
        var queue = new Queue<int>();
        queue.Enqueue(startGraphArena);
        while (queue.Count > 0)
        {
            var from = queue.Dequeue();
            foreach (var passage in WorldPassageCatalog.All)
            {
                // Arenas already reached are skipped before canCross is consulted.
                if (passage.Source != from || (mask & Bit(passage.Destination)) != 0
                    || !canCross(from, passage.Destination))
                    continue;
                mask |= Bit(passage.Destination);
                queue.Enqueue(passage.Destination);
            }
        }
        // Regions are added in a single pass after the search, and only when their host was
        // reached. Passages leaving a region arena are never followed.
        foreach (var region in SpecialRegionCatalog.All)
        {
            if ((mask & Bit(region.HostArena)) != 0 && canEnterRegion(region.ArenaIndex))
                mask |= Bit(region.ArenaIndex);
        }
        return mask;
    }

    public static bool Contains(int mask, int arena)
        => (uint)arena < MultiArenaLayout.ArenaCount && (mask & Bit(arena)) != 0;

    private static int Bit(int arena) => 1 << arena;
}
