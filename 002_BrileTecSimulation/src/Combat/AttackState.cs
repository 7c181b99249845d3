/*
 * Runs a per-entity attack cycle timed in simulation ticks: Steady, then Preparing (windup),
 * Strike, Recovery, and back to Steady. A caller starts a cycle with BeginAttack, checks
 * ShouldTransition each tick, and calls TransitionToNextPhase when it returns true. Phase lengths
 * come from fixed factory values or from splitting one cycle length with ComputePhaseTicks.
 * Reaching Steady, at the end of a cycle or through TryInterrupt during windup, clears the target,
 * direction, captured spec and sub-strike data. A separate static map turns each attack style into
 * a telegraph profile.
 */
using System;
using System.Numerics;
using CombatCore.Animation;

namespace BrileTec.Simulation.Combat;

/// <summary>
/// This is a mutable struct, so its methods only change the stored instance when called on a
/// variable, a field, an array element or a ref; calling them on a copy loses the change.
/// </summary>
public struct AttackStateComponent
{
    public AttackPhase CurrentPhase;
    /// <summary>
    /// Elapsed time for every phase check is measured from this tick, and each phase change resets
    /// it.
    /// </summary>
    public int PhaseStartTick;
    /// <summary>
    /// These three durations are in ticks; the Repositioning phase reuses RecoveryTicks for both
    /// its timeout and its progress.
    /// </summary>
    public int WindupTicks;
    public int StrikeTicks;
    public int RecoveryTicks;
    public Vector3 AttackDirection;
    public int LockedTargetId;
    public CombatAnimationPreset ActiveAttackPreset;
    public AttackStyleId ActiveStyle;

    public AttackSpec CapturedSpec;

    // Plunge commit fields (slam)
    public float PlungeDamageMultiplier;
    /// <summary>
    /// PlungeDamageMultiplier and this override are reset only by BeginAttack, so their values stay
    /// in place through Steady until the next attack starts.
    /// </summary>
    public float PlungeRadiusOverride;
    public float PlungeSkillOutputMultiplier;
    public int PlungeSourceSkillId;
    public AttackModifierId ActiveModifier;
    /// <summary>
    /// SuppressMeleeStrike, RangedShot, DrawMoveTicks and ActiveModifier are also cleared only in
    /// BeginAttack, not when the cycle ends.
    /// </summary>
    public bool SuppressMeleeStrike;

    // Ranged shot fields
    public bool RangedShot;
    public short DrawMoveTicks;

    // Multi-strike sub-timing
    public byte SubStrikesRemaining;
    public int NextSubStrikeTick;
    public float SubStrikeAreaScale;

    /// <summary>
    /// This gives a 25-tick cycle (10 + 5 + 10); ActiveStyle stays at its default value.
    /// </summary>
    public static AttackStateComponent Default => new AttackStateComponent
    {
        CurrentPhase = AttackPhase.Steady,
        PhaseStartTick = 0,
        WindupTicks = 10,
        StrikeTicks = 5,
        RecoveryTicks = 10,
        AttackDirection = Vector3.Zero,
        LockedTargetId = 0,
        ActiveAttackPreset = CombatAnimationPreset.PlayerMelee,
        PlungeDamageMultiplier = 1.0f,
        PlungeRadiusOverride = 0f,
        PlungeSkillOutputMultiplier = 1f,
        PlungeSourceSkillId = 0
    };

    /// <summary>
    /// This gives a 15-tick cycle (6 + 3 + 6).
    /// </summary>
    public static AttackStateComponent CreateFast() => new AttackStateComponent
    {
        CurrentPhase = AttackPhase.Steady,
        PhaseStartTick = 0,
        WindupTicks = 6,
        StrikeTicks = 3,
        RecoveryTicks = 6,
        AttackDirection = Vector3.Zero,
        LockedTargetId = 0,
        ActiveAttackPreset = CombatAnimationPreset.PlayerMelee,
        PlungeDamageMultiplier = 1.0f,
        PlungeRadiusOverride = 0f,
        PlungeSkillOutputMultiplier = 1f,
        PlungeSourceSkillId = 0
    };

    /// <summary>
    /// Creates an attack state whose total cycle is <paramref name="cycleTicks"/>,
    /// split into windup/strike/recovery by the given ratios.
    /// </summary>
    public static AttackStateComponent CreateFromCycleTicks(int cycleTicks, float windupRatio = 0.35f, float strikeRatio = 0.15f)
    {
        // The floor of 3 lets each of the three phases get at least one tick.
        cycleTicks = Math.Max(3, cycleTicks);
        // With the default ratios, a 40-tick cycle gives a windup of round(14) = 14, a strike of
        // round(6) = 6 and a recovery of 20.
        ComputePhaseTicks(cycleTicks, windupRatio, strikeRatio, out int windup, out int strike, out int recovery);
        return new AttackStateComponent
        {
            CurrentPhase = AttackPhase.Steady,
            PhaseStartTick = 0,
            WindupTicks = windup,
            StrikeTicks = strike,
            RecoveryTicks = recovery,
            AttackDirection = Vector3.Zero,
            LockedTargetId = 0,
            ActiveAttackPreset = CombatAnimationPreset.PlayerMelee,
            PlungeDamageMultiplier = 1.0f,
            PlungeRadiusOverride = 0f,
            PlungeSkillOutputMultiplier = 1f,
            PlungeSourceSkillId = 0
        };
    }

