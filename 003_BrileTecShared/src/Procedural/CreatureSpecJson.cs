namespace BrileTec.Shared.Procedural;

/// <summary>Authored creature spec as it appears in creatureSpecs.json, before linting and clamping.</summary>
public sealed class CreatureSpecJson
{
    public int? SpecVersion { get; set; }
    public string Id { get; set; } = string.Empty;
    public string? RigId { get; set; }
    public string? MotionStyle { get; set; }
    public int? Seed { get; set; }
    public List<PartSpecJson?>? Parts { get; set; } = new();
}

/// <summary>One authored part; vectors are [x, y, z] arrays and omitted motion hints take their defaults.</summary>
public sealed class PartSpecJson
{
    public string Id { get; set; } = string.Empty;
    public string Primitive { get; set; } = "capsule";
    public string Bone { get; set; } = string.Empty;
    public float[]? Size { get; set; }
    public float[]? Offset { get; set; }
    public float[]? RotationEuler { get; set; }
    public int? ColorOffset { get; set; }
    public float? BobAmplitude { get; set; }
    public float? WiggleDegrees { get; set; }
    public float? WigglePhase { get; set; }
}
