namespace StrideVfxForge.Core;

/// <summary>
/// An event fired once when the effect's normalized age passes <see cref="NormalizedTime"/>.
/// </summary>
public sealed record VfxTimedEventSpec
{
    public required string Id { get; init; }
    public float NormalizedTime { get; init; }
    public VfxEventAction Action { get; init; }
    /// <summary>Camera shake strength, or the intensity factor handed to a spawned child.</summary>
    public float Magnitude { get; init; } = 1f;
    public string? TargetEffectId { get; init; }
    /// <summary>Offset of a spawned child from the parent's last known position.</summary>
    public VfxVec3 Offset { get; init; } = VfxVec3.Zero;
    public Dictionary<string, VfxParameterValue> Parameters { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Events below this level are dropped by <see cref="VfxLevelGenerator.AtLevel"/>.</summary>
    public int MinLevel { get; init; } = 1;
}
