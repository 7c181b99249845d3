/*
 * Turns an attack's stage and progress into a frame of eight visual values for its telegraph.
 * Callers use Evaluate on a clip. Evaluate clamps the three progress inputs to 0..1, hands them to
 * the subclass's EvaluateCore, then clamps each output into a fixed range, so a subclass curve may
 * overshoot without passing out-of-range values on. Five sealed clips each bind to one preset and
 * build per-stage formulas from the shared easing helpers. None of the five reads hitProgress,
 * only the arcane pulse clip reads cycleProgress, and all of them leave the impact channels at
 * zero.
 */
using System;
using CombatCore.Animation;

namespace BrileTec.Shared.Combat;

/// <summary>
/// Immutable bundle of eight telegraph drawing values; Evaluate clamps each one into its own range.
/// </summary>
public readonly struct CombatAnimationFrame
{
    /// <summary>
    /// Kept within 0.94 to 1.06 by Evaluate, as is LengthScale.
    /// </summary>
    public float WidthScale { get; }

    public float LengthScale { get; }

    /// <summary>
    /// Kept within 0 to 1 by Evaluate, as are RimPulse and ImpactAlpha.
    /// </summary>
    public float Alpha { get; }

    public float RimPulse { get; }

    /// <summary>
    /// Kept within -0.12 to 0.16 by Evaluate; VerticalOffset is kept within 0 to 0.12.
    /// </summary>
    public float ForwardOffset { get; }

    public float VerticalOffset { get; }

    /// <summary>
    /// Kept within 0 to 1.5 by Evaluate.
    /// </summary>
    public float ImpactScale { get; }

    public float ImpactAlpha { get; }

    public CombatAnimationFrame(float widthScale, float lengthScale, float alpha, float rimPulse,
        float forwardOffset, float verticalOffset, float impactScale, float impactAlpha)
    {
        WidthScale = widthScale;
        LengthScale = lengthScale;
        Alpha = alpha;
        RimPulse = rimPulse;
        ForwardOffset = forwardOffset;
        VerticalOffset = verticalOffset;
        ImpactScale = impactScale;
        ImpactAlpha = impactAlpha;
    }
}

/// <summary>
/// Base for per-preset clips: subclasses supply raw curves in EvaluateCore and inherit the shared
/// clamping and easing helpers.
/// </summary>
public abstract class CombatAnimationClip
{
    /// <summary>
    /// Each subclass passes a fixed preset here, and CombatAnimationRegistry files the clip under
    /// this value.
    /// </summary>
    protected CombatAnimationClip(CombatAnimationPreset preset)
    {
        Preset = preset;
    }

    public CombatAnimationPreset Preset { get; }

    /// <summary>
    /// Clamps the inputs, runs the subclass curve, then clamps the outputs, so callers get a
    /// bounded frame whatever progress values they pass in.
    /// </summary>
    public CombatAnimationFrame Evaluate(AttackTelegraphStage stage, float stageProgress, float cycleProgress, float hitProgress)
    {
        // Out-of-range progress, such as 1.3 or a negative value, becomes 1.0 or 0.0 here, so the
        // easing helpers only ever see 0 to 1.
        float stageT = Math.Clamp(stageProgress, 0.0f, 1.0f);
        float cycleT = Math.Clamp(cycleProgress, 0.0f, 1.0f);
        float hitT = Math.Clamp(hitProgress, 0.0f, 1.0f);
        var raw = EvaluateCore(stage, stageT, cycleT, hitT);

        // These clamps catch curves that overshoot: a raw widthScale of 1.10 comes out as 1.06,
        // and a negative alpha comes out as 0.
        return new CombatAnimationFrame(
            widthScale: Math.Clamp(raw.WidthScale, 0.94f, 1.06f),
            lengthScale: Math.Clamp(raw.LengthScale, 0.94f, 1.06f),
            alpha: Math.Clamp(raw.Alpha, 0.0f, 1.0f),
            rimPulse: Math.Clamp(raw.RimPulse, 0.0f, 1.0f),
            forwardOffset: Math.Clamp(raw.ForwardOffset, -0.12f, 0.16f),
            verticalOffset: Math.Clamp(raw.VerticalOffset, 0.0f, 0.12f),
            impactScale: Math.Clamp(raw.ImpactScale, 0.0f, 1.5f),
            impactAlpha: Math.Clamp(raw.ImpactAlpha, 0.0f, 1.0f));
    }

