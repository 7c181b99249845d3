namespace BrileTec.Shared.Procedural;

/// <summary>Metadata + capture-deck summaries needed to grade a captured asset.</summary>
public sealed record ReviewMetricsInput
{
    /// <summary>
    /// Unset capture measurements default to a fully filled silhouette, mid luma and contrast, and
    /// no motion. A record built from part counts alone still has a value in every field.
    /// </summary>
    public required string AssetId { get; init; }
    /// <summary>Total parts in the assembled mesh.</summary>
    public int PartCount { get; init; }
    /// <summary>Max parts attached to any one bone.</summary>
    public int MaxPartsPerBone { get; init; }
    /// <summary>Parts tagged as accent/color.</summary>
    public int AccentPartCount { get; init; }
    /// <summary>Part budget (default 16).</summary>
    public int PartBudget { get; init; } = 16;
    /// <summary>Capture-deck: silhouette fill ratio.</summary>
    public double SilhouetteFillRatio { get; init; } = 1.0;
    /// <summary>Capture-deck: mean luma across all captures in [0,1].</summary>
    public double MeanLuma { get; init; } = 0.5;
    /// <summary>Capture-deck: head vs limb contrast in [0,1].</summary>
    public double DeckContrast { get; init; } = 0.5;
    /// <summary>Capture-deck: luma std-dev of the head-cell region.</summary>
    public double HeadLumaStdDev { get; init; } = 0.2;
    /// <summary>True if the recipe has an idle motion component.</summary>
    public bool MotionEnabled { get; init; } = false;
    /// <summary>Max vertical travel in meters across captures.</summary>
    public double MaxPartTravelMeters { get; init; } = 0.0;
}
