// Stands in for Stride (Stride.Graphics): textures, buffers, their bindings and vertex layouts. They keep their shape, not their data.
using System.Runtime.InteropServices;
using Stride.Core.Mathematics;

namespace Stride.Graphics;

public sealed class Texture : GraphicsResource
{
    private Texture(GraphicsDevice device, int width, int height, PixelFormat format)
        : base(device)
    {
        Width = width;
        Height = height;
        Format = format;
    }

    public int Width { get; }
    public int Height { get; }
    public PixelFormat Format { get; }

    /// <summary>
    /// Ignores the flags, array size and usage and allocates nothing, where Stride creates a GPU
    /// texture from them.
    /// </summary>
    public static Texture New2D(GraphicsDevice device, int width, int height, PixelFormat format, TextureFlags textureFlags = TextureFlags.ShaderResource, int arraySize = 1, GraphicsResourceUsage usage = GraphicsResourceUsage.Default)
        => new(device, width, height, format);

    public static Texture New2D<T>(GraphicsDevice device, int width, int height, PixelFormat format, T[] textureData, TextureFlags textureFlags = TextureFlags.ShaderResource, GraphicsResourceUsage usage = GraphicsResourceUsage.Immutable) where T : unmanaged
    {
        ArgumentNullException.ThrowIfNull(textureData);
        if (textureData.Length != width * height)
        {
            throw new ArgumentException("The data must hold one element per texel.", nameof(textureData));
        }

        return new(device, width, height, format);
    }
}

public sealed class Buffer : GraphicsResource
{
    private Buffer(GraphicsDevice device, int elementCount)
        : base(device)
    {
        ElementCount = elementCount;
    }

    public int ElementCount { get; }

    /// <summary>
    /// Only checks its arguments and writes nothing, where Stride uploads the data into the buffer.
    /// </summary>
    public void SetData<T>(CommandList commandList, T[] fromData) where T : unmanaged
    {
        ArgumentNullException.ThrowIfNull(commandList);
        ArgumentNullException.ThrowIfNull(fromData);
        if (fromData.Length > ElementCount)
        {
            throw new ArgumentException("The data is larger than the buffer.", nameof(fromData));
        }
    }

    public static class Index
    {
        /// <summary>
        /// Keeps only the length of the data, ignoring its values and the usage, where Stride fills
        /// a GPU buffer with them.
        /// </summary>
        public static Buffer New<T>(GraphicsDevice device, T[] value, GraphicsResourceUsage usage = GraphicsResourceUsage.Immutable) where T : unmanaged
            => new(device, value.Length);
    }

    public static class Vertex
    {
        public static Buffer New<T>(GraphicsDevice device, T[] value, GraphicsResourceUsage usage = GraphicsResourceUsage.Immutable) where T : unmanaged
            => new(device, value.Length);
    }
}

public sealed class IndexBufferBinding
{
    public IndexBufferBinding(Buffer indexBuffer, bool is32Bit, int count, int indexOffset = 0)
    {
        Buffer = indexBuffer ?? throw new ArgumentNullException(nameof(indexBuffer));
        Is32Bit = is32Bit;
        Count = count;
        Offset = indexOffset;
    }

    public Buffer Buffer { get; }
    public bool Is32Bit { get; }
    public int Count { get; }
    public int Offset { get; }
}

public readonly struct VertexBufferBinding
{
    /// <summary>A stride of -1 takes the declaration's vertex size.</summary>
    public VertexBufferBinding(Buffer vertexBuffer, VertexDeclaration vertexDeclaration, int vertexCount, int vertexStride = -1, int vertexOffset = 0)
    {
        Buffer = vertexBuffer ?? throw new ArgumentNullException(nameof(vertexBuffer));
        Declaration = vertexDeclaration ?? throw new ArgumentNullException(nameof(vertexDeclaration));
        Count = vertexCount;
        Stride = vertexStride == -1 ? vertexDeclaration.VertexStride : vertexStride;
        Offset = vertexOffset;
    }

    public Buffer Buffer { get; }
    public VertexDeclaration Declaration { get; }
    public int Count { get; }
    public int Stride { get; }
    public int Offset { get; }
}

public sealed class VertexDeclaration
{
    internal VertexDeclaration(int vertexStride)
    {
        VertexStride = vertexStride;
    }

    public int VertexStride { get; }
}

[StructLayout(LayoutKind.Sequential)]
public struct VertexPositionNormalTexture
{
    /// <summary>
    /// The layout keeps only the vertex size, 32 bytes for three, three and two floats, without the
    /// position, normal and texture-coordinate elements that Stride's declaration lists.
    /// </summary>
    public static readonly VertexDeclaration Layout = new(Marshal.SizeOf<VertexPositionNormalTexture>());

    public Vector3 Position;
    public Vector3 Normal;
    public Vector2 TextureCoordinate;

    public VertexPositionNormalTexture(Vector3 position, Vector3 normal, Vector2 textureCoordinate)
    {
        Position = position;
        Normal = normal;
        TextureCoordinate = textureCoordinate;
    }
}

public enum PixelFormat
{
    None = 0,
    R16G16B16A16_Float = 10,
    R8G8B8A8_UNorm = 28,
}

[Flags]
public enum TextureFlags
{
    ShaderResource = 1,
    DepthStencil = 8,
}

public enum GraphicsResourceUsage
{
    Default = 0,
    Immutable = 1,
    Dynamic = 2,
}

public enum PrimitiveType
{
    TriangleList = 4,
}