    /// <summary>
    /// BeginAttack does not check CanAttack, so calling it mid-cycle restarts windup from
    /// currentTick. Phase durations are left unchanged.
    /// </summary>
    public void BeginAttack(int currentTick, Vector3 direction, int targetId = 0, CombatAnimationPreset attackPreset = CombatAnimationPreset.PlayerMelee, AttackStyleId styleId = AttackStyleId.Slash)
    {
        CurrentPhase = AttackPhase.Preparing;
        PhaseStartTick = currentTick;
        AttackDirection = direction;
        LockedTargetId = targetId;
        ActiveAttackPreset = attackPreset;
        ActiveStyle = styleId;
        // Every per-attack field is reset so that values from the previous attack, such as plunge
        // multipliers or sub-strike counts, do not leak into this one.
        CapturedSpec = default;
        SuppressMeleeStrike = false;
        ActiveModifier = default;
        RangedShot = false;
        DrawMoveTicks = 0;
        SubStrikesRemaining = 0;
        NextSubStrikeTick = 0;
        SubStrikeAreaScale = 0;
        PlungeDamageMultiplier = 1f;
        PlungeRadiusOverride = 0f;
        PlungeSkillOutputMultiplier = 1f;
        PlungeSourceSkillId = 0;
    }

    /// <summary>
    /// The result is negative if currentTick is earlier than PhaseStartTick, which delays the
    /// transition.
    /// </summary>
    public int GetElapsedTicks(int currentTick) => currentTick - PhaseStartTick;

    /// <summary>
    /// Steady always returns false, so only BeginAttack can start a cycle. A phase with zero ticks
    /// is ready on the same tick it starts.
    /// </summary>
    public bool ShouldTransition(int currentTick)
    {
        int elapsed = GetElapsedTicks(currentTick);
        
        return CurrentPhase switch
        {
            AttackPhase.Preparing => elapsed >= WindupTicks,
            AttackPhase.Strike => elapsed >= StrikeTicks,
            AttackPhase.Recovery => elapsed >= RecoveryTicks,
            AttackPhase.Repositioning => elapsed >= RecoveryTicks,
            _ => false
        };
    }

    /// <summary>
    /// This method advances exactly one phase per call and does not check ShouldTransition. Calling
    /// it while Steady keeps the phase Steady but moves PhaseStartTick and clears the fields.
    /// </summary>
    public void TransitionToNextPhase(int currentTick)
    {
        AttackPhase nextPhase = CurrentPhase switch
        {
            AttackPhase.Preparing => AttackPhase.Strike,
            AttackPhase.Strike => AttackPhase.Recovery,
            AttackPhase.Recovery => AttackPhase.Steady,
            AttackPhase.Repositioning => AttackPhase.Steady,
            _ => AttackPhase.Steady
        };

        CurrentPhase = nextPhase;
        // The next phase is timed from currentTick, not from when the previous phase was due, so
        // any ticks a late call overshoots are dropped.
        PhaseStartTick = currentTick;

        // Clear transient free-input data when attack cycle completes
        if (CurrentPhase == AttackPhase.Steady)
        {
            // ActiveStyle, RangedShot, ActiveModifier and the plunge damage and radius values are
            // not cleared here.
            AttackDirection = Vector3.Zero;
            LockedTargetId = 0;
            ActiveAttackPreset = CombatAnimationPreset.PlayerMelee;
            CapturedSpec = default;
            SubStrikesRemaining = 0;
            NextSubStrikeTick = 0;
            SubStrikeAreaScale = 0;
            PlungeSkillOutputMultiplier = 1f;
            PlungeSourceSkillId = 0;
        }
    }

    /// <summary>
    /// Only the windup can be cancelled; in Strike, Recovery or Steady the call returns false and
    /// leaves the state untouched.
    /// </summary>
    public bool TryInterrupt(int currentTick)
    {
        if (CurrentPhase != AttackPhase.Preparing)
            return false;

        CurrentPhase = AttackPhase.Steady;
        PhaseStartTick = currentTick;
        AttackDirection = Vector3.Zero;
        LockedTargetId = 0;
        ActiveAttackPreset = CombatAnimationPreset.PlayerMelee;
        CapturedSpec = default;
        SubStrikesRemaining = 0;
        NextSubStrikeTick = 0;
        SubStrikeAreaScale = 0;
        PlungeSkillOutputMultiplier = 1f;
        PlungeSourceSkillId = 0;
        return true;
    }

