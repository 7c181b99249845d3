/*
 * Immutable records describe an effects pack manifest, its per-effect file entries, and the result
 * of exporting a pack, each carrying its own schema version.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace StrideVfxForge.Core;

public sealed record VfxPackManifest
{
    public int SchemaVersion { get; init; } = 1;
    public string Comment { get; init; } = "Portable Forge effects; declared dependencies must resolve before registration.";
    /// <summary>
    /// Id defaults to an empty string until an initializer sets it.
    /// </summary>
    public string Id { get; init; } = string.Empty;
    public string Version { get; init; } = "1.0.0";
    public string MinimumLibraryVersion { get; init; } = "0.1.0";
    public int EffectSchemaVersion { get; init; } = 1;
    public List<VfxPackEntry> Effects { get; init; } = [];
    public List<string> Dependencies { get; init; } = [];
}

/// <summary>
/// Preview is optional and stays null when omitted.
/// </summary>
public sealed record VfxPackEntry(string Id, string File, string? Preview = null);

public sealed record VfxPackExportResult(bool Success, string Code, string Directory, string Revision,
    IReadOnlyList<string> EffectIds, IReadOnlyList<string> Errors)
{
    public int SchemaVersion { get; init; } = 1;
}
