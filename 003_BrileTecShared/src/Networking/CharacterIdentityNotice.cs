/*
 * Describes a character save as a lane, short key hash, file name, optional save time and journal
 * scope, and renders it as one semicolon-separated line.
 */
namespace BrileTec.Shared.Networking;

/// <summary>Semantic character-persistence notice. It deliberately has no path or SQL field.</summary>
public readonly record struct CharacterIdentityNotice(
    string Lane,
    string KeyHash8,
    string FileName,
    DateTime? SavedUtc)
{
    public const string FileLane = "file";
    public const string SqlLane = "sql";

    public string JournalScopeId { get; init; } = string.Empty;

    public static string JournalScope(string persistenceKey)
    {
        // The versioned prefix keeps this 64-hex-digit digest distinct from the plain-key digest
        // in HashKey.
        var bytes = System.Text.Encoding.UTF8.GetBytes($"local-journal-v1:{persistenceKey}");
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes));
    }

    /// <summary>
    /// Keeps 4 of the 32 SHA-256 bytes, giving 8 lowercase hex chars; a null or empty key gives
    /// eight dashes of the same width.
    /// </summary>
    public static string HashKey(string persistenceKey) => string.IsNullOrEmpty(persistenceKey)
        ? "--------"
        : Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(persistenceKey)).AsSpan()[..4]);

    public string Format() => $"lane={Lane};key8={KeyHash8};file={(string.IsNullOrEmpty(FileName) ? "-" : FileName)};saved={(SavedUtc.HasValue ? SavedUtc.Value.ToString("o", System.Globalization.CultureInfo.InvariantCulture) : "none")};journal={JournalScopeId}";
}
