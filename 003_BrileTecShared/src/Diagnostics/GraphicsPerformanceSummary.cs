/*
 * Stores a render-cost fact and builds it from per-frame GPU timings. Observe adds frames to a
 * window until it covers ten seconds. It then takes the 95th-percentile GPU time from a
 * quarter-millisecond histogram and scores the window. After three qualifying windows in a row it
 * publishes a reduced render scale. Configure clears everything when the identity changes.
 * IsCurrent checks whether a stored summary still fits the current build, adapter, driver and
 * settings and is at most seven days old.
 */
namespace BrileTec.Shared.Diagnostics;

/// <summary>Opt-in, no-identifier render-cost fact.</summary>
public sealed record GraphicsPerformanceSummary(
	string Build,
	string Adapter,
	string Driver,
	string Settings,
	DateTime ObservedUtc,
	float GpuP95Ms,
	float ResolutionSensitiveShare,
	float RecommendedRenderScale,
	string? SettingsFileHash = null);

/// <summary>Hot-path state machine for a ten-second-window gameplay render-scale recommendation.</summary>
public sealed class GraphicsRecommendationMonitor {
	public GraphicsPerformanceSummary? Recommendation { get; private set; }
	public string Identity { get; private set; } = string.Empty;
	private int _frames;
	private float _seconds;
	private float _gpuTotal;
	private float _sensitiveTotal;
	/// <summary>
	/// Each bucket spans 0.25 ms, so 2048 buckets cover up to 511.75 ms, and slower frames are
	/// counted in the last bucket.
	/// </summary>
	private readonly int[] _gpuHistogram = new int[2048];
	/// <summary>
	/// Counts qualifying windows in a row and survives ClearWindow, but not Reset.
	/// </summary>
	private int _consecutive;

	public void Configure(string identity) {
		if (Identity == identity)
			return;
		Identity = identity;
		Recommendation = null;
		Reset();
	}

	public bool Observe(float gpuMs, float sensitiveMs, float seconds, bool eligible,
			string build, string adapter, string driver, string settings, float scale, DateTime now) {
		// Any ineligible or implausible frame throws away both the partial window and the count of
		// qualifying windows in a row.
		if (!eligible || string.IsNullOrEmpty(driver) || !float.IsFinite(gpuMs) || !float.IsFinite(sensitiveMs) ||
				gpuMs <= 0f || sensitiveMs < 0f || sensitiveMs > gpuMs ||
				!float.IsFinite(seconds) || seconds <= 0f || seconds > 0.25f) {
			Reset();
			return false;
		}
		_seconds += seconds;
		_gpuTotal += gpuMs;
		_sensitiveTotal += sensitiveMs;
		// For example, 21.1 ms gives ceil(84.4) = 85, which later reads back as 21.25 ms, so times
		// round up to the next quarter millisecond.
		_gpuHistogram[Math.Clamp((int)MathF.Ceiling(gpuMs * 4f), 0, _gpuHistogram.Length - 1)]++;
		_frames++;
		if (_seconds < 10f)
			return false;

		// With 600 frames the target is 570. The loop stops at the first bucket where the running
		// count reaches the target, or at the last bucket.
		var target = (int)Math.Ceiling(_frames * 0.95);
		var seen = 0;
		int bucket;
		for (bucket = 0; bucket < _gpuHistogram.Length - 1; bucket++) {
			seen += _gpuHistogram[bucket];
			if (seen >= target)
				break;
		}
		var p95 = bucket / 4f;
		var sensitiveShare = _gpuTotal <= 0f ? 0f : _sensitiveTotal / _gpuTotal;
		var qualifies = _frames >= 120 && p95 > 20f && sensitiveShare > 0.5f;
		_consecutive = qualifies ? _consecutive + 1 : 0;
		// The window is emptied after every evaluation, but the count of qualifying windows in a
		// row is kept.
		ClearWindow();
		if (_consecutive < 3 || scale <= 0.55f)
			return false;

		var summary = new GraphicsPerformanceSummary(build, adapter, driver, settings, now, p95, sensitiveShare,
				MathF.Max(0.5f, MathF.Round(scale * 0.85f * 20f) / 20f), null);
		// True only when the first recommendation since the last Configure is set. Later windows
		// replace it and return false.
		var changed = Recommendation == null;
		Recommendation = summary;
		return changed;
	}

	public void Reset() {
		_consecutive = 0;
		ClearWindow();
	}

	private void ClearWindow() {
		_seconds = _gpuTotal = _sensitiveTotal = 0f;
		_frames = 0;
		Array.Clear(_gpuHistogram);
	}

	/// <summary>
	/// Repeats Observe's thresholds, rejects observations dated in the future, and requires a scale
	/// below 1.
	/// </summary>
	public static bool IsCurrent(GraphicsPerformanceSummary? summary, string build, string adapter,
			string driver, string settings, DateTime now) =>
		summary != null && !string.IsNullOrEmpty(driver) && summary.Build == build && summary.Adapter == adapter && summary.Driver == driver && summary.Settings == settings &&
		summary.ObservedUtc <= now && now - summary.ObservedUtc <= TimeSpan.FromDays(7) &&
		float.IsFinite(summary.GpuP95Ms) && summary.GpuP95Ms > 20f &&
		float.IsFinite(summary.ResolutionSensitiveShare) && summary.ResolutionSensitiveShare > .5f && summary.ResolutionSensitiveShare <= 1f &&
		float.IsFinite(summary.RecommendedRenderScale) && summary.RecommendedRenderScale >= .5f && summary.RecommendedRenderScale < 1f;
}
