/*
 * Turns one set of capture metrics into a review card. Map clamps each scored metric into a 0–1
 * sub-score, and most metrics are also compared on their raw value against a fixed threshold.
 * Crossing a threshold appends one issue with single-item evidence and exactly one matching patch
 * hint, so issues and patches stay in step. Weighted blends the sub-scores into an overall score.
 * ResolveStatus then combines issue severities with that overall score to pick Reject, NeedsPatch
 * or Pass.
 */
using System.Collections.Generic;

namespace BrileTec.Shared.Procedural;

using SW = System.Collections.Generic.List<string>;

/// <summary>
/// Maps raw capture metrics into the fixed sub-score bundle plus issue ids from the
/// Aldeto Visual Review Harness taxonomy.
/// </summary>
public static class ReviewMetricsScorer
{
    public const int AccentColorOffset = 28;

    const double SilhouetteThinFill = .18;
    const double TooDarkLuma = .22;
    const double FaceLowContrastStdDev = .08;
    const double MotionTooWideMeters = .20;
    const double AccentOverflowFraction = .50;
    const int StyleTooDensePerBone = 4;

    const double PassThreshold = .70;

    public static ReviewCard Score(
        ReviewMetricsInput m,
        string? specHash = null,
        string? captureDeckHash = null,
        string? runId = null,
        string? reviewedAtUtc = null,
        string reviewer = "auto")
    {
        var issues = new List<ReviewIssue>();
        var patches = new SW();

        // Map rescales linearly and clamps, so a fill of 0.20 gives (0.20 − 0.05) / 0.30 = 0.5.
        // The 0.18 issue threshold is tested separately on the raw ratio.
        var silhouette = Map(m.SilhouetteFillRatio, .05, .35);
        if (m.SilhouetteFillRatio < SilhouetteThinFill)
        {
            issues.Add(new(
                "SILHOUETTE_THIN",
                IssueSeverity.Warn,
                "Outline is too spindly to read at gameplay zoom.",
                Evidence("01_front", "silhouetteFillRatio", m.SilhouetteFillRatio, SilhouetteThinFill)));
            patches.Add("grow the largest body parts' size; add a bulk part for a stronger outline");
        }

        var luma = Map(m.MeanLuma, .10, .55);
        // TOO_DARK is the only Error-severity issue raised here, and it is the only way
        // ResolveStatus can reach Reject.
        if (m.MeanLuma < TooDarkLuma)
        {
            issues.Add(new(
                "TOO_DARK",
                IssueSeverity.Error,
                "Asset is below the luminance floor; the palette collapses to black.",
                Evidence("05_low_light", "meanLuma", m.MeanLuma, TooDarkLuma)));
            patches.Add("raise base brightness with positive colorOffset on the large parts");
        }

        // Deck contrast only feeds the weighted score; no issue is raised for it.
        var contrast = Map(m.DeckContrast, .10, .55);

        var faceClarity = Map(m.HeadLumaStdDev, .02, .16);
        if (m.HeadLumaStdDev < FaceLowContrastStdDev)
        {
            issues.Add(new(
                "FACE_LOW_CONTRAST",
                IssueSeverity.Warn,
                "Face reads flat; features are not separable at gameplay distance.",
                Evidence("07_face_closeup", "headLumaStdDev", m.HeadLumaStdDev, FaceLowContrastStdDev),
                new[] { "head" }));
            patches.Add("spread colorOffset on the head parts; darken the nose for separation");
        }

        // With zero parts the fraction is 0, which avoids dividing by zero and yields a full
        // colour-role score.
        var accentFraction = m.PartCount > 0 ? (double)m.AccentPartCount / m.PartCount : 0;
        // The value is inverted so that fewer accents score higher. A fraction of 0.3 gives (0.60
        // − 0.3) / 0.40 = 0.75, and any fraction of 0.60 or more scores 0.
        var colorRole = Map(.60 - accentFraction, 0, .40);
        if (accentFraction > AccentOverflowFraction)
        {
            issues.Add(new(
                "ACCENT_OVERFLOW",
                IssueSeverity.Warn,
                "Accent colours dominate; there is no clear focal point.",
                Evidence("03_three_quarter", "accentFraction", accentFraction, AccentOverflowFraction)));
            patches.Add("demote secondary accents toward the base colorOffset; keep one focal accent");
        }

        // Two or fewer parts per bone clamp to 1, five gives (6 − 5) / 4 = 0.25, and six or more
        // gives 0.
        var styleConsistency = Map(6 - m.MaxPartsPerBone, 0, 4);
        if (m.MaxPartsPerBone > StyleTooDensePerBone)
        {
            issues.Add(new(
                "STYLE_TOO_DENSE",
                IssueSeverity.Warn,
                "Too many parts crammed on a single bone; the silhouette reads noisy.",
                Evidence("03_three_quarter", "maxPartsPerBone", m.MaxPartsPerBone, StyleTooDensePerBone)));
            patches.Add("redistribute parts across more bones; drop the least load-bearing parts");
        }

        // The >= comparison means reaching the budget exactly already raises the issue. Part count
        // adds no sub-score of its own.
        if (m.PartCount >= m.PartBudget)
        {
            issues.Add(new(
                "PART_OVER_BUDGET",
                IssueSeverity.Warn,
                $"Part count {m.PartCount} is at the budget of {m.PartBudget}; the asset is hard to read.",
                Evidence("03_three_quarter", "partCount", m.PartCount, m.PartBudget)));
            patches.Add("merge or remove low-value parts to free budget headroom");
        }

        // When motion is disabled the score stays at a full 1, so static assets are not penalised
        // in the blend.
        var motion = 1.0;
        if (m.MotionEnabled)
        {
            // Travel of 0.10 m gives (0.30 − 0.10) / 0.20 = 1, 0.20 m gives 0.5, and 0.30 m or
            // more gives 0.
            motion = Map(.30 - m.MaxPartTravelMeters, 0, MotionTooWideMeters);
            if (m.MaxPartTravelMeters > MotionTooWideMeters)
            {
                issues.Add(new(
                    "MOTION_TOO_WIDE",
                    IssueSeverity.Warn,
                    "Cosmetic motion is wide enough to detach or clip parts.",
                    Evidence("10_motion_strip", "maxPartTravelMeters", m.MaxPartTravelMeters, MotionTooWideMeters)));
                patches.Add("lower bobAmplitude/wiggleDegrees; spread wigglePhase across parts");
            }
        }

        // The weights sum to 1.00, and Weighted also divides by their sum, so overall stays within
        // 0–1.
        var overall = Weighted(
            (silhouette, .22),
            (faceClarity, .22),
            (contrast, .14),
            (luma, .14),
            (colorRole, .10),
            (styleConsistency, .10),
            (motion, .08));

        var scores = new ReviewScores(
            silhouette, faceClarity, contrast, luma, motion, colorRole, styleConsistency, overall);

        var status = ResolveStatus(issues, overall);

        return new()
        {
            AssetId = m.AssetId,
            RunId = runId,
            ReviewedAtUtc = reviewedAtUtc,
            Reviewer = reviewer,
            SpecHash = specHash,
            CaptureDeckHash = captureDeckHash,
            Scores = scores,
            Issues = issues,
            RecommendedPatchActions = patches,
            Status = status,
        };
    }

