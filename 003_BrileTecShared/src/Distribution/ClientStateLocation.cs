using System.IO;
using System.Text.Json;

namespace BrileTec.Shared.Distribution;

/// <summary>One resolved client-state location and how it was selected.</summary>
public sealed record ClientStateResolution(string Directory, ClientStateSource Source);

/// <summary>
/// Resolution of the per-device client-state directory: the talnodor session,
/// guest profile, guest session, client settings, and companion key all live
/// under one directory. It is chosen by, first match wins:
/// <list type="number">
/// <item><c>--state-dir</c>;</item>
/// <item><c>ALDETO_STATE_DIR</c> — how the launcher hands it down;</item>
/// <item>a launcher-attached installation — the given executable directory;</item>
/// <item>a Store-managed installation — the per-user data area;</item>
/// <item>otherwise the executable directory — the unchanged portable
/// default, so a conventional `run.cmd` keeps working.</item>
/// </list>
/// Relative argument and environment values resolve against the launch
/// directory before anything else reads them: they're paths, not
/// identifiers.
/// </summary>
public static class ClientStateLocation
{
    /// <summary><c>--state-dir</c>.</summary>
    public const string StateDirArgument = "--state-dir";

    /// <summary><c>ALDETO_STATE_DIR</c> — the explicit override the launcher sets for its client children.</summary>
    public const string StateDirEnvironmentVariable = "ALDETO_STATE_DIR";

    /// <summary>
    /// Chooses the directory. The argument and environment values are passed
    /// in raw — blank means absent — so the precedence stays a pure function
    /// of its inputs with nothing read from the process environment here.
    /// </summary>
    public static ClientStateResolution Resolve(
        string? argumentValue,
        string? environmentValue,
        bool launcherAttached,
        DistributionProfile profile,
        string executableDirectory,
        string perUserStateDirectory)
    {
        // Whitespace counts as absent, so a blank argument never reaches Path.GetFullPath and the
        // environment value gets its turn.
        if (!string.IsNullOrWhiteSpace(argumentValue))
        {
            // A relative value resolves against the current directory, e.g. "state" launched from
            // C:\Game becomes C:\Game\state.
            return new ClientStateResolution(Path.GetFullPath(argumentValue), ClientStateSource.Argument);
        }

        if (!string.IsNullOrWhiteSpace(environmentValue))
        {
            return new ClientStateResolution(Path.GetFullPath(environmentValue), ClientStateSource.Environment);
        }

        // A launcher-attached client without an explicit override keeps its
        // state in the executable directory it was given.
        if (launcherAttached)
        {
            // Returned as passed, without GetFullPath, unlike the two explicit overrides above.
            return new ClientStateResolution(executableDirectory, ClientStateSource.LauncherAttached);
        }

        // Reached only with no override and no launcher, so a Store install never writes beside
        // its executable.
        if (profile.IsStoreManaged)
        {
            return new ClientStateResolution(perUserStateDirectory, ClientStateSource.StoreManaged);
        }

        return new ClientStateResolution(executableDirectory, ClientStateSource.ExecutableDirectory);
    }

    /// <summary>
    /// The launcher's install root: the <c>installRoot</c> in its launcher
    /// settings, falling back to the launcher's default
    /// (<c>%LOCALAPPDATA%\BrileTec</c>). A stale, corrupt, or unreadable
    /// settings file means "no configured root", never a failure.
    /// </summary>
    public static string ResolveInstallRoot(
        string? roamingAppData = null,
        string? localAppData = null)
    {
        // Callers can pass explicit roots; null reads the current user's special folders.
        roamingAppData ??= Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        localAppData ??= Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        try
        {
            var settingsPath = Path.Combine(roamingAppData, "BrileTec", "launcher-settings.json");
            if (File.Exists(settingsPath))
            {
                // A malformed file throws JsonException, which the filter below catches, so
                // corruption yields the default root.
                using var document = JsonDocument.Parse(File.ReadAllText(settingsPath));
                // Each check rejects a wrong shape without throwing: a non-object root, a missing
                // or non-string installRoot, an empty value, or a relative path like
                // "Games\Aldeto" all fall back.
                if (document.RootElement.ValueKind == JsonValueKind.Object
                    && document.RootElement.TryGetProperty("installRoot", out var installRoot)
                    && installRoot.ValueKind == JsonValueKind.String
                    && installRoot.GetString() is { Length: > 0 } path
                    && Path.IsPathFullyQualified(path))
                {
                    return path;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            // Unreadable settings: fall through to the default root.
        }

        // The same default applies whether the file is absent, unreadable, or holds an unusable
        // path.
        return Path.Combine(localAppData, "BrileTec");
    }

    /// <summary>The per-device state directory under a launcher-managed install root.</summary>
    public static string StateDirectoryFor(string installRoot) =>
        Path.Combine(installRoot, "state");
}
