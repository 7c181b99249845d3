namespace BrileTec.Shared.Procedural;

using SW = System.Collections.Generic.List<string>;

/// <summary>
/// Raw capture metric inputs for the Aldeto Visual Review Harness scorer.
/// </summary>
public sealed record ReviewMetricsInput
{
    /// <summary>
    /// Copied unchanged onto the review card as its AssetId.
    /// </summary>
    public required string AssetId { get; init; }

    public int PartCount { get; init; }

    /// <summary>
    /// Style score is 1 at 2 or fewer parts per bone and 0 at 6 or more. Values above 4 are also
    /// flagged.
    /// </summary>
    public int MaxPartsPerBone { get; init; }

    public int AccentPartCount { get; init; }

    /// <summary>
    /// The check is PartCount &gt;= PartBudget, so an asset with exactly 16 parts is already
    /// flagged over budget.
    /// </summary>
    public int PartBudget { get; init; } = 16;

    /// <summary>
    /// Average fraction of the canon head-on frame's foreground pixels that are
    /// opaque relative to the bounding-box area. Thin spindly outlines score low.
    /// </summary>
    public double SilhouetteFillRatio { get; init; } = 1;

    /// <summary>
    /// Mean Rec.709 luma across the full-covered frame. Too-dark assets fail this.
    /// </summary>
    public double MeanLuma { get; init; } = 0.5;

    /// <summary>
    /// Luma range across nominally distinct material zones (e.g. face vs body vs
    /// accent). Zero contrast means everything reads as the same colour.
    /// </summary>
    public double DeckContrast { get; init; } = 0.5;

    /// <summary>
    /// Standard deviation of luma inside the face/snout region, used as a
    /// face-aberration signal.
    /// </summary>
    public double HeadLumaStdDev { get; init; } = 0.2;

    /// <summary>
    /// Whether the asset declares IdleMotion. The motion travel metric is only
    /// scored when this is true.
    /// </summary>
    public bool MotionEnabled { get; init; }

    /// <summary>
    /// Maximum rigid-part travel in meters across the motion strip. Anything that
    /// detaches or z-fights must show up as a spike here.
    /// </summary>
    public double MaxPartTravelMeters { get; init; }
}
