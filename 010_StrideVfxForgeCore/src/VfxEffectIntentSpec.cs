namespace StrideVfxForge.Core;

/// <summary>
/// The design intent of an effect: what it is for, its readable shape, how important it is and
/// when it peaks. Validation checks the peak against the duration and asks combat effects for a
/// contact beat.
/// </summary>
public sealed record VfxEffectIntentSpec
{
    public string Purpose { get; init; } = string.Empty;
    public string PrimaryShape { get; init; } = string.Empty;
    public VfxImportanceTier Importance { get; init; } = VfxImportanceTier.Ambient;
    public float PeakSeconds { get; init; }
    public bool RequiresHitboxParity { get; init; }
}
