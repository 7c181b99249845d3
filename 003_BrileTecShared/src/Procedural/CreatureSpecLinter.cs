/*
 * Holds the authoring limits and rig bone lists for creature JSON, plus a linter that checks one
 * JSON object in stages. The JsonElement overload first scans raw part numbers for values a
 * single-precision float cannot hold and stops if it finds any. It then deserialises into
 * CreatureSpecJson and runs the DTO overload. Finally it walks the raw JSON again to flag explicit
 * nulls, because a null token and an omitted field both leave the nullable DTO value null. The DTO
 * overload files problems the runtime cannot represent as errors, and values the PartSpec
 * constructor would clamp as warnings.
 */
using System.Numerics;
using System.Text.Json;

namespace BrileTec.Shared.Procedural;

/// <summary>Stable issue codes and default limits for creature JSON authoring.</summary>
public static class CreatureSpecLimits
{
    /// <summary>
    /// Only version 1 is accepted; a missing specVersion is assumed to be this value and earns a
    /// warning instead of an error.
    /// </summary>
    public const int CurrentSpecVersion = 1;
    /// <summary>
    /// Hard ceiling on parts: a caller's MaxParts option can lower the budget but never raise it,
    /// because Validate takes the minimum.
    /// </summary>
    public const int MaxParts = 16;
    /// <summary>
    /// These ranges mirror the clamps in the PartSpec constructor, so a range warning means the
    /// loaded part will differ from the authored one.
    /// </summary>
    public const float MinSize = 0.01f;
    public const float MaxSize = 1.5f;
    public const float MaxOffset = 1.5f;
    public const int MinColorOffset = -120;
    public const int MaxColorOffset = 120;
    public const float MaxBobAmplitude = 0.25f;
    public const float MaxWiggleDegrees = 30f;
    public const string SpiderRigId = "spider";
    public const string WolfRigId = "wolf";
    public const string BoarRigId = "boar";

    /// <summary>Humanoid rig bones shared by generated and mannequin bodies.</summary>
    public static readonly IReadOnlyList<string> DefaultRigBones = new[]
    {
        "hips", "waist", "spine", "chest", "upper_chest", "neck", "head",
        "l_clavicle", "l_upperarm", "l_forearm", "l_hand",
        "r_clavicle", "r_upperarm", "r_forearm", "r_hand",
        "l_thigh", "l_shin", "l_foot",
        "r_thigh", "r_shin", "r_foot"
    };

    /// <summary>Bones of the eight-legged spider rig.</summary>
    public static readonly IReadOnlyList<string> SpiderRigBones = new[]
    {
        "body", "abdomen", "head", "left_eye", "right_eye",
        "left_front_leg", "left_front_foot", "right_front_leg", "right_front_foot",
        "left_mid_front_leg", "left_mid_front_foot", "right_mid_front_leg", "right_mid_front_foot",
        "left_mid_back_leg", "left_mid_back_foot", "right_mid_back_leg", "right_mid_back_foot",
        "left_back_leg", "left_back_foot", "right_back_leg", "right_back_foot"
    };

    /// <summary>Bones of the four-legged wolf rig.</summary>
    public static readonly IReadOnlyList<string> WolfRigBones = new[]
    {
        "body", "chest", "neck", "head", "snout", "left_ear", "right_ear", "left_eye", "right_eye",
        "hip", "tail", "left_front_leg", "right_front_leg", "left_back_leg", "right_back_leg"
    };

    /// <summary>Bones of the four-legged boar rig.</summary>
    public static readonly IReadOnlyList<string> BoarRigBones = new[]
    {
        "body", "withers", "neck", "head", "snout", "left_ear", "right_ear", "left_eye", "right_eye",
        "rump", "tail", "left_front_leg", "right_front_leg", "left_back_leg", "right_back_leg"
    };

    /// <summary>Every distinct bone name across the built-in rigs.</summary>
    public static readonly IReadOnlyList<string> BuiltInRigBones = DefaultRigBones
        .Concat(SpiderRigBones)
        .Concat(WolfRigBones)
        .Concat(BoarRigBones)
        .Distinct(StringComparer.Ordinal)
        .ToArray();
}

