using System.Collections.Generic;
using System.Linq;

namespace StrideVfxForge.Core;

/// <summary>
/// Reduces an ordered frame collection to the handful of sequence-shape measurements the Color and
/// Motion category scorers consume.
/// </summary>
/// <remarks>
/// Every method is pure, allocation-light, and side-effect-free; the scorer exists so the same
/// measurements can be reproduced deterministically in tests and in any future tooling that wants
/// to grade a clip without instantiating the full score report.
/// </remarks>
public static class VfxSequenceScorer
{
    /// <summary>
    /// The motion coherence reported when there is too little focal travel to judge the path as
    /// straight or wobbling.
    /// </summary>
    public const double StrobeThreshold = 0.6;

    /// <summary>
    /// A frame-to-frame energy change must reach this fraction of the peak energy before a direction
    /// change counts as a real reversal rather than frame-to-frame noise.
    /// </summary>
    private const double ReversalSignificance = 0.15;

    /// <summary>
    /// Secondary reversals required before the reversals are treated as occurring on multiple axes.
    /// </summary>
    private const int StrobeExtraReversals = 2;

    /// <summary>
    /// Below this total focal-path length, coherence is reported as the strobe floor: there is not
    /// enough measurable motion to be judged straight or wobbling.
    /// </summary>
    private const double StaticPathEpsilon = 0.01;

    /// <summary>
    /// Reduces an ordered frame collection to flash, wobble, persistence, reversal, terminal-fade,
    /// and motion-coherence measurements.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Flash</b>. The frame with the highest mean luminance is the peak; its placement within the
    /// clip's time span and the rise from the first frame to it describe the entrance ramp.
    /// </para>
    /// <para>
    /// <b>Persistence</b>. The fraction of steps after the peak in which the energy holds or falls.
    /// </para>
    /// <para>
    /// <b>Reversals</b>. Significant direction changes in the energy signal beyond the first are
    /// scaled into a 0.0–1.0 count; two or more of them mark reversals on multiple axes.
    /// </para>
    /// <para>
    /// <b>Focal-path coherence</b>. The net displacement is divided by the summed frame-to-frame
    /// travel; a held caster reports <see cref="StrobeThreshold"/>.
    /// </para>
    /// </remarks>
    /// <param name="frames">The sampled frames, in playback order (any order is accepted).</param>
    /// <returns>The measured sequence shape.</returns>
    public static VfxSequenceScore Score(IReadOnlyList<VfxFrameSample> frames)
    {
        System.ArgumentNullException.ThrowIfNull(frames);

        if (frames.Count == 0)
        {
            // An empty clip reports zeros everywhere except coherence, which takes the same strobe
            // floor as a clip with no travel.
            return new VfxSequenceScore(FrameCount: 0, PeakEnergy: 0, PeakAtNormalized: 0, BuildSlope: 0,
                DecayMonotonicity: 0, FlickerIndex: 0, StrobeSuspected: false,
                SettleRatio: 0, MotionCoherence: StrobeThreshold);
        }

        // Sorting by time makes every later step independent of input order; frames sharing a time
        // keep their input order.
        VfxFrameSample[] ordered = frames.OrderBy(static f => f.AtSeconds).ToArray();
        int count = ordered.Length;
        double[] energy = new double[count];
        for (int index = 0; index < count; index++)
        {
            energy[index] = ordered[index].Quality.MeanLuminance;
        }

        double start = ordered[0].AtSeconds;
        // The floor on the span keeps a single frame or identical timestamps from dividing by
        // zero; placement is then 0.
        double span = System.Math.Max(1e-4, ordered[count - 1].AtSeconds - start);

        int peakIndex = 0;
        double peakEnergy = energy[0];
        for (int index = 1; index < count; index++)
        {
            // Strict comparison keeps the earliest frame when several share the peak energy.
            if (energy[index] > peakEnergy)
            {
                peakEnergy = energy[index];
                peakIndex = index;
            }
        }

        double flashPlacement = (ordered[peakIndex].AtSeconds - start) / span;
        double startEnergy = energy[0];
        double rise = System.Math.Max(0.0, peakEnergy - startEnergy);
        // Placement is floored at 0.1 so a peak on or near the first frame cannot inflate the ramp
        // metric without bound; example rise 0.4 of peak 0.8 at placement 0.25 gives 0.5 / 0.25 =
        // 2.0.
        double entrancePlacement = System.Math.Max(0.1, flashPlacement);
        double entranceRampMetric = peakEnergy > 1e-6 ? (rise / peakEnergy) / entrancePlacement : 0.0;

        int afterPeak = 0;
        int heldOrFalling = 0;
        // Counts steps from the peak onward; a peak on the last frame yields no steps and a
        // persistence of 0.
        for (int index = peakIndex; index < count - 1; index++)
        {
            afterPeak++;
            // The 1e-6 slack lets a value that merely holds still count as held despite rounding.
            if (energy[index + 1] <= energy[index] + 1e-6)
            {
                heldOrFalling++;
            }
        }

        double persistenceFraction = afterPeak == 0 ? 0.0 : (double)heldOrFalling / afterPeak;
        // Dark clips with peak near zero report no fade ratio rather than dividing by a tiny peak.
        double terminalFade = peakEnergy > 1e-6 ? energy[count - 1] / peakEnergy : 0.0;

        int reversals = CountSignificantReversals(energy, peakEnergy);
        // The first reversal is expected, so only further ones count; three extra saturate the
        // metric at 1.0, e.g. 3 reversals give 2 / 3 ≈ 0.67 and flag multiple axes.
        int secondary = System.Math.Max(0, reversals - 1);
        double flickerIndex = System.Math.Clamp(secondary / 3.0, 0.0, 1.0);
        bool strobeSuspected = secondary >= StrobeExtraReversals;

        double coherence = ResolveMotionCoherence(ordered);

        return new VfxSequenceScore(
            FrameCount: count,
            PeakEnergy: peakEnergy,
            PeakAtNormalized: System.Math.Clamp(flashPlacement, 0.0, 1.0),
            BuildSlope: entranceRampMetric,
            DecayMonotonicity: persistenceFraction,
            FlickerIndex: flickerIndex,
            StrobeSuspected: strobeSuspected,
            SettleRatio: System.Math.Clamp(terminalFade, 0.0, 1.0),
            MotionCoherence: coherence
        );
    }

