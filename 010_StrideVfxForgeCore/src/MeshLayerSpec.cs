namespace StrideVfxForge.Core;

/// <summary>
/// A primitive mesh layer: colour runs from StartColor to EndColor over the layer timeline, the
/// mesh grows to full scale over GrowthSeconds, and GroundConform drapes a flat Disc/Plane over
/// the terrain.
/// </summary>
public sealed record MeshLayerSpec
{
    public VfxMeshKind MeshKind { get; init; } = VfxMeshKind.Sphere;
    public VfxColor StartColor { get; init; } = VfxColor.White;
    public VfxColor EndColor { get; init; } = VfxColor.Transparent;
    public VfxBlendMode BlendMode { get; init; } = VfxBlendMode.Additive;
    public ShaderEffectSpec? Shader { get; init; }
    public VfxMeshFadeStyle FadeStyle { get; init; } = VfxMeshFadeStyle.Scale;
    public float GrowthSeconds { get; init; }
    public VfxGrowthEase GrowthEase { get; init; } = VfxGrowthEase.Linear;
    public bool GroundConform { get; init; }
    /// <summary>Strip shape for <see cref="VfxMeshKind.LightningStrip"/> meshes.</summary>
    public LightningStripSpec? Lightning { get; init; }
}
