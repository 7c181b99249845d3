namespace StrideVfxForge.Core;

/// <summary>
/// One effect JSON file found during strict folder validation. The path is reported even when the
/// file failed to parse or validate so callers can identify the source shape.
/// </summary>
public sealed record VfxEffectPackFileResult(
    string FilePath,
    string EffectId,
    bool Success,
    IReadOnlyList<string> Errors);

/// <summary>
/// Strict result of loading a selected effect folder.
/// </summary>
public sealed record VfxEffectPackLoadResult(
    string Directory,
    IReadOnlyList<VfxEffectSpec> Effects,
    IReadOnlyList<VfxEffectPackFileResult> Files)
{
    /// <summary>
    /// Set apart from the positional members and null unless assigned. Neither Success nor Errors
    /// looks at it, so a pack with no manifest still succeeds when every file parsed.
    /// </summary>
    public VfxPackManifest? Manifest { get; init; }

    /// <summary>True only when every file in the selected folder parsed and validated.</summary>
    public bool Success => Files.Count > 0 && Files.All(file => file.Success);

    /// <summary>Flattened, file-ordered diagnostics for UI/debugger panels.</summary>
    public IReadOnlyList<string> Errors =>
        Files
            .Where(file => !file.Success)
            .SelectMany(file => file.Errors.Select(error => $"{Path.GetFileName(file.FilePath)}: {error}"))
            .ToArray();
}
