namespace StrideVfxForge.Core;

/// <summary>
/// A screen-space pass (distortion composite). When the host cannot run it, the fallback mesh is
/// drawn at FallbackOpacityScale; zero draws nothing.
/// </summary>
public sealed record FullscreenLayerSpec
{
    public ShaderEffectSpec? Shader { get; init; }
    public bool RequiresDepth { get; init; }
    public VfxDistortionKind DistortionKind { get; init; } = VfxDistortionKind.Pressure;
    public float DistortionStrength { get; init; } = 0.004f;
    public float DistortionBlur { get; init; } = 0.2f;
    public float FallbackOpacityScale { get; init; } = 0.35f;
    public VfxMeshKind FallbackMeshKind { get; init; } = VfxMeshKind.Sphere;
    public VfxBlendMode FallbackBlendMode { get; init; } = VfxBlendMode.Additive;
}
