using System.Numerics;
using BrileTec.Shared.Navigation;

namespace BrileTec.Simulation.World;

/// <summary>
/// Keyed by source entity ID; rebuilds a FlowField when the grid or its topology revision
/// changes, when the goal cell changes and an interval has elapsed, or to retry a failed build.
/// </summary>
public sealed class FlowFieldCache
{
    /// <summary>
    /// In ticks. With the last attempt at tick 100, a goal that changes cell at 105 keeps the old
    /// field until tick 112.
    /// </summary>
    private const int FieldRecheckInterval = 12;

    private readonly Dictionary<int, Entry> _fields = new();
    private readonly List<int> _expiredSources = new();

    private sealed class Entry
    {
        public NavigationGrid? Grid;
        public long TopologyRevision;
        public (int X, int Z) SourceCell;
        public int AttemptTick;
        public readonly FlowField Field = new();
    }

    internal int CachedSourceCount => _fields.Count;

    /// <summary>Number of lifetime field builds, including failed source snaps.</summary>
    public long RebuildCount { get; private set; }

    /// <summary>Builds that could not snap the source to walkable space.</summary>
    public long FailedRebuildCount { get; private set; }

    /// <summary>Chase sampling calls served by an existing cache entry.</summary>
    public long CacheHitCount { get; private set; }

    public bool TryGetChaseDirection(
        NavigationGrid grid, int sourceId, Vector3 sourcePos, Vector3 agentPos, int tick, out Vector2 dir)
    {
        dir = Vector2.Zero;
        // Non-finite positions are rejected before any grid conversion or cache entry is created.
        if (grid is null ||
            !float.IsFinite(sourcePos.X) ||
            !float.IsFinite(sourcePos.Z) ||
            !float.IsFinite(agentPos.X) ||
            !float.IsFinite(agentPos.Z))
        {
            return false;
        }

        long topologyRevision = grid.CaptureTopologyRevision();
        (int sourceX, int sourceZ) = grid.WorldToGrid(sourcePos.X, sourcePos.Z);
        if (!_fields.TryGetValue(sourceId, out Entry? entry))
        {
            // A new entry has a null Grid, so the reference check below always forces its first
            // build.
            entry = new Entry();
            _fields[sourceId] = entry;
        }

        bool buildersChanged = !ReferenceEquals(entry.Grid, grid) ||
                              entry.TopologyRevision != topologyRevision;
        bool cellChanged = entry.SourceCell.X != sourceX || entry.SourceCell.Z != sourceZ;
        // A tick earlier than the last attempt forces a rebuild, so the elapsed-interval test
        // never sees a negative gap.
        bool tickWentBackwards = tick < entry.AttemptTick;
        // The long cast keeps the subtraction from overflowing when the two ticks are far apart.
        bool intervalElapsed = (long)tick - entry.AttemptTick >= FieldRecheckInterval;
        // A failed build is retried on either a cell change or an elapsed interval. A working
        // field needs both.
        bool retryFailedBuild = !entry.Field.HasField && (cellChanged || intervalElapsed);
        if (buildersChanged || tickWentBackwards || (cellChanged && intervalElapsed) || retryFailedBuild)
        {
            entry.Grid = grid;
            entry.TopologyRevision = topologyRevision;
            entry.SourceCell = (sourceX, sourceZ);
            entry.AttemptTick = tick;
            // The rebuild runs even when the source cannot be snapped. HasField then stays false
            // and sampling returns false.
            entry.Field.Rebuild(grid, sourcePos.X, sourcePos.Z, tick);
            RebuildCount++;
            if (!entry.Field.HasField)
            {
                FailedRebuildCount++;
            }
        }
        else
        {
            CacheHitCount++;
        }

        return entry.Field.TrySampleDirection(grid, agentPos.X, agentPos.Z, out dir);
    }

    public void Remove(int sourceId) => _fields.Remove(sourceId);

    /// <summary>
    /// Removes every cached field whose source is not in the given live set.
    /// </summary>
    internal void RetainSources(IReadOnlySet<int> sourceIds)
    {
        // The list is reused across calls. Clearing it first leaves only this call's expired ids.
        _expiredSources.Clear();
        foreach (int sourceId in _fields.Keys)
        {
            if (!sourceIds.Contains(sourceId))
            {
                _expiredSources.Add(sourceId);
            }
        }

        foreach (int sourceId in _expiredSources)
        {
            _fields.Remove(sourceId);
        }
    }

    public void Clear()
    {
        _fields.Clear();
        _expiredSources.Clear();
    }
}
