// Stands in for Stride (Stride.Graphics): blend and rasterizer state descriptions.
namespace Stride.Graphics;

public record struct BlendStateDescription
{
    /// <summary>
    /// Only the first target's blending is kept, where Stride's description also holds seven more
    /// targets and the alpha-to-coverage and independent-blend switches.
    /// </summary>
    public BlendStateRenderTargetDescription RenderTarget0;

    public BlendStateDescription(Blend sourceBlend, Blend destinationBlend)
    {
        RenderTarget0 = new BlendStateRenderTargetDescription
        {
            BlendEnable = true,
            ColorSourceBlend = sourceBlend,
            ColorDestinationBlend = destinationBlend,
            ColorBlendFunction = BlendFunction.Add,
            AlphaSourceBlend = sourceBlend,
            AlphaDestinationBlend = destinationBlend,
            AlphaBlendFunction = BlendFunction.Add,
        };
    }

    /// <summary>Blending off, source replacing destination.</summary>
    public static BlendStateDescription Default
    {
        get
        {
            var description = new BlendStateDescription(Blend.One, Blend.Zero);
            description.RenderTarget0.BlendEnable = false;
            return description;
        }
    }
}

public record struct BlendStateRenderTargetDescription
{
    public bool BlendEnable;
    public Blend ColorSourceBlend;
    public Blend ColorDestinationBlend;
    public BlendFunction ColorBlendFunction;
    public Blend AlphaSourceBlend;
    public Blend AlphaDestinationBlend;
    public BlendFunction AlphaBlendFunction;
}

public static class BlendStates
{
    public static readonly BlendStateDescription Additive = new(Blend.SourceAlpha, Blend.One);
}

public enum Blend
{
    Zero = 1,
    One = 2,
    SourceAlpha = 5,
    InverseSourceAlpha = 6,
    DestinationColor = 9,
    InverseDestinationColor = 10,
}

public enum BlendFunction
{
    Add = 1,
}

public enum CullMode
{
    None = 1,
    Back = 3,
}