    /// <summary>
    /// Implementations receive progress already clamped to 0..1 and may return any values, since
    /// Evaluate clamps them afterwards.
    /// </summary>
    protected abstract CombatAnimationFrame EvaluateCore(AttackTelegraphStage stage, float stageProgress,
        float cycleProgress, float hitProgress);

    /// <summary>
    /// Rises quickly and then flattens: t = 0.5 gives 1 - 0.125 = 0.875. It does not clamp t, so it
    /// depends on Evaluate having done so.
    /// </summary>
    protected static float EaseOutCubic(float t)
    {
        float inv = 1.0f - t;
        return 1.0f - (inv * inv * inv);
    }

    /// <summary>
    /// Cubic ease with flat ends: t = 0.25 gives 0.15625, t = 0.5 gives 0.5 and t = 1 gives 1.
    /// </summary>
    protected static float SmoothStep(float t)
    {
        return t * t * (3.0f - 2.0f * t);
    }

    /// <summary>
    /// Peaks in the middle: 0 at t = 0, 0.5 at t = 0.25, 1 at t = 0.5 and back to 0 at t = 1. It
    /// clamps t itself.
    /// </summary>
    protected static float TrianglePulse(float t)
    {
        float clamped = Math.Clamp(t, 0.0f, 1.0f);
        return 1.0f - MathF.Abs((2.0f * clamped) - 1.0f);
    }
}

/// <summary>
/// Clip for the WeaponForward preset: a lunge whose forward offset grows during windup and shrinks
/// back during recovery.
/// </summary>
internal sealed class WeaponForwardAnimationClip : CombatAnimationClip
{
    public WeaponForwardAnimationClip() : base(CombatAnimationPreset.WeaponForward)
    {
    }

    protected override CombatAnimationFrame EvaluateCore(AttackTelegraphStage stage, float stageProgress,
        float cycleProgress, float hitProgress)
    {
        // Computed for every stage but read only by the Strike case.
        float strikePulse = TrianglePulse(stageProgress);
        switch (stage)
        {
            // At the end of windup (t = 1) this gives length 1.03, alpha 0.58, rim 0.30 and
            // forward 0.05. The Strike case starts at the same alpha and rim.
            case AttackTelegraphStage.Windup:
                return new CombatAnimationFrame(
                    widthScale: 0.99f,
                    lengthScale: 0.98f + (0.05f * EaseOutCubic(stageProgress)),
                    alpha: 0.18f + (0.40f * EaseOutCubic(stageProgress)),
                    rimPulse: 0.14f + (0.16f * stageProgress),
                    forwardOffset: 0.05f * stageProgress,
                    verticalOffset: 0.01f + (0.01f * stageProgress),
                    impactScale: 0.0f,
                    impactAlpha: 0.0f);
            // Width, length, alpha and rim peak at mid-strike (t = 0.5 gives 1.03, 1.06, 0.86 and
            // 0.85) and fall back by the end, while the forward offset slides from 0.08 to 0.05.
            case AttackTelegraphStage.Strike:
                return new CombatAnimationFrame(
                    widthScale: 1.0f + (0.03f * strikePulse),
                    lengthScale: 1.01f + (0.05f * strikePulse),
                    alpha: 0.58f + (0.28f * strikePulse),
                    rimPulse: 0.30f + (0.55f * strikePulse),
                    forwardOffset: 0.08f - (0.03f * stageProgress),
                    verticalOffset: 0.024f,
                    impactScale: 0.0f,
                    impactAlpha: 0.0f);
            // recoverRise falls smoothly from 1 to 0, so alpha is 0.48 at t = 0 and settles at
            // 0.14 at t = 1, where the forward offset reaches zero.
            case AttackTelegraphStage.Recovery:
                float recoverRise = 1.0f - SmoothStep(stageProgress);
                return new CombatAnimationFrame(
                    widthScale: 0.99f + (0.02f * recoverRise),
                    lengthScale: 1.0f + (0.03f * recoverRise),
                    alpha: 0.14f + (0.34f * recoverRise),
                    rimPulse: 0.08f + (0.20f * (1.0f - stageProgress)),
                    forwardOffset: 0.02f * (1.0f - stageProgress),
                    verticalOffset: 0.008f + (0.009f * (1.0f - stageProgress)),
                    impactScale: 0.0f,
                    impactAlpha: 0.0f);
            // Idle and any other stage byte get neutral scales with zero alpha and zero rim.
            default:
                return new CombatAnimationFrame(
                    widthScale: 1.0f,
                    lengthScale: 1.0f,
                    alpha: 0.0f,
                    rimPulse: 0.0f,
                    forwardOffset: 0.0f,
                    verticalOffset: 0.0f,
                    impactScale: 0.0f,
                    impactAlpha: 0.0f);
        }
    }
}

