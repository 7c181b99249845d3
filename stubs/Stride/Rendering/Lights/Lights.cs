// Stands in for Stride (Stride.Rendering.Lights): light types and their shadow settings.
using Stride.Rendering.Colors;

namespace Stride.Rendering.Lights;

public interface ILight
{
}

public abstract class ColorLightBase : ILight
{
    public ColorRgbProvider Color { get; set; } = new();
}

public sealed class LightAmbient : ColorLightBase
{
}

public sealed class LightDirectional : ColorLightBase
{
}

public sealed class LightPoint : ColorLightBase
{
    public float Radius { get; set; } = 1f;
    public LightPointShadowMap Shadow { get; } = new();
}

public sealed class LightSpot : ColorLightBase
{
    public float Range { get; set; } = 3f;

    /// <summary>In degrees.</summary>
    public float AngleInner { get; set; } = 30f;

    /// <summary>In degrees.</summary>
    public float AngleOuter { get; set; } = 35f;
}

public sealed class LightPointShadowMap
{
    public bool Enabled { get; set; }
    public LightPointShadowMapType Type { get; set; } = LightPointShadowMapType.CubeMap;
    public LightShadowMapSize Size { get; set; } = LightShadowMapSize.Medium;
    public ILightShadowMapFilterType? Filter { get; set; }
    public ShadowMapBiasParameters BiasParameters { get; } = new();
}

public sealed class ShadowMapBiasParameters
{
    public float DepthBias { get; set; } = 0.01f;
    public float NormalOffsetScale { get; set; } = 10f;
}

/// <summary>
/// Only CubeMap exists in this stub; Stride also offers a dual-paraboloid type.
/// </summary>
public enum LightPointShadowMapType
{
    CubeMap,
}

/// <summary>
/// Only Medium exists in this stub; Stride's enum also has smaller and larger shadow map sizes.
/// </summary>
public enum LightShadowMapSize
{
    Medium = 2,
}

public interface ILightShadowMapFilterType
{
}

public sealed class LightShadowMapFilterTypePcf : ILightShadowMapFilterType
{
    public LightShadowMapFilterTypePcfSize FilterSize { get; set; } = LightShadowMapFilterTypePcfSize.Filter5x5;
}

/// <summary>
/// Only the 5x5 filter exists here; Stride also has smaller and larger ones.
/// </summary>
public enum LightShadowMapFilterTypePcfSize
{
    Filter5x5 = 1,
}
