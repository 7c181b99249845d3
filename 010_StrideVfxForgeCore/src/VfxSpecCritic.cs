/*
 * Scores an effect spec on five axes (hue harmony, value structure, temporal shape, centric spawn
 * and crowding) and returns them together as one VfxSpecCritique. Each resolver walks spec.Layers
 * on its own and shares no state with the others, so they can run in any order. Most scores come
 * from 0–100 helper scores divided by 100 and clamped to 0..1. The timing score rebuilds a sampled
 * activity curve from layer timelines and timed events, then judges where its peak falls and how
 * many peaks it has. Specs with no particle layers fall back to 0.70 for spawn and crowding.
 */
namespace StrideVfxForge.Core;

/// <summary>
/// Scores an effect spec: hue harmony, value structure, temporal shape, centric spawn and crowding.
/// Centric spawn is the per-emitter mean of lateral position-jitter scores. The temporal envelope is
/// reconstructed from the layers' timeline samples and the timed events, sampled across the normalized duration.
/// </summary>
public static class VfxSpecCritic
{
    /// <summary>
    /// Number of envelope samples; the peak fraction can only land on multiples of 1/31.
    /// </summary>
    private const int EnvelopeSteps = 32;
    
    // Peak production timing in normalized time.
    private static readonly VfxScoreBand PeakTimingBand = new(0.05, 0.25, 0.55);

    // Live particle capacity: the summed particle capacity of all emitters.
    private static readonly VfxScoreBand CrowdingBand = new(12.0, 90.0, 360.0);
    
    /// <summary>
    /// Each timed event adds a triangular bump of height 2 that falls to zero at this normalized
    /// distance; at distance 0.04 it adds 1.0.
    /// </summary>
    private const double EventImpulseHalfWidth = 0.08;
    
    /// <summary>
    /// A relative envelope range below this marks the effect as sustained rather than climactic.
    /// </summary>
    private const double AmbientContrastFloor = 0.2;

    public static VfxSpecCritique Critique(VfxEffectSpec spec)
    {
        // Throws ArgumentNullException for a null spec before any resolver runs.
        ArgumentNullException.ThrowIfNull(spec);
        (double hueHarmony, string hueHarmonyVerdict) = ResolvePalette(spec);
        double valueStructure = ResolveValueStructure(spec);
        (double temporalShape, float envelopePeakFraction, bool timingUnimodal, bool ambientLoop) = ResolveTiming(spec);
        double centricSpawn = ResolveCentricSpawn(spec);
        double crowding = ResolveCrowding(spec);
        return new VfxSpecCritique(
            hueHarmony,
            hueHarmonyVerdict,
            valueStructure,
            temporalShape,
            envelopePeakFraction,
            timingUnimodal,
            ambientLoop,
            centricSpawn,
            crowding);
    }

    /// <summary>
    /// Pools the primary and secondary colours, every particle color stop, and the light and mesh colours,
    /// and scores their hue harmony. Colours carrying no saturation or value contribute nothing and stay
    /// out of the pool.
    /// </summary>
    private static (double score, string verdict) ResolvePalette(VfxEffectSpec spec)
    {
        // One accumulated weight per hue bin, filled by AddColor and then handed to VfxHueHarmony
        // for both the fit and the verdict.
        double[] hueWeights = new double[VfxHueHarmony.HueBins];
        AddColor(hueWeights, spec.PrimaryColor);
        AddColor(hueWeights, spec.SecondaryColor);
        foreach (VfxLayerSpec layer in spec.Layers)
        {
            if (layer.Particle is not null)
            {
                foreach (VfxColorStop stop in layer.Particle.ColorStops)
                {
                    AddColor(hueWeights, stop.Color);
                }
            }

            if (layer.Light is not null)
            {
                AddColor(hueWeights, layer.Light.Color);
                if (layer.Light.EndColor.HasValue)
                {
                    AddColor(hueWeights, layer.Light.EndColor.Value);
                }
            }

            if (layer.Mesh is not null)
            {
                AddColor(hueWeights, layer.Mesh.StartColor);
                AddColor(hueWeights, layer.Mesh.EndColor);
            }
        }

        return (VfxHueHarmony.Fit(hueWeights), VfxHueHarmony.Verdict(hueWeights));
    }

    private static void AddColor(double[] hueWeights, VfxColor color)
    {
        VfxColorMath.RgbToHsv(color.R, color.G, color.B, out float hue, out float saturation, out float value);
        // Saturation, value and alpha multiply, so grey, black or fully transparent colours weigh
        // zero; saturation 0.5, value 0.8 and alpha 1 add 0.4 to their hue bin.
        double weight = saturation * value * color.A;
        if (weight > 0.02)
        {
            hueWeights[VfxHueHarmony.BinOf(hue)] += weight;
        }
    }

