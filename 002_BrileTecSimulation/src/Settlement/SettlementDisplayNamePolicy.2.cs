/*
 * Trims a display name and returns null for blank input. When the result exceeds 64 UTF-8 bytes,
 * it keeps the longest whole-code-point prefix that fits.
 */
using System.Text;

namespace BrileTec.Simulation.Settlement;

// Bounds display names to 64 UTF-8 bytes without splitting a code point.
internal static class SettlementDisplayNamePolicy
{
    public static string? Normalize(string? displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName))
            return null;

        string trimmed = displayName.Trim();
        if (Encoding.UTF8.GetByteCount(trimmed) <= 64)
            return trimmed;

        var normalized = new StringBuilder(trimmed.Length);
        int byteCount = 0;
        Span<char> utf16 = stackalloc char[2];
        // The loop stops at the first code point that would overflow. For example, with 63 bytes
        // used, a 3-byte code point ends the name at 63 bytes.
        foreach (Rune rune in trimmed.EnumerateRunes())
        {
            if (byteCount + rune.Utf8SequenceLength > 64)
                break;

            int written = rune.EncodeToUtf16(utf16);
            normalized.Append(utf16[..written]);
            byteCount += rune.Utf8SequenceLength;
        }

        // Null comes back only if not even the first code point fits.
        return normalized.Length == 0 ? null : normalized.ToString();
    }
}
