/*
 * Immutable description of a procedural creature: schema version, identifier, seed, attached
 * parts, motion style and rig, with the text and list inputs normalized once in the constructor.
 */
namespace BrileTec.Shared.Procedural;

public sealed class CreatureSpec
{
    public CreatureSpec(int specVersion, string id, int seed, IReadOnlyList<PartSpec> parts, CreatureMotionStyle motionStyle = CreatureMotionStyle.Humanoid, string? rigId = "")
    {
        SpecVersion = specVersion;
        // A null, empty or whitespace id becomes "creature" and any other id is trimmed, so Id is
        // never null or padded.
        Id = string.IsNullOrWhiteSpace(id) ? "creature" : id.Trim();
        Seed = seed;
        Parts = parts ?? Array.Empty<PartSpec>();
        MotionStyle = motionStyle;
        // A null or blank rig id collapses to string.Empty rather than null, and any other value
        // is trimmed.
        RigId = string.IsNullOrWhiteSpace(rigId) ? string.Empty : rigId.Trim();
    }

    /// <summary>Schema version readers check before trusting fields.</summary>
    public int SpecVersion { get; }
    public string Id { get; }
    public int Seed { get; }
    public IReadOnlyList<PartSpec> Parts { get; }
    public CreatureMotionStyle MotionStyle { get; }
    public string RigId { get; }
}