    /// <summary>
    /// Uses the 0.299/0.587/0.114 luma weights; mesh colours are not part of this pool, unlike the
    /// palette pool.
    /// </summary>
    private static double ResolveValueStructure(VfxEffectSpec spec)
    {
        // Scored over the particle color stops plus the global primary/secondary and the light colours.
        double min = double.MaxValue;
        double max = double.MinValue;

        void Consider(VfxColor color)
        {
            if (color.A < 0.1f)
            {
                return;
            }

            double luma = (0.299 * color.R) + (0.587 * color.G) + (0.114 * color.B);
            min = Math.Min(min, luma);
            max = Math.Max(max, luma);
        }

        Consider(spec.PrimaryColor);
        Consider(spec.SecondaryColor);
        foreach (VfxLayerSpec layer in spec.Layers)
        {
            if (layer.Particle is not null)
            {
                foreach (VfxColorStop stop in layer.Particle.ColorStops)
                {
                    Consider(stop.Color);
                }
            }

            if (layer.Light is not null)
            {
                Consider(layer.Light.Color);
                if (layer.Light.EndColor is { } end)
                {
                    Consider(end);
                }
            }
        }

        // Only true when every colour had alpha below 0.1, so min and max kept their initial
        // values; a neutral 0.5 is returned.
        if (max < min)
        {
            return 0.5;
        }

        return Math.Clamp(VfxScoreMath.ScoreRampUp(max - min, 0.1, 0.6) / 100.0, 0.0, 1.0);
    }

    private static (double score, float peakFraction, bool unimodal, bool ambientLoop) ResolveTiming(VfxEffectSpec spec)
    {
        double[] envelope = ReconstructEnvelope(spec, EnvelopeSteps);
        double maxValue = 0.0;
        double minValue = double.MaxValue;
        int peakIndex = 0;
        // A strict greater-than keeps the earliest index on ties; since maxValue starts at 0, an
        // all-zero envelope leaves peakIndex at 0.
        for (int index = 0; index < envelope.Length; index++)
        {
            if (envelope[index] > maxValue)
            {
                maxValue = envelope[index];
                peakIndex = index;
            }

            minValue = Math.Min(minValue, envelope[index]);
        }

        // An envelope that never rises above zero gets a neutral result and is not called
        // unimodal.
        if (maxValue <= 1e-6)
        {
            return (0.50, 0.50f, false, false);
        }

        // With 32 steps, a peak at index 8 gives 8/31 ≈ 0.258.
        float peakFraction = (float)peakIndex / (envelope.Length - 1);
        // Relative range: max 2.0 and min 1.8 give 0.1, below the 0.2 floor, so the effect is
        // scored as ambient.
        double dynamicRange = (maxValue - minValue) / maxValue;
        // True when there are no timed events and at least one particle layer loops.
        bool allParticleEffect = spec.Events.Count == 0
            && spec.Layers.Any(l => l.Particle?.Looping ?? false);
        if (dynamicRange < AmbientContrastFloor || allParticleEffect)
        {
            // Sustained effects get a fixed 0.72 and are reported as both unimodal and an ambient loop.
            return (0.72, 0.50f, true, true);
        }

        int peaks = CountProminentPeaks(envelope, maxValue);
        // "Unimodal" here means at most one prominent peak, a single clean climax.
        bool unimodal = peaks <= 1;
        // The penalty multiplies the band score, so three prominent peaks cut an otherwise full
        // score to 0.78.
        double multiPeakPenalty = peaks switch
        {
            <= 1 => 1.0,
            2 => 0.90,
            3 => 0.78,
            _ => 0.65
        };
        double score = Math.Clamp(VfxScoreMath.ScoreBand(peakFraction, PeakTimingBand) / 100.0 * multiPeakPenalty, 0.0, 1.0);
        return (score, peakFraction, unimodal, false);
    }

