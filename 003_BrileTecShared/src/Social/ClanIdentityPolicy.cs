using BrileTec.Shared.Identity;

namespace BrileTec.Shared.Social;

/// <summary>
/// Clan names are cleaned the same way a character name is, then
/// length-capped; tags are trimmed, uppercased and limited to letters and
/// digits. Uniqueness is case-insensitive, so the normalized key is always
/// uppercase.
/// </summary>
public static class ClanIdentityPolicy
{
    /// <summary>
    /// On failure name is empty and reason is "length" or the character-name reason, falling back
    /// to "charset" when that is null.
    /// </summary>
    public static bool TryNormalizeName(string? raw, out string name, out string reason)
    {
        name = string.Empty;
        var check = CharacterNamePolicy.Normalize(raw);
        if (!check.IsValid)
        {
            reason = check.Reason ?? "charset";
            return false;
        }

        // The length test runs on the cleaned value, so padding trimmed away by the name rules
        // does not count toward the 3..24 range.
        if (check.Value.Length is < SocialLimits.ClanNameMinLength or > SocialLimits.ClanNameMaxLength)
        {
            reason = "length";
            return false;
        }

        name = check.Value;
        reason = string.Empty;
        return true;
    }

    public static bool TryNormalizeTag(string? raw, out string tag, out string reason)
    {
        // Null becomes empty and then fails the length test; " ab1 " becomes "AB1".
        tag = (raw ?? string.Empty).Trim().ToUpperInvariant();
        if (tag.Length is < SocialLimits.ClanTagMinLength or > SocialLimits.ClanTagMaxLength)
        {
            reason = "length";
            return false;
        }

        // Letters and digits only.
        foreach (var character in tag)
        {
            // Only ASCII letters and digits pass; uppercasing runs first, so lowercase input is
            // accepted, while accented letters fail.
            if (character is not ((>= 'A' and <= 'Z') or (>= '0' and <= '9')))
            {
                reason = "charset";
                return false;
            }
        }

        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Compare clans by this key, not by the display name, so "Wolves" and "wolves" collide.
    /// </summary>
    public static string NameKey(string name) => name.Trim().ToUpperInvariant();
}
