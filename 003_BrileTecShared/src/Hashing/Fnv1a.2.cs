/*
 * Computes 32- and 64-bit FNV-1a hashes built up stepwise: start from an offset basis, as the Hash
 * methods do, and pass the running value through Add calls; changing the call order changes the
 * result.
 */
namespace BrileTec.Shared.Hashing;

// Shared FNV-1a kernel. This deliberately differs from the platform's randomized
// string hash: persisted ids and deterministic names need cross-process stability.
public static class Fnv1a
{
    public const uint OffsetBasis32 = 2166136261u;
    public const uint Prime32 = 16777619u;
    public const ulong OffsetBasis64 = 14695981039346656037UL;
    public const ulong Prime64 = 1099511628211UL;

    public static uint Hash32(ReadOnlySpan<byte> bytes) => AddBytes(OffsetBasis32, bytes);
    public static uint AddBytes(uint hash, ReadOnlySpan<byte> bytes)
    {
        foreach (byte value in bytes) hash = unchecked((hash ^ value) * Prime32);
        return hash;
    }
    public static uint AddUtf16CodeUnits(uint hash, string value)
    {
        // Folds each 16-bit UTF-16 unit in one step, so this differs from hashing the string's
        // encoded bytes.
        foreach (char unit in value) hash = unchecked((hash ^ unit) * Prime32);
        return hash;
    }

    public static ulong Hash64(ReadOnlySpan<byte> bytes) => AddBytes(OffsetBasis64, bytes);
    public static ulong AddByte(ulong hash, byte value) => unchecked((hash ^ value) * Prime64);
    public static ulong AddBytes(ulong hash, ReadOnlySpan<byte> bytes)
    {
        foreach (byte value in bytes) hash = unchecked((hash ^ value) * Prime64);
        return hash;
    }
    public static ulong AddInt32(ulong hash, int value)
    {
        // Low byte first, four steps: 0x01020304 feeds 04, 03, 02, 01.
        for (int i = 0; i <= 24; i += 8) hash = unchecked((hash ^ (byte)(value >> i)) * Prime64);
        return hash;
    }
    public static ulong AddInt64(ulong hash, long value)
    {
        for (int i = 0; i <= 56; i += 8) hash = unchecked((hash ^ (byte)(value >> i)) * Prime64);
        return hash;
    }
    /// <summary>
    /// Hashes the raw float bits, so 0.0f and -0.0f give different hashes.
    /// </summary>
    public static ulong AddSingle(ulong hash, float value) => AddInt32(hash, BitConverter.SingleToInt32Bits(value));
    /// <summary>
    /// XORs the whole 32-bit value in one step, unlike AddInt32's four byte steps.
    /// </summary>
    public static ulong AddWord(ulong hash, uint value) => unchecked((hash ^ value) * Prime64);
}
