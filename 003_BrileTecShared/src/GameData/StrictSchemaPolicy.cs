namespace BrileTec.Shared.GameData;

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// A process-wide set of table keys whose loads treat unknown-field warnings as
/// SchemaDriftException.
/// </summary>
public static class StrictSchemaPolicy
{
    /// <summary>
    /// Table keys match case-insensitively, so "Items" and "items" are one entry.
    /// </summary>
    private static readonly HashSet<string> _frozenTables = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object _gate = new();

    public static IReadOnlySet<string> FrozenTables
    {
        // Returns a fresh snapshot copy. Later changes do not show in it, and callers cannot alter
        // the live set through it.
        get { lock (_gate) return new HashSet<string>(_frozenTables, StringComparer.OrdinalIgnoreCase); }
    }

    public static bool IsFrozen(string tableKey)
    {
        // A null or empty key is never frozen. This is checked before taking the lock.
        if (string.IsNullOrEmpty(tableKey)) return false;
        lock (_gate) return _frozenTables.Contains(tableKey);
    }

    /// <summary>
    /// Replaces the whole set rather than merging into it, and null unfreezes everything. Blank
    /// entries are skipped and the rest are trimmed. Duplicates, including case variants, collapse
    /// to one entry.
    /// </summary>
    public static void SetFrozenTables(IEnumerable<string>? tables)
    {
        lock (_gate)
        {
            // Clearing and refilling under one lock means readers never see a half-built set.
            _frozenTables.Clear();
            if (tables == null) return;
            foreach (string t in tables)
            {
                if (!string.IsNullOrWhiteSpace(t)) _frozenTables.Add(t.Trim());
            }
        }
    }

    /// <summary>
    /// Same effect as SetFrozenTables(null).
    /// </summary>
    public static void ClearForTesting()
    {
        lock (_gate) _frozenTables.Clear();
    }
}

/// <summary>Manifest of a portable Studio bundle.</summary>
public sealed record StudioBundleManifest
{
    /// <summary>Current portable Studio bundle contract.</summary>
    public int SchemaVersion { get; init; } = 1;
    /// <summary>Fixed bounded-bundle discriminator.</summary>
    public string Kind { get; init; } = "aldeto-studio";
    /// <summary>
    /// This fixed note is written with every manifest and does not affect any other field.
    /// </summary>
    public string Comment { get; init; } =
        "Portable authoring envelope. Gameplay, animation and brand approvals retain their own authorities.";
    /// <summary>Stable identity of one saved asset across exports and imports.</summary>
    public Guid PackageId { get; init; }
    /// <summary>Asset family identity.</summary>
    public Guid LineageId { get; init; }
    /// <summary>
    /// Revision and the hash fields default to empty strings, not null, when absent.
    /// </summary>
    public string Revision { get; init; } = "";
    /// <summary>Content hash of the lineage baseline this package derives from.</summary>
    public string BaselineContentHash { get; init; } = "";
    /// <summary>
    /// Both versions default to 0 when a manifest omits them.
    /// </summary>
    public int ContentSchemaVersion { get; init; }
    public int ProtocolVersion { get; init; }
    /// <summary>Hash of the carried payload.</summary>
    public string ContentHash { get; init; } = "";
    /// <summary>SHA-256 of the package text.</summary>
    public string PackageSha256 { get; init; } = "";
    /// <summary>Typed companion references.</summary>
    public StudioBundleCompanion[] Companions { get; init; } = Array.Empty<StudioBundleCompanion>();

    /// <summary>Unknown manifest facts are retained.</summary>
    [JsonExtensionData] public Dictionary<string, System.Text.Json.JsonElement>? Extensions { get; init; }
}
