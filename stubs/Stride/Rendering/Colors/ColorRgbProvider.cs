// Stands in for Stride (Stride.Rendering.Colors): a light colour given as plain RGB.
using Stride.Core.Mathematics;

namespace Stride.Rendering.Colors;

public sealed class ColorRgbProvider
{
    public ColorRgbProvider()
        : this(new Color3(1f))
    {
    }

    public ColorRgbProvider(Color3 color)
    {
        Value = color;
    }

    public Color3 Value { get; set; }
}
