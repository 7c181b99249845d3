/*
 * Turns one RGBA8 frame into brightness, contrast, colour, edge and composition statistics.
 * AnalyzeRgba walks every pixel once. It fills a luma array and accumulates sums, a 32-bin luma
 * histogram, opponent-colour moments, HSV-weighted saturation moments, hue mass and a
 * luma-weighted centroid. The helpers then derive percentile contrast, Sobel edge density,
 * hard-edge run coverage and spread around that centroid. The luma array from the main loop is
 * shared by ResolveEdges and ResolveFocalConcentration, so it must be complete before they run.
 * The fourth (alpha) byte of each pixel is never read.
 */
namespace StrideVfxForge.Core;

/// <summary>
/// Deterministic pixel statistics for one composed RGBA8 frame: no sampling, no timestamps,
/// no environment — the same bytes in always produce the same measurement out. This is the single
/// source the VFX intelligence reports on, the headless playback probe records as its actual quality
/// sidecar, and an in-repo check re-measures independently of the export encoder.
/// </summary>
public static class VfxFrameQualityAnalyzer
{
    /// <summary>
    /// Pixels with luma strictly above 40 count as content: luma 41 counts, luma 40 does not.
    /// </summary>
    private const int ContentLumaThreshold = 40;
    /// <summary>
    /// A pixel counts as clipped when any one of its red, green or blue bytes is 254 or 255.
    /// </summary>
    private const int ClipChannelMin = 254;
    /// <summary>
    /// A hard edge needs a neighbour luma jump of more than 48, and only runs of at least
    /// HardEdgeMinRun consecutive marked pixels along the seam are counted.
    /// </summary>
    private const int HardEdgeLumaDelta = 48;
    private const int HardEdgeMinRun = 8;
    private const int HistogramBins = 32;
    /// <summary>
    /// Length of saturationMass, whose slots are indexed by VfxHueHarmony.BinOf.
    /// </summary>
    private const int HueBins = 36;

