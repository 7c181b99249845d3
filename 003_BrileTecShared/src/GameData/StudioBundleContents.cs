namespace BrileTec.Shared.GameData;

/// <summary>What <see cref="StudioBundle.TryRead"/> returns: the checked manifest, the gameplay package and the declared companions by path.</summary>
public sealed record StudioBundleContents(
    StudioBundleManifest Manifest,
    byte[] Package,
    IReadOnlyDictionary<string, byte[]> Companions);

/// <summary>Manifest descriptor of one companion file stored under companions/.</summary>
public sealed record StudioBundleCompanion
{
    public string Path { get; init; } = "";
    public string ContentType { get; init; } = "";
    public long ByteSize { get; init; }
    public string Sha256 { get; init; } = "";
    /// <summary>authoring-source, review-evidence, animation-package or package-emblem.</summary>
    public string Lifecycle { get; init; } = "";
}

public static partial class StudioBundle
{
    /// <summary>A SHA-256 hex digest: exactly 64 hex digits, either case.</summary>
    private static bool IsHash(string? value) =>
        value is { Length: 64 } && value.All(Uri.IsHexDigit);
}
