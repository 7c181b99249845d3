/*
 * Checks a parsed creature JSON document against the supported rigs, motion styles, spec version
 * and per-part limits, and gathers coded findings with JSON paths such as "$.parts[2].size"
 * instead of throwing. Errors mark unknown names or malformed values; warnings mark values that
 * are assumed or reported as clamped later. Validate walks the document top-down and returns early
 * only when there are no parts, handing the three per-part vectors to ValidateVector.
 * CreatureSpecLimits supplies the numeric bounds and the built-in bone name lists.
 */
namespace BrileTec.Shared.Procedural;

public static class CreatureSpecLinter
{
    public static CreatureSpecLintReport Validate(CreatureSpecJson dto, CreatureSpecLintOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(dto);
        options ??= CreatureSpecLintOptions.Default;

        var errors = new List<CreatureSpecLintError>();
        var warnings = new List<CreatureSpecLintError>();
        // An unknown rig is recorded but validation continues, so one report can list every
        // problem at once.
        CreatureRigCapability? capability = CreatureRigCapabilities.Find(dto.RigId);
        if (capability is null)
        {
            errors.Add(new CreatureSpecLintError("E_UNKNOWN_RIG", "$.rigId", $"Unsupported rig '{dto.RigId}'."));
        }

        if (!CreatureRigCapabilities.IsKnownMotionStyle(dto.MotionStyle))
        {
            errors.Add(new CreatureSpecLintError("E_BAD_MOTION_STYLE", "$.motionStyle", $"Unsupported motionStyle '{dto.MotionStyle}'."));
        }

        // The reference check treats DefaultKnownBones as a "not overridden" marker: any other set
        // from the caller wins, otherwise the rig's own bones are used with ordinal,
        // case-sensitive matching. With an unknown rig this set is empty, so every named bone also
        // gets E_UNKNOWN_BONE.
        IReadOnlySet<string> knownBones = !ReferenceEquals(options.KnownBones, CreatureSpecLintOptions.DefaultKnownBones)
            ? options.KnownBones
            : new HashSet<string>(capability?.Bones ?? Array.Empty<string>(), StringComparer.Ordinal);

        // A missing version is only a warning and assumes the current one; a present but different
        // version, e.g. 2 when the current is 1, is an error.
        int version = dto.SpecVersion ?? CreatureSpecLimits.CurrentSpecVersion;
        if (dto.SpecVersion is null)
        {
            warnings.Add(new CreatureSpecLintError(
                "W_NO_VERSION",
                "$.specVersion",
                $"Missing specVersion; assuming {CreatureSpecLimits.CurrentSpecVersion}."));
        }
        else if (version != CreatureSpecLimits.CurrentSpecVersion)
        {
            errors.Add(new CreatureSpecLintError(
                "E_BAD_VERSION",
                "$.specVersion",
                $"Unsupported specVersion {version} (expected {CreatureSpecLimits.CurrentSpecVersion})."));
        }

        if (string.IsNullOrWhiteSpace(dto.Id))
        {
            errors.Add(new CreatureSpecLintError("E_EMPTY_ID", "$.id", "Creature id is required."));
        }

        List<PartSpecJson>? parts = dto.Parts;
        if (parts is null || parts.Count == 0)
        {
            errors.Add(new CreatureSpecLintError("E_NO_PARTS", "$.parts", "A creature must declare at least one part."));
            // Without parts there is nothing to check per part, so the report is returned here
            // with whatever errors and warnings were already gathered.
            return new CreatureSpecLintReport(errors, warnings);
        }

        // Going over the budget is an error, but the loop below still checks every part so their
        // own problems are reported too.
        if (parts.Count > options.MaxParts)
        {
            errors.Add(new CreatureSpecLintError(
                "E_PART_BUDGET",
                "$.parts",
                $"{parts.Count} parts exceeds the budget of {options.MaxParts}."));
        }

        for (int i = 0; i < parts.Count; i++)
        {
            PartSpecJson part = parts[i];
            string partPath = $"$.parts[{i}]";
            if (part is null)
            {
                // Skipping the rest for a null entry avoids dereferencing it while still checking
                // the remaining parts.
                errors.Add(new CreatureSpecLintError("E_NULL_PART", partPath, "Part is null."));
                continue;
            }

            // Only the known flag is used here; the parsed primitive value is discarded.
            CreatureSpecJsonParsing.ParsePrimitive(part.Primitive, out bool primKnown);
            if (!primKnown)
            {
                errors.Add(new CreatureSpecLintError(
                    "E_BAD_PRIMITIVE",
                    $"{partPath}.primitive",
                    $"Unknown primitive '{part.Primitive}'. Use capsule|sphere|cube|cylinder|cone."));
            }

            // The bone is trimmed before lookup, so " head " matches "head", but case must still
            // match under the rig's ordinal set.
            if (string.IsNullOrWhiteSpace(part.Bone))
            {
                errors.Add(new CreatureSpecLintError("E_MISSING_BONE", $"{partPath}.bone", "Part is missing an attach bone."));
            }
            else if (!knownBones.Contains(part.Bone.Trim()))
            {
                errors.Add(new CreatureSpecLintError(
                    "E_UNKNOWN_BONE",
                    $"{partPath}.bone",
                    $"Bone '{part.Bone}' is not a rig bone."));
            }

            // Size is the only required vector; its range is [MinSize, MaxSize], i.e. [0.01, 1.5].
            ValidateVector(part.Size, required: true, $"{partPath}.size", "size", "E_MISSING_SIZE", errors, warnings, CreatureSpecLimits.MinSize, CreatureSpecLimits.MaxSize);
            // Offset and rotation may be omitted without any message; when present, offset is
            // bounded to [-1.5, 1.5] and rotation to [-360, 360] degrees.
            ValidateVector(part.Offset, required: false, $"{partPath}.offset", "offset", "E_MISSING_VECTOR", errors, warnings, -CreatureSpecLimits.MaxOffset, CreatureSpecLimits.MaxOffset);
            ValidateVector(part.RotationEuler, required: false, $"{partPath}.rotationEuler", "rotationEuler", "E_MISSING_VECTOR", errors, warnings, -360f, 360f);

            // A missing colorOffset counts as 0, which is in range; e.g. 150 lies outside [-120,
            // 120] and only produces a warning.
            int colorOffset = part.ColorOffset ?? 0;
            if (colorOffset < CreatureSpecLimits.MinColorOffset || colorOffset > CreatureSpecLimits.MaxColorOffset)
            {
                warnings.Add(new CreatureSpecLintError(
                    "W_COLOR_CLAMPED",
                    $"{partPath}.colorOffset",
                    $"colorOffset {colorOffset} will be clamped to [{CreatureSpecLimits.MinColorOffset},{CreatureSpecLimits.MaxColorOffset}]."));
            }
        }

        return new CreatureSpecLintReport(errors, warnings);
    }

