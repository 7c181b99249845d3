using System;
using System.Numerics;
using CombatCore.Animation;

namespace BrileTec.Simulation.Combat;

/// <summary>
/// Attack state tracking (server-authoritative).
/// Manages attack phases and timing.
/// </summary>
public struct AttackStateComponent
{
    /// <summary>
    /// Current phase of the attack.
    /// </summary>
    public AttackPhase CurrentPhase;

    /// <summary>
    /// Tick when the current phase started.
    /// </summary>
    public int PhaseStartTick;

    /// <summary>
    /// Swing counter; incremented each time an attack begins.
    /// </summary>
    public int AttackSequence;

    /// <summary>
    /// Windup phase duration in ticks.
    /// </summary>
    public int WindupTicks;

    /// <summary>
    /// Strike phase duration in ticks.
    /// </summary>
    public int StrikeTicks;

    /// <summary>
    /// Recovery phase duration in ticks.
    /// </summary>
    public int RecoveryTicks;

    /// <summary>
    /// Attack direction (locked at swing phase entry).
    /// </summary>
    public Vector3 AttackDirection;

    /// <summary>
    /// Target entity ID (locked at swing phase entry).
    /// </summary>
    public int LockedTargetId;

    /// <summary>
    /// Cross-layer combat animation preset used by this attack state.
    /// Simulation remains headless; animation adapters consume this value from snapshots/state.
    /// </summary>
    public CombatAnimationPreset ActiveAttackPreset;

    /// <summary>
    /// Style id for the active attack, set when the attack begins
    /// (defaults to <see cref="AttackStyleId.Slash"/>).
    /// </summary>
    public AttackStyleId ActiveStyle;

    /// <summary>
    /// Per-swing capture pinned at swing-phase entry. Default-constructed
    /// (Kind == None) on re-aim swings and on entities that never swing melee.
    /// Downstream melee/sweep/plunge systems consume this payload in the
    /// dual-read step before falling back to live equipment lookup.
    /// </summary>
    public AttackSpec CapturedSpec;

    /// <summary>
    /// Hook: plunge impact damage multiplier override. Default 1.0 = no override.
    /// </summary>
    public float PlungeDamageMultiplier;

    /// <summary>
    /// Hook: plunge hit radius override (meters). Default 0 = no override.
    /// </summary>
    public float PlungeRadiusOverride;

    /// <summary>
    /// Skill damage policy for a current Plunge implementation. The selected
    /// skill's original output is the normal basis; per-step impact adds this
    /// multiplier, including a separate central target and radial splash.
    /// </summary>
    public float PlungeSkillOutputMultiplier;

    /// <summary>Declared skill for an aerial Plunge basis snapshot; 0 = weapon Plunge.</summary>
    public int PlungeSourceSkillId;

    /// <summary>
    /// Explicit modifier this attack was started with. Travels through entry,
    /// resolution, VFX, and animation — no out-of-band state machine lookup.
    /// </summary>
    public AttackModifierId ActiveModifier;

    /// <summary>
    /// Plunge keeps gravity/aerial movement through the declared impact tick,
    /// but its legacy melee shape and generic ground hit are suppressed.
    /// Plunge skill IR / SkillDamage owns Plunge damage.
    /// </summary>
    public bool SuppressMeleeStrike;

    /// <summary>
    /// True only for a bow shot that passed capture + releaseAllowed and has its
    /// targeting/arrow fixed for the life of this swing. While false the player
    /// is drawing: locomotion keeps the Draw-preset animation but may still move
    /// (MeleeAttackIntent deliberately skips is-attacking movement suppress for
    /// ranged). Melee swings leave this false. Release fires when it becomes true.
    /// </summary>
    public bool RangedShot;

    /// <summary>
    /// Ticks of draw-pose movement for a bow shot; reset when an attack begins.
    /// </summary>
    public short DrawMoveTicks;

    /// <summary>
    /// Remaining frames of a multi-frame AoE attack (e.g. Vireo = 3). Decremented and
    /// a damage pass emitted each time NextSubStrikeTick is reached; 0 once exhausted.
    /// Per-swing state, cleared on the return to steady like the capture spec.
    /// </summary>
    public byte SubStrikesRemaining;

    /// <summary>
    /// Next tick a multi-frame strike's damage pass should be emitted. Seeded at
    /// first-Strike entry as StrikeStartTick + StrikeTicks + 1 (so the first pass
    /// isn't synchronous with phase entry) and bumped by the declared interval at
    /// each pass. Only read while SubStrikesRemaining > 0.
    /// </summary>
    public int NextSubStrikeTick;