/// <summary>
/// Validates authored creature JSON before loading or publishing it.
///
/// Unknown bones, bad vectors and parts beyond the budget are errors; values
/// that the runtime would clamp are reported as warnings, so a bad file is
/// caught before it silently renders as a different body than the one described.
/// </summary>
public static class CreatureSpecLinter
{
    /// <summary>
    /// Each stage can end the run early. A non-object root or a JsonException yields a single
    /// E_BAD_JSON error. Any raw non-finite number yields only E_NONFINITE errors, with no
    /// warnings.
    /// </summary>
    public static CreatureSpecLintReport Validate(JsonElement row, CreatureSpecLintOptions? options = null)
    {
        if (row.ValueKind != JsonValueKind.Object)
            return CreatureSpecLintReport.SingleError("E_BAD_JSON", "$", "Creature spec must be an object.");

        // Check raw JSON numbers before the arity-aware DTO reader rebuilds vectors.
        var nonFinite = CheckRawFloatValues(row);
        // Returning here skips deserialisation entirely, so a file containing 1e39 reports only
        // its E_NONFINITE errors, even if other fields are also wrong.
        if (nonFinite.Count > 0)
            return new CreatureSpecLintReport(nonFinite, Array.Empty<CreatureSpecLintError>());

        CreatureSpecJson dto;
        try
        {
            // A type mismatch, such as a string where a number is expected, throws here and
            // becomes one error at the serializer's path, or "$" when it gives none.
            dto = JsonSerializer.Deserialize<CreatureSpecJson>(row, CreatureSpecLoader.JsonOptions)!;
        }
        catch (JsonException ex)
        {
            return CreatureSpecLintReport.SingleError("E_BAD_JSON", ex.Path ?? "$", ex.Message);
        }

        var report = Validate(dto, options);
        // The DTO pass's errors are copied so null-token errors can be appended; its warnings pass
        // through unchanged.
        var errors = new List<CreatureSpecLintError>(report.Errors);

        // Explicit null tokens on optional part values are reported as errors;
        // authors should omit the value to get the default.
        using var props = row.EnumerateObject();
        while (props.MoveNext())
        {
            var prop = props.Current;
            // Only the parts property is examined, matched ignoring case, so "Parts" is scanned
            // too; a repeated parts key is scanned once per occurrence.
            if (!prop.Name.Equals("parts", StringComparison.OrdinalIgnoreCase)) continue;
            // The DTO pass treats null parts like an empty list and returns early, so this raw
            // check is the only place a null parts token is caught.
            if (prop.Value.ValueKind == JsonValueKind.Null)
            {
                errors.Add(new CreatureSpecLintError(
                    "E_NULL_PARTS", "$.parts",
                    "Use an empty array for a body without decorations."));
                continue;
            }
            if (prop.Value.ValueKind != JsonValueKind.Array) continue;
            // Non-object elements still advance the index, so reported paths match the author's
            // array positions.
            var index = 0;
            var parts = prop.Value.EnumerateArray();
            while (parts.MoveNext())
            {
                var part = parts.Current;
                if (part.ValueKind != JsonValueKind.Object) { index++; continue; }
                using var fields = part.EnumerateObject();
                while (fields.MoveNext())
                {
                    var field = fields.Current;
                    if (field.Value.ValueKind != JsonValueKind.Null) continue;

                    // Null size, bone or primitive tokens are left to the DTO pass. colorOffset is
                    // not in the optional list, so a null colorOffset raises nothing here and
                    // counts as 0 in the DTO pass.
                    if (IsOptionalPartValue(field.Name))
                        errors.Add(new CreatureSpecLintError(
                            "E_NULL_VALUE", $"$.parts[{index}].{field.Name}",
                            "Omit optional values to use defaults; explicit null is invalid."));
                }
                index++;
            }
        }
        return new CreatureSpecLintReport(errors, report.Warnings);
    }

    /// <summary>
    /// Lower-cases the name first, so "WiggleDegrees" and "wiggledegrees" both count as optional.
    /// </summary>
    private static bool IsOptionalPartValue(string name)
    {
        var field = name.ToLowerInvariant();
        return field == "offset" ||
               field == "rotationeuler" ||
               field == "bobamplitude" ||
               field == "wiggledegrees" ||
               field == "wigglephase";
    }

