/*
 * Turns creature JSON text into a CreatureSpec in two passes over one parsed document:
 * CreatureSpecLinter checks the raw element, and only a clean report lets it be deserialized into
 * CreatureSpecJson and converted by ToSpec. Parse failures come back as a one-error report coded
 * E_BAD_JSON instead of an exception.
 */
using System.Numerics;
using System.Text.Json;

namespace BrileTec.Shared.Procedural;

/// <summary>Loads authored creature JSON into a runtime <see cref="CreatureSpec"/>, only after it lints clean.</summary>
public static class CreatureSpecLoader
{
    public static JsonSerializerOptions JsonOptions { get; } = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public static bool TryLoad(string json, CreatureSpecLintOptions? options, out CreatureSpec? spec, out CreatureSpecLintReport report)
    {
        spec = null;
        try
        {
            // Null text is parsed as an empty string, which throws JsonException and so ends in
            // the E_BAD_JSON report rather than an ArgumentNullException.
            using var document = JsonDocument.Parse(json ?? string.Empty);
            report = CreatureSpecLinter.Validate(document.RootElement, options);
            if (!report.Ok)
                return false;
            // A JsonException raised while deserializing here is caught by the same handler below.
            var dto = document.RootElement.Deserialize<CreatureSpecJson>(JsonOptions)!;
            spec = ToSpec(dto);
            return true;
        }
        catch (JsonException ex)
        {
            report = CreatureSpecLintReport.SingleError("E_BAD_JSON", ex.Path ?? "$", ex.Message);
            return false;
        }
    }

    /// <summary>Builds the runtime spec from a linted DTO; bones take the rig's spelling and PartSpec clamps the values.</summary>
    public static CreatureSpec ToSpec(CreatureSpecJson dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        var rig = CreatureRigCapabilities.Find(dto.RigId);
        var parts = new List<PartSpec>();
        foreach (var part in dto.Parts ?? new List<PartSpecJson?>())
        {
            if (part is null) continue;
            var bone = part.Bone?.Trim() ?? string.Empty;
            // The bone is matched against the rig's bones ignoring case and takes the rig's
            // spelling; with an unknown rig or no match the trimmed authored text is kept.
            bone = rig?.Bones.FirstOrDefault(b => string.Equals(b, bone, StringComparison.OrdinalIgnoreCase)) ?? bone;
            parts.Add(new PartSpec(
                part.Id,
                CreatureSpecJsonParsing.ParsePrimitive(part.Primitive, out _),
                bone,
                ToVector(part.Size),
                ToVector(part.Offset),
                ToVector(part.RotationEuler),
                part.ColorOffset ?? 0,
                part.BobAmplitude ?? 0f,
                part.WiggleDegrees ?? 0f,
                part.WigglePhase ?? 0f));
        }
        return new CreatureSpec(
            dto.SpecVersion ?? CreatureSpecLimits.CurrentSpecVersion,
            dto.Id,
            dto.Seed ?? 0,
            parts,
            CreatureRigCapabilities.ResolveMotionStyle(dto.RigId, dto.MotionStyle),
            string.IsNullOrWhiteSpace(dto.RigId) ? string.Empty : dto.RigId.Trim());
    }

    /// <summary>
    /// Anything but exactly three numbers, null included, gives the zero vector.
    /// </summary>
    private static Vector3 ToVector(float[]? values) =>
        values is { Length: 3 } ? new Vector3(values[0], values[1], values[2]) : Vector3.Zero;
}
