namespace Galtarex.Accounts;

/// <summary>The name a guest plays under on this device.</summary>
public sealed record GuestProfile
{
    public string Name { get; init; } = string.Empty;
}

/// <summary>The guest profile on disk: <c>guest-profile.json</c> under the accounts directory.</summary>
public sealed class GuestProfileStore
{
    public const int MaxNameLength = 24;

    private readonly string _path;

    public GuestProfileStore(string directory)
    {
        _path = Path.Combine(directory, "guest-profile.json");
    }

    /// <summary>The stored profile; a device without one gets a <c>Guest-NNNN</c> name, saved at once.</summary>
    public GuestProfile LoadOrCreate()
    {
        if (AccountFiles.Read<GuestProfile>(_path) is { } stored && Clean(stored.Name).Length > 0)
            return stored;
        var created = new GuestProfile { Name = $"Guest-{Random.Shared.Next(0, 10_000):D4}" };
        AccountFiles.Write(_path, created);
        return created;
    }

    /// <summary>
    /// Saves <paramref name="name"/> (trimmed, control characters dropped, at most
    /// <see cref="MaxNameLength"/> characters). A name that is empty after cleaning is refused:
    /// the stored profile stays and is returned.
    /// </summary>
    public GuestProfile SetName(string name)
    {
        var cleaned = Clean(name);
        if (cleaned.Length == 0)
            return LoadOrCreate();
        var profile = new GuestProfile { Name = cleaned };
        AccountFiles.Write(_path, profile);
        return profile;
    }

    private static string Clean(string? name)
    {
        var kept = new string((name ?? string.Empty).Where(c => !char.IsControl(c)).ToArray()).Trim();
        return kept.Length > MaxNameLength ? kept[..MaxNameLength].TrimEnd() : kept;
    }
}
