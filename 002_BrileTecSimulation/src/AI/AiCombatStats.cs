using System.Threading;

namespace BrileTec.Simulation.AI;

/// <summary>Immutable observability snapshot of AI combat counters, with one schema shared by every consumer.</summary>
public readonly record struct AiCombatStatsSnapshot(
    long MeleeWindupsStarted,
    long RangedWindupsStarted,
    long RangedWindupsBlockedByWall,
    long ArrowsFired,
    long StandoffHoldTicks,
    long RetreatActivations,
    double EngageDistanceSum,
    long EngageCount,
    long RangedRepositions = 0L,
    long VolleyShots = 0L,
    long RapidShots = 0L,
    long SalvoVolleys = 0L,
    long SpacingQueries = 0L,
    long SpacingNeighbors = 0L,
    long SpacingAdjustments = 0L,
    long ContactPairs = 0L,
    long ContactCorrections = 0L,
    long SpacingWorkTicks = 0L,
    long ContactWorkTicks = 0L,
    double SpacingDeficitSum = 0.0);

/// <summary>
/// Counters for AI combat behaviour: windups, archer fire and squad spacing.
/// </summary>
public sealed class AiCombatStats
{
    /// <summary>Windups that started for a melee swing.</summary>
    public long MeleeWindupsStarted;
    /// <summary>Windups that started for a ranged attack.</summary>
    public long RangedWindupsStarted;
    /// <summary>Ticks on which a ranged windup was denied by the line-of-fire gate.</summary>
    public long RangedWindupsBlockedByWall;
    /// <summary>Authoritative release edges accepted into arrow spawn.</summary>
    public long ArrowsFired;
    /// <summary>Ticks a ranged attacker was held near (standoff) inside its
    /// own attack reach, waiting to fire.</summary>
    public long StandoffHoldTicks;
    /// <summary>Times a ranged attacker went into retreat.</summary>
    public long RetreatActivations;
    /// <summary>Sum of horizontal distance to target at windup start.</summary>
    public double EngageDistanceSum;
    /// <summary>Number of windups started with a valid target.</summary>
    public long EngageCount;
    /// <summary>Times a ranged archer moved to a clear position after being wall-blocked.</summary>
    public long RangedRepositions;
    /// <summary>Shots fired as volley fire.</summary>
    public long VolleyShots;
    /// <summary>Shots fired as rapid fire.</summary>
    public long RapidShots;
    /// <summary>Salvo volleys fired.</summary>
    public long SalvoVolleys;
    /// <summary>Squad spacing neighbor queries this run.</summary>
    public long SpacingQueries;
    /// <summary>Sum of neighbors inspected across those queries.</summary>
    public long SpacingNeighbors;
    /// <summary>Ticks on which the spacing policy added separation.</summary>
    public long SpacingAdjustments;
    /// <summary>Body contact candidate pairs seen.</summary>
    public long ContactPairs;
    /// <summary>Ticks on which contact correction moved any body.</summary>
    public long ContactCorrections;
    /// <summary>Candidate evaluations inside the spacing policy.</summary>
    public long SpacingWorkTicks;
    /// <summary>Candidate comparisons inside contact correction.</summary>
    public long ContactWorkTicks;
    /// <summary>Sum of separation deficits that drove accepted movement.</summary>
    public double SpacingDeficitSum;

    /// <summary>
    /// Every windup, ranged or melee, adds to the engage average, so the mean engage distance is
    /// EngageDistanceSum / EngageCount. Windups at 2.0 and 6.0 give 8.0 / 2 = 4.0. With EngageCount
    /// at 0 there is no average, so check before dividing.
    /// </summary>
    public void RecordWindup(bool ranged, float engageDistance)
    {
        // Exactly one of the two windup counters moves per call, so melee plus ranged windups
        // equals EngageCount as long as only this method changes them.
        if (ranged) RangedWindupsStarted++;
        else MeleeWindupsStarted++;
        EngageDistanceSum += engageDistance;
        // These are plain increments, not Interlocked. Capture reads each field with its own
        // Volatile.Read, so a snapshot is not one atomic view across fields and may show a
        // distance without its count.
        EngageCount++;
    }

    /// <summary>Captures the current counters for UI or benchmark reporting.</summary>
    public AiCombatStatsSnapshot Capture() => new(
        Volatile.Read(ref MeleeWindupsStarted),
        Volatile.Read(ref RangedWindupsStarted),
        Volatile.Read(ref RangedWindupsBlockedByWall),
        Volatile.Read(ref ArrowsFired),
        Volatile.Read(ref StandoffHoldTicks),
        Volatile.Read(ref RetreatActivations),
        Volatile.Read(ref EngageDistanceSum),
        Volatile.Read(ref EngageCount),
        Volatile.Read(ref RangedRepositions),
        Volatile.Read(ref VolleyShots),
        Volatile.Read(ref RapidShots),
        Volatile.Read(ref SalvoVolleys),
        Volatile.Read(ref SpacingQueries),
        Volatile.Read(ref SpacingNeighbors),
        Volatile.Read(ref SpacingAdjustments),
        Volatile.Read(ref ContactPairs),
        Volatile.Read(ref ContactCorrections),
        Volatile.Read(ref SpacingWorkTicks),
        Volatile.Read(ref ContactWorkTicks),
        Volatile.Read(ref SpacingDeficitSum));
}
