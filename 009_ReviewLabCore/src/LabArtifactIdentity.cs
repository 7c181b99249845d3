/*
 * A record naming one revision of a lab artifact by study, node, revision and SHA-256 hashes, with
 * checks for completeness, version equality and a string key.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ReviewLab.Core;

public sealed record LabArtifactIdentity
{
    public string StudyId { get; init; } = "";
    public string NodeId { get; init; } = "";
    public string Revision { get; init; } = "";
    public string ContentSha256 { get; init; } = "";
    public string? IconSha256 { get; init; }
    public string BuildSha256 { get; init; } = "";

    /// <summary>
    /// Throws if any ID is blank or any hash fails LabDefinition.IsSha256; a null icon hash passes,
    /// a present one must be valid.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(StudyId) || string.IsNullOrWhiteSpace(NodeId) ||
            string.IsNullOrWhiteSpace(Revision) || !LabDefinition.IsSha256(ContentSha256) ||
            !LabDefinition.IsSha256(BuildSha256) || IconSha256 is not null && !LabDefinition.IsSha256(IconSha256))
            throw new InvalidOperationException("Incomplete review artifact identity.");
    }

    /// <summary>
    /// Revision compares exactly; hashes ignore case.
    /// </summary>
    public bool Matches(string revision, string content, string build)
        => Revision == revision && ContentSha256.Equals(content, StringComparison.OrdinalIgnoreCase) && BuildSha256.Equals(build, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Two null icon hashes count as equal.
    /// </summary>
    public bool SameVersion(LabArtifactIdentity? other)
        => other is not null && StudyId == other.StudyId && NodeId == other.NodeId &&
           Matches(other.Revision, other.ContentSha256, other.BuildSha256) &&
           string.Equals(IconSha256, other.IconSha256, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Hashes are lowercased so differently cased identities share one key; a null icon leaves an
    /// empty segment between slashes.
    /// </summary>
    public string Key => $"{StudyId}/{NodeId}/{Revision}/{ContentSha256.ToLowerInvariant()}/{IconSha256?.ToLowerInvariant()}/{BuildSha256.ToLowerInvariant()}";
}