    /// <summary>
    /// Area-size scale for the remaining passes of a multi-frame strike.
    /// 0 = uninitialized (defaults to 1). Per-swing state, cleared on the return
    /// to steady like the one-shot overrides.
    /// </summary>
    public float SubStrikeAreaScale;

    /// <summary>Default state with steady phase, no attack active.</summary>
    public static AttackStateComponent Default => new()
    {
        CurrentPhase = AttackPhase.Steady,
        PhaseStartTick = 0,
        WindupTicks = 10,
        StrikeTicks = 5,
        RecoveryTicks = 10,
        AttackDirection = Vector3.Zero,
        LockedTargetId = 0,
        ActiveAttackPreset = CombatAnimationPreset.LightAttack,
        PlungeDamageMultiplier = 1f,
        PlungeRadiusOverride = 0f,
        PlungeSkillOutputMultiplier = 1f,
        PlungeSourceSkillId = 0
    };

    /// <summary>Fast attack preset (6 windup + 3 strike + 6 recovery = 15 ticks).</summary>
    public static AttackStateComponent CreateFast() => new()
    {
        CurrentPhase = AttackPhase.Steady,
        PhaseStartTick = 0,
        WindupTicks = 6,
        StrikeTicks = 3,
        RecoveryTicks = 6,
        AttackDirection = Vector3.Zero,
        LockedTargetId = 0,
        ActiveAttackPreset = CombatAnimationPreset.LightAttack,
        PlungeDamageMultiplier = 1f,
        PlungeRadiusOverride = 0f,
        PlungeSkillOutputMultiplier = 1f,
        PlungeSourceSkillId = 0
    };

    /// <summary>
    /// Build a state whose windup+strike+recovery sum to <paramref name="cycleTicks"/>,
    /// distributed by the given ratios. Used by BuildEntity to initialise the
    /// AttackStateComponent from <c>timing.CycleMs</c> instead of relying on hard-coded
    /// windup/strike/recovery values that ignore equipment.weaponSpeed.
    /// </summary>
    public static AttackStateComponent CreateFromCycleTicks(int cycleTicks,
        float windupRatio = 0.35f, float strikeRatio = 0.15f)
    {
        // The floor of 3 lets each phase keep one tick, so the three phases always sum to
        // cycleTicks. With the default ratios, 20 ticks splits into 7 windup, 3 strike and 10
        // recovery.
        cycleTicks = Math.Max(3, cycleTicks);
        ComputePhaseTicks(cycleTicks, windupRatio, strikeRatio,
            out var w, out var s, out var r);
        return new AttackStateComponent
        {
            CurrentPhase = AttackPhase.Steady,
            PhaseStartTick = 0,
            WindupTicks = w,
            StrikeTicks = s,
            RecoveryTicks = r,
            AttackDirection = Vector3.Zero,
            LockedTargetId = 0,
            ActiveAttackPreset = CombatAnimationPreset.LightAttack,
            PlungeDamageMultiplier = 1f,
            PlungeRadiusOverride = 0f,
            PlungeSkillOutputMultiplier = 1f,
            PlungeSourceSkillId = 0
        };
    }

    /// <summary>
    /// Begin an attack by entering the swing phase.
    /// </summary>
    public void BeginAttack(int currentTick, Vector3 direction, int targetId = 0,
        CombatAnimationPreset attackPreset = CombatAnimationPreset.LightAttack,
        AttackStyleId styleId = AttackStyleId.Slash)
    {
        // No CanAttack check is made here. Calling this mid-swing restarts the cycle and bumps
        // AttackSequence again, so callers must gate on CanAttack. Every per-swing field is reset
        // below so nothing carries over from the previous or an interrupted swing.
        CurrentPhase = AttackPhase.Preparing;
        AttackSequence++;
        PhaseStartTick = currentTick;
        AttackDirection = direction;
        LockedTargetId = targetId;
        ActiveAttackPreset = attackPreset;
        ActiveStyle = styleId;
        // Left uncaptured here, so the swing's capture must be written after this call or it is
        // wiped.
        CapturedSpec = default;
        SuppressMeleeStrike = false;
        ActiveModifier = AttackModifierId.None;
        RangedShot = false;
        DrawMoveTicks = 0;
        SubStrikesRemaining = 0;
        NextSubStrikeTick = 0;
        SubStrikeAreaScale = 0f;
        PlungeDamageMultiplier = 1f;
        PlungeRadiusOverride = 0f;
        PlungeSkillOutputMultiplier = 1f;
        PlungeSourceSkillId = 0;
    }

