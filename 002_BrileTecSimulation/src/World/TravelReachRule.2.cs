namespace BrileTec.Simulation.World;

/// <summary>Pure reachable-arena rule.</summary>
public static class TravelReachRule
{
    private static int Bit(int arena) => 1 << arena;
    public static bool Contains(int mask, int arena) => (uint)arena < 10 && (mask & Bit(arena)) != 0;

    public static int Reachable(
        int startArena,
        Func<int, int, bool> canCross,
        Func<int, bool> canEnterRegion)
    {
        ArgumentNullException.ThrowIfNull(canCross);
        ArgumentNullException.ThrowIfNull(canEnterRegion);
        if ((uint)startArena >= 10)
        {
            return 0;
        }
        // A hidden region uses its host's exits, but the host itself is
        // neither a destination nor pass-through.
        int graphStart = SpecialRegionCatalog.TryGet(startArena, out SpecialRegionDefinition? startRegion)
            ? startRegion!.HostArena
            : startArena;
        // The start arena is marked but never enqueued, so a region's own links are never
        // followed; the host is enqueued only to use its exits.
        int mask = Bit(graphStart) | Bit(startArena);
        var queue = new Queue<int>();
        queue.Enqueue(graphStart);
        while (queue.Count > 0)
        {
            int current = queue.Dequeue();
            foreach (WorldPassage link in WorldPassageCatalog.All)
            {
                // Links run one way; a destination is marked when first reached, so each arena is
                // queued at most once.
                if (link.Source != current || (mask & Bit(link.Destination)) != 0 || !canCross(current, link.Destination))
                {
                    continue;
                }
                mask |= Bit(link.Destination);
                queue.Enqueue(link.Destination);
            }
        }
        // Regions are derived last: they expand exactly one host, never
        // the host's host or another region.
        foreach (SpecialRegionDefinition region in SpecialRegionCatalog.All)
        {
            // Uses the mask after the search, so a region opens only when its host was reached,
            // including the host that served as a hidden start.
            if ((mask & Bit(region.HostArena)) != 0 && canEnterRegion(region.ArenaIndex))
            {
                mask |= Bit(region.ArenaIndex);
            }
        }
        return mask;
    }
}
