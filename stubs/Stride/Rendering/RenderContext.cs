// Stands in for Stride (Stride.Rendering): the render and draw contexts a renderer is handed, with their resource pools.
using Stride.Graphics;

namespace Stride.Rendering;

public interface IGraphicsRendererBase
{
    void Draw(RenderDrawContext context);
}

public sealed class RenderContext
{
    public RenderContext(GraphicsDevice graphicsDevice)
    {
        GraphicsDevice = graphicsDevice ?? throw new ArgumentNullException(nameof(graphicsDevice));
        Allocator = new GraphicsResourceAllocator(graphicsDevice);
    }

    public GraphicsDevice GraphicsDevice { get; }
    public GraphicsResourceAllocator Allocator { get; }
}

public sealed class RenderDrawContext
{
    public RenderDrawContext(RenderContext renderContext, CommandList commandList)
    {
        RenderContext = renderContext ?? throw new ArgumentNullException(nameof(renderContext));
        CommandList = commandList ?? throw new ArgumentNullException(nameof(commandList));
        Resolver = new ResourceResolver(renderContext.GraphicsDevice);
    }

    public RenderContext RenderContext { get; }
    public CommandList CommandList { get; }
    public ResourceResolver Resolver { get; }
}

/// <summary>Lends temporary textures; each one lent is counted until released.</summary>
public sealed class GraphicsResourceAllocator
{
    private readonly GraphicsDevice _device;
    private readonly HashSet<GraphicsResourceBase> _lent = new(ReferenceEqualityComparer.Instance);

    internal GraphicsResourceAllocator(GraphicsDevice device)
    {
        _device = device;
    }

    /// <summary>
    /// Each request makes a new texture, and each release of a lent one disposes it at once;
    /// Stride's allocator keeps released textures pooled for reuse.
    /// </summary>
    public Texture GetTemporaryTexture2D(int width, int height, PixelFormat format, TextureFlags flags = TextureFlags.ShaderResource, int arraySize = 1)
    {
        var texture = Texture.New2D(_device, width, height, format, flags, arraySize);
        _lent.Add(texture);
        return texture;
    }

    public void ReleaseReference(GraphicsResourceBase resource)
    {
        if (_lent.Remove(resource))
        {
            resource.Dispose();
        }
    }
}

/// <summary>Gives a depth buffer as a shader input when the device can read depth.</summary>
public sealed class ResourceResolver
{
    private readonly GraphicsDevice _device;

    internal ResourceResolver(GraphicsDevice device)
    {
        _device = device;
    }

    public Texture? GetDepthStenctilAsShaderResource(Texture? depthStencil)
        => _device.Features.HasDepthAsSRV ? depthStencil : null;

    public void ReleaseDepthStenctilAsShaderResource(Texture? depthStencilResource)
    {
    }
}
