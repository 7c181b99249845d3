namespace StrideVfxForge.Core;

/// <summary>
/// Shared scoring primitives. Every category scorer in a VFX score report maps its raw measurement
/// through one of these so a new category cannot re-derive its shape with a slightly different curve.
/// </summary>
/// <remarks>
/// Every helper returns a value in the inclusive range 0.0–100.0. Scores are presentation-agnostic:
/// rendering a badge or a category tint is the caller's concern. Weights across the six categories
/// must sum to 1.0 so a perfect measurement resting on each category's ideal lands an overall 100.
/// </remarks>
public static class VfxScoreMath
{
    /// <summary>
    /// The score a measurement receives when it sits exactly on its band's shoulder — the edge of the acceptable
    /// range. Beyond the shoulder, the curve drops to zero one half-width further out.
    /// </summary>
    /// <remarks>
    /// A sample that technically qualifies still reads as adequate but not excellent, so the shoulder sits well
    /// below a full score.
    /// </remarks>
    public const double ShoulderScore = 60.0;

    /// <summary>
    /// Fraction of the final grade assigned to a category. Weights across all six categories sum to 1.0, so a
    /// measurement that sits exactly on its ideal for every category yields an overall score of 100.
    /// </summary>
    /// <param name="category">The category being weighted.</param>
    /// <returns>Weight between 0.0 and 1.0.</returns>
    public static double WeightFor(VfxScoreCategory category) => category switch
    {
        VfxScoreCategory.Readability => 0.22,
        VfxScoreCategory.TimingImpact => 0.20,
        VfxScoreCategory.Color => 0.18,
        VfxScoreCategory.ValueContrast => 0.16,
        VfxScoreCategory.Motion => 0.12,
        VfxScoreCategory.Cleanliness => 0.12,
        _ => 0.0,
    };

    /// <summary>
    /// Scores a measurement peaking at <paramref name="ideal"/>, falling to zero once the measurement is
    /// <paramref name="halfWidth"/> away. Symmetric — over- and under-shooting cost the same.
    /// </summary>
    /// <remarks>
    /// Used for "has one right answer and both sides are wrong" measurements: channel-balance warmth,
    /// motion-path straightness. A half-width of zero degenerates into an exact match.
    /// </remarks>
    /// <param name="raw">The measured value.</param>
    /// <param name="ideal">The value that earns a full score.</param>
    /// <param name="halfWidth">The distance from ideal at which the score reaches zero.</param>
    /// <returns>A score between 0.0 and 100.0.</returns>
    public static double ScorePeak(double raw, double ideal, double halfWidth)
    {
        // A zero or negative half-width would divide by zero or flip the slope, so it collapses to
        // an exact-match test instead.
        if (halfWidth <= 0)
        {
            return raw == ideal ? 100.0 : 0.0;
        }

        // Example: ideal 0.5, halfWidth 0.25, raw 0.6 gives (1 - 0.1/0.25) * 100 = 60; anything
        // 0.25 or more from ideal clamps to 0.
        double score = (1.0 - (System.Math.Abs(raw - ideal) / halfWidth)) * 100.0;
        return System.Math.Clamp(score, 0.0, 100.0);
    }

    /// <summary>
    /// Scores a measurement that is penalised only for being too little, climbing linearly between
    /// <paramref name="lo"/> (zero) and <paramref name="hi"/> (full) and holding at full thereafter.
    /// </summary>
    /// <remarks>Use for "more is at worst harmless" measurements such as size or legibility.</remarks>
    /// <param name="raw">The measured value.</param>
    /// <param name="lo">The value that scores zero.</param>
    /// <param name="hi">The value that scores full.</param>
    /// <returns>A score between 0.0 and 100.0.</returns>
    public static double ScoreRampUp(double raw, double lo, double hi)
    {
        // With no climb between lo and hi the ramp becomes a step at hi, which also avoids
        // dividing by zero.
        if (hi <= lo)
        {
            return raw >= hi ? 100.0 : 0.0;
        }

        // Example: lo 10, hi 30, raw 25 gives 15/20 = 0.75, so 75; raw below 10 clamps to 0 and
        // above 30 to 100.
        return System.Math.Clamp((raw - lo) / (hi - lo), 0.0, 1.0) * 100.0;
    }

