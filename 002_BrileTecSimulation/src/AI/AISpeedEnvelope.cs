using CombatCore.Animation;

namespace BrileTec.Simulation.AI;

/// <summary>
/// World-unit speed caps for simulation-driven agents (AI, boss mechanics,
/// owner-issued orders, splash knockback). The caps are tied to the player's
/// base WALK speed via the one movement budget, so no agent can off-pace a
/// dodging archer AND the budget stays a single knob (design intent: player
/// movement and combat speed are linked and tune with combat speed).
/// </summary>
internal static class AiSpeedEnvelope
{
    /// <summary>Move caps as ratios of the player's base walk speed.</summary>
    public const float WalkCapRatio = 1.1f;
    /// <summary>
    /// The ratios must stay ordered walk &lt; sprint &lt; absolute; ClampTargetSpeed reads only the
    /// walk and sprint caps.
    /// </summary>
    public const float SprintCapRatio = 1.35f;
    public const float AbsoluteCapRatio = 1.4f;

    /// <summary>Authored (pre-scaling) per-agent move speed ceiling.</summary>
    public const float MaxAuthoredMoveSpeed = 11f;

    /// <summary>The player's base walk speed, in control units/sec, after the
    /// one combat-tempo budget.</summary>
    public static float PlayerWalkWorldSpeed()
        => CombatTempoTuning.ScaleMovementSpeed(PlayerMovementTuning.ResolveBaseMoveSpeed(), false);

    public static float WalkCap() => PlayerWalkWorldSpeed() * WalkCapRatio;

    public static float SprintCap() => PlayerWalkWorldSpeed() * SprintCapRatio;

    public static float AbsoluteCap() => PlayerWalkWorldSpeed() * AbsoluteCapRatio;

    /// <summary>
    /// Clamps a chaser's target speed. A chaser whose raw walk speed exceeds
    /// the walk cap is throttled proportionally, and the result never exceeds
    /// the sprint cap.
    /// </summary>
    public static float ClampTargetSpeed(float targetSpeed, float rawWalkSpeed)
    {
        // Zero, negative, NaN and infinite targets all collapse to a standstill, so no invalid
        // speed reaches movement.
        if (!float.IsFinite(targetSpeed) || targetSpeed <= 0f)
        {
            return 0f;
        }

        float walkCap = WalkCap();
        if (rawWalkSpeed > walkCap)
        {
            // Proportional throttle: with a walk cap of 5 and a raw walk of 10, a target of 8
            // becomes 4. A NaN, zero or negative raw speed fails the test and is not throttled.
            targetSpeed *= walkCap / rawWalkSpeed;
        }

        // The sprint cap applies after the throttle, so it bounds every non-zero result.
        return MathF.Min(targetSpeed, SprintCap());
    }
}
