/*
 * Describes the inputs of a visual effect review and one captured frame of its output.
 * VfxReviewScenario holds the run settings, checks them into a list of error codes, and hashes a
 * key-sorted JSON copy of itself as a fingerprint. VfxReviewFrame records each frame's requested
 * and actual age, image file, size and digests, plus camera, shader and host readings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace StrideVfxForge.Core;

public sealed record VfxReviewScenario
{
    public int SchemaVersion { get; init; } = 1;
    public string Comment { get; init; } = "Forge review inputs; gameplay settings are unchanged.";
    public string EffectId { get; init; } = "aldeto.skill.nova";
    public int Seed { get; init; } = 1337;
    public int Level { get; init; } = 2;
    public VfxQualityTier Quality { get; init; } = VfxQualityTier.Balanced;
    public string Scene { get; init; } = "neutral";
    public string Camera { get; init; } = "gameplay";
    public float FixedStepSeconds { get; init; } = 1.0F / 60.0F;
    /// <summary>
    /// When unset, the stop time is left out of the JSON, so it also drops out of the fingerprint.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public float? StopAtSeconds { get; init; }
    public Dictionary<string, JsonElement> Parameters { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Every failing rule adds its code instead of stopping at the first one, and an empty list
    /// means the scenario passed.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        var errors = new List<string>();
        if (SchemaVersion != 1) errors.Add("review.schema.unsupported");
        if (string.IsNullOrWhiteSpace(EffectId)) errors.Add("review.effect.required");
        if (Parameters is null) errors.Add("review.parameters.required");
        if (Seed == 0) errors.Add("review.seed.must_be_fixed");
        if (Level is < 1 or > 4) errors.Add("review.level.out_of_range");
        if (!Enum.IsDefined(Quality)) errors.Add("review.quality.invalid");
        // The default of 1/60, about 0.0167 s, lies inside 0.001 to 0.05, while NaN or infinity
        // fail the finiteness test first.
        if (!float.IsFinite(FixedStepSeconds) || FixedStepSeconds is < 0.001F or > 0.05F)
            errors.Add("review.step.out_of_range");
        if (StopAtSeconds is { } stop && (!float.IsFinite(stop) || stop is < 0 or > 60))
            errors.Add("review.stop.out_of_range");
        // The scene and camera names are compared case-sensitively, so "Neutral" is reported as
        // unknown.
        if (Scene is not ("legacy" or "neutral" or "outdoor" or "slope" or "fixture" or "character"))
            errors.Add("review.scene.unknown");
        if (Camera is not ("gameplay" or "perspective" or "front")) errors.Add("review.camera.unknown");
        return errors;
    }

    /// <summary>
    /// Parameters are ordinal-sorted into a new dictionary on a copy, so the serialized key order
    /// does not depend on insertion order and this instance stays unchanged.
    /// </summary>
    public string Fingerprint() => VfxReviewEvidence.Hash(JsonSerializer.Serialize(
        this with { Parameters = Parameters.OrderBy(static p => p.Key, StringComparer.Ordinal).ToDictionary(static p => p.Key, static p => p.Value) },
        VfxJson.CreateOptions(false)));
}

public sealed record VfxReviewFrame(int Index, float RequestedAge, float ActualAge, string File, int Width, int Height, string Sha256)
{
    public VfxVec3 CameraPosition { get; init; }
    public VfxVec3 CameraTarget { get; init; }
    public float CameraFov { get; init; }
    public int RenderFrame { get; init; }
    public int ReadyShaders { get; init; }
    public int CompilingShaders { get; init; }
    public double EffectPixelFraction { get; init; }
    public VfxHostDiagnostics Host { get; init; }
    public string BaselineFile { get; init; }
    public string BaselineSha256 { get; init; }
    /// <summary>
    /// It defaults to empty, while the baseline fields default to null.
    /// </summary>
    public string RgbaSha256 { get; init; } = string.Empty;
}
