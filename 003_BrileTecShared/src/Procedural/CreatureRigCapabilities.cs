namespace BrileTec.Shared.Procedural;

/// <summary>A rig a creature spec may name: its id, label, default motion style and bones.</summary>
public sealed record CreatureRigCapability(string Id, string DisplayName, string MotionStyle, IReadOnlyList<string> Bones);

/// <summary>The built-in rigs. A blank rig id selects the humanoid rig.</summary>
public static class CreatureRigCapabilities
{
    public const string HumanoidRigId = "humanoid";

    public static IReadOnlyList<CreatureRigCapability> All { get; } = new[]
    {
        new CreatureRigCapability(HumanoidRigId, "Humanoid", "humanoid", CreatureSpecLimits.DefaultRigBones),
        new CreatureRigCapability(CreatureSpecLimits.SpiderRigId, "Spider", "creature", CreatureSpecLimits.SpiderRigBones),
        new CreatureRigCapability(CreatureSpecLimits.WolfRigId, "Wolf", "creature", CreatureSpecLimits.WolfRigBones),
        new CreatureRigCapability(CreatureSpecLimits.BoarRigId, "Boar", "creature", CreatureSpecLimits.BoarRigBones),
    };

    public static CreatureRigCapability? Find(string? rigId)
    {
        var id = string.IsNullOrWhiteSpace(rigId) ? HumanoidRigId : rigId.Trim();
        return All.FirstOrDefault(rig => string.Equals(rig.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>A blank style is known (it takes the rig default); otherwise humanoid or creature, any case.</summary>
    public static bool IsKnownMotionStyle(string? motionStyle) =>
        string.IsNullOrWhiteSpace(motionStyle) ||
        motionStyle.Trim().Equals("humanoid", StringComparison.OrdinalIgnoreCase) ||
        motionStyle.Trim().Equals("creature", StringComparison.OrdinalIgnoreCase);

    /// <summary>The authored style, or the rig's default when none is given.</summary>
    public static CreatureMotionStyle ResolveMotionStyle(string? rigId, string? motionStyle) =>
        string.IsNullOrWhiteSpace(motionStyle)
            ? CreatureSpecJsonParsing.ParseMotionStyle(Find(rigId)?.MotionStyle)
            : CreatureSpecJsonParsing.ParseMotionStyle(motionStyle);
}

/// <summary>Text-to-enum parsing shared by the linter and the loader.</summary>
public static class CreatureSpecJsonParsing
{
    public static CreatureMotionStyle ParseMotionStyle(string? text) =>
        text is not null && text.Trim().Equals("creature", StringComparison.OrdinalIgnoreCase)
            ? CreatureMotionStyle.Creature
            : CreatureMotionStyle.Humanoid;

    /// <summary>Unknown or missing names give Capsule with recognized false.</summary>
    public static PartPrimitive ParsePrimitive(string? text, out bool recognized)
    {
        recognized = Enum.TryParse(text?.Trim(), ignoreCase: true, out PartPrimitive primitive)
                     && Enum.IsDefined(primitive) && !int.TryParse(text, out _);
        return recognized ? primitive : PartPrimitive.Capsule;
    }
}