/// <summary>
/// Clip for the WeaponSlash preset, which is also the one the registry returns for presets it does
/// not hold.
/// </summary>
internal sealed class WeaponSlashAnimationClip : CombatAnimationClip
{
    public WeaponSlashAnimationClip() : base(CombatAnimationPreset.WeaponSlash)
    {
    }

    protected override CombatAnimationFrame EvaluateCore(AttackTelegraphStage stage, float stageProgress,
        float cycleProgress, float hitProgress)
    {
        float strikePulse = TrianglePulse(stageProgress);
        switch (stage)
        {
            // Windup ends (t = 1) at width 1.02, length 1.03, alpha 0.72 and forward 0.04. The
            // Strike case also starts at forward 0.04.
            case AttackTelegraphStage.Windup:
                return new CombatAnimationFrame(
                    widthScale: 1.0f + (0.02f * EaseOutCubic(stageProgress)),
                    lengthScale: 1.0f + (0.03f * EaseOutCubic(stageProgress)),
                    alpha: 0.26f + (0.46f * SmoothStep(stageProgress)),
                    rimPulse: 0.22f + (0.24f * stageProgress),
                    forwardOffset: 0.04f * SmoothStep(stageProgress),
                    verticalOffset: 0.013f + (0.01f * stageProgress),
                    impactScale: 0.0f,
                    impactAlpha: 0.0f);
            // Mid-strike (t = 0.5) gives width 1.05, length 1.06, alpha 0.88 and rim 0.88, while
            // the forward offset drains linearly from 0.04 to 0.
            case AttackTelegraphStage.Strike:
                return new CombatAnimationFrame(
                    widthScale: 1.01f + (0.04f * strikePulse),
                    lengthScale: 1.02f + (0.04f * strikePulse),
                    alpha: 0.60f + (0.28f * strikePulse),
                    rimPulse: 0.36f + (0.52f * strikePulse),
                    forwardOffset: 0.04f * (1.0f - stageProgress),
                    verticalOffset: 0.022f,
                    impactScale: 0.0f,
                    impactAlpha: 0.0f);
            // Alpha fades from 0.54 at t = 0 to 0.20 at t = 1, and both scales ease back to 1.
            case AttackTelegraphStage.Recovery:
                return new CombatAnimationFrame(
                    widthScale: 1.0f + (0.01f * (1.0f - stageProgress)),
                    lengthScale: 1.0f + (0.01f * (1.0f - stageProgress)),
                    alpha: 0.20f + (0.34f * (1.0f - SmoothStep(stageProgress))),
                    rimPulse: 0.12f + (0.18f * (1.0f - stageProgress)),
                    forwardOffset: 0.01f * (1.0f - stageProgress),
                    verticalOffset: 0.01f + (0.006f * (1.0f - stageProgress)),
                    impactScale: 0.0f,
                    impactAlpha: 0.0f);
            // The same neutral frame as the other clips, used for Idle and unknown stages.
            default:
                return new CombatAnimationFrame(
                    widthScale: 1.0f,
                    lengthScale: 1.0f,
                    alpha: 0.0f,
                    rimPulse: 0.0f,
                    forwardOffset: 0.0f,
                    verticalOffset: 0.0f,
                    impactScale: 0.0f,
                    impactAlpha: 0.0f);
        }
    }
}

/// <summary>
/// Clip for the UnarmedPunch preset: it starts slightly shrunk and uses smaller forward offsets
/// than the weapon clips.
/// </summary>
internal sealed class UnarmedPunchAnimationClip : CombatAnimationClip
{
    public UnarmedPunchAnimationClip() : base(CombatAnimationPreset.UnarmedPunch)
    {
    }

