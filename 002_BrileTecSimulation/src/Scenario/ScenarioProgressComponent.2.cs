using System;
using System.Collections.Generic;

namespace BrileTec.Simulation.Scenario;

/// <summary>
/// Per-player scenario memory: flags and fire gates for decision points.
/// </summary>
public sealed class ScenarioProgressComponent
{
    /// <summary>Lore flags (setFlag / clearFlag effects, conditions on flag:&lt;name&gt;).</summary>
    public HashSet<string> Flags { get; } = new(StringComparer.Ordinal);

    /// <summary>decisionPointId -&gt; simulation tick of the last fire (offer shown).</summary>
    public Dictionary<int, int> LastFiredTick { get; } = new();

    /// <summary>
    /// Clearing the fire gates re-arms once-per-player points.
    /// </summary>
    public void Reset()
    {
        Flags.Clear();
        LastFiredTick.Clear();
    }
}
