/*
 * Computes a particle's offset at a given time along one of several closed-form curves, expressed
 * in a caller-supplied basis U, V, W. The spec overload picks per-axis amplitudes and forwards to
 * the explicit overload, which builds one angle from time, frequency and phases and then evaluates
 * the chosen curve.
 */
namespace StrideVfxForge.Core;

public static class VfxParametricMath
{
    public static VfxVec3 Evaluate(ParametricMotionSpec spec, float timeSeconds, float particlePhase, in VfxBasis basis)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // A zero AmplitudeVector means the scalar Amplitude is used on all three axes; otherwise
        // its X, Y and Z become the U, V and W amplitudes.
        float u = spec.AmplitudeVector == VfxVec3.Zero ? spec.Amplitude : spec.AmplitudeVector.X;
        float v = spec.AmplitudeVector == VfxVec3.Zero ? spec.Amplitude : spec.AmplitudeVector.Y;
        float w = spec.AmplitudeVector == VfxVec3.Zero ? spec.Amplitude : spec.AmplitudeVector.Z;
        return Evaluate(spec.Kind, timeSeconds, particlePhase, basis, u, v, w, spec.FrequencyHz, spec.FrequencyRatio, spec.Phase, spec.RadialGrowth, spec.AxialRise);
    }

    public static VfxVec3 Evaluate(
        VfxParametricKind kind,
        float timeSeconds,
        float particlePhase,
        in VfxBasis basis,
        float amplitudeU,
        float amplitudeV,
        float amplitudeW,
        float frequencyHz,
        float frequencyRatio,
        float phase,
        float radialGrowth,
        float axialRise)
    {
        // Angle in radians: at 0.5 Hz after 1 s with no phases it is π. Lissajous leaves phase out
        // here and applies it to its V term only.
        float omega = MathF.PI * 2f * frequencyHz * timeSeconds + particlePhase + (kind == VfxParametricKind.Lissajous ? 0f : phase);
        switch (kind)
        {
            case VfxParametricKind.Spiral:
            {
                // The radius grows linearly with time: amplitudeU 1 and growth 2 give radius 4 at
                // 1.5 s.
                float radius = amplitudeU + radialGrowth * timeSeconds;
                return basis.U * (radius * MathF.Cos(omega)) + basis.V * (radius * MathF.Sin(omega));
            }
            case VfxParametricKind.Helix:
                // Circle of radius amplitudeU in the U-V plane, rising along W by axialRise per
                // second.
                return basis.U * (amplitudeU * MathF.Cos(omega)) + basis.V * (amplitudeU * MathF.Sin(omega)) + basis.W * (axialRise * timeSeconds);
            case VfxParametricKind.Lissajous:
                // Each axis uses its own amplitude; V runs at frequencyRatio times the angle and W
                // at one more than that ratio.
                return basis.U * (amplitudeU * MathF.Sin(omega)) + basis.V * (amplitudeV * MathF.Sin((frequencyRatio * omega) + phase)) + basis.W * (amplitudeW * MathF.Sin((frequencyRatio + 1f) * omega));
            case VfxParametricKind.SineWave:
                return basis.U * (amplitudeU * MathF.Sin(omega));
            case VfxParametricKind.Rose:
            {
                // The radius swings between plus and minus amplitudeU as cos(frequencyRatio·ω),
                // tracing petals; a negative radius flips the point across the centre.
                float radius = amplitudeU * MathF.Cos(frequencyRatio * omega);
                return basis.U * (radius * MathF.Cos(omega)) + basis.V * (radius * MathF.Sin(omega));
            }
            case VfxParametricKind.Torus:
            {
                // Winds around a torus: the main circle has radius amplitudeU, the tube radius
                // amplitudeV, and the tube turns frequencyRatio times per main turn.
                float tube = frequencyRatio * omega;
                float radius = amplitudeU + amplitudeV * MathF.Cos(tube);
                return basis.U * (radius * MathF.Cos(omega)) + basis.V * (radius * MathF.Sin(omega)) + basis.W * (amplitudeV * MathF.Sin(tube));
            }
            default:
                // Any other kind falls back to a plain circle of radius amplitudeU in the U-V
                // plane.
                return basis.U * (amplitudeU * MathF.Cos(omega)) + basis.V * (amplitudeU * MathF.Sin(omega));
        }
    }
}
