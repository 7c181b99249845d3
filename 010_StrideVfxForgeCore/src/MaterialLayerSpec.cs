namespace StrideVfxForge.Core;

/// <summary>
/// A shader applied to a tagged surface of the target (for example a burning body). Without a
/// surface to bind, the host draws the fallback mesh instead when one is set.
/// </summary>
public sealed record MaterialLayerSpec
{
    public string? TargetTag { get; init; }
    /// <summary>Higher priority wins when several layers bind the same surface.</summary>
    public int SurfacePriority { get; init; }
    public ShaderEffectSpec? Shader { get; init; }
    public VfxMeshKind? FallbackMeshKind { get; init; }
    public float FallbackOpacityScale { get; init; } = 1f;
    public VfxVec3? FallbackScale { get; init; }
    public VfxBlendMode FallbackBlendMode { get; init; } = VfxBlendMode.AlphaPremultiplied;
}