    /// <summary>
    /// Reject requires both an Error and an overall score below 0.35. Any issue at all, or an
    /// overall score under 0.70, gives NeedsPatch. Pass therefore needs no issues and an overall
    /// score of at least 0.70.
    /// </summary>
    static ReviewStatus ResolveStatus(IReadOnlyList<ReviewIssue> issues, double overall)
    {
        var hasError = false;
        var hasWarn = false;
        foreach (var issue in issues)
        {
            if (issue.Severity == IssueSeverity.Error)
                hasError = true;
            else if (issue.Severity == IssueSeverity.Warn)
                hasWarn = true;
        }

        if (hasError && overall < .35)
            return ReviewStatus.Reject;
        if (hasError || hasWarn || overall < PassThreshold)
            return ReviewStatus.NeedsPatch;
        return ReviewStatus.Pass;
    }

    static double Map(double value, double lo, double hi)
    {
        // A zero or inverted range returns 0 instead of dividing by zero or flipping the scale.
        if (hi <= lo) return 0;
        var t = (value - lo) / (hi - lo);
        if (t < 0) return 0;
        if (t > 1) return 1;
        return t;
    }

    static double Weighted(params (double Value, double Weight)[] terms)
    {
        double sum = 0;
        double weightSum = 0;
        foreach (var (value, weight) in terms)
        {
            sum += value * weight;
            weightSum += weight;
        }

        // An empty term list, or weights summing to zero, yields 0.
        return weightSum > 0 ? sum / weightSum : 0;
    }

    /// <summary>
    /// Wraps a single capture, metric, value and threshold record in a one-element list for the
    /// issue's evidence.
    /// </summary>
    static IReadOnlyList<ReviewEvidence> Evidence(
        string capture,
        string metric,
        double value,
        double threshold)
    {
        return new[]
        {
            new ReviewEvidence(capture, metric, value, threshold),
        };
    }
}