    private static void ValidateVector(
        float[]? v,
        bool required,
        string path,
        string name,
        string missingCode,
        List<CreatureSpecLintError> errors,
        List<CreatureSpecLintError> warnings,
        float min,
        float max)
    {
        // An absent optional vector is silent; an absent required one is reported under the code
        // the caller passed in.
        if (v is null)
        {
            if (required)
            {
                errors.Add(new CreatureSpecLintError(missingCode, path, $"{name} is required as [x, y, z]."));
            }

            return;
        }

        // A wrong-length array gets one error and its components are not inspected, so a 2-element
        // array never also yields range warnings.
        if (v.Length != 3)
        {
            errors.Add(new CreatureSpecLintError("E_BAD_VECTOR", path, $"{name} must have exactly 3 components, got {v.Length}."));
            return;
        }

        // Each component is judged on its own, so one vector can add up to three findings; NaN and
        // infinities are errors, finite out-of-range values only warnings.
        for (int i = 0; i < 3; i++)
        {
            if (!float.IsFinite(v[i]))
            {
                errors.Add(new CreatureSpecLintError("E_NONFINITE", $"{path}[{i}]", $"{name} component {i} is not finite."));
            }
            else if (v[i] < min || v[i] > max)
            {
                warnings.Add(new CreatureSpecLintError(
                    "W_RANGE_CLAMPED",
                    $"{path}[{i}]",
                    $"{name} component {i} ({v[i]}) will be clamped to [{min}, {max}]."));
            }
        }
    }

}

/// <summary>
/// Shared bounds and built-in rig bone names used by the linter when checking parts.
/// </summary>
public static class CreatureSpecLimits
{
    public const int CurrentSpecVersion = 1;
    public const int MaxParts = 16;
    public const float MinSize = 0.01f;
    public const float MaxSize = 1.5f;
    public const float MaxOffset = 1.5f;
    public const int MinColorOffset = -120;
    public const int MaxColorOffset = 120;
    public const float MaxBobAmplitude = 0.25f;
    public const float MaxWiggleDegrees = 30f;
    public const string SpiderRigId = "spider";
    public const string WolfRigId = "wolf";
    public static readonly IReadOnlyList<string> DefaultRigBones = new[]
    {
        "hips", "waist", "spine", "chest", "upper_chest", "neck", "head",
        "l_clavicle", "l_upperarm", "l_forearm", "l_hand",
        "r_clavicle", "r_upperarm", "r_forearm", "r_hand",
        "l_thigh", "l_shin", "l_foot", "r_thigh", "r_shin", "r_foot"
    };
    public static readonly IReadOnlyList<string> SpiderRigBones = new[]
    {
        "body", "abdomen", "head",
        "left_eye", "right_eye",
        "left_front_leg", "left_front_foot",
        "right_front_leg", "right_front_foot",
        "left_mid_front_leg", "left_mid_front_foot",
        "right_mid_front_leg", "right_mid_front_foot",
        "left_mid_back_leg", "left_mid_back_foot",
        "right_mid_back_leg", "right_mid_back_foot",
        "left_back_leg", "left_back_foot",
        "right_back_leg", "right_back_foot"
    };
    public static readonly IReadOnlyList<string> WolfRigBones = new[]
    {
        "body", "chest", "neck", "head", "snout",
        "left_ear", "right_ear", "left_eye", "right_eye",
        "hip", "tail",
        "left_front_leg", "right_front_leg",
        "left_back_leg", "right_back_leg"
    };
    /// <summary>
    /// Static initializers run in textual order, so this must stay below the three lists it reads.
    /// Names shared between rigs, such as "head" (in all three) or "body" (spider and wolf), appear
    /// once.
    /// </summary>
    public static readonly IReadOnlyList<string> BuiltInRigBones = DefaultRigBones
        .Concat(SpiderRigBones)
        .Concat(WolfRigBones)
        .Distinct(StringComparer.Ordinal)
        .ToArray();
}
