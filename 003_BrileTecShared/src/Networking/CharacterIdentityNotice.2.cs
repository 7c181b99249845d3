using System;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;

namespace BrileTec.Shared.Networking;

/// <summary>
/// Auth-only announcement of which character lanes the game server put on this
/// connection. File lane = host-local admission key in memory; SQL lane = account
/// read/write authority by roster or stable. Logically trusted (client-authenticated)
/// but it may sit near credentials in the payload, so it must NEVER be echoed to chat,
/// console, Remote Console or diagnostic dumps — log at most a truncated
/// <see cref="HashKey"/>. Never reaches a room handler (the lobby handler ignores every
/// non-enter-room route, and <see cref="Protocol.QuicFrameKinds.IdentityNotice"/> is not
/// in its accepted-kind set). The client reads it for Multi-Client/Route diagnostics only.
/// </summary>
public readonly record struct CharacterIdentityNotice(string Lane, string KeyHash8, string FileName, DateTime? SavedUtc)
{
    public const string FileLane = "file";
    public const string SqlLane = "sql";

    /// <summary>
    /// 8-hex prefix of the SHA-256 of the character key record text — the console-
    /// safe way to refer to a key record without exposing it.
    /// </summary>
    public static string HashKey(string persistenceKey)
    {
        // A null or empty key yields eight dashes, the same length as a real prefix, so TryParse
        // still accepts the notice.
        if (string.IsNullOrEmpty(persistenceKey)) return "--------";
        var digest = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(persistenceKey));
        // The 32-byte digest gives 64 hex characters; only the first 8 (4 bytes) are kept,
        // lowercased.
        return Convert.ToHexString(digest)[..8].ToLowerInvariant();
    }

    /// <summary>
    /// Values must not contain ';', which TryParse splits on; an empty file becomes "-" and a
    /// missing time becomes "none".
    /// </summary>
    public string Format() => $"lane={Lane};key8={KeyHash8};file={(string.IsNullOrEmpty(FileName) ? "-" : FileName)};saved={(SavedUtc.HasValue ? SavedUtc.Value.ToString("o", CultureInfo.InvariantCulture) : "none")}";

    public static bool TryParse(string context, out CharacterIdentityNotice notice)
    {
        notice = default;
        if (string.IsNullOrWhiteSpace(context)) return false;
        string lane = string.Empty;
        string key8 = string.Empty;
        string file = string.Empty;
        DateTime? saved = null;
        foreach (var raw in context.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = raw.IndexOf('=');
            // Entries without '=' or with an empty name are skipped; the value may contain '='.
            if (separator <= 0) continue;
            var name = raw[..separator];
            var value = raw[(separator + 1)..];
            // Unknown names are ignored, and a repeated name keeps its last value.
            switch (name)
            {
                case "lane": lane = value; break;
                case "key8": key8 = value; break;
                // FileLane equals the "file" field name, so changing that constant's value also
                // changes which field is read as the file name.
                case FileLane: file = value == "-" ? string.Empty : value; break;
                case "saved":
                    // An unparseable time leaves saved null instead of rejecting the notice.
                    if (value != "none"
                        && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
                        saved = parsed;
                    break;
            }
        }
        if (lane.Length == 0 || key8.Length == 0) return false;
        notice = new CharacterIdentityNotice(lane, key8, file, saved);
        return true;
    }
}
