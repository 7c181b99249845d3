// Stands in for Stride (Stride.Particles.ShapeBuilders): how particles are shaped for drawing, as settings.
namespace Stride.Particles.ShapeBuilders;

/// <summary>
/// Builders here hold settings only, where Stride's shape builders also write each particle's
/// vertices.
/// </summary>
public abstract class ShapeBuilder
{
}

public sealed class ShapeBuilderBillboard : ShapeBuilder
{
}

public sealed class ShapeBuilderRibbon : ShapeBuilder
{
    public SmoothingPolicy SmoothingPolicy { get; set; }
    public int Segments { get; set; } = 5;
    public TextureCoordinatePolicy TextureCoordinatePolicy { get; set; }
    public float TexCoordsFactor { get; set; } = 1f;
}

public sealed class ShapeBuilderTrail : ShapeBuilder
{
    public SmoothingPolicy SmoothingPolicy { get; set; }
    public int Segments { get; set; } = 5;
    public EdgePolicy EdgePolicy { get; set; }
    public TextureCoordinatePolicy TextureCoordinatePolicy { get; set; }
    public float TexCoordsFactor { get; set; } = 1f;
}

public sealed class ShapeBuilderOrientedQuad : ShapeBuilder
{
    public bool ScaleLength { get; set; } = true;
    public float LengthFactor { get; set; } = 1f;
}

public enum SmoothingPolicy
{
    None,
    Fast,
}

public enum TextureCoordinatePolicy
{
    AsIs,
    Stretched,
}

public enum EdgePolicy
{
    Horizontal,
    Vertical,
}
