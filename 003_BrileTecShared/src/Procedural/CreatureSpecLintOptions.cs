/*
 * Lint limits: the bones a part may name, by default every built-in rig bone matched
 * case-sensitively, and the part cap.
 */
namespace BrileTec.Shared.Procedural;

public sealed class CreatureSpecLintOptions
{
    public static readonly IReadOnlySet<string> DefaultKnownBones = new HashSet<string>(CreatureSpecLimits.BuiltInRigBones, StringComparer.Ordinal);

    public static CreatureSpecLintOptions Default { get; } = new();

    public IReadOnlySet<string> KnownBones { get; init; } = DefaultKnownBones;
    public int MaxParts { get; init; } = CreatureSpecLimits.MaxParts;

}