    /// <summary>
    /// Scores a measurement that is penalised only for being too much, holding at full up to
    /// <paramref name="lo"/> and falling to zero at <paramref name="hi"/>.
    /// </summary>
    /// <remarks>Use for "less is at worst harmless" measurements such as noise confetti or flicker.</remarks>
    /// <param name="raw">The measured value.</param>
    /// <param name="lo">The value below which the score is full.</param>
    /// <param name="hi">The value at which the score reaches zero.</param>
    /// <returns>A score between 0.0 and 100.0.</returns>
    public static double ScoreRampDown(double raw, double lo, double hi)
    {
        // Degenerate range becomes a step at lo: full at or below it, zero above.
        if (hi <= lo)
        {
            return raw <= lo ? 100.0 : 0.0;
        }

        // Example: lo 0.1, hi 0.5, raw 0.2 gives 0.3/0.4 = 0.75, so 75.
        return System.Math.Clamp((hi - raw) / (hi - lo), 0.0, 1.0) * 100.0;
    }

    /// <summary>
    /// Scores a measurement that belongs somewhere inside a range — an ideal point with shoulders either
    /// side. Full at the ideal, 60 at either shoulder, falling to zero one half-width beyond each shoulder.
    /// </summary>
    /// <remarks>
    /// The shoulder is 60 rather than 100 because "inside the range" is a floor, not a ceiling: a clip
    /// can technically sit at a band's shoulder and still be a poor VFX.
    /// </remarks>
    /// <param name="raw">The measured value.</param>
    /// <param name="band">The ideal and shoulders.</param>
    /// <returns>A score between 0.0 and 100.0.</returns>
    public static double ScoreBand(double raw, VfxScoreBand band)
    {
        double lo = band.Lo;
        double ideal = band.Ideal;
        double hi = band.Hi;

        // Checked first so a band whose shoulders equal the ideal still scores 100 at the ideal.
        if (raw == ideal)
        {
            return 100.0;
        }

        if (raw < ideal)
        {
            // Each side uses its own half-width, so lopsided bands fall off at different rates on
            // each side.
            double halfWidth = ideal - lo;
            if (halfWidth <= 0)
            {
                // A shoulder at or above the ideal leaves no inside slope, so the score is a step
                // at lo.
                return raw >= lo ? 100.0 : 0.0;
            }

            if (raw >= lo)
            {
                // Inside the band the score runs linearly from 60 at the shoulder to 100 at the
                // ideal; example lo 2, ideal 4, raw 3 gives 60 + 40 * 0.5 = 80.
                return ShoulderScore + (40.0 * ((raw - lo) / halfWidth));
            }

            // Past the shoulder the score falls from 60 to zero over one more half-width; with lo
            // 2, ideal 4 it reaches zero at 0, and raw 1 scores 30.
            double innerLo = lo - halfWidth;
            return raw <= innerLo ? 0.0 : ShoulderScore * ((raw - innerLo) / halfWidth);
        }

        double halfWidthHi = hi - ideal;
        if (halfWidthHi <= 0)
        {
            return raw <= hi ? 100.0 : 0.0;
        }

        if (raw <= hi)
        {
            // Mirror of the low side: 60 at hi rising to 100 at the ideal.
            return ShoulderScore + (40.0 * ((hi - raw) / halfWidthHi));
        }

        double outerHi = hi + halfWidthHi;
        // Example: ideal 4, hi 6 gives outerHi 8, so raw 7 scores 60 * 1/2 = 30.
        return raw >= outerHi ? 0.0 : ShoulderScore * ((outerHi - raw) / halfWidthHi);
    }

    /// <summary>Maps an overall 0–100 score onto the report's letter grade.</summary>
    /// <param name="overall">Overall score between 0.0 and 100.0.</param>
    /// <returns>One of <c>A+</c>, <c>A</c>, <c>B</c>, <c>C</c>, <c>D</c>, or <c>F</c>.</returns>
    public static string GradeFor(double overall) => overall switch
    {
        >= 95.0 => "A+",
        >= 88.0 => "A",
        >= 78.0 => "B",
        >= 68.0 => "C",
        >= 58.0 => "D",
        _ => "F",
    };
}
