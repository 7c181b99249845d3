// Stands in for Stride (Stride.Rendering.Materials.ComputeColors): the colour and scalar nodes of a material.
using Stride.Core.Mathematics;
using Stride.Graphics;
using Stride.Shaders;

namespace Stride.Rendering.Materials.ComputeColors;

/// <summary>
/// Material colour and scalar nodes kept as plain settings; a constant colour's
/// GenerateShaderSource always throws NotSupportedException here, whereas Stride's ComputeColor
/// returns shader source for the constant.
/// </summary>
public interface IComputeColor
{
}

public interface IComputeScalar
{
}

/// <summary>A constant colour. Subclasses that generate their own shader source override GenerateShaderSource.</summary>
public class ComputeColor : IComputeColor
{
    public ComputeColor()
        : this(new Color4(0f, 0f, 0f, 1f))
    {
    }

    public ComputeColor(Color4 value)
    {
        Value = value;
    }

    public Color4 Value { get; set; }
    public bool PremultiplyAlpha { get; set; } = true;

    /// <summary>No shader compiler runs here, so a constant colour has no source to give.</summary>
    public virtual ShaderSource GenerateShaderSource(ShaderGeneratorContext context, MaterialComputeColorKeys baseKeys)
        => throw new NotSupportedException("The Stride stand-in compiles no shaders.");
}

/// <summary>A colour sampled from a texture.</summary>
public sealed class ComputeTextureColor : IComputeColor
{
    public ComputeTextureColor(Texture texture)
    {
        Texture = texture;
    }

    public Texture Texture { get; set; }
}

public sealed class ComputeFloat : IComputeScalar
{
    public ComputeFloat(float value)
    {
        Value = value;
    }

    public float Value { get; set; }
}

public sealed class ComputeShaderClassColor : IComputeColor
{
    public string? MixinReference { get; set; }
}

public sealed class ComputeShaderClassScalar : IComputeScalar
{
    public string? MixinReference { get; set; }
}

public sealed class ComputeBinaryColor : IComputeColor
{
    public ComputeBinaryColor(IComputeColor leftChild, IComputeColor rightChild, BinaryOperator binaryOperator)
    {
        LeftChild = leftChild;
        RightChild = rightChild;
        Operator = binaryOperator;
    }

    public IComputeColor LeftChild { get; set; }
    public IComputeColor RightChild { get; set; }
    public BinaryOperator Operator { get; set; }
}

public sealed class ComputeBinaryScalar : IComputeScalar
{
    public ComputeBinaryScalar(IComputeScalar leftChild, IComputeScalar rightChild, BinaryOperator binaryOperator)
    {
        LeftChild = leftChild;
        RightChild = rightChild;
        Operator = binaryOperator;
    }

    public IComputeScalar LeftChild { get; set; }
    public IComputeScalar RightChild { get; set; }
    public BinaryOperator Operator { get; set; }
}

public enum BinaryOperator
{
    Add,
    Multiply,
}

/// <summary>A colour read from a vertex stream.</summary>
public sealed class ComputeVertexStreamColor : IComputeColor
{
    public IVertexStreamDefinition? Stream { get; set; }
}

public interface IVertexStreamDefinition
{
}

public sealed class ColorVertexStreamDefinition : IVertexStreamDefinition
{
}
