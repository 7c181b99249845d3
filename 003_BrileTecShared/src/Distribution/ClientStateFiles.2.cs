/*
 * Names the per-player state files and lists them in one fixed read-only order that migration
 * planning walks.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace BrileTec.Shared.Distribution;
/// <summary>The per-player files that live in the client state directory.</summary>
public static class ClientStateFiles
{
    public const string GolgufusSession = "golgufus.json";
    public const string GuestProfile = "guest.json";
    public const string GuestSession = "guest-session.json";
    public const string ClientSettings = "client.settings.json";
    public const string CompanionKey = "companion.key";
    public const string GraphicsReadiness = "graphics-readiness.json";

    /// <summary>
    /// A constant left out of this list is never seeded or parked by migration; the
    /// ReadOnlyCollection wrapper stops callers changing entries.
    /// </summary>
    public static IReadOnlyList<string> Names { get; } = new ReadOnlyCollection<string>(new[]
    {
        GolgufusSession,
        GuestProfile,
        GuestSession,
        ClientSettings,
        CompanionKey,
        GraphicsReadiness,
    });
}
