using System;
using System.Runtime.CompilerServices;

namespace BrileTec.Simulation;

/// <summary>
/// Jump calculation. A single button press launches an automatic parabola. Dive Jump uses a
/// decelerating ascent profile; the plunge drops from its start height to the ground along a
/// blend of linear and accelerating progress.
/// </summary>
internal static class PlayerJumpTuning
{
    public const float DiveAirControlMaxMultiplier = 3.0f;

    public static float DiveAscentHeightAt(int elapsedTicks, int totalTicks, float diveHeight)
    {
        // A zero-length ascent jumps straight to full dive height.
        if (totalTicks <= 0)
        {
            return diveHeight;
        }

        // Linear ramp scaled by (2 - u): velocity is highest at launch and smoothly
        // decelerates into the peak (height = diveHeight * u * (2 - u)).
        float u = Math.Clamp(elapsedTicks / (float)totalTicks, 0f, 1f);
        // The curve is u(2-u). At u=0.5 it gives 0.75 of diveHeight, and it peaks at 1.0 when u=1
        // with zero slope there.
        return diveHeight * u * (2f - u);
    }

    public static float HeightAt(int elapsedTicks, int totalTicks, float apexHeight)
    {
        if (totalTicks <= 0)
        {
            // A zero-length jump stays on the ground.
            return 0f;
        }

        // Symmetric parabola reaching apexHeight at the midpoint of the jump.
        float u = elapsedTicks / (float)totalTicks;
        // The curve is 4·apex·u(1-u). At u=0.5 this is the apex, for example 2.9. It is not
        // clamped, so u outside [0,1] yields negative heights.
        return 4f * apexHeight * u * (1f - u);
    }

    public static float PlungeHeightAt(int elapsedTicks, int totalTicks, float fromHeight)
    {
        if (totalTicks <= 0)
        {
            return 0f;
        }

        // Drop progress blends a linear share with an accelerating (quadratic) share.
        float u = Math.Clamp(elapsedTicks / (float)totalTicks, 0f, 1f);
        // The share is clamped, so a mistuned value cannot push progress past 1. The progress
        // still goes from 0 at u=0 to 1 at u=1.
        float linearShare = Math.Clamp(PlungeDropLinearShare, 0f, 1f);
        float progress = linearShare * u + (1f - linearShare) * u * u;
        // With share 0.58 at u=0.5: 0.29 + 0.42·0.25 = 0.395, so 60.5% of fromHeight remains.
        return fromHeight * (1f - progress);
    }

    /// <summary>
    /// Total ticks for a normal jump. The apex is reached at half of this.
    /// </summary>
    public static int AirTimeTicks = 42;
    public static float ApexHeight = 2.9f;
    /// <summary>Maximum jump height at which melee still hits; above this the player is out of melee reach.</summary>
    public static float AirborneMeleeMaxHitHeight = 1.6f;
    /// <summary>Share of WASD authority available in mid-air (0 = ballistic, 1 = full control).</summary>
    public static float AirControlFactor = 0.7f;

    // Plunge drop: ticks from the plunge start height down to the ground.
    public static int PlungeDropTicks = 16;
    // Share of the drop progress that is linear; the rest accelerates.
    public static float PlungeDropLinearShare = 0.58f;

    // Plunge apex-arm tolerances.
    public static float PlungeApexBandFraction = 0.8f;
    /// <summary>
    /// Allowed tick slack around the apex when arming a plunge.
    /// </summary>
    public static int PlungeApexSlackTicks = 2;

    // Plunge apex-arm: ticks held at the peak before the drop commits.
    public static int PlungeApexHoldTicks = 5;

    // Plunge: air-authority fraction during the fall.
    public static float PlungeAirControlFactor = 0.85f;

    // Plunge speed penalties and reference excess.
    public static float PlungeSpeedHeightPenalty = 0.1f;
    public static float PlungeSpeedDropTicksPenalty = 0.2f;
    public static float PlungeSpeedTotalDurationPenalty = 0.3f;
    public static float PlungeSpeedRefExcess = 1f;

    // Landing point: horizontal distance at which the player counts as arrived ("near target").
    public static float PlungeSteerArriveRadius = 1.25f;
    // Aim deadzone: target movement below this does not re-aim the landing (jitter guard).
    public static float PlungeSteerDeadband = 0.15f;
    // Strike phase duration on ground impact.
    public static int PlungeStrikeTicks = 4;
    // Recovery duration after the strike.
    public static int PlungeRecoveryTicks = 26;

    // Dive Jump ascent, apex hold and drop windows.
    public static int DiveAscentTicks = 7;
    /// <summary>
    /// Dive windows run ascent 7, hold 2, then drop 10 ticks.
    /// </summary>
    public static int DiveApexHoldTicks = 2;
    public static int DiveDropTicks = 10;
    public static float DiveHeight = 2.2f;
    /// <summary>Extra airborne WASD factor on top of <see cref="AirControlFactor"/> for Dive Jump only.</summary>
    public static float DiveAirControlMultiplier = 2.1f;
}
