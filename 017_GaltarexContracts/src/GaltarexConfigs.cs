namespace Galtarex.Contracts;

/// <summary>The run summary and heartbeat settings. Off unless enabled.</summary>
public sealed record GaltarexTelemetryConfig
{
    public bool Enabled { get; init; }

    /// <summary>Seconds between HEARTBEAT log lines; 0 writes none.</summary>
    public double HeartbeatSeconds { get; init; }

    /// <summary>Where summaries go; null reads GALTAREX_TELEMETRY_DIR, else the user's local data folder.</summary>
    public string? Directory { get; init; }

    public string ResolveDirectory() => ConfigPaths.Resolve(Directory, "GALTAREX_TELEMETRY_DIR", "telemetry");

    /// <summary>A program's settings: on when GALTAREX_TELEMETRY is 1, true or on.</summary>
    public static GaltarexTelemetryConfig FromEnvironment() => new() { Enabled = ConfigPaths.IsOn("GALTAREX_TELEMETRY") };
}

/// <summary>The relationship worker's settings (morale commands from the social model). Off by default.</summary>
public sealed record GaltarexSocialConfig
{
    public bool Enabled { get; init; }

    /// <summary>How many ticks ahead a morale command is scheduled.</summary>
    public int CommandLeadTicks { get; init; } = 2;

    /// <summary>How many ticks a morale command stays in force.</summary>
    public int MoraleTtlTicks { get; init; } = 25;

    /// <summary>How many ticks pass between two pumps of the worker.</summary>
    public int CadenceTicks { get; init; } = 5;

    /// <summary>A program's settings: on when GALTAREX_SOCIAL is 1, true or on.</summary>
    public static GaltarexSocialConfig FromEnvironment() => new() { Enabled = ConfigPaths.IsOn("GALTAREX_SOCIAL") };
}

/// <summary>Bot pilots for the challenger seats a scenario fills with bots. Off by default.</summary>
public sealed record GaltarexPilotsConfig
{
    public bool Enabled { get; init; }
}

/// <summary>
/// Where the account state is kept and which sign-in service redeems pairing codes. The service's
/// address is a setting only: <see cref="BaseUrl"/>, else GALTAREX_ACCOUNTS_URL; with neither,
/// sign-in reports that no service is configured (guest and simple sessions still work).
/// </summary>
public sealed record GaltarexAccountsConfig
{
    /// <summary>Null reads GALTAREX_ACCOUNTS_DIR, else the user's local data folder.</summary>
    public string? Directory { get; init; }

    public string? BaseUrl { get; init; }

    public string ResolveDirectory() => ConfigPaths.Resolve(Directory, "GALTAREX_ACCOUNTS_DIR", "accounts");

    public string ResolveBaseUrl() =>
        (BaseUrl ?? Environment.GetEnvironmentVariable("GALTAREX_ACCOUNTS_URL") ?? string.Empty).Trim();
}

internal static class ConfigPaths
{
    public static bool IsOn(string variable) =>
        Environment.GetEnvironmentVariable(variable)?.Trim().ToLowerInvariant() is "1" or "true" or "on";

    public static string Resolve(string? configured, string variable, string leaf)
    {
        if (!string.IsNullOrWhiteSpace(configured))
            return configured;
        if (Environment.GetEnvironmentVariable(variable) is { Length: > 0 } fromEnvironment)
            return fromEnvironment;
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
        return Path.Combine(local.Length > 0 ? local : AppContext.BaseDirectory, "Galtarex", leaf);
    }
}
