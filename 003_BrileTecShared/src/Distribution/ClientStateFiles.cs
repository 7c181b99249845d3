namespace BrileTec.Shared.Distribution;

/// <summary>
/// The file names the client keeps in its state directory, named once so
/// nothing scatters literals. They are file names, not paths.
/// </summary>
public static class ClientStateFiles
{
    /// <summary>The saved Talnodor session (tokens).</summary>
    public const string TalnodorSession = "talnodor.json";

    /// <summary>The guest profile (durable identity).</summary>
    public const string GuestProfile = "guest.json";

    /// <summary>The guest session (tokens; disposable account/resume state).</summary>
    public const string GuestSession = "guest-session.json";

    /// <summary>The saved client settings (audio/input preferences plus the in-session volume restore target).</summary>
    public const string ClientSettings = "client.settings.json";

    /// <summary>The shared local companion key — account-independent device state.</summary>
    public const string CompanionKey = "companion.key";

    /// <summary>The saved graphics-readiness result for the current build and adapter.</summary>
    public const string GraphicsReadiness = "graphics-readiness.json";

    /// <summary>
    /// Every recognised file name, in a stable order. A new per-device state
    /// file joins here and nowhere else.
    /// </summary>
    public static IReadOnlyList<string> Names { get; } =
    [
        TalnodorSession,
        GuestProfile,
        GuestSession,
        ClientSettings,
        CompanionKey,
        GraphicsReadiness,
    ];
}