    /// <summary>
    /// Collects E_NONFINITE errors for every number in the size, offset and rotationEuler arrays
    /// and in the three motion-hint scalars. Arrays are scanned whatever their length, so a
    /// four-element size whose fourth entry overflows still reports "$.parts[i].size[3]".
    /// </summary>
    private static List<CreatureSpecLintError> CheckRawFloatValues(JsonElement row)
    {
        var errors = new List<CreatureSpecLintError>();
        using var props = row.EnumerateObject();
        while (props.MoveNext())
        {
            var prop = props.Current;
            if (!prop.Name.Equals("parts", StringComparison.OrdinalIgnoreCase) ||
                prop.Value.ValueKind != JsonValueKind.Array) continue;

            var index = 0;
            var parts = prop.Value.EnumerateArray();
            while (parts.MoveNext())
            {
                var part = parts.Current;
                if (part.ValueKind != JsonValueKind.Object) { index++; continue; }
                using var fields = part.EnumerateObject();
                while (fields.MoveNext())
                {
                    var field = fields.Current;
                    var path = $"$.parts[{index}].{field.Name}";
                    var name = field.Name.ToLowerInvariant();
                    // A vector field that is not an array, such as a string, is skipped here and
                    // left to deserialisation.
                    if ((name == "size" || name == "offset" || name == "rotationeuler") &&
                        field.Value.ValueKind == JsonValueKind.Array)
                    {
                        var component = 0;
                        var values = field.Value.EnumerateArray();
                        while (values.MoveNext())
                        {
                            CheckRawFloat(values.Current, $"{path}[{component}]", errors);
                            component++;
                        }
                        continue;
                    }

                    if (name == "bobamplitude" || name == "wiggledegrees" || name == "wigglephase")
                        CheckRawFloat(field.Value, path, errors);
                }
                index++;
            }
        }

        return errors;
    }

    /// <summary>
    /// Non-number tokens are ignored. A number beyond the float range, such as 1e39, fails either
    /// the parse or the finiteness test and is reported.
    /// </summary>
    private static void CheckRawFloat(JsonElement value, string path, List<CreatureSpecLintError> errors)
    {
        if (value.ValueKind == JsonValueKind.Number &&
            (!value.TryGetSingle(out var parsed) || !float.IsFinite(parsed)))
            errors.Add(new CreatureSpecLintError(
                "E_NONFINITE", path, "Value must be finite in the runtime's float representation."));
    }