    /// <summary>
    /// Get elapsed ticks since phase start.
    /// </summary>
    public int GetElapsedTicks(int currentTick) => currentTick - PhaseStartTick;

    /// <summary>
    /// Check if current phase has transitioned based on elapsed time.
    /// </summary>
    public bool ShouldTransition(int currentTick)
    {
        // A phase ends once elapsed reaches its length. A phase of N ticks ends exactly N ticks
        // after entry, and a zero-length phase ends on its entry tick. Steady never transitions.
        var elapsed = GetElapsedTicks(currentTick);
        return CurrentPhase switch
        {
            AttackPhase.Preparing => elapsed >= WindupTicks,
            AttackPhase.Strike => elapsed >= StrikeTicks,
            AttackPhase.Recovery => elapsed >= RecoveryTicks,
            AttackPhase.Repositioning => elapsed >= RecoveryTicks, // Reposition reuses recovery timing
            _ => false
        };
    }

    /// <summary>
    /// Transition to the next attack phase.
    /// </summary>
    public void TransitionToNextPhase(int currentTick)
    {
        // The order is Preparing, Strike, Recovery, Steady. With Default timings and a check every
        // tick, a swing begun at tick 100 enters Strike at 110, Recovery at 115 and Steady at 125,
        // matching TotalAttackDuration of 25.
        CurrentPhase = CurrentPhase switch
        {
            AttackPhase.Preparing => AttackPhase.Strike,
            AttackPhase.Strike => AttackPhase.Recovery,
            AttackPhase.Recovery => AttackPhase.Steady,
            AttackPhase.Repositioning => AttackPhase.Steady,
            _ => AttackPhase.Steady
        };

        // The next phase is timed from the tick this runs, not from when the last phase was due. A
        // late call therefore lengthens the swing rather than shortening the next phase.
        PhaseStartTick = currentTick;

        // Clear attack direction when returning to steady
        if (CurrentPhase == AttackPhase.Steady)
        {
            // PlungeDamageMultiplier, PlungeRadiusOverride, SuppressMeleeStrike, RangedShot and
            // DrawMoveTicks are not cleared here. They hold until the next BeginAttack resets
            // them.
            AttackDirection = Vector3.Zero;
            LockedTargetId = 0;
            ActiveAttackPreset = CombatAnimationPreset.LightAttack;
            CapturedSpec = default;
            SubStrikesRemaining = 0;
            NextSubStrikeTick = 0;
            SubStrikeAreaScale = 0f;
            PlungeSkillOutputMultiplier = 1f;
            PlungeSourceSkillId = 0;
        }
    }

    /// <summary>
    /// Try to interrupt (cancel) an attack. Only works in Preparing phase.
    /// </summary>
    public bool TryInterrupt(int currentTick)
    {
        // Only windup can be cancelled; once Strike starts, the swing runs through Recovery.
        if (CurrentPhase != AttackPhase.Preparing)
        {
            return false;
        }

        // This is the same per-swing cleanup as the return to Steady in TransitionToNextPhase, so
        // keep the two lists matching.
        CurrentPhase = AttackPhase.Steady;
        PhaseStartTick = currentTick;
        AttackDirection = Vector3.Zero;
        LockedTargetId = 0;
        ActiveAttackPreset = CombatAnimationPreset.LightAttack;
        CapturedSpec = default;
        SubStrikesRemaining = 0;
        NextSubStrikeTick = 0;
        SubStrikeAreaScale = 0f;
        PlungeSkillOutputMultiplier = 1f;
        PlungeSourceSkillId = 0;
        return true;
    }

    /// <summary>
    /// Check if attack can be started (currently in steady phase).
    /// </summary>
    public bool CanAttack => CurrentPhase == AttackPhase.Steady;

    /// <summary>
    /// Check if currently attacking (any attack phase).
    /// </summary>
    public bool IsAttacking =>
        CurrentPhase == AttackPhase.Preparing ||
        CurrentPhase == AttackPhase.Strike ||
        CurrentPhase == AttackPhase.Recovery;

