/*
 * Tracks a batch of timestamped additions and reports when it should be flushed: once it holds 32
 * items, after 1 second without an addition, or 2 seconds after the first addition.
 */
using System;

namespace BrileTec.Shared.Building;

/// <summary>
/// Shared cadence policy for a short, stateful build run.
/// </summary>
public sealed class BuildBatchWindow
{
    private const int CountLimit = 32;
    private const double IdleSeconds = 1.0, AbsoluteSeconds = 2.0;
    private double _first, _last;

    public int Count { get; private set; }

    public void Add(double now)
    {
        if (Count++ == 0) _first = now;
        _last = now;
    }
    public bool IsDue(double now) => Count > 0 && (
        Count >= CountLimit || now - _last >= IdleSeconds ||
        now - _first >= AbsoluteSeconds);
    public double Remaining(double now) => Count == 0 ? 0 : Math.Max(0,
        Math.Min(IdleSeconds - (now - _last), AbsoluteSeconds - (now - _first)));
    /// <summary>
    /// Only the count is reset; the next Add sees zero and restarts the first-add timestamp.
    /// </summary>
    public void Clear() => Count = 0;
}
