using System.Text;

namespace BrileTec.Shared.Identity;

/// <summary>One source of truth for avatar-name validation. The character-sheet rename
/// and the server's create-character commit both enforce it through this type, so a name
/// rejected client-side can never be committed server-side with different rules.</summary>
public readonly record struct CharacterNameCheck(bool IsValid, string Value, string Reason)
{
    /// <summary>The accepted name (collapsed whitespace), when valid.</summary>
    public static CharacterNameCheck Valid(string value) => new(true, value, null);

    /// <summary>Rejected; <paramref name="reason"/> is one of the stable tokens below so
    /// callers can map it to a localized message.</summary>
    public static CharacterNameCheck Invalid(string reason) => new(false, string.Empty, reason);
}

public static class CharacterNamePolicy
{
    /// <summary>Player-facing name bounds, expressed in UTF-16 code units.</summary>
    public const int MinLength = 2;
    public const int MaxLength = 24;

    public const string ReasonLength = "length";
    public const string ReasonCharset = "charset";
    public const string ReasonEdge = "edge";
    public const string ReasonReserved = "reserved";

    // Brand, system, and staff impersonation terms, compared case-insensitively as whole
    // words. The set is deliberately small and does not include player-facing class or
    // contract vocabulary.
    private static readonly string[] ReservedWords =
    {
        "admin", "administrator", "moderator", "mod", "gm", "gamemaster",
        "staff", "system", "server", "owner",
        "aldeto", "talnodor",
    };

    /// <summary>Validates <paramref name="raw"/> (null allowed, meaning "no name given")
    /// and returns the canonical, whitespace-collapsed name.</summary>
    public static CharacterNameCheck Normalize(string raw)
    {
        // Whitespace-only or null input counts as "no name given" and comes back valid with an
        // empty Value, so a caller that needs a name must check Value as well as IsValid.
        if (string.IsNullOrWhiteSpace(raw))
            return CharacterNameCheck.Valid(string.Empty);

        // Collapse internal whitespace so the stored name has exactly one canonical form.
        var name = CollapseWhitespace(raw.Trim());
        // Length is measured after trimming and collapsing, so "  ab  " passes as "ab". A
        // surrogate half never passes char.IsLetterOrDigit, so any letter outside the Basic
        // Multilingual Plane fails the charset check below.
        if (name.Length < MinLength || name.Length > MaxLength)
            return CharacterNameCheck.Invalid(ReasonLength);

        // Letters (any script) and digits are allowed, plus a space, underscore, or hyphen
        // as interior separators; everything else, including emoji and zero-width controls,
        // is rejected.
        foreach (var c in name)
        {
            if (!IsAllowed(c)) return CharacterNameCheck.Invalid(ReasonCharset);
        }

        // No leading/trailing separator, so "_x" and "x-" are both rejected.
        if (!char.IsLetterOrDigit(name[0]) || !char.IsLetterOrDigit(name[^1]))
            return CharacterNameCheck.Invalid(ReasonEdge);

        // This runs last, on whole words split at the separators: "Admin-Bob" is rejected, while
        // "Badmin" is accepted.
        if (ContainsReservedWord(name))
            return CharacterNameCheck.Invalid(ReasonReserved);

        return CharacterNameCheck.Valid(name);
    }

    /// <summary>True when <see cref="Normalize"/> accepts <paramref name="raw"/>.</summary>
    public static bool IsValid(string raw) => Normalize(raw).IsValid;

    /// <summary>
    /// A space reaching this check is always single, because CollapseWhitespace has already turned
    /// each run of whitespace into one space.
    /// </summary>
    private static bool IsAllowed(char c) => char.IsLetterOrDigit(c) || c == ' ' || c == '_' || c == '-';

    private static bool ContainsReservedWord(string name)
    {
        // RemoveEmptyEntries keeps doubled separators such as "a__b" from producing empty words.
        var words = name.Split(new[] { ' ', '_', '-' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var word in words)
            foreach (var reserved in ReservedWords)
                if (string.Equals(word, reserved, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static string CollapseWhitespace(string value)
    {
        var sb = new StringBuilder(value.Length);
        var pendingSpace = false;
        foreach (var c in value)
        {
            // Tabs, newlines and other whitespace all become one space. Leading whitespace is
            // dropped because sb is still empty, and trailing whitespace is dropped because a
            // space is only written before a following character. For example, "a \t b" becomes "a
            // b".
            if (char.IsWhiteSpace(c)) { pendingSpace = true; continue; }
            if (pendingSpace && sb.Length > 0) sb.Append(' ');
            pendingSpace = false;
            sb.Append(c);
        }
        return sb.ToString();
    }
}