    /// <summary>
    /// Total attack duration in ticks (windup + strike + recovery).
    /// </summary>
    public int TotalAttackDuration => WindupTicks + StrikeTicks + RecoveryTicks;

    /// <summary>
    /// Attacks per second, derived from the actual sum of phase durations
    /// (windup + strike + recovery) at <paramref name="tickRate"/>.
    /// </summary>
    public float AttacksPerSecond(int tickRate)
    {
        // Repositioning time is not counted. Default (25 ticks) at a tick rate of 20 gives 0.8
        // attacks per second; CreateFast (15 ticks) at 30 gives 2.
        var total = TotalAttackDuration;
        return total > 0 ? (float)tickRate / total : 0f;
    }

    /// <summary>
    /// 0..1 progress through the current attack phase. Used by the animation
    /// layer to pick a directional sample within a multi-frame attack clip.
    /// Returns 1 when the phase duration is not positive to avoid a div-by-zero.
    /// </summary>
    public float GetPhaseProgress(int currentTick)
    {
        // A currentTick before PhaseStartTick gives a negative elapsed, which the clamp pins to 0.
        // Steady divides by 1, so it reads 1 from one tick after entry.
        var elapsed = GetElapsedTicks(currentTick);
        var phaseDuration = CurrentPhase switch
        {
            AttackPhase.Preparing => WindupTicks,
            AttackPhase.Strike => StrikeTicks,
            AttackPhase.Recovery => RecoveryTicks,
            AttackPhase.Repositioning => RecoveryTicks,
            _ => 1
        };
        return phaseDuration <= 0
            ? 1f
            : Math.Clamp((float)elapsed / phaseDuration, 0f, 1f);
    }

    /// <summary>
    /// Distribute <paramref name="cycleTicks"/> into windup / strike / recovery
    /// using <paramref name="windupRatio"/> and <paramref name="strikeRatio"/>.
    /// Shared by <see cref="CreateFromCycleTicks"/> and other in-assembly callers
    /// so the phase split stays consistent.
    /// </summary>
    internal static void ComputePhaseTicks(int cycleTicks,
        float windupRatio, float strikeRatio,
        out int windupTicks, out int strikeTicks, out int recoveryTicks)
    {
        // Ratios are clamped, then their sum is capped at 0.9 so at least a tenth of the cycle is
        // left for recovery before rounding. For 0.8 and 0.6 the scale is 0.9/1.4, giving about
        // 0.514 and 0.386.
        windupRatio = Math.Clamp(windupRatio, 0.1f, 0.8f);
        strikeRatio = Math.Clamp(strikeRatio, 0.05f, 0.6f);
        if (windupRatio + strikeRatio > 0.9f)
        {
            var scale = 0.9f / (windupRatio + strikeRatio);
            windupRatio *= scale;
            strikeRatio *= scale;
        }

        // Rounding each phase on its own can overshoot cycleTicks, which the deficit step below
        // repays.
        windupTicks = Math.Max(1, (int)MathF.Round(cycleTicks * windupRatio));
        strikeTicks = Math.Max(1, (int)MathF.Round(cycleTicks * strikeRatio));
        recoveryTicks = cycleTicks - windupTicks - strikeTicks;
        if (recoveryTicks < 1)
        {
            // Donate ticks from windup then strike so recovery has room. Tiny
            // cycleTicks may relax the strike floor, but recovery must remain
            // positive so the preset cannot call itself attacking forever.
            var deficit = 1 - recoveryTicks;
            // Windup and strike only give down to 1 tick each. For cycleTicks 3 with ratios 0.8
            // and 0.6, the split 2, 1, 0 becomes 1, 1, 1.
            var fromWindup = Math.Min(deficit, windupTicks - 1);
            windupTicks -= fromWindup;
            deficit -= fromWindup;
            if (deficit > 0)
            {
                var fromStrike = Math.Min(deficit, strikeTicks - 1);
                strikeTicks -= fromStrike;
                deficit -= fromStrike;
            }

            recoveryTicks = cycleTicks - windupTicks - strikeTicks;
            // Direct callers passing cycleTicks below 3 land here. Recovery is forced to 1 and the
            // phases sum to more than cycleTicks; for example, 2 gives 1, 1, 1.
            if (recoveryTicks < 1)
            {
                // Unreachable via CreateFromCycleTicks' 3-tick floor, but keep a
                // defensive invariant for direct callers.
                recoveryTicks = 1;
            }
        }
    }
}
