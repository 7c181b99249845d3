using System;
using CombatCore.Animation;
using BrileTec.Shared.AI;
using BrileTec.Simulation.Combat;

namespace Galtarex.Game.Animation;

/// <summary>
/// Chooses which clip name a unit should play this frame and how fast to play it.
/// Pure logic: no SkinnedModelInstance, no view coupling. The selector returns
/// the clip library key the view looks up.
/// </summary>
public static class UnitClipSelector
{
    public const string Idle = "idle";
    public const string Walk = "walk";
    public const string Run = "run";
    public const string Attack = "attack";
    /// <summary>Player locomotion thresholds (m/s): at or above run → Run, at or above move → Walk, else Idle.</summary>
    public const float RunSpeedMetresPerSecond = 4f;
    /// <summary>
    /// Must stay below RunSpeedMetresPerSecond, or the Walk band becomes empty.
    /// </summary>
    public const float MoveSpeedMetresPerSecond = 0.3f;

    /// <summary>
    /// Pick the clip for a unit this sim tick. The attack phase wins over the
    /// AI state (a unit in an attack plays its attack clip).
    /// </summary>
    public static ClipChoice Select(
        AIState state,
        AttackPhase attackPhase,
        CombatAnimationPreset preset,
        int windupTicks,
        int strikeTicks,
        int recoveryTicks,
        int tickRate)
    {
        // Any phase other than Idle means an attack is in progress, so it overrides the AI state
        // and the returned fallback name is Attack.
        if (attackPhase != AttackPhase.Steady)
        {
            // The sum is clamped to at least one tick so a preset with all-zero phases still
            // reports a positive duration, e.g. 0+0+0 ticks at 30 Hz gives 1/30 s rather than
            // zero.
            var totalTicks = Math.Max(1, windupTicks + strikeTicks + recoveryTicks);
            // A non-positive tick rate yields zero seconds instead of dividing by zero; e.g. 6+3+9
            // ticks at 30 Hz gives 0.6 s.
            var seconds = tickRate > 0 ? totalTicks / (float)tickRate : 0f;
            return new ClipChoice(AttackClipName(preset), Attack, seconds);
        }

        // Unlisted states, including ones added later to AIState, fall through to Idle without a
        // compile error.
        var clip = state switch
        {
            AIState.Chase => Run,
            AIState.Flee => Run,
            AIState.Attack => Walk,
            AIState.Orbit => Walk,
            AIState.Retreat => Walk,
            _ => Idle, // Idle, Wander, Calm, Alert, Searching, and any future state
        };
        // Locomotion clips carry zero seconds, leaving their playback speed to the view, with Idle
        // as the fallback name.
        return new ClipChoice(clip, Idle, 0f);
    }

    /// <summary>
    /// Player-controlled unit: locomotion is velocity-driven. An attack wins
    /// just like in the creature selector, then Idle/Walk/Run is picked purely
    /// by horizontal speed.
    /// </summary>
    public static ClipChoice SelectForPlayer(
        float velocityX,
        float velocityZ,
        AttackPhase attackPhase,
        CombatAnimationPreset preset,
        int windupTicks,
        int strikeTicks,
        int recoveryTicks,
        int tickRate)
    {
        if (attackPhase != AttackPhase.Steady)
        {
            var totalTicks = Math.Max(1, windupTicks + strikeTicks + recoveryTicks);
            var seconds = tickRate > 0 ? totalTicks / (float)tickRate : 0f;
            return new ClipChoice(AttackClipName(preset), Attack, seconds);
        }

        // Only the horizontal plane counts, so vertical motion such as falling never switches a
        // unit to Walk or Run; e.g. (3, 4) gives 5 m/s, which is Run.
        var speed = MathF.Sqrt((velocityX * velocityX) + (velocityZ * velocityZ));
        // A NaN or infinite velocity would otherwise fail both threshold comparisons
        // unpredictably, so it is treated as standing still.
        if (!float.IsFinite(speed))
        {
            speed = 0f;
        }

        // Thresholds are inclusive: exactly 4 m/s is Run, exactly 0.3 m/s is Walk, and 0.29 m/s is
        // Idle.
        string clip =
            speed >= RunSpeedMetresPerSecond ? Run
            : speed >= MoveSpeedMetresPerSecond ? Walk
            : Idle;
        return new ClipChoice(clip, Idle, 0f);
    }

    /// <summary>
    /// Each preset gets its own clip name so a clip library can hold a
    /// distinct swing per weapon. Unknown presets fall back to the generic
    /// attack clip name.
    /// </summary>
    public static string AttackClipName(CombatAnimationPreset preset) =>
        preset switch
        {
            CombatAnimationPreset.WeaponSlash => "attack_weapon_slash",
            CombatAnimationPreset.WeaponForward => "attack_weapon_forward",
            CombatAnimationPreset.WeaponCleave => "attack_weapon_cleave",
            CombatAnimationPreset.WeaponSpear => "attack_weapon_spear_forward",
            CombatAnimationPreset.ArcanePulse => "attack_arcane_pulse",
            CombatAnimationPreset.ArcaneBurst => "attack_arcane_burst",
            CombatAnimationPreset.UnarmedPunch => "attack_unarmed_punch",
            _ => Attack,
        };
}