    /// <summary>
    /// Validates a parsed spec. This checks the authored intent (JSON already passed
    /// through <see cref="CreatureSpecJsonParsing"/>), not the final runtime clamping.
    /// </summary>
    public static CreatureSpecLintReport Validate(CreatureSpecJson dto, CreatureSpecLintOptions? options = null)
    {
        // A null DTO throws instead of producing a report; null options fall back to the defaults.
        ArgumentNullException.ThrowIfNull(dto);
        options ??= CreatureSpecLintOptions.Default;

        var errors = new List<CreatureSpecLintError>();
        var warnings = new List<CreatureSpecLintError>();
        // When no rig is found, the rig-dependent motion checks are skipped. Under default options
        // the known-bone set is then empty, so every named bone also reports E_UNKNOWN_BONE.
        var rig = CreatureRigCapabilities.Find(dto.RigId);
        if (rig is null)
            errors.Add(new CreatureSpecLintError(
                "E_UNKNOWN_RIG", "$.rigId", $"Unsupported rig '{dto.RigId}'."));

        // The three motion checks exclude each other. An unrecognised style is an error.
        // Otherwise, a style that resolves differently from the rig's own parsed style is an
        // error. Only when both pass can a blank style on a non-humanoid rig add a warning.
        if (!CreatureRigCapabilities.IsKnownMotionStyle(dto.MotionStyle))
            errors.Add(new CreatureSpecLintError(
                "E_BAD_MOTION_STYLE", "$.motionStyle", $"Unsupported motionStyle '{dto.MotionStyle}'."));
        else if (rig is not null &&
                 CreatureRigCapabilities.ResolveMotionStyle(dto.RigId, dto.MotionStyle) !=
                     CreatureSpecJsonParsing.ParseMotionStyle(rig.MotionStyle))
            errors.Add(new CreatureSpecLintError(
                "E_RIG_MOTION_MISMATCH", "$.motionStyle",
                $"Motion style must match the selected {rig.DisplayName} rig ({rig.MotionStyle})."));
        else if (rig is not null &&
                 string.IsNullOrWhiteSpace(dto.MotionStyle) &&
                 rig.MotionStyle != "humanoid")
            warnings.Add(new CreatureSpecLintError(
                "W_MOTION_DEFAULTED", "$.motionStyle",
                $"Missing motion style uses the selected rig default '{rig.MotionStyle}'."));

        // ReferenceEquals tests whether the caller kept the default bone list. If so, the selected
        // rig's bones are used; otherwise the caller's list replaces them entirely, even when its
        // contents equal the default. Both sets ignore case.
        var knownBones = ReferenceEquals(options.KnownBones, CreatureSpecLintOptions.DefaultKnownBones)
            ? new HashSet<string>(rig?.Bones ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(options.KnownBones, StringComparer.OrdinalIgnoreCase);

        // A missing version is treated as current; a present one must equal it exactly, so
        // specVersion 2 gives E_BAD_VERSION.
        var version = dto.SpecVersion ?? CreatureSpecLimits.CurrentSpecVersion;
        if (dto.SpecVersion is null)
        {
            warnings.Add(new CreatureSpecLintError(
                "W_NO_VERSION", "$.specVersion",
                $"Missing specVersion; assuming {CreatureSpecLimits.CurrentSpecVersion}."));
        }
        else if (version != CreatureSpecLimits.CurrentSpecVersion)
        {
            errors.Add(new CreatureSpecLintError(
                "E_BAD_VERSION", "$.specVersion",
                $"Unsupported specVersion {version} (expected {CreatureSpecLimits.CurrentSpecVersion})."));
        }

        // Whitespace-only ids are errors here even though the CreatureSpec constructor would
        // substitute "creature".
        if (string.IsNullOrWhiteSpace(dto.Id))
        {
            errors.Add(new CreatureSpecLintError("E_EMPTY_ID", "$.id", "Creature id is required."));
        }

        var parts = dto.Parts;
        if (parts is null || parts.Count == 0)
        {
            // Empty `parts` is legal (decoration-free body); nothing part-shaped to check.
            return new CreatureSpecLintReport(errors, warnings);
        }

        // The budget is the smaller of the option and 16; e.g. MaxParts 20 still allows 16. Going
        // over adds one error, but every part is still validated.
        var budget = Math.Min(options.MaxParts, CreatureSpecLimits.MaxParts);
        if (parts.Count > budget)
        {
            errors.Add(new CreatureSpecLintError(
                "E_PART_BUDGET", "$.parts",
                $"{parts.Count} parts exceeds the budget of {budget}."));
        }

        for (var i = 0; i < parts.Count; i++)
        {
            var p = parts[i];
            var path = $"$.parts[{i}]";

            // Null elements are reported and skipped; the raw null scan only looks inside object
            // elements, so it never reports the same element twice.
            if (p is null)
            {
                errors.Add(new CreatureSpecLintError("E_NULL_PART", path, "Part is null."));
                continue;
            }

            // The parsed primitive is discarded; only the recognised flag matters.
            CreatureSpecJsonParsing.ParsePrimitive(p.Primitive, out var primitiveRecognized);
            if (!primitiveRecognized)
                errors.Add(new CreatureSpecLintError(
                    "E_BAD_PRIMITIVE", path + ".primitive",
                    $"Unknown primitive '{p.Primitive}'. Use capsule|sphere|cube|cylinder|cone."));

            if (string.IsNullOrWhiteSpace(p.Bone))
            {
                errors.Add(new CreatureSpecLintError(
                    "E_MISSING_BONE", path + ".bone", "Part is missing an attach bone."));
            }
            else if (!knownBones.Contains(p.Bone.Trim()))
            {
                errors.Add(new CreatureSpecLintError(
                    "E_UNKNOWN_BONE", path + ".bone",
                    $"Bone '{p.Bone}' is not a rig bone."));
            }
            else
            {
                // Bone names match case-insensitively; report the spelling the rig actually uses.
                foreach (var known in knownBones)
                {
                    // Warns when the match needed case folding or trimming: on the default rig,
                    // "Head" resolves to "head". The authored string is compared untrimmed, so "
                    // head " also warns.
                    if (string.Equals(known, p.Bone.Trim(), StringComparison.OrdinalIgnoreCase) &&
                        p.Bone != known)
                    {
                        warnings.Add(new CreatureSpecLintError(
                            "W_BONE_NORMALIZED", path + ".bone",
                            $"Bone '{p.Bone}' resolves to '{known}'."));
                        break;
                    }
                }
            }

            // Size is the only required vector. An absent offset or rotationEuler passes with no
            // message.
            ValidateVector(p.Size, required: true, path + ".size", "size",
                "E_MISSING_SIZE", errors, warnings, CreatureSpecLimits.MinSize, CreatureSpecLimits.MaxSize);
            ValidateVector(p.Offset, required: false, path + ".offset", "offset",
                "E_MISSING_VECTOR", errors, warnings, -CreatureSpecLimits.MaxOffset, CreatureSpecLimits.MaxOffset);
            ValidateVector(p.RotationEuler, required: false, path + ".rotationEuler", "rotationEuler",
                "E_MISSING_VECTOR", errors, warnings, -360f, 360f);

            // Each motion hint is checked against the same range PartSpec clamps it to; an absent
            // hint is skipped.
            ValidateScalar(p.BobAmplitude, path + ".bobAmplitude", errors, warnings,
                0f, CreatureSpecLimits.MaxBobAmplitude);
            ValidateScalar(p.WiggleDegrees, path + ".wiggleDegrees", errors, warnings,
                0f, CreatureSpecLimits.MaxWiggleDegrees);
            ValidateScalar(p.WigglePhase, path + ".wigglePhase", errors, warnings, 0f, 1f);

            // A missing colorOffset counts as 0, and out-of-range values only warn; e.g. 150 warns
            // that it becomes 120.
            var color = p.ColorOffset ?? 0;
            if (color < CreatureSpecLimits.MinColorOffset || color > CreatureSpecLimits.MaxColorOffset)
            {
                warnings.Add(new CreatureSpecLintError(
                    "W_COLOR_CLAMPED", path + ".colorOffset",
                    $"colorOffset {color} will be clamped to [{CreatureSpecLimits.MinColorOffset}," +
                    $"{CreatureSpecLimits.MaxColorOffset}]."));
            }
        }

        return new CreatureSpecLintReport(errors, warnings);
    }

    /// <summary>
    /// An absent value returns silently. On the JSON path, non-finite hints are normally caught by
    /// the raw scan before this runs, so the error branch matters mainly when a DTO is validated
    /// directly.
    /// </summary>
    private static void ValidateScalar(float? value, string path,
        List<CreatureSpecLintError> errors, List<CreatureSpecLintError> warnings, float min, float max)
    {
        if (value is not float raw) return;
        if (!float.IsFinite(raw))
        {
            errors.Add(new CreatureSpecLintError("E_NONFINITE", path, "Motion hint must be finite."));
            return;
        }
        if (raw < min || raw > max)
            warnings.Add(new CreatureSpecLintError(
                "W_RANGE_CLAMPED", path, $"Value {raw} will be clamped to [{min}, {max}]."));
    }

    /// <summary>
    /// Stops at the first structural problem. Null is an error only when the vector is required,
    /// and a length other than 3 gives one E_BAD_VECTOR with no per-axis checks. Otherwise each
    /// axis can add an E_NONFINITE error or a W_RANGE_CLAMPED warning; e.g. offset [0, 2, -3]
    /// yields two warnings, at [1] and [2].
    /// </summary>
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
        if (v is null)
        {
            if (required)
                errors.Add(new CreatureSpecLintError(
                    missingCode, path, $"{name} is required as [x, y, z]."));
            return;
        }

        if (v.Length != 3)
        {
            errors.Add(new CreatureSpecLintError(
                "E_BAD_VECTOR", path, $"{name} must have exactly 3 components, got {v.Length}."));
            return;
        }

        for (var axis = 0; axis < 3; axis++)
        {
            var raw = v[axis];
            if (!float.IsFinite(raw))
            {
                errors.Add(new CreatureSpecLintError(
                    "E_NONFINITE", $"{path}[{axis}]", $"{name} component {axis} is not finite."));
                continue;
            }

            if (raw < min || raw > max)
            {
                warnings.Add(new CreatureSpecLintError(
                    "W_RANGE_CLAMPED", $"{path}[{axis}]",
                    $"{name} component {axis} ({raw}) will be clamped to [{min}, {max}]."));
            }
        }
    }
}
