using System.Numerics;
using BrileTec.Shared.GameData;

namespace BrileTec.Simulation.AI;

/// <summary>
/// The situation a creature weighs when it chooses a stance.
/// </summary>
public readonly struct EngagementFacts
{
    public readonly float HealthRatio;
    public readonly float DistanceToThreat;
    public readonly float AttackRange;
    public readonly float SpeedRatio;
    public readonly int NearbyAllyCount;
    public readonly float Courage;
    public readonly float BaseFleeLine;
    public readonly bool EscapeBlocked;
    public readonly bool NeverFlee;
    public readonly float FearScale;

    public EngagementFacts(float healthRatio, float distanceToThreat, float attackRange, float speedRatio, int nearbyAllyCount, float courage, float baseFleeLine, bool escapeBlocked, bool neverFlee)
        : this(healthRatio, distanceToThreat, attackRange, speedRatio, nearbyAllyCount, courage, baseFleeLine, escapeBlocked, neverFlee, fearScale: 1f)
    {
    }

    public EngagementFacts(
        float healthRatio,
        float distanceToThreat,
        float attackRange,
        float speedRatio,
        int nearbyAllyCount,
        float courage,
        float baseFleeLine,
        bool escapeBlocked,
        bool neverFlee,
        float fearScale)
    { HealthRatio = healthRatio; DistanceToThreat = distanceToThreat; AttackRange = attackRange; SpeedRatio = speedRatio; NearbyAllyCount = nearbyAllyCount; Courage = courage; BaseFleeLine = baseFleeLine; EscapeBlocked = escapeBlocked; NeverFlee = neverFlee; FearScale = fearScale; }
}

/// <summary>
/// Chooses a creature's stance: it commits while its health stays above a
/// flee line set by courage and nearby allies, and otherwise flees, retreats
/// while fighting, or goes all in when cornered.
/// </summary>
public static class EngagementPlanner
{
    /// <summary>
    /// Flee line used when the facts give none.
    /// </summary>
    public const float DefaultBaseFleeLine = 0.35f;

    public const float AllyCourageRadius = 7f;
    private const float CouragePerAlly = 0.06f;
    private const float MaxAllyCourageBonus = 0.30f;
    private const float EscapeSpeedMargin = 1.05f;
    private const float HysteresisBand = 0.05f;
    private const float AdjacentRangeFactor = 1.5f;

    /// <summary>
    /// Selects a stance for a creature with no earlier stance.
    /// </summary>
    public static CreatureStance Select(in EngagementFacts f) => Select(f, default(CreatureStance));

    /// <summary>
    /// Selects a stance; while the creature is already fleeing, retreating or
    /// all in, the flee line is widened by a fixed hysteresis band.
    /// </summary>
    public static CreatureStance Select(in EngagementFacts f, CreatureStance previousStance)
    {
        if (f.NeverFlee) return CreatureStance.Commit;

        // Each ally adds 0.06 courage, capped at 0.30, which five allies reach.
        float ally = Math.Min(f.NearbyAllyCount * CouragePerAlly, MaxAllyCourageBonus);
        float courage = f.Courage + ally;
        // The floor keeps the division below finite and positive even for zero or negative
        // courage.
        if (courage < 0.01f) courage = 0.01f;
        float baseFleeLine = f.BaseFleeLine > 0f ? f.BaseFleeLine : DefaultBaseFleeLine;
        // A fear scale can only lower the flee line, never raise it.
        float thresholdScale = f.FearScale > 0f ? Math.Min(f.FearScale, 1f) : 1f;
        // Example: base 0.35 with courage 1.0 and three allies gives 0.35 / 1.18 ≈ 0.30, and fear
        // scale 0.5 halves that to ≈ 0.15.
        float fleeLine = baseFleeLine / courage * thresholdScale;

        // Once the creature has left Commit, health must clear the line by 0.05 more to return, so
        // it does not flip stances every tick near the line.
        float threshold = previousStance is CreatureStance.Flee or CreatureStance.FightingRetreat or CreatureStance.DesperateAllIn
            ? fleeLine + HysteresisBand
            : fleeLine;
        // Health exactly on the threshold does not commit.
        if (f.HealthRatio > threshold)
            return CreatureStance.Commit;

        // The creature flees only when it is at least 5% faster and its path is open.
        bool canEscape = f.SpeedRatio >= EscapeSpeedMargin && !f.EscapeBlocked;
        if (canEscape)
            return CreatureStance.Flee;
        // A blocked escape always ends in all in; otherwise all in needs the threat within 1.5
        // attack ranges.
        bool cornered = f.DistanceToThreat <= f.AttackRange * AdjacentRangeFactor || f.EscapeBlocked;
        return cornered ? CreatureStance.DesperateAllIn : CreatureStance.FightingRetreat;
    }
}
