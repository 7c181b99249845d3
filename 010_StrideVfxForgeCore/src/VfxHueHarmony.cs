using System;

namespace StrideVfxForge.Core;

// Pure hue-space math: classifies a weighted hue distribution into a palette type and
// reports how well it fits that type.
internal static class VfxHueHarmony
{
    // Hue wheel quantized into 36 bins of 10 degrees each; callers bin their colour samples into
    // these and pass the raw per-bin WEIGHT array in (whatever weighting the caller wants).
    public const int HueBins = 36;

    /// <summary>
    /// Offsets are in bins from the dominant hue: 18 bins is 180 degrees, 12 and 24 bins are 120
    /// and 240 degrees.
    /// </summary>
    private static readonly int[] AnalogousOffsets    = { 0 };
    private static readonly int[] ComplementaryOffsets = { 0, 18 };
    private static readonly int[] TriadicOffsets      = { 0, 12, 24 };

    // Hue angle in degrees [0, 360) -> bin index [0, HueBins).
    public static int BinOf(double hueDegrees) => Math.Clamp((int)(hueDegrees / 10d), 0, HueBins - 1);

    // Which of {analogous / complementary / triadic} best describes the weighted
    // hues, or "neutral" if there is no weight at all.
    public static string Verdict(double[] hueWeights) => BestTemplate(hueWeights).verdict;

    // 0..1 weighted share explained by the BEST-fitting template -- how "on palette" the colours are.
    public static double Fit(double[] hueWeights) => BestTemplate(hueWeights).fit;

    private static (string verdict, double fit) BestTemplate(double[] hueWeights)
    {
        double total = 0;
        int dominant = 0;
        double dominantWeight = -1;
        for (int i = 0; i < hueWeights.Length; i++)
        {
            total += hueWeights[i];
            // Strict greater-than keeps the lowest index among equal maxima, so ties resolve to
            // the first bin.
            if (hueWeights[i] > dominantWeight) { dominantWeight = hueWeights[i]; dominant = i; }
        }
        // No weight at all is reported as neutral with a fixed fit of 0.8 rather than dividing by
        // zero.
        if (total <= 1e-6) return ("neutral", 0.8);

        double analogous     = WeightWithinArcs(hueWeights, total, dominant, AnalogousOffsets, halfWidthBins: 3);
        double complementary = WeightWithinArcs(hueWeights, total, dominant, ComplementaryOffsets, halfWidthBins: 3);
        double triadic       = WeightWithinArcs(hueWeights, total, dominant, TriadicOffsets, halfWidthBins: 2);

        // Ties keep the earlier template, since later ones must be strictly larger; a single-hue
        // input scores equally on all three and stays analogous.
        double best = analogous;
        string verdict = "analogous";
        if (complementary > best) { best = complementary; verdict = "complementary"; }
        if (triadic > best) { best = triadic; verdict = "triadic"; }
        return (verdict, best);
    }

    // Total weight inside arcs of +/-halfWidthBins centered on each offset from the dominant hue,
    // wrapping around the wheel.
    private static double WeightWithinArcs(double[] hueWeights, double total, int dominantBin, int[] offsets, int halfWidthBins)
    {
        int n = hueWeights.Length;
        double inArcs = 0;
        for (int bin = 0; bin < n; bin++)
        {
            if (hueWeights[bin] <= 0) continue;
            foreach (int offset in offsets)
            {
                // Modulo wraps offsets past the last bin, e.g. dominant 30 plus 18 lands on bin
                // 12.
                int centre = (dominantBin + offset) % n;
                int distance = Math.Abs(bin - centre);
                // Shortest way round the wheel: bins 1 and 35 are 2 apart, not 34.
                distance = Math.Min(distance, n - distance);
                if (distance <= halfWidthBins)
                {
                    inArcs += hueWeights[bin];
                    // A bin inside several arcs is counted once, so the result never exceeds 1.
                    break;
                }
            }
        }
        return inArcs / total;
    }
}
