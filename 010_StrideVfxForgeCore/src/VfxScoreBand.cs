namespace StrideVfxForge.Core;

/// <summary>Lower, ideal, and upper raw bounds used to normalize a metric into 0-10 score space.</summary>
public readonly record struct VfxScoreBand(double Lo, double Ideal, double Hi);
