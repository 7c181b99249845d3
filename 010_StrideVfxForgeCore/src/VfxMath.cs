namespace StrideVfxForge.Core;

/// <summary>Small scalar, colour and curve helpers shared by the spec evaluators and hosts.</summary>
public static class VfxMath
{
    public static float Lerp(float from, float to, float t) => from + (to - from) * t;

    public static VfxColor Lerp(VfxColor from, VfxColor to, float t) =>
        new(Lerp(from.R, to.R, t), Lerp(from.G, to.G, t), Lerp(from.B, to.B, t), Lerp(from.A, to.A, t));

    /// <summary>Hermite 3t²−2t³ on t clamped to 0..1.</summary>
    public static float SmoothStep(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    public static float EaseOutCubic(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        var inverse = 1f - t;
        return 1f - inverse * inverse * inverse;
    }

    public static float EaseOutExpo(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return t >= 1f ? 1f : 1f - MathF.Pow(2f, -10f * t);
    }

    /// <summary>Shapes a 0..1 fraction; Step holds 0 until the end of the span.</summary>
    public static float Ease(VfxCurveEase ease, float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return ease switch
        {
            VfxCurveEase.Step => t >= 1f ? 1f : 0f,
            VfxCurveEase.EaseIn => t * t,
            VfxCurveEase.EaseOut => 1f - (1f - t) * (1f - t),
            VfxCurveEase.EaseInOut => t < 0.5f ? 2f * t * t : 1f - 2f * (1f - t) * (1f - t),
            VfxCurveEase.Smooth => SmoothStep(t),
            _ => t,
        };
    }

    /// <summary>
    /// Samples a keyed curve at t. An empty curve is the neutral 1; outside the keys the end
    /// values are held. Keys need not be sorted.
    /// </summary>
    public static float SampleCurve(IReadOnlyList<VfxFloatKey> keys, float t, VfxCurveEase ease = VfxCurveEase.Linear)
    {
        if (keys.Count == 0) return 1f;
        IReadOnlyList<VfxFloatKey> sorted = keys;
        for (int i = 1; i < keys.Count; i++)
        {
            if (keys[i - 1].Key > keys[i].Key)
            {
                sorted = keys.OrderBy(static k => k.Key).ToArray();
                break;
            }
        }

        if (t <= sorted[0].Key) return sorted[0].Value;
        for (int i = 1; i < sorted.Count; i++)
        {
            if (t <= sorted[i].Key)
            {
                float span = sorted[i].Key - sorted[i - 1].Key;
                float local = span <= 0f ? 1f : (t - sorted[i - 1].Key) / span;
                return Lerp(sorted[i - 1].Value, sorted[i].Value, Ease(ease, local));
            }
        }

        return sorted[^1].Value;
    }

    /// <summary>Unit direction, or <see cref="VfxVec3.Forward"/> for a zero or non-finite vector.</summary>
    public static VfxVec3 NormalizeOrForward(VfxVec3 direction)
    {
        float lengthSquared = direction.LengthSquared;
        if (!float.IsFinite(lengthSquared) || lengthSquared < 1e-8f) return VfxVec3.Forward;
        return direction * (1f / MathF.Sqrt(lengthSquared));
    }

    /// <summary>
    /// A stable flicker phase in 0..2π from an index and a position, so lights made together do
    /// not pulse in step and the same inputs always give the same phase.
    /// </summary>
    public static float FlickerPhase(int index, VfxVec3 position)
    {
        unchecked
        {
            uint hash = (uint)index * 0x9E3779B1u;
            hash ^= (uint)BitConverter.SingleToInt32Bits(position.X) * 0x85EBCA77u;
            hash ^= (uint)BitConverter.SingleToInt32Bits(position.Y) * 0xC2B2AE3Du;
            hash ^= (uint)BitConverter.SingleToInt32Bits(position.Z) * 0x27D4EB2Fu;
            hash ^= hash >> 15;
            hash *= 0x2C1B3C6Du;
            hash ^= hash >> 12;
            return (hash & 0xFFFFFF) / 16777216f * MathF.PI * 2f;
        }
    }

    /// <summary>
    /// Flame-like intensity multiplier around 1: three detuned sines, so the result stays within
    /// 1 ± amplitude.
    /// </summary>
    public static float Flicker(float phase, float timeSeconds, float amplitude = 0.1f)
    {
        float wave = 0.5f * MathF.Sin(timeSeconds * 7.3f + phase)
                   + 0.3f * MathF.Sin(timeSeconds * 13.1f + phase * 1.7f)
                   + 0.2f * MathF.Sin(timeSeconds * 23.7f + phase * 2.3f);
        return 1f + amplitude * wave;
    }
}
