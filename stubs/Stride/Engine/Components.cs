// Stands in for Stride (Stride.Engine): camera, light and model components.
using Stride.Core.Mathematics;
using Stride.Rendering;
using Stride.Rendering.Colors;
using Stride.Rendering.Compositing;
using Stride.Rendering.Lights;

namespace Stride.Engine;

/// <summary>A perspective camera; its matrices follow its entity's world transform.</summary>
public sealed class CameraComponent : ActivableEntityComponent
{
    public float NearClipPlane { get; set; } = 0.1f;
    public float FarClipPlane { get; set; } = 1000f;

    /// <summary>In degrees.</summary>
    public float VerticalFieldOfView { get; set; } = 45f;

    public float AspectRatio { get; set; } = 16f / 9f;
    public SceneCameraSlotId Slot { get; set; }

    public Matrix ViewMatrix => Entity is null ? Matrix.Identity : Matrix.Invert(Entity.Transform.WorldMatrix);

    public Matrix ProjectionMatrix => Matrix.PerspectiveFovRH(MathUtil.DegreesToRadians(VerticalFieldOfView), AspectRatio, NearClipPlane, FarClipPlane);

    public Matrix ViewProjectionMatrix => ViewMatrix * ProjectionMatrix;
}

public sealed class LightComponent : ActivableEntityComponent
{
    public ILight? Type { get; set; }
    public float Intensity { get; set; } = 1f;
}

public static class LightComponentExtensions
{
    /// <summary>Sets the colour of a coloured light type; other light types are left as they are.</summary>
    public static void SetColor(this LightComponent light, Color3 color)
    {
        ArgumentNullException.ThrowIfNull(light);
        if (light.Type is ColorLightBase colorLight)
        {
            colorLight.Color = new ColorRgbProvider(color);
        }
    }
}

public sealed class ModelComponent : ActivableEntityComponent
{
    public Model? Model { get; set; }
    public bool IsShadowCaster { get; set; } = true;
}
