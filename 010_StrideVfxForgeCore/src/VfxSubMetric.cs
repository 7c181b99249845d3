namespace StrideVfxForge.Core;

/// <summary>Immutable result of evaluating one calibrated rubric row against simulation data.</summary>
public sealed record VfxSubMetric(string Code, VfxScoreCategory Category, double RawValue, double Score, double Weight = 1, string? Advisory = null);
