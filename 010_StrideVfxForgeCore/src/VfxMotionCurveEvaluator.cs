/*
 * Computes a position along a motion curve. `SampleWaypoints` eases between waypoint keys at a
 * normalized time, and `Evaluate` adds a parametric offset from `VfxParametricMath` when the spec
 * names one, using the axis basis and a fixed Lissajous aspect. Waypoints out of key order are
 * sorted into a new array on every call.
 */
namespace StrideVfxForge.Core;

using System;
using System.Collections.Generic;
using System.Linq;

// Samples a VfxMotionCurveSpec.
public static class VfxMotionCurveEvaluator
{
    // normalizedAge in [0,1] addresses the spec's own waypoint authoring.
    public static VfxVec3 Evaluate(VfxMotionCurveSpec motion, float normalizedAge, float ageSeconds)
    {
        ArgumentNullException.ThrowIfNull(motion);

        // The waypoints give the base position; a parametric swirl, if any, is added on top.
        VfxVec3 position = SampleWaypoints(motion.Waypoints, motion.Ease, normalizedAge);
        // The parametric offset is driven by elapsed seconds, not normalizedAge. It uses one
        // amplitude for all three axes and a particle phase of 0.
        if (motion.Parametric is { } kind)
        {
            var basis = VfxShapeSampling.BasisFromAxis(motion.Axis);
            position = position + VfxParametricMath.Evaluate(
                kind,
                ageSeconds,
                particlePhase: 0f,
                basis: in basis,
                amplitudeU: motion.Amplitude,
                amplitudeV: motion.Amplitude,
                amplitudeW: motion.Amplitude,
                frequencyHz: motion.FrequencyHz,
                frequencyRatio: LissajousAspect,
                phase: motion.Phase,
                radialGrowth: motion.RadialGrowth,
                axialRise: motion.AxialRise);
        }

        return position;
    }

    // Fixed Lissajous aspect ratio passed to the parametric evaluator.
    private const float LissajousAspect = 2f;

    public static VfxVec3 SampleWaypoints(IReadOnlyList<VfxVectorKey> waypoints, VfxCurveEase ease, float t)
    {
        // With no waypoints the base is the origin, so a purely parametric motion circles around
        // zero.
        if (waypoints.Count == 0)
        {
            return VfxVec3.Zero;
        }

        var keys = EnsureSorted(waypoints);
        // Times before the first key or past the last hold that key's value, with no
        // extrapolation.
        if (t <= keys[0].Key)
        {
            return keys[0].Value;
        }

        for (int index = 1; index < keys.Count; index++)
        {
            if (t <= keys[index].Key)
            {
                float span = keys[index].Key - keys[index - 1].Key;
                // Keys that share a time give span 0 and u = 1, so the later key wins. Example:
                // with keys at 0.2 and 0.6 and t = 0.5, the span is 0.4 and the value before
                // easing is 0.75.
                float normalized = span <= 0f ? 1f : (t - keys[index - 1].Key) / span;
                return Lerp(keys[index - 1].Value, keys[index].Value, VfxMath.Ease(ease, normalized));
            }
        }

        return keys[^1].Value;
    }

    private static IReadOnlyList<VfxVectorKey> EnsureSorted(IReadOnlyList<VfxVectorKey> keys)
    {
        for (int index = 1; index < keys.Count; index++)
        {
            if (keys[index - 1].Key > keys[index].Key)
            {
                // Sorts a copy only when it finds an out-of-order pair. OrderBy is stable, so
                // equal keys keep their authored order.
                return keys.OrderBy(k => k.Key).ToArray();
            }
        }

        return keys;
    }

    private static VfxVec3 Lerp(VfxVec3 from, VfxVec3 to, float u)
        => new(VfxMath.Lerp(from.X, to.X, u), VfxMath.Lerp(from.Y, to.Y, u), VfxMath.Lerp(from.Z, to.Z, u));
}
