/*
 * Checks a player-chosen character name and returns its canonical form: the input is trimmed and
 * its whitespace runs collapsed, then tested in a fixed order for length, allowed characters,
 * letter-or-digit edges and reserved tokens, stopping at the first failed rule's reason.
 */
using System.Text;

namespace BrileTec.Shared.Identity;

/// <summary>
/// Character-name rules: length, charset, edges, reserved-word filter.
/// </summary>
public static class CharacterNamePolicy
{
    public const int MinLength = 2;
    public const int MaxLength = 24;

    public const string ReasonLength = "length";
    public const string ReasonCharset = "charset";
    public const string ReasonEdge = "edge";
    public const string ReasonReserved = "reserved";

    // Whole-token match (split on the separators below) so a legitimate name that
    // merely contains one of these words is never rejected.
    private static readonly string[] ReservedWords =
    {
        "admin", "administrator", "moderator", "mod", "gm", "gamemaster",
        "staff", "system", "server", "owner", "aldeto", "talnodor",
    };

    /// <summary>Trim, collapse whitespace, and rule check. Normalized value is the canonical form.</summary>
    public static CharacterNameCheck Normalize(string? raw)
    {
        // Null, empty or all-whitespace input is reported as valid with an empty name rather than
        // as a length failure.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return CharacterNameCheck.Valid(string.Empty);
        }

        string normalized = CollapseWhitespace(raw.Trim());
        // Length is measured after collapsing, so "  Sir   Bob " becomes "Sir Bob" and counts as
        // 7.
        if (normalized.Length < MinLength || normalized.Length > MaxLength)
        {
            return CharacterNameCheck.Invalid(ReasonLength);
        }

        foreach (char c in normalized)
        {
            if (!IsAllowed(c))
            {
                return CharacterNameCheck.Invalid(ReasonCharset);
            }
        }

        // Spaces, underscores and hyphens are allowed inside a name but not at either end, so
        // "Bob_" fails with ReasonEdge.
        if (!char.IsLetterOrDigit(normalized[0]) || !char.IsLetterOrDigit(normalized[^1]))
        {
            return CharacterNameCheck.Invalid(ReasonEdge);
        }

        // Example: "Big-Mod" splits into "Big" and "Mod", which matches "mod" ignoring case and is
        // rejected, while "Modest" passes.
        if (ContainsReservedWord(normalized))
        {
            return CharacterNameCheck.Invalid(ReasonReserved);
        }

        return CharacterNameCheck.Valid(normalized);
    }

    public static bool IsValid(string? raw) => Normalize(raw).IsValid;

    private static bool IsAllowed(char c) => char.IsLetterOrDigit(c) || c == ' ' || c == '_' || c == '-';

    private static bool ContainsReservedWord(string name)
    {
        foreach (string token in name.Split(new[] { ' ', '_', '-' }, StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (string reserved in ReservedWords)
            {
                if (string.Equals(token, reserved, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static string CollapseWhitespace(string value)
    {
        var sb = new StringBuilder(value.Length);
        bool pendingSpace = false;
        foreach (char c in value)
        {
            if (char.IsWhiteSpace(c))
            {
                pendingSpace = true;
                continue;
            }

            // Leading whitespace is skipped because nothing is appended yet, and trailing
            // whitespace because a pending space is written only before a later character; any
            // inner run, tabs included, becomes one space.
            if (pendingSpace && sb.Length > 0)
            {
                sb.Append(' ');
            }

            pendingSpace = false;
            sb.Append(c);
        }

        return sb.ToString();
    }
}
