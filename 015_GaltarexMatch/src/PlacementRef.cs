namespace Galtarex.Match;

/// <summary>
/// Where a scenario places something: one of the arena's five regions (<c>region:center</c>,
/// <c>north</c>, <c>south</c>, <c>east</c>, <c>west</c>) or the Master's cursor (<c>cursor</c>).
/// <see cref="SpawnPointResolver"/> turns it into ground coordinates.
/// </summary>
public readonly record struct PlacementRef(bool AtCursor, string Region)
{
    public static readonly IReadOnlyList<string> Regions = ["center", "north", "south", "east", "west"];

    public static PlacementRef Cursor { get; } = new(true, string.Empty);

    /// <summary>A region placement; the name is matched case-insensitively and kept in lower case.</summary>
    public static PlacementRef AtRegion(string region) => new(false, region.Trim().ToLowerInvariant());

    public static bool TryParse(string? text, out PlacementRef placement, out string? error)
    {
        placement = default;
        error = null;
        var value = text?.Trim() ?? string.Empty;
        if (value.Equals("cursor", StringComparison.OrdinalIgnoreCase))
        {
            placement = Cursor;
            return true;
        }

        const string prefix = "region:";
        if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            var region = value[prefix.Length..].Trim();
            if (Regions.Contains(region, StringComparer.OrdinalIgnoreCase))
            {
                placement = AtRegion(region);
                return true;
            }
        }

        error = $"'{value}' is not a placement (region:{string.Join("|", Regions)} or cursor)";
        return false;
    }
}
