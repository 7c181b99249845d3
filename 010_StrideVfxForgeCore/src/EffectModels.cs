/*
 * Samples an effect's delayed, faded playback window at a given age into activity, normalized
 * progress and opacity.
 */
using System.Text.Json.Serialization;

namespace StrideVfxForge.Core;

public readonly record struct VfxTimeline(float DelaySeconds, float DurationSeconds, float FadeInSeconds, float FadeOutSeconds)
{
    public float EndSeconds => DelaySeconds + MathF.Max(0.001f, DurationSeconds);
    public static VfxTimeline Instant { get; } = new(0f, 1f, 0.05f, 0.1f);
    public VfxTimelineSample Sample(float effectAgeSeconds)
    {
        var duration = MathF.Max(0.001f, DurationSeconds);
        var local = effectAgeSeconds - MathF.Max(0f, DelaySeconds);
        // Before the delay or past the end, the sample is inactive with zero opacity, and progress
        // is clamped to 0 or 1.
        if (local < 0 || local > duration) return new(false, Math.Clamp(local / duration, 0, 1), 0);
        var normalized = Math.Clamp(local / duration, 0f, 1f);
        var opacity = 1f;
        if (FadeInSeconds > 0) opacity *= VfxMath.SmoothStep(local / FadeInSeconds);
        // Fade-out starts FadeOutSeconds before the end: with duration 1 and fade-out 0.1, opacity
        // falls from local 0.9 to 1.
        if (FadeOutSeconds > 0) opacity *= 1f - VfxMath.SmoothStep((local - (duration - FadeOutSeconds)) / FadeOutSeconds);
        return new(true, normalized, Math.Clamp(opacity, 0, 1));
    }
}
public readonly record struct VfxTimelineSample(bool IsActive, float NormalizedAge, float Opacity);
public sealed record VfxValidationMessage(VfxValidationSeverity Severity, string Code, string Message, string? Path = null);
