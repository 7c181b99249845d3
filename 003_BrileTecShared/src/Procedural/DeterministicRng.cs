namespace BrileTec.Shared.Procedural;

/// <summary>
/// Small PCG-style generator with a fixed algorithm, so the same seed yields the
/// same sequence on every machine.
/// </summary>
public struct DeterministicRng
{
    private ulong _state;
    private readonly ulong _inc;

    public DeterministicRng(ulong seed, ulong sequence = 15726070495360670683UL)
    {
        // The increment must be odd for the full period, so any sequence value is shifted and
        // forced odd.
        _inc = (sequence << 1) | 1UL;
        _state = 0UL;
        // Step, add seed, step: changing this order changes every sequence produced.
        NextUInt();
        unchecked { _state += seed; }
        NextUInt();
    }

    public uint NextUInt()
    {
        unchecked
        {
            var old = _state;
            _state = old * 6364136223846793005UL + _inc;
            var xorShifted = (uint)(((old >> 18) ^ old) >> 27);
            var rotation = (int)(old >> 59);
            return (xorShifted >> rotation) | (xorShifted << (-rotation & 31));
        }
    }

    /// <summary>Uniform value in [0, 1).</summary>
    public float NextUnit() => (NextUInt() >> 8) * (1f / (1u << 24));

    public float NextRange(float min, float max) => min + (max - min) * NextUnit();

    /// <summary>FNV-1a hash of the id, mixed with the seed.</summary>
    public static ulong HashSeed(string id, int seed)
    {
        unchecked
        {
            var hash = 14695981039346656037UL;
            var text = id ?? string.Empty;
            for (var i = 0; i < text.Length; i++)
            {
                // XORs whole UTF-16 chars, not bytes; a null id hashes like an empty one.
                hash ^= text[i];
                hash *= 1099511628211UL;
            }
            // A negative seed is zero-extended: -1 mixes in 0xFFFFFFFF.
            hash ^= (uint)seed;
            return hash * 1099511628211UL;
        }
    }
}