    internal static double[] ReconstructEnvelope(VfxEffectSpec spec, int steps)
    {
        // The one-millisecond floor keeps the sampled times meaningful when the duration is zero
        // or negative.
        double duration = Math.Max(0.001f, spec.DurationSeconds);
        var envelope = new double[steps];
        for (int step = 0; step < steps; step++)
        {
            // Step 0 maps to 0 and the last step to 1, so both ends of the duration are sampled; a
            // single step avoids dividing by zero.
            float normalized = steps == 1 ? 0f : (float)step / (steps - 1);
            float seconds = normalized * (float)duration;
            double total = 0.0;
            foreach (VfxLayerSpec layer in spec.Layers)
            {
                VfxTimelineSample sample = layer.Timeline.Sample(seconds);
                // Layers inactive at this time contribute nothing to this step.
                if (!sample.IsActive)
                {
                    continue;
                }

                double opacity = sample.Opacity;
                switch (layer.Kind)
                {
                    case VfxLayerKind.Particle:
                        // Particles weigh by size curve at the layer's normalized age, lights by
                        // peak intensity times intensity curve, child effects by half opacity, and
                        // any other kind by opacity alone.
                        total += opacity * VfxMath.SampleCurve(layer.Particle.SizeCurve, sample.NormalizedAge);
                        break;
                    case VfxLayerKind.Light:
                        total += opacity * layer.Light.PeakIntensity * VfxMath.SampleCurve(layer.Light.IntensityCurve, sample.NormalizedAge);
                        break;
                    case VfxLayerKind.ChildEffect:
                        total += opacity * 0.5;
                        break;
                    default:
                        total += opacity;
                        break;
                }
            }

            foreach (VfxTimedEventSpec evt in spec.Events)
            {
                // Event times are compared in normalized time, matching the step's fraction rather
                // than its seconds.
                double distance = Math.Abs(normalized - evt.NormalizedTime);
                if (distance < EventImpulseHalfWidth)
                {
                    total += (1.0 - (distance / EventImpulseHalfWidth)) * 2.0;
                }
            }

            envelope[step] = total;
        }

        return envelope;
    }

    private static int CountProminentPeaks(double[] envelope, double globalMax)
    {
        // Only local maxima reaching 60% of the global maximum count as prominent.
        double prominence = globalMax * 0.6;
        int peaks = 0;
        for (int index = 0; index < envelope.Length; index++)
        {
            double left = index > 0 ? envelope[index - 1] : double.NegativeInfinity;
            double right = index < envelope.Length - 1 ? envelope[index + 1] : double.NegativeInfinity;
            // Ties on the left but strictness on the right count a plateau once, at its right end:
            // [1,3,3,1] yields one peak at index 2; end samples compare against negative infinity,
            // so they can count.
            if (envelope[index] >= prominence && envelope[index] >= left && envelope[index] > right)
            {
                peaks++;
            }
        }

        return peaks;
    }

    private static double ResolveCentricSpawn(VfxEffectSpec spec)
    {
        double sum = 0.0;
        int count = 0;
        foreach (VfxLayerSpec layer in spec.Layers)
        {
            if (layer.Particle is not { } particle)
            {
                continue;
            }

            count++;
            // Only horizontal jitter counts; vertical Y jitter is ignored. A jitter of (0.2, y,
            // 0.1) gives 0.3.
            double lateral = Math.Abs(particle.PositionJitter.X) + Math.Abs(particle.PositionJitter.Z);
            double score = VfxScoreMath.ScoreRampDown(lateral, 0.3, 2.5) / 100.0;
            // Motion patterns that concentrate particles around a core earn a 0.1 bonus, capped at
            // 1.
            if (particle.MotionPattern is ParticleMotionPattern.ShockwaveVector
                or ParticleMotionPattern.OrbitalCore
                or ParticleMotionPattern.FlameColumn)
            {
                score = Math.Min(1.0, score + 0.1);
            }

            // Cone and torus emit shapes add a further 0.05, also capped at 1.
            if (particle.EmitShape is VfxParticleEmitShape.Cone or VfxParticleEmitShape.Torus)
            {
                score = Math.Min(1.0, score + 0.05);
            }

            sum += Math.Clamp(score, 0.0, 1.0);
        }

        // The result is the plain mean over particle layers, so every emitter weighs equally
        // regardless of its capacity.
        return count == 0 ? 0.70 : sum / count;
    }

    private static double ResolveCrowding(VfxEffectSpec spec)
    {
        int capacity = 0;
        int emitters = 0;
        foreach (VfxLayerSpec layer in spec.Layers)
        {
            if (layer.Particle is not { } particle)
            {
                continue;
            }

            emitters++;
            // Capacities sum across all particle layers before the single band score, so many
            // small emitters can crowd as much as one large one.
            capacity += VfxSpecValidator.ResolveParticleCapacity(particle);
        }

        return emitters == 0
            ? 0.70
            : Math.Clamp(VfxScoreMath.ScoreBand(capacity, CrowdingBand) / 100.0, 0.0, 1.0);
    }
}
