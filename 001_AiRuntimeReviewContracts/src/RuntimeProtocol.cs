using System;

namespace AiRuntimeReview.Contracts;

/// <summary>
/// Shared protocol-version contract between the in-process review host and every consumer (the
/// demo "Live Control Board", the WPF AvalonEdit helper, future hosts). Hosts publish the
/// version they speak via <see cref="RuntimeCapabilities.ProtocolVersion"/>; consumers stamp the
/// version they were compiled against via <see cref="RuntimeClientState.ProtocolVersion"/>.
/// </summary>
/// <remarks>
/// <para>
/// Semantic compatibility policy: a host is <b>compatible</b> with a consumer iff they announce
/// the same <b>major</b> version. Minor bumps are additive only — the host gains optional fields
/// / endpoints / capability flags that older consumers ignore. Major bumps signal an incompatible
/// wire change (removed field, renamed endpoint, scale/origin semantic change). Patch is not
/// tracked: it lives in the assembly's ProductVersion.
/// </para>
/// <para>
/// A stale consumer that would otherwise compute bogus annotation coordinates against a
/// post-adapter source space will refuse to render annotations until it is updated, via
/// <see cref="RuntimeClientState.AnnotationsPaused"/> and
/// <see cref="RuntimeClientState.AnnotationPauseReasons"/>.
/// </para>
/// </remarks>
public static class RuntimeProtocol
{
    /// <summary>
    /// The protocol version this Contracts DLL ships. Bump the minor version when adding an
    /// optional endpoint / field / capability flag a consumer may ignore; bump major when
    /// changing an existing field's semantic or removing one.
    /// </summary>
    public const string CurrentVersion = "1.2";

    /// <summary>
    /// Returns true if a consumer that announces <paramref name="clientVersion"/> is
    /// major-version-compatible with a host announcing <see cref="CurrentVersion"/>. Empty /
    /// null <paramref name="clientVersion"/> is treated as "legacy consumer, pre-versioning"
    /// and stays compatible — we never regress a previously-working host/consumer pair just
    /// because the new host adds a version stamp.
    /// </summary>
    public static bool IsCompatible(string? clientVersion, out string reason)
    {
        // Whitespace-only counts as undeclared too, so it is also accepted as legacy.
        if (string.IsNullOrWhiteSpace(clientVersion))
        {
            reason = "client did not declare a protocolVersion; treating as legacy-compatible";
            return true;
        }

        // Only the major part decides compatibility; the minor value is parsed but discarded, so
        // "1.9" and "1.0" both pass against "1.2".
        if (!TryParseMajorMinor(clientVersion!, out var clientMajor, out var _))
        {
            reason = $"client protocolVersion '{clientVersion}' is not in major.minor form";
            return false;
        }

        // This can only fail if CurrentVersion is edited into a form without a single major.minor
        // dot.
        if (!TryParseMajorMinor(CurrentVersion, out var hostMajor, out var _))
        {
            reason = $"host CurrentVersion '{CurrentVersion}' is not in major.minor form";
            return false;
        }

        // For example, "2.0" against "1.2" is rejected here even though it is newer.
        if (clientMajor != hostMajor)
        {
            reason = $"client protocolVersion '{clientVersion}' has major {clientMajor}; host is '{CurrentVersion}' (major {hostMajor})";
            return false;
        }

        reason = "compatible";
        return true;
    }

    private static bool TryParseMajorMinor(string value, out int major, out int minor)
    {
        major = 0;
        minor = 0;
        var dotIndex = value.IndexOf('.');
        // A dot at index 0 (".2"), no dot (-1) or a trailing dot ("1.") is rejected before
        // parsing.
        if (dotIndex <= 0 || dotIndex == value.Length - 1)
        {
            return false;
        }
        // Everything after the first dot must parse as one int, so "1.2.3" fails. Default int
        // parsing allows surrounding whitespace and a sign, so " 1.2" and "-1.2" parse.
        return int.TryParse(value.AsSpan(0, dotIndex), out major)
            && int.TryParse(value.AsSpan(dotIndex + 1), out minor);
    }
}
