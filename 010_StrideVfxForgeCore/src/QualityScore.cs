namespace StrideVfxForge.Core;

/// <summary>Rubric category used for deterministic combat VFX score aggregation.</summary>
public enum VfxScoreCategory { Shape, Color, Motion, Cohesion, Readability, Technical }

/// <summary>Lower, ideal, and upper raw bounds used to normalize a metric into 0-10 score space.</summary>
public readonly record struct VfxScoreBand(double Lo, double Ideal, double Hi);

/// <summary>Immutable result of evaluating one calibrated rubric row against simulation data.</summary>
public sealed record VfxSubMetric(string Code, VfxScoreCategory Category, double RawValue, double Score, double Weight = 1, string? Advisory = null);
