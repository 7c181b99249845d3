/*
 * Accumulates per-frame GPU timings into ten-second windows and, after three consecutive windows
 * show a slow 95th-percentile GPU time dominated by resolution-sensitive work, stores a
 * render-scale recommendation tagged with build, adapter, driver and settings. Observe drives the
 * flow, and any rejected frame calls Reset, which discards both the open window and the streak.
 * Configure clears the stored recommendation only when the identity actually changes. The static
 * IsCurrent method decides whether a stored summary still matches the environment, is at most
 * seven days old and holds in-range values.
 */
#nullable enable
using System;
using System.Numerics;

namespace BrileTec.Shared.Diagnostics;

public sealed record GraphicsPerformanceSummary(
    string Build,
    string Adapter,
    string Driver,
    string Settings,
    DateTime ObservedUtc,
    float GpuP95Ms,
    float ResolutionSensitiveShare,
    float RecommendedRenderScale,
    string? SettingsFileHash = null
);

public sealed class GraphicsRecommendationMonitor
{
    public string Identity { get; private set; } = string.Empty;
    public GraphicsPerformanceSummary? Recommendation { get; private set; }

    public void Configure(string identity)
    {
        if (Identity == identity)
            return;

        Identity = identity;
        Recommendation = null;
        Reset();
    }

    public bool Observe(
        float gpuMs,
        float sensitiveMs,
        float seconds,
        bool eligible,
        string build,
        string adapter,
        string driver,
        string settings,
        float scale,
        DateTime now)
    {
        // Non-finite values, frames longer than 0.25 s, missing driver text or a sensitive time
        // above the GPU time restart the whole streak instead of just skipping the frame.
        if (!eligible ||
            string.IsNullOrEmpty(driver) ||
            !float.IsFinite(gpuMs) ||
            !float.IsFinite(sensitiveMs) ||
            gpuMs <= 0 ||
            sensitiveMs < 0 ||
            sensitiveMs > gpuMs ||
            !float.IsFinite(seconds) ||
            seconds <= 0 ||
            seconds > 0.25f)
        {
            Reset();
            return false;
        }

        _seconds += seconds;
        _gpuTotal += gpuMs;
        _frameTotalMs += seconds * 1000f;
        _sensitiveTotal += sensitiveMs;

        // Buckets are a quarter millisecond wide, so 4.1 ms gives 16.4, rounded up to bucket 17,
        // and any time above 511.5 ms is clamped into bucket 2047.
        int quartMs = Math.Clamp((int)MathF.Ceiling(gpuMs * HistogramStepsPerMillisecond), 0, _gpuHistogram.Length - 1);
        _gpuHistogram[quartMs]++;
        _frames++;

        if (_seconds < WindowSeconds)
            return false;

        // Nearest-rank percentile: with 200 frames the target rank is 190, and the walk stops at
        // the first bucket whose running count reaches it.
        int targetRank = (int)Math.Ceiling(_frames * 0.95);
        int counted = 0, quartIndex = 0;
        while (quartIndex < _gpuHistogram.Length - 1 && (counted += _gpuHistogram[quartIndex]) < targetRank)
            quartIndex++;

        // The p95 is therefore rounded up to the next quarter millisecond.
        float p95Ms = quartIndex / HistogramStepsPerMillisecond;
        float share = _gpuTotal <= 0 ? 0 : _sensitiveTotal / _gpuTotal;
        // The last test requires summed GPU time to cover at least 85% of the window's wall-clock
        // frame time.
        bool qualified = _frames >= MinimumFrames &&
                         p95Ms > PerformanceThresholdMs &&
                         share > ResolutionSensitiveShareThreshold &&
                         _gpuTotal >= _frameTotalMs * SensitiveSampleSaturationThreshold;
        // A failing window breaks the streak, and the window is cleared either way so each one is
        // judged on its own frames.
        _consecutive = qualified ? _consecutive + 1 : 0;
        ClearWindow();
        // A streak beyond three keeps qualifying, so each later passing window refreshes the
        // summary. At scale 0.55 the result would be 0.4675, rounded to 0.45 and then floored at
        // 0.5.
        if (_consecutive < RequiredWindows || scale <= MinimumScaleForRecommendation)
            return false;

        // The scale is taken to 85%, rounded to the nearest 0.05 and floored at 0.5: a scale of
        // 0.8 gives 0.68, then 13.6 steps, rounded to 14, which is 0.7.
        var summary = new GraphicsPerformanceSummary(build, adapter, driver, settings, now, p95Ms, share, MathF.Max(MinimumRenderScale, MathF.Round(scale * RecommendationScaleFactor * RenderScaleRoundingSteps) / RenderScaleRoundingSteps));
        // Returns true only for the first recommendation after a reset of Recommendation, even
        // though later summaries replace it.
        bool changed = Recommendation == null;
        Recommendation = summary;
        return changed;
    }

    public void Reset()
    {
        _consecutive = 0;
        ClearWindow();
    }

    private void ClearWindow()
    {
        _seconds = _gpuTotal = _sensitiveTotal = _frameTotalMs = 0;
        _frames = 0;
        Array.Clear(_gpuHistogram);
    }

    /// <summary>
    /// The observation time must not lie in the future, and SettingsFileHash is not compared.
    /// </summary>
    public static bool IsCurrent(
        GraphicsPerformanceSummary? summary,
        string build,
        string adapter,
        string driver,
        string settings,
        DateTime now) =>
        summary != null &&
        !string.IsNullOrEmpty(driver) &&
        summary.Build == build &&
        summary.Adapter == adapter &&
        summary.Driver == driver &&
        summary.Settings == settings &&
        summary.ObservedUtc <= now &&
        now - summary.ObservedUtc <= TimeSpan.FromDays(7) &&
        float.IsFinite(summary.GpuP95Ms) &&
        summary.GpuP95Ms > PerformanceThresholdMs &&
        float.IsFinite(summary.ResolutionSensitiveShare) &&
        summary.ResolutionSensitiveShare > ResolutionSensitiveShareThreshold &&
        summary.ResolutionSensitiveShare <= 1f &&
        float.IsFinite(summary.RecommendedRenderScale) &&
        summary.RecommendedRenderScale >= MinimumRenderScale &&
        summary.RecommendedRenderScale < MaximumRenderScale;

    const int MinimumFrames = 120;
    const int RequiredWindows = 3;
    const float WindowSeconds = 10;
    const float HistogramStepsPerMillisecond = 4;
    const float RenderScaleRoundingSteps = 20;
    const float RecommendationScaleFactor = 0.85f;
    const float MinimumRenderScale = 0.5f;
    const float MinimumScaleForRecommendation = 0.55f;
    const float MaximumRenderScale = 1f;
    const float PerformanceThresholdMs = 20;
    const float ResolutionSensitiveShareThreshold = 0.5f;
    const float SensitiveSampleSaturationThreshold = 0.85f;

    /// <summary>
    /// 2048 quarter-millisecond buckets span 0 to 511.75 ms.
    /// </summary>
    private readonly int[] _gpuHistogram = new int[2048];
    private int _frames;
    private float _seconds;
    private float _gpuTotal;
    private float _sensitiveTotal;
    private float _frameTotalMs;
    private int _consecutive;
}
