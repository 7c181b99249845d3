using System.Buffers.Binary;

namespace BrileTec.Shared.Hashing;

/// <summary>The one FNV-1a implementation for the whole solution: the 32-bit form derives
/// account-scoped public avatar ids and the 64-bit form seeds the deterministic-state and
/// combat-probe digests. The two widths are deliberately kept as separate operations so each
/// can later be replaced independently without touching the other's accumulation.</summary>
public static class Fnv1a
{
    /// <summary>The original offset basis and prime; existing public ids derive from them.</summary>
    public const uint OffsetBasis32 = 2166136261;
    /// <summary>
    /// Changing either 32-bit constant changes every public avatar id derived from them.
    /// </summary>
    public const uint Prime32 = 16777619;

    /// <summary>The standard 64-bit offset basis and prime.</summary>
    public const ulong OffsetBasis64 = 14695981039346656037L;
    /// <summary>
    /// Changing either 64-bit constant changes every state and probe digest.
    /// </summary>
    public const ulong Prime64 = 1099511628211L;

    /// <summary>FNV-1a over <paramref name="bytes"/> byte by byte, starting from the 32-bit basis.</summary>
    public static uint Hash32(ReadOnlySpan<byte> bytes)
    {
        var hash = OffsetBasis32;
        foreach (var value in bytes)
        {
            // unchecked lets the multiply wrap modulo 2^32 instead of throwing in a checked build.
            unchecked { hash = (hash ^ value) * Prime32; }
        }
        return hash;
    }

    /// <summary>Folds a span's bytes into an existing 32-bit accumulation, byte by byte.
    /// The byte-for-byte sibling of <see cref="AddBytes(ulong, ReadOnlySpan{byte})"/>, kept separate so
    /// each width can evolve independently.</summary>
    public static uint AddBytes(uint hash, ReadOnlySpan<byte> bytes)
    {
        // Starting from OffsetBasis32, this gives the same result as Hash32 over the same bytes.
        foreach (var value in bytes)
        {
            unchecked { hash = (hash ^ value) * Prime32; }
        }
        return hash;
    }

    /// <summary>Folds a string into an existing 32-bit accumulation by its UTF-16 code
    /// units, each mixed in as one whole 16-bit value, exactly as the public avatar id
    /// preimage folds individual characters.</summary>
    public static uint AddUtf16CodeUnits(uint hash, string value)
    {
        for (var i = 0; i < value.Length; i++)
        {
            // Each char is XORed as a whole 16-bit value rather than as encoded bytes, so this
            // differs from Hash32 over the string's UTF-8 or UTF-16 bytes. Changing it changes
            // existing avatar ids.
            unchecked { hash = (hash ^ value[i]) * Prime32; }
        }
        return hash;
    }

    /// <summary>FNV-1a over a span's bytes; the offset basis for an empty span.</summary>
    public static ulong Hash64(ReadOnlySpan<byte> bytes)
    {
        return AddBytes(OffsetBasis64, bytes);
    }

    /// <summary>FNV-1a over a span's bytes, continuing an existing accumulation so callers can
    /// chain mixers over a heterogeneous key.</summary>
    public static ulong AddBytes(ulong hash, ReadOnlySpan<byte> bytes)
    {
        foreach (var value in bytes)
        {
            hash = AddByte(hash, value);
        }
        return hash;
    }

    /// <summary>FNV-1a over a single byte, continuing an existing accumulation.</summary>
    public static ulong AddByte(ulong hash, byte value)
    {
        return Step(hash, value);
    }

    /// <summary>FNV-1a over the four little-endian bytes of <paramref name="value"/>.</summary>
    public static ulong AddInt32(ulong hash, int value)
    {
        for (var shift = 0; shift < 32; shift += 8)
        {
            // The low byte is fed first, so 0x01020304 goes in as 04, 03, 02, 01. The byte cast
            // discards sign extension from the arithmetic shift.
            hash = Step(hash, unchecked((byte)(value >> shift)));
        }
        return hash;
    }

    /// <summary>FNV-1a over the eight little-endian bytes of <paramref name="value"/>.</summary>
    public static ulong AddInt64(ulong hash, long value)
    {
        for (var shift = 0; shift < 64; shift += 8)
        {
            hash = Step(hash, unchecked((byte)(value >> shift)));
        }
        return hash;
    }

    /// <summary>FNV-1a over the little-endian bytes of a finite float's bit pattern, so a
    /// trace digest never depends on which runtime formatted the value.</summary>
    public static ulong AddSingle(ulong hash, float value)
    {
        // Hashing the bit pattern means 0.0f and -0.0f, and NaNs with different payloads, give
        // different digests.
        return AddInt32(hash, BitConverter.SingleToInt32Bits(value));
    }

    /// <summary>FNV-1a-style step over a whole 32-bit word, mixed in with a single
    /// multiplication. Kept distinct from the primitive <see cref="AddByte"/> so a
    /// token feed cannot be mistaken for a byte feed.</summary>
    public static ulong AddWord(ulong hash, uint value) => (hash ^ value) * Prime64;

    /// <summary>
    /// Step mixes one byte at a time, while AddWord XORs a whole 32-bit word in one multiply, so
    /// AddWord(h, 5) and AddInt32(h, 5) differ.
    /// </summary>
    private static ulong Step(ulong hash, byte value)
    {
        return (hash ^ value) * Prime64;
    }
}