    /// <summary>
    /// Counts a frame-to-frame energy signal's meaningful reversals — direction changes whose step
    /// reaches a fraction of the peak energy, so sampling noise and fine wobble that never breaks
    /// the gross direction are not counted.
    /// </summary>
    private static int CountSignificantReversals(double[] energy, double peakEnergy)
    {
        // The 1e-6 floor keeps an all-dark clip from counting zero-size steps as reversals.
        double significance = System.Math.Max(1e-6, ReversalSignificance * peakEnergy);
        int reversals = 0;
        int direction = 0;
        for (int index = 1; index < energy.Length; index++)
        {
            double delta = energy[index] - energy[index - 1];
            if (System.Math.Abs(delta) < significance)
            {
                // Small steps are skipped without resetting direction, so noise between two real
                // moves in one direction never breaks them into a reversal.
                continue;
            }

            int step = delta > 0 ? 1 : -1;
            // The first significant step only sets the direction; reversals start counting from
            // the second.
            if (direction != 0 && step != direction)
            {
                reversals++;
            }

            direction = step;
        }

        return reversals;
    }

    /// <summary>
    /// Focal-path coherence, 0.0–1.0: the net focal displacement relative to the total frame-to-frame
    /// travel. A held caster — no measurable travel — reports <see cref="StrobeThreshold"/>.
    /// </summary>
    private static double ResolveMotionCoherence(VfxFrameSample[] frames)
    {
        if (frames.Length < 2)
        {
            return StrobeThreshold;
        }

        double path = 0.0;
        double netX = 0.0;
        double netY = 0.0;
        for (int index = 1; index < frames.Length; index++)
        {
            double dx = frames[index].Quality.FocalX - frames[index - 1].Quality.FocalX;
            double dy = frames[index].Quality.FocalY - frames[index - 1].Quality.FocalY;
            // Path sums the length of every hop, while net keeps signed sums, so a back-and-forth
            // path has a long path and small net.
            path += System.Math.Sqrt((dx * dx) + (dy * dy));
            netX += dx;
            netY += dy;
        }

        // Below the epsilon the ratio would be noise over near-zero, so the fixed floor is
        // reported instead.
        if (path < StaticPathEpsilon)
        {
            return StrobeThreshold;
        }

        // Straight travel gives 1.0; returning to the start gives 0.
        return System.Math.Clamp(System.Math.Sqrt((netX * netX) + (netY * netY)) / path, 0.0, 1.0);
    }
}
