using System;
using System.IO;

namespace BrileTec.Shared.Distribution;
/// <summary>
/// The single writable state directory every long-lived component (client, agent,
/// bridge, launcher) must agree on. Without it a component could silently resolve a
/// <em>different</em> state directory than the others, and the per-player key would
/// split across two <c>companion.key</c> files.
///
/// Precedence, highest first:
/// <list type="number">
/// <item>An explicit <c>--state-dir</c> value — an operator's own choice, always won.</item>
/// <item><c>ALDETO_STATE_DIR</c> from the environment.</item>
/// <item>An attached launcher — the executable directory. This beats the profile
/// rules so a store-profile player stays in step with their launcher too.</item>
/// <item>The Store profile's per-user state directory.</item>
/// <item>The executable directory — the portable layout, unchanged.</item>
/// </list>
/// </summary>
public static class ClientStateLocation
{
    public const string StateDirArgument = "--state-dir";
    public const string StateDirEnvironmentVariable = "ALDETO_STATE_DIR";

    public static ClientStateResolution Resolve(
        string? argumentValue,
        string? environmentValue,
        bool launcherAttached,
        DistributionProfile profile,
        string executableDirectory,
        string perUserStateDirectory)
    {
        // Whitespace-only values count as absent and fall through to the next rule. A relative
        // value resolves against the current working directory, so two components started from
        // different folders would disagree.
        if (!string.IsNullOrWhiteSpace(argumentValue))
            return new(Path.GetFullPath(argumentValue), ClientStateSource.Argument);

        if (!string.IsNullOrWhiteSpace(environmentValue))
            return new(Path.GetFullPath(environmentValue), ClientStateSource.Environment);

        // The executable directory is returned as given, not passed through GetFullPath, unlike
        // the argument and environment values.
        if (launcherAttached)
            return new(executableDirectory, ClientStateSource.LauncherAttached);

        // Reached only without argument, environment value or launcher, so a store-profile player
        // with an attached launcher shares the launcher's directory.
        if (profile.IsStoreManaged)
            return new(perUserStateDirectory, ClientStateSource.StoreManaged);

        return new(executableDirectory, ClientStateSource.ExecutableDirectory);
    }

    /// <summary>
    /// The launcher's install root. When the launcher's <c>launcher-settings.json</c>
    /// under roaming AppData names a fully qualified <c>installRoot</c>, that is used;
    /// otherwise it is <c>%LocalAppData%\BrileTec</c>.
    /// </summary>
    public static string ResolveInstallRoot(
        string? roamingAppData = null,
        string? localAppData = null)
    {
        roamingAppData ??= Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        localAppData ??= Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        try
        {
            var settings = Path.Combine(
                roamingAppData, "BrileTec", "launcher-settings.json");
            // A missing settings file is not an error; it falls through to the LocalAppData
            // default.
            if (File.Exists(settings))
            {
                using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(settings));
                // A root that is not an object, or an installRoot that is absent, not a string,
                // empty or relative, is ignored and the default is used.
                if (document.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                    && document.RootElement.TryGetProperty(
                        "installRoot", out var root)
                    && root.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    var value = root.GetString();
                    if (!string.IsNullOrEmpty(value) && Path.IsPathFullyQualified(value))
                        return value;
                }
            }
        }
        catch (Exception error) when (error is IOException
            or UnauthorizedAccessException or System.Text.Json.JsonException
            or ArgumentException)
        {
            // Settings unreadable — fall back to the default directory below.
        }

        // For example, a localAppData of C:\Users\p\AppData\Local gives
        // C:\Users\p\AppData\Local\BrileTec.
        return Path.Combine(localAppData, "BrileTec");
    }

    /// <summary>The launcher's <c>state</c> directory under an install root.</summary>
    public static string StateDirectoryFor(string installRoot)
        => Path.Combine(installRoot, "state");
}
