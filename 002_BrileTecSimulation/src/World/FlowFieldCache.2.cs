using System.Collections.Generic;
using System.Numerics;

namespace BrileTec.Simulation.World;

/// <summary>
/// Cache of per-source flow fields, keyed by the source entity id. The cache
/// rebuilds when an agent samples from a field that is stale or unbuilt.
/// </summary>
public sealed class FlowFieldCache
{
    private const int FieldRecheckInterval = 12; // ticks
    private readonly Dictionary<int, FlowField> _fields = new();

    public bool TryGetChaseDirection(NavigationGrid grid, int sourceId, Vector3 sourcePos,
        Vector3 agentPos, int tick, out Vector2 dir)
    {
        dir = Vector2.Zero;
        if (grid is null) return false;

        // Fields are created on first request and kept until Remove or Clear is called.
        if (!_fields.TryGetValue(sourceId, out var field))
        {
            field = new FlowField();
            _fields[sourceId] = field;
        }

        // A field built at tick 100 is rebuilt at tick 112 or later. A new field's BuiltTick can
        // make this subtraction wrap, so unbuilt fields rely on the HasField check instead.
        bool stale = tick - field.BuiltTick >= FieldRecheckInterval;
        if (!field.HasField || stale)
            field.Rebuild(grid, sourcePos.X, sourcePos.Z, tick);

        // The field follows the source position from the last rebuild, which can lag the live
        // position by up to the recheck interval.
        return field.TrySampleDirection(grid, agentPos.X, agentPos.Z, out dir);
    }

    public void Remove(int sourceId) => _fields.Remove(sourceId);
    public void Clear() => _fields.Clear();
}
