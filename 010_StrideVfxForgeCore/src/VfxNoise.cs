namespace StrideVfxForge.Core;

/// <summary>
/// Deterministic value-noise primitives used by both the Light and
/// Test-A Orb breath programs, and the Ring turbulence path.
///
/// The game ships no Perlin/simplex noise. There is no <c>rand_f</c> opcode;
/// <c>srand_half/srand_once</c> are the only RNG. This implements a simple
/// sin/sine-hash value noise + fractional-Brownian-motion (fbm) composite
/// that is visually adequate for soft electric fields. It is deterministic:
/// the same inputs give the same values.
/// </summary>
public static class VfxNoise
{
    /// <summary>
    /// 1-D hash ∈ [0,1). The CAST math is 1-D in time and modulator output;
    /// spatial structure is carried by the per-particle index and the seed.
    /// </summary>
    public static float Hash(float x)
    {
        float s = MathF.Sin(x * 127.1f) * 43758.5453f;
        // Subtracting the floor keeps only the fractional part, so the result stays in [0,1) even
        // when the sine is negative: -2.3 gives 0.7.
        return s - MathF.Floor(s);
    }

    /// <summary>
    /// 2-D hash ∈ [0,1).
    /// </summary>
    public static float Hash(float x, float y)
    {
        float s = MathF.Sin(x * 127.1f + y * 311.7f) * 43758.5453f;
        return s - MathF.Floor(s);
    }

    /// <summary>
    /// 1-D value noise with smoothstep interpolation ∈ ~[0,1].
    /// </summary>
    public static float ValueNoise(float x)
    {
        float i0 = MathF.Floor(x);
        float f = x - i0;
        // Smoothstep has zero slope at f = 0 and f = 1, so neighbouring cells join without a
        // visible kink; f = 0.5 gives u = 0.5.
        float u = f * f * (3.0f - 2.0f * f);        // smoothstep
        return Lerp(Hash(i0), Hash(i0 + 1.0f), u);
    }

    /// <summary>
    /// 2-D value noise with smoothstep interpolation ∈ ~[0,1].
    /// </summary>
    public static float ValueNoise(float x, float y)
    {
        float i0 = MathF.Floor(x);
        float j0 = MathF.Floor(y);
        float fx = x - i0;
        float fy = y - j0;

        float u = fx * fx * (3.0f - 2.0f * fx);
        float v = fy * fy * (3.0f - 2.0f * fy);

        // Corner values.
        float c00 = Hash(i0, j0);
        float c10 = Hash(i0 + 1.0f, j0);
        float c01 = Hash(i0, j0 + 1.0f);
        float c11 = Hash(i0 + 1.0f, j0 + 1.0f);

        float a = Lerp(c00, c10, u);
        float b = Lerp(c01, c11, u);
        return Lerp(a, b, v);
    }

    /// <summary>
    /// Fractional Brownian motion (1-D): sum of octaves of value noise.
    /// Normalised to approximately [0,1].
    /// </summary>
    public static float Fbm(float x, int octaves = 4,
        float lacunarity = 2.0f, float gain = 0.5f)
    {
        float sum = 0f, amp = 0.5f, freq = 1f, peak = 0f;
        // Octave counts outside 1..8 are clamped, so a zero or negative count still samples one
        // octave.
        octaves = System.Math.Clamp(octaves, 1, 8);
        for (int i = 0; i < octaves; i++)
        {
            sum += amp * ValueNoise(x * freq);
            peak += amp;
            amp *= gain;
            freq *= lacunarity;
        }
        // Dividing by the summed amplitudes keeps the result near [0,1] for any gain; four default
        // octaves give peak 0.9375. Peak reaches zero only with a negative gain, such as -1 over
        // an even octave count, and then 0 is returned.
        return peak > 0f ? sum / peak : 0f;
    }

    /// <summary>
    /// Fractional Brownian motion (2-D): sum of octaves of value noise.
    /// Normalised to approximately [0,1].
    /// </summary>
    public static float Fbm(float x, float y, int octaves = 4,
        float lacunarity = 2.0f, float gain = 0.5f)
    {
        float sum = 0f, amp = 0.5f, freq = 1f, peak = 0f;
        octaves = System.Math.Clamp(octaves, 1, 8);
        for (int i = 0; i < octaves; i++)
        {
            sum += amp * ValueNoise(x * freq, y * freq);
            peak += amp;
            amp *= gain;
            freq *= lacunarity;
        }
        return peak > 0f ? sum / peak : 0f;
    }

    /// <summary>
    /// Signed fbm (2-D) ∈ ~[-1,1] — useful for velocity-field perturbations.
    /// </summary>
    public static float SignedFbm(float x, float y, int octaves = 4)
    {
        return Fbm(x, y, octaves) * 2f - 1f;
    }

    // -- helpers ------------------------------------------------------------

    private static float Lerp(float a, float b, float t) => a + (b - a) * t;
}