    protected override CombatAnimationFrame EvaluateCore(AttackTelegraphStage stage, float stageProgress,
        float cycleProgress, float hitProgress)
    {
        float strikePulse = TrianglePulse(stageProgress);
        switch (stage)
        {
            // At t = 0 the width is 0.98 and the length 0.96. At t = 1 they reach 1.01 and 1.00,
            // with alpha 0.52 and forward 0.025.
            case AttackTelegraphStage.Windup:
                return new CombatAnimationFrame(
                    widthScale: 0.98f + (0.03f * EaseOutCubic(stageProgress)),
                    lengthScale: 0.96f + (0.04f * EaseOutCubic(stageProgress)),
                    alpha: 0.18f + (0.34f * SmoothStep(stageProgress)),
                    rimPulse: 0.14f + (0.20f * stageProgress),
                    forwardOffset: 0.025f * SmoothStep(stageProgress),
                    verticalOffset: 0.010f + (0.008f * stageProgress),
                    impactScale: 0.0f,
                    impactAlpha: 0.0f);
            // Mid-strike (t = 0.5) gives width 1.04, length 1.03, alpha 0.82 and rim 0.80, while
            // the forward offset moves from 0.055 to 0.035.
            case AttackTelegraphStage.Strike:
                return new CombatAnimationFrame(
                    widthScale: 1.0f + (0.04f * strikePulse),
                    lengthScale: 0.98f + (0.05f * strikePulse),
                    alpha: 0.58f + (0.24f * strikePulse),
                    rimPulse: 0.32f + (0.48f * strikePulse),
                    forwardOffset: 0.055f - (0.02f * stageProgress),
                    verticalOffset: 0.020f,
                    impactScale: 0.0f,
                    impactAlpha: 0.0f);
            // Settles at width 0.99, length 0.98, alpha 0.14 and rim 0.08 at t = 1.
            case AttackTelegraphStage.Recovery:
                return new CombatAnimationFrame(
                    widthScale: 0.99f + (0.02f * (1.0f - stageProgress)),
                    lengthScale: 0.98f + (0.03f * (1.0f - SmoothStep(stageProgress))),
                    alpha: 0.14f + (0.30f * (1.0f - SmoothStep(stageProgress))),
                    rimPulse: 0.08f + (0.18f * (1.0f - stageProgress)),
                    forwardOffset: 0.012f * (1.0f - stageProgress),
                    verticalOffset: 0.008f + (0.008f * (1.0f - stageProgress)),
                    impactScale: 0.0f,
                    impactAlpha: 0.0f);
            default:
                return new CombatAnimationFrame(
                    widthScale: 1.0f,
                    lengthScale: 1.0f,
                    alpha: 0.0f,
                    rimPulse: 0.0f,
                    forwardOffset: 0.0f,
                    verticalOffset: 0.0f,
                    impactScale: 0.0f,
                    impactAlpha: 0.0f);
        }
    }
}

/// <summary>
/// Clip for the ArcanePulse preset. It has no forward offset, and its rim and strike values follow
/// the attack cycle rather than the stage.
/// </summary>
internal sealed class ArcanePulseAnimationClip : CombatAnimationClip
{
    public ArcanePulseAnimationClip() : base(CombatAnimationPreset.ArcanePulse)
    {
    }

    protected override CombatAnimationFrame EvaluateCore(AttackTelegraphStage stage, float stageProgress,
        float cycleProgress, float hitProgress)
    {
        // Equals 0.5 - 0.5·cos(2π·cycle): it is 0 at cycleProgress 0 and 1, 0.5 at 0.25 and 1 at
        // 0.5, giving one full swell per cycle.
        float cyclePulse = 0.5f + (0.5f * MathF.Sin((cycleProgress * MathF.PI * 2.0f) - (MathF.PI * 0.5f)));
        switch (stage)
        {
            // Scales and alpha grow linearly with the stage while the rim pulses with the cycle.
            case AttackTelegraphStage.Windup:
                return new CombatAnimationFrame(
                    widthScale: 0.99f + (0.03f * stageProgress),
                    lengthScale: 0.99f + (0.03f * stageProgress),
                    alpha: 0.16f + (0.34f * stageProgress),
                    rimPulse: 0.12f + (0.24f * cyclePulse),
                    forwardOffset: 0.0f,
                    verticalOffset: 0.016f + (0.01f * stageProgress),
                    impactScale: 0.0f,
                    impactAlpha: 0.0f);
            // Every channel here is driven by cyclePulse, so the strike depends on where the cycle
            // is rather than on how far through the stage it is. At cyclePulse 1, alpha is 0.82
            // and rim is 0.82.
            case AttackTelegraphStage.Strike:
                return new CombatAnimationFrame(
                    widthScale: 1.01f + (0.04f * cyclePulse),
                    lengthScale: 1.01f + (0.04f * cyclePulse),
                    alpha: 0.56f + (0.26f * cyclePulse),
                    rimPulse: 0.26f + (0.56f * cyclePulse),
                    forwardOffset: 0.0f,
                    verticalOffset: 0.026f + (0.006f * cyclePulse),
                    impactScale: 0.0f,
                    impactAlpha: 0.0f);
            // Linear fade in which alpha goes from 0.40 at t = 0 to 0.12 at t = 1.
            case AttackTelegraphStage.Recovery:
                return new CombatAnimationFrame(
                    widthScale: 1.0f + (0.02f * (1.0f - stageProgress)),
                    lengthScale: 1.0f + (0.02f * (1.0f - stageProgress)),
                    alpha: 0.12f + (0.28f * (1.0f - stageProgress)),
                    rimPulse: 0.08f + (0.20f * (1.0f - stageProgress)),
                    forwardOffset: 0.0f,
                    verticalOffset: 0.010f + (0.012f * (1.0f - stageProgress)),
                    impactScale: 0.0f,
                    impactAlpha: 0.0f);
            default:
                return new CombatAnimationFrame(
                    widthScale: 1.0f,
                    lengthScale: 1.0f,
                    alpha: 0.0f,
                    rimPulse: 0.0f,
                    forwardOffset: 0.0f,
                    verticalOffset: 0.0f,
                    impactScale: 0.0f,
                    impactAlpha: 0.0f);
        }
    }
}