    public bool CanAttack => CurrentPhase == AttackPhase.Steady;
    /// <summary>
    /// Repositioning counts as neither attacking nor able to attack.
    /// </summary>
    public bool IsAttacking => CurrentPhase is AttackPhase.Preparing or AttackPhase.Strike or AttackPhase.Recovery;
    public int TotalAttackDuration => WindupTicks + StrikeTicks + RecoveryTicks;
    /// <summary>
    /// For example, a 25-tick cycle at a tick rate of 60 gives 60 / 25 = 2.4 attacks per second.
    /// </summary>
    public float AttacksPerSecond(int tickRate) => TotalAttackDuration > 0 ? tickRate / (float)TotalAttackDuration : 0f;

    /// <summary>
    /// Progress is elapsed divided by the phase duration, clamped to 0–1. Steady divides by 1, so
    /// it reads 1 after one tick, and a zero-length phase reports 1.
    /// </summary>
    public float GetPhaseProgress(int currentTick)
    {
        int elapsed = GetElapsedTicks(currentTick);
        int duration = CurrentPhase switch
        {
            AttackPhase.Preparing => WindupTicks,
            AttackPhase.Strike => StrikeTicks,
            AttackPhase.Recovery => RecoveryTicks,
            AttackPhase.Repositioning => RecoveryTicks,
            _ => 1
        };
        return duration > 0 ? Math.Clamp(elapsed / (float)duration, 0f, 1f) : 1f;
    }

    internal static void ComputePhaseTicks(
        int cycleTicks,
        float windupRatio,
        float strikeRatio,
        out int windupTicks,
        out int strikeTicks,
        out int recoveryTicks)
    {
        // The ratios are clamped first, so out-of-range inputs cannot produce negative or
        // oversized phases.
        windupRatio = Math.Clamp(windupRatio, 0.1f, 0.8f);
        strikeRatio = Math.Clamp(strikeRatio, 0.05f, 0.6f);
        // The combined ratio is capped at 0.9 to leave recovery about a tenth of the cycle; for
        // example, 0.8 and 0.6 scale by 0.9/1.4 to about 0.514 and 0.386.
        if (windupRatio + strikeRatio > 0.9f)
        {
            float scale = 0.9f / (windupRatio + strikeRatio);
            windupRatio *= scale;
            strikeRatio *= scale;
        }
        // Rounding can drop a phase to 0, so each is floored at 1; for example, cycleTicks 3 at
        // 0.35 and 0.15 gives a windup of 1, a strike of round(0.45) = 0 raised to 1, and a
        // recovery of 1.
        windupTicks = Math.Max(1, (int)MathF.Round(cycleTicks * windupRatio));
        strikeTicks = Math.Max(1, (int)MathF.Round(cycleTicks * strikeRatio));
        recoveryTicks = cycleTicks - windupTicks - strikeTicks;
        // When recovery would be under one tick, the shortfall is taken from windup first and then
        // from strike, never pushing either below 1. For example, cycle 4 with the scaled ratios
        // above gives 2, 2, 0; the windup drops to 1 and recovery becomes 1.
        if (recoveryTicks < 1)
        {
            int overflow = 1 - recoveryTicks;
            int removeFromWindup = Math.Min(overflow, windupTicks - 1);
            windupTicks -= removeFromWindup;
            overflow -= removeFromWindup;
            if (overflow > 0)
            {
                int removeFromStrike = Math.Min(overflow, strikeTicks - 1);
                strikeTicks -= removeFromStrike;
                overflow -= removeFromStrike;
            }
            recoveryTicks = cycleTicks - windupTicks - strikeTicks;
            // For cycleTicks below 3, this floor makes the three phases add up to more than
            // cycleTicks.
            if (recoveryTicks < 1)
                recoveryTicks = 1;
        }
    }
}

/// <summary>
/// Maps each attack style to its telegraph profile.
/// </summary>
public static class AttackTelegraphProfileExtensions
{
    /// <summary>
    /// Styles not listed here fall back to LateralSweep, the same profile as Slash.
    /// </summary>
    public static AttackTelegraphProfile Resolve(AttackStyleId id) => id switch
    {
        AttackStyleId.Slash    => AttackTelegraphProfile.LateralSweep,
        AttackStyleId.Thrust   => AttackTelegraphProfile.ForwardStab,
        AttackStyleId.Cleave   => AttackTelegraphProfile.HeavyChop,
        AttackStyleId.Sweep    => AttackTelegraphProfile.WideArc,
        AttackStyleId.Spin     => AttackTelegraphProfile.Encircle,
        AttackStyleId.Pommel   => AttackTelegraphProfile.ShortPop,
        AttackStyleId.Standard => AttackTelegraphProfile.MediumSwing,
        AttackStyleId.Lunge    => AttackTelegraphProfile.PolearmDrive,
        AttackStyleId.Skewer   => AttackTelegraphProfile.SpearOverhead,
        AttackStyleId.Plunge   => AttackTelegraphProfile.GroundPlunge,
        _                      => AttackTelegraphProfile.LateralSweep,
    };
}