    /// <summary>Measures one RGBA8 frame (<c>width * height * 4</c> bytes, straight alpha, pixel order top-left to bottom-right).</summary>
    public static VfxFrameQuality AnalyzeRgba(ReadOnlySpan<byte> rgba, int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        // checked makes oversized dimensions throw instead of wrapping; a buffer longer than count
        // * 4 is accepted and its tail ignored.
        int count = checked(width * height);
        if (rgba.Length < count * 4)
        {
            throw new ArgumentException("RGBA buffer is shorter than width * height * 4.", nameof(rgba));
        }

        int[] luma = new int[count];
        int[] histogram = new int[HistogramBins];
        double[] saturationMass = new double[HueBins];
        long sum = 0; double sumSq = 0;
        int clipped = 0, content = 0;
        double sumRg = 0, sumRgSq = 0, sumYb = 0, sumYbSq = 0;
        double sumColored = 0;
        double saturationWeightedSum = 0, saturationSquaredSum = 0;
        double focalWeight = 0, centroidX = 0, centroidY = 0;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int index = y * width + x;
                int offset = index * 4;
                byte red = rgba[offset], green = rgba[offset + 1], blue = rgba[offset + 2];
                // Integer luma weights that sum to 1000, so white gives 255 and pure red gives 255
                // * 299 / 1000 = 76.
                int pixelLuma = (red * 299 + green * 587 + blue * 114) / 1000;
                luma[index] = pixelLuma;
                sum += pixelLuma;
                sumSq += (double)pixelLuma * pixelLuma;
                // Each bin spans 8 luma values (luma * 32 / 256), so luma 255 lands in bin 31;
                // Math.Min only guards that last index.
                histogram[Math.Min(HistogramBins - 1, pixelLuma * HistogramBins / 256)]++;
                if (pixelLuma > ContentLumaThreshold) content++;
                if (red >= ClipChannelMin || green >= ClipChannelMin || blue >= ClipChannelMin) clipped++;
                double r = red / 255.0, g = green / 255.0, b = blue / 255.0;
                double opponentRg = red - green;
                // The opponent channels stay in 0..255 byte units. sumYb and sumYbSq accumulate
                // this yellow-blue channel.
                double opponentYb = 0.5 * (red + green) - blue;
                sumRg += opponentRg;
                sumRgSq += opponentRg * opponentRg;
                sumYb += opponentYb;
                sumYbSq += opponentYb * opponentYb;
                VfxColorMath.RgbToHsv((float)r, (float)g, (float)b, out float hue, out float hueSaturation, out float hueValue);
                // Hue mass is weighted by saturation times value and added only above 0.02, so
                // grey or dark pixels add no hue.
                double weight = hueSaturation * hueValue;
                sumColored += hueValue;
                saturationWeightedSum += hueSaturation * hueValue;
                saturationSquaredSum += hueSaturation * hueSaturation * hueValue;
                if (weight > 0.02) saturationMass[VfxHueHarmony.BinOf(hue)] += weight;
                // The centroid is weighted by luma at normalised pixel centres, e.g. x = 0 in a
                // 4-wide frame sits at 0.125.
                double signal = pixelLuma;
                focalWeight += signal;
                centroidX += signal * ((x + 0.5) / width);
                centroidY += signal * ((y + 0.5) / height);
            }
        }

        double mean = (double)sum / count;
        // Population standard deviation of luma via E[x²] − mean², floored at 0 against rounding
        // and scaled to 0..1.
        double rms = Math.Sqrt(Math.Max(0, sumSq / count - mean * mean)) / 255.0;
        double contrast = ResolveMichelson(histogram, count);
        double rgMean = sumRg / count, ybMean = sumYb / count;
        double rgVariance = Math.Max(0, sumRgSq / count - rgMean * rgMean);
        double ybVariance = Math.Max(0, sumYbSq / count - ybMean * ybMean);
        double dispersion = Math.Sqrt(rgVariance + ybVariance);
        double chromaJoint = Math.Sqrt(rgMean * rgMean + ybMean * ybMean);
        // Stays in byte units: opponent-channel spread plus 0.3 times the length of the mean
        // opponent vector.
        double colorfulness = dispersion + 0.3 * chromaJoint;
        // Saturation statistics are weighted by HSV value, so an all-black frame (sumColored 0)
        // reports 0 for both.
        double satMean = sumColored > 1e-6 ? saturationWeightedSum / sumColored : 0;
        double satVar = sumColored > 1e-6
            ? Math.Max(0, saturationSquaredSum / sumColored - satMean * satMean)
            : 0;
        // This field carries the spread of saturation; its value-weighted mean goes out separately
        // as satMean.
        double saturation = Math.Sqrt(satVar);
        double huePersonality = VfxHueHarmony.Fit(saturationMass);
        (double edgeDensity, double hardEdgeFraction) = ResolveEdges(luma, width, height);
        double clippedFraction = (double)clipped / count;
        double contentFraction = (double)content / count;
        // With no lit pixels the centre of mass falls back to the frame centre (0.5, 0.5).
        double centerOfMassX = focalWeight > 1e-6 ? centroidX / focalWeight : 0.5;
        double centerOfMassY = focalWeight > 1e-6 ? centroidY / focalWeight : 0.5;
        double focalConcentration = ResolveFocalConcentration(luma, width, height, centerOfMassX, centerOfMassY, focalWeight);

        return new VfxFrameQuality(width, height, mean / 255.0, rms, contrast, colorfulness, satMean,
            saturation, huePersonality, edgeDensity, hardEdgeFraction, contentFraction, clippedFraction, centerOfMassX,
            centerOfMassY, focalConcentration, histogram);
    }

    /// <summary>
    /// Contrast from the 5th and 95th luma percentiles, e.g. bin centres 4 and 252 give (252 − 4) /
    /// 256 ≈ 0.969.
    /// </summary>
    private static double ResolveMichelson(int[] histogram, int pixelCount)
    {
        double percentile05 = PercentileLuma(histogram, pixelCount, 0.05);
        double percentile95 = PercentileLuma(histogram, pixelCount, 0.95);
        double denominator = percentile95 + percentile05;
        return denominator > 1e-6 ? (percentile95 - percentile05) / denominator : 0;
    }

    private static double PercentileLuma(int[] histogram, int pixelCount, double percentile)
    {
        // The target truncates, so frames under 20 pixels get a 5th-percentile target of 0 and
        // always return bin 0's centre, 4.
        int target = (int)(pixelCount * percentile);
        int running = 0;
        for (int bin = 0; bin < histogram.Length; bin++)
        {
            running += histogram[bin];
            if (running >= target)
            {
                // Returns the centre of the bin, 8 luma wide for 32 bins, rather than an exact
                // luma.
                return (bin + 0.5) * (256.0 / histogram.Length);
            }
        }
        // Reached only when the histogram total stays below the target.
        return 255;
    }

    private static (double EdgeDensity, double HardEdgeFraction) ResolveEdges(int[] luma, int width, int height)
    {
        // The 3×3 Sobel kernel needs a ring of neighbours, so border pixels are skipped and tiny
        // frames report no edges.
        if (width < 3 || height < 3)
        {
            return (0, 0);
        }

        double edgeSum = 0;
        int interior = 0;
        bool[] hardH = new bool[width * height];
        bool[] hardV = new bool[width * height];
        for (int y = 1; y < height - 1; y++)
        {
            for (int x = 1; x < width - 1; x++)
            {
                int index = y * width + x;
                int topLeft = luma[index - width - 1], top = luma[index - width], topRight = luma[index - width + 1];
                int left = luma[index - 1], right = luma[index + 1];
                int bottomLeft = luma[index + width - 1], bottom = luma[index + width], bottomRight = luma[index + width + 1];
                int gradientX = (topRight + 2 * right + bottomRight) - (topLeft + 2 * left + bottomLeft);
                int gradientY = (bottomLeft + 2 * bottom + bottomRight) - (topLeft + 2 * top + topRight);
                double magnitude = Math.Sqrt(gradientX * (double)gradientX + gradientY * (double)gradientY) / 8.0;
                edgeSum += magnitude;
                interior++;
                // hardH marks a left/right jump, so its seam runs down a column and is counted
                // with vertical: true.
                if (Math.Abs(right - left) > HardEdgeLumaDelta) hardH[index] = true; // horizontal transition → seam runs vertically
                if (Math.Abs(bottom - top) > HardEdgeLumaDelta) hardV[index] = true;
            }
        }

        double edgeDensity = Math.Clamp(edgeSum / interior / 255.0, 0, 1);
        // A pixel marked on both axes counts twice, which is why the fraction below is clamped to
        // 1.
        int hardPixels = CountAxisRuns(hardH, width, height, vertical: true) + CountAxisRuns(hardV, width, height, vertical: false);
        return (edgeDensity, Math.Clamp((double)hardPixels / (width * height), 0, 1));
    }

    /// <summary>
    /// Counts pixels lying in runs of at least HardEdgeMinRun along each column or row: a column
    /// with 10 marks then 3 marks contributes 10.
    /// </summary>
    private static int CountAxisRuns(bool[] marked, int width, int height, bool vertical)
    {
        int covered = 0;
        int lines = vertical ? width : height;
        int span = vertical ? height : width;
        for (int line = 0; line < lines; line++)
        {
            int run = 0;
            for (int cross = 0; cross < span; cross++)
            {
                int index = vertical ? cross * width + line : line * width + cross;
                if (marked[index]) { run++; continue; }
                if (run >= HardEdgeMinRun) covered += run;
                run = 0;
            }

            // Closes a run that reaches the end of the line.
            if (run >= HardEdgeMinRun) covered += run;
        }

        return covered;
    }

    /// <summary>
    /// The luma-weighted mean squared distance from the centroid is compared against 1/6, the value
    /// for brightness spread uniformly over the unit square. Uniform light scores near 0; one
    /// bright spot scores near 1.
    /// </summary>
    private static double ResolveFocalConcentration(int[] luma, int width, int height, double focalX, double focalY, double focalWeight)
    {
        if (focalWeight <= 1e-6)
        {
            return 0;
        }

        double weightedVariance = 0;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                double weight = luma[y * width + x];
                // Zero-luma pixels carry no weight and are skipped.
                if (weight <= 0) continue;
                double fx = (x + 0.5) / width, fy = (y + 0.5) / height;
                double dx = fx - focalX, dy = fy - focalY;
                weightedVariance += weight * (dx * dx + dy * dy);
            }
        }

        double centroidSpread = weightedVariance / focalWeight;
        const double representableSpread = 1.0 / 6.0;
        return Math.Clamp(1 - centroidSpread / representableSpread, 0, 1);
    }
}
