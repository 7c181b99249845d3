using System;

namespace BrileTec.Shared.Building;

/// <summary>Required and available amount of one item template for a build plan.</summary>
public sealed record BuildPlanCost(
    int ItemTemplateId,
    int Required,
    int Available);

public sealed record BuildPlanIssue(int ItemIndex, string Reason);

/// <summary>An interior span from StartX to EndX at Z.</summary>
public readonly record struct BuildInteriorSpan(int Z, int StartX, int EndX);

/// <summary>
/// Collects entries and reports when the batch is due: when it is full, has been quiet long enough,
/// or has been open too long.
/// </summary>
public sealed class BuildBatchWindow
{
    private double _first;
    private double _last;
    public int Count { get; private set; }

    public void Add(double now)
    {
        // Only the first entry after a clear sets the opening time; every entry moves the quiet
        // timer forward.
        if (Count++ == 0) _first = now;
        _last = now;
    }

    /// <summary>
    /// Due at 32 entries, after 1 second without new entries, or 2 seconds after the first entry,
    /// whichever comes first.
    /// </summary>
    public bool IsDue(double now) =>
        Count > 0 && (Count >= 32 ||
            now - _last >= 1 ||
            now - _first >= 2);

    /// <summary>
    /// Time until the sooner of the quiet and open limits; entries at t=0 and t=1.5 give min(1 -
    /// 0.2, 2 - 1.7) = 0.3 at t=1.7.
    /// </summary>
    public double Remaining(double now) => Count == 0 ? 0 : Math.Max(
        0,
        Math.Min(1 - (now - _last),
            2 - (now - _first)));

    /// <summary>
    /// The timestamps are left as they are; the next Add resets them.
    /// </summary>
    public void Clear() => Count = 0;
}