/// <summary>
/// Clip for the ArcaneBurst preset: a linear windup and a triangle-pulsed strike, with no forward
/// offset.
/// </summary>
internal sealed class ArcaneBurstAnimationClip : CombatAnimationClip
{
    public ArcaneBurstAnimationClip() : base(CombatAnimationPreset.ArcaneBurst)
    {
    }

    protected override CombatAnimationFrame EvaluateCore(AttackTelegraphStage stage, float stageProgress,
        float cycleProgress, float hitProgress)
    {
        float strikePulse = TrianglePulse(stageProgress);
        switch (stage)
        {
            // At t = 1 the scales reach 1.02, alpha 0.56 and rim 0.44.
            case AttackTelegraphStage.Windup:
                return new CombatAnimationFrame(
                    widthScale: 1.0f + (0.02f * stageProgress),
                    lengthScale: 1.0f + (0.02f * stageProgress),
                    alpha: 0.20f + (0.36f * stageProgress),
                    rimPulse: 0.20f + (0.24f * stageProgress),
                    forwardOffset: 0.0f,
                    verticalOffset: 0.020f + (0.010f * stageProgress),
                    impactScale: 0.0f,
                    impactAlpha: 0.0f);
            // Mid-strike (t = 0.5) reaches scale 1.05, alpha 0.92 and rim 0.94, the strongest
            // strike values among the five clips.
            case AttackTelegraphStage.Strike:
                return new CombatAnimationFrame(
                    widthScale: 1.02f + (0.03f * strikePulse),
                    lengthScale: 1.02f + (0.03f * strikePulse),
                    alpha: 0.68f + (0.24f * strikePulse),
                    rimPulse: 0.40f + (0.54f * strikePulse),
                    forwardOffset: 0.0f,
                    verticalOffset: 0.032f,
                    impactScale: 0.0f,
                    impactAlpha: 0.0f);
            // Linear fade in which alpha goes from 0.46 at t = 0 to 0.16 at t = 1.
            case AttackTelegraphStage.Recovery:
                return new CombatAnimationFrame(
                    widthScale: 1.0f + (0.02f * (1.0f - stageProgress)),
                    lengthScale: 1.0f + (0.02f * (1.0f - stageProgress)),
                    alpha: 0.16f + (0.30f * (1.0f - stageProgress)),
                    rimPulse: 0.12f + (0.20f * (1.0f - stageProgress)),
                    forwardOffset: 0.0f,
                    verticalOffset: 0.012f + (0.01f * (1.0f - stageProgress)),
                    impactScale: 0.0f,
                    impactAlpha: 0.0f);
            default:
                return new CombatAnimationFrame(
                    widthScale: 1.0f,
                    lengthScale: 1.0f,
                    alpha: 0.0f,
                    rimPulse: 0.0f,
                    forwardOffset: 0.0f,
                    verticalOffset: 0.0f,
                    impactScale: 0.0f,
                    impactAlpha: 0.0f);
        }
    }
}
