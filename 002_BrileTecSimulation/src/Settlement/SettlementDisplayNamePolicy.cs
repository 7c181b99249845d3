/*
 * Turns a display name into its stored form: blank input becomes null, and other text is trimmed,
 * then cut at a whole-character boundary so its UTF-8 encoding fits in 64 bytes.
 */
namespace BrileTec.Simulation.Settlement;

internal static class SettlementDisplayNamePolicy
{
    public static string? Normalize(string displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName))
        {
            return null;
        }

        string trimmed = displayName.Trim();
        if (System.Text.Encoding.UTF8.GetByteCount(trimmed) <= 64)
        {
            return trimmed;
        }

        System.Text.StringBuilder builder = new(trimmed.Length);
        int utf8BytesUsed = 0;
        Span<char> encodedRune = stackalloc char[2];
        foreach (System.Text.Rune rune in trimmed.EnumerateRunes())
        {
            // Stops before any character that would overflow, so no multi-byte sequence is split;
            // with 63 bytes used, a 2-byte character makes 65 and is dropped.
            if (utf8BytesUsed + rune.Utf8SequenceLength > 64)
            {
                break;
            }

            int written = rune.EncodeToUtf16(encodedRune);
            _ = builder.Append(encodedRune[..written]);
            utf8BytesUsed += rune.Utf8SequenceLength;
        }

        return builder.Length == 0 ? null : builder.ToString();
    }
}
