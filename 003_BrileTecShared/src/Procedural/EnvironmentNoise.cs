/*
 * Produces seeded 2D value noise for terrain. SampleHeight sums three octaves and maps the sum to
 * a signed height, while SampleMottle reads one low-frequency octave under a derived seed. Each
 * octave smoothly blends lattice values in [0, 1), hashed from integer cell coordinates and the
 * seed, so the same inputs always give the same value.
 */
namespace BrileTec.Shared.Procedural;

public static class EnvironmentNoise
{
    public static float SampleHeight(float x, float z, ulong seed, float frequency, float amplitude)
    {
        var coarse = Fbm2(x * frequency, z * frequency, seed);
        // Fbm2 lies in [0, 1), so this maps it to [-amplitude, amplitude); e.g. 0.75 with
        // amplitude 4 gives 2.
        return (coarse * 2f - 1f) * amplitude;
    }

    public static float SampleMottle(float x, float z, ulong seed) =>
        ValueNoise(x * 0.06f, z * 0.06f, seed ^ 0x6D6F74746C65UL);

    private static float Fbm2(float x, float z, ulong seed)
    {
        var n1 = ValueNoise(x, z, seed);
        var n2 = ValueNoise(x * 2f + 17.31f, z * 2f + 9.07f, seed ^ 0x9E3779B9UL);
        var n3 = ValueNoise(x * 4f + 5.13f, z * 4f + 23.77f, seed ^ 0x85EBCA6BUL);
        // The weights sum to 1, keeping the result in [0, 1); each higher octave doubles frequency
        // and is shifted and reseeded.
        return (n1 * 0.5714f) + (n2 * 0.2857f) + (n3 * 0.1429f);
    }

    private static float ValueNoise(float x, float z, ulong seed)
    {
        // Flooring instead of truncating keeps negative coordinates in the right cell: -0.5 gives
        // cell -1 with fraction 0.5.
        var xi = FloorToInt(x);
        var zi = FloorToInt(z);
        var xf = x - xi;
        var zf = z - zi;

        var u = Fade(xf);
        var v = Fade(zf);

        var n00 = LatticeUnit(xi, zi, seed);
        var n10 = LatticeUnit(xi + 1, zi, seed);
        var n01 = LatticeUnit(xi, zi + 1, seed);
        var n11 = LatticeUnit(xi + 1, zi + 1, seed);

        var x0 = Lerp(n00, n10, u);
        var x1 = Lerp(n01, n11, u);
        return Lerp(x0, x1, v);
    }

    private static float LatticeUnit(int xi, int zi, ulong seed)
    {
        unchecked
        {
            var x = seed;
            x ^= (uint)xi * 0x9E3779B97F4A7C15UL;
            x *= 0xBF58476D1CE4E5B9UL;
            x ^= (uint)zi * 0xC2B2AE3D27D4EB4FUL;
            x ^= x >> 30;
            x *= 0xBF58476D1CE4E5B9UL;
            x ^= x >> 27;
            x *= 0x94D049BB133111EBUL;
            x ^= x >> 31;
            return (((uint)(x >> 32)) >> 8) * (1f / (1u << 24));
        }
    }

    private static int FloorToInt(float v) => (int)MathF.Floor(v);

    /// <summary>
    /// Smoothstep easing has zero slope at 0 and 1, so values join smoothly across cell borders.
    /// </summary>
    private static float Fade(float t) => t * t * (3f - 2f * t);

    private static float Lerp(float a, float b, float t) => a + (b - a) * t;
}
