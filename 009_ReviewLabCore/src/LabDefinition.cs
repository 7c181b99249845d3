namespace ReviewLab.Core;

/// <summary>
/// One review lab: the build it was made from and the subjects a reviewer steps through.
/// </summary>
public sealed record LabDefinition(string Id, string BuildSha256, IReadOnlyList<LabSubject> Subjects)
{
    /// <summary>Operations a human performs; scenarios may not script them.</summary>
    public const string HumanOperationPrefix = "human.";

    /// <summary>64 hexadecimal digits in either case.</summary>
    public static bool IsSha256(string? value) => value is { Length: 64 } && value.All(char.IsAsciiHexDigit);

    public static bool IsHumanOperation(string operation) => operation.StartsWith(HumanOperationPrefix, StringComparison.Ordinal);
}

/// <summary>
/// Revision and content hash are null until the subject has been produced.
/// </summary>
public sealed record LabSubject(string Id, string? Revision, string? ContentSha256);
