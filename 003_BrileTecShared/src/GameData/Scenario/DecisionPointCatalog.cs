using System.Collections.Generic;
using System.Linq;

namespace BrileTec.Shared.GameData.Scenario;

/// <summary>
/// The loaded decision points, kept in offer order (Priority descending, then Id). Revision names
/// the authored content; Generation rises on every replacement, so an answer to a prompt opened
/// under older content can be refused.
/// </summary>
public sealed class DecisionPointCatalog
{
    public static DecisionPointCatalog Shared { get; } = new();

    private readonly object _gate = new();
    private IReadOnlyDictionary<int, DecisionPointDefinition> _points = new Dictionary<int, DecisionPointDefinition>();

    public IReadOnlyDictionary<int, DecisionPointDefinition> Points => _points;
    public int Count => _points.Count;
    public string Revision { get; private set; } = string.Empty;
    public int Generation { get; private set; }

    public bool TryGet(int id, out DecisionPointDefinition point)
    {
        if (_points.TryGetValue(id, out var found))
        {
            point = found;
            return true;
        }
        point = null!;
        return false;
    }

    /// <summary>Swaps in a new set of points; a repeated id keeps the last row.</summary>
    public void Replace(IEnumerable<DecisionPointDefinition> points, string revision)
    {
        var ordered = new Dictionary<int, DecisionPointDefinition>();
        foreach (var point in (points ?? Enumerable.Empty<DecisionPointDefinition>())
                     .Where(p => p is not null)
                     .OrderByDescending(p => p.Priority)
                     .ThenBy(p => p.Id))
        {
            ordered[point.Id] = point;
        }
        lock (_gate)
        {
            _points = ordered;
            Revision = revision ?? string.Empty;
            Generation++;
        }
    }
}
