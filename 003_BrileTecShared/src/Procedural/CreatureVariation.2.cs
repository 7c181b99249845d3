/*
 * Provides a small seeded random generator and uses it to give each creature instance slightly
 * different part sizes and colors. DeterministicRng's stream depends only on its seed, and
 * HashSeed turns a creature id plus an integer seed into that seed. CreatureVariation.Apply
 * combines the spec seed with an instance seed, draws two values per part in list order, and
 * returns a new spec, leaving the input untouched.
 */
namespace BrileTec.Shared.Procedural;

/// <summary>
/// PCG32 generator built on plain integer arithmetic, so every platform produces
/// bit-identical streams for the same seed. Used instead of <see cref="System.Random"/> for cosmetics.
/// </summary>
public struct DeterministicRng
{
    private ulong _state;
    private readonly ulong _inc;

    public DeterministicRng(ulong seed, ulong sequence = 0xDA3E39CB94B95BDBUL)
    {
        // Shifting left and setting the low bit forces the increment to be odd for any sequence
        // value.
        _inc = (sequence << 1) | 1;
        _state = 0;
        // Stepping from zero, adding the seed and stepping again mixes the seed into the state
        // before the first value is handed out.
        NextUInt();
        _state += seed;
        NextUInt();
    }

    public uint NextUInt()
    {
        ulong oldState = _state;
        _state = oldState * 6364136223846793005UL + _inc;
        // The output is computed from the state before the advance: an xorshift of the old state,
        // then a rotation by its top five bits.
        uint xorShifted = (uint)(((oldState >> 18) ^ oldState) >> 27);
        int rot = (int)(oldState >> 59);
        // Masking with 31 keeps the left shift within range, so a rotation of 0 returns xorShifted
        // unchanged.
        return (xorShifted >> rot) | (xorShifted << ((-rot) & 31));
    }

    /// <summary>Uniform [0,1).</summary>
    public float NextUnit()
    {
        // The top 24 bits fit exactly in a float mantissa; the largest input 16777215 gives
        // 0.99999994, so 1 is never returned.
        return (NextUInt() >> 8) * (1f / (1 << 24));
    }

    public float NextRange(float min, float max)
    {
        return min + ((max - min) * NextUnit());
    }

    public static ulong HashSeed(string id, int seed)
    {
        // FNV-1a 64, ordinal; stable across .NET versions (unlike string.GetHashCode).
        const ulong fnvOffset = 0xCBF29CE484222325UL;
        const ulong fnvPrime = 0x100000001B3UL;
        ulong h = fnvOffset;
        string safe = id ?? string.Empty;
        for (int i = 0; i < safe.Length; i++)
        {
            h ^= safe[i];
            h *= fnvPrime;
        }

        // After the FNV-1a pass over each UTF-16 character, the seed is XORed in as an unsigned
        // 32-bit value and mixed with one more multiply.
        h ^= unchecked((uint)seed);
        return h * fnvPrime;
    }
}

/// <summary>
/// Small deterministic per-instance jitter so a flock is not clones.
/// </summary>
public static class CreatureVariation
{
    public static CreatureSpec Apply(CreatureSpec spec, int instanceSeed, float sizeJitter = 0.06f, int colorJitter = 8)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // XOR makes the result depend on both seeds; when they are equal the result is 0 and the
        // spec is returned as is, with no jitter.
        int combined = spec.Seed ^ instanceSeed;
        if (combined == 0)
        {
            return spec;
        }

        var rng = new DeterministicRng(DeterministicRng.HashSeed(spec.Id, combined));
        var parts = new List<PartSpec>(spec.Parts.Count);
        foreach (PartSpec p in spec.Parts)
        {
            // Each part draws exactly two values, size then color, so reordering draws or parts
            // changes every instance's look for the same seeds. With the default 0.06, the
            // multiplier lies in [0.94, 1.06).
            float sizeMul = 1f + rng.NextRange(-sizeJitter, sizeJitter);
            // MathF.Round rounds halves to even, so 2.5 becomes 2; the color offset is not clamped
            // here.
            int colorDelta = (int)MathF.Round(rng.NextRange(-colorJitter, colorJitter));
            parts.Add(new PartSpec(
                p.Id,
                p.Primitive,
                p.Bone,
                p.Size * sizeMul,
                p.Offset,
                p.RotationEuler,
                p.ColorOffset + colorDelta,
                p.BobAmplitude,
                p.WiggleDegrees,
                p.WigglePhase));
        }

        // The new spec records the combined seed, not the original spec seed.
        return new CreatureSpec(spec.SpecVersion, spec.Id, combined, parts, spec.MotionStyle, spec.RigId);
    }
}
