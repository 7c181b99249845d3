// Stands in for Stride (Stride.Graphics): the graphics device, its resources and command list. No GPU is used.
using Stride.Core;

namespace Stride.Graphics;

public sealed class GraphicsDevice : ComponentBase
{
    private GraphicsDevice()
    {
        SamplerStates = new SamplerStateFactory(this);
    }

    /// <summary>
    /// Depth is always reported as readable by shaders here, while Stride takes this flag from the
    /// device's capabilities.
    /// </summary>
    public GraphicsDeviceFeatures Features { get; } = new(hasDepthAsSRV: true);
    public SamplerStateFactory SamplerStates { get; }

    /// <summary>
    /// Takes no adapter or profile and opens no GPU device, unlike Stride's New, which creates one
    /// on a graphics adapter.
    /// </summary>
    public static GraphicsDevice New() => new();
}

public readonly struct GraphicsDeviceFeatures
{
    public GraphicsDeviceFeatures(bool hasDepthAsSRV)
    {
        HasDepthAsSRV = hasDepthAsSRV;
    }

    public bool HasDepthAsSRV { get; }
}

public sealed class SamplerStateFactory
{
    internal SamplerStateFactory(GraphicsDevice device)
    {
        LinearClamp = new SamplerState(device);
        PointClamp = new SamplerState(device);
    }

    public SamplerState LinearClamp { get; }
    public SamplerState PointClamp { get; }
}

public abstract class GraphicsResourceBase : ComponentBase
{
    protected GraphicsResourceBase(GraphicsDevice device)
    {
        GraphicsDevice = device ?? throw new ArgumentNullException(nameof(device));
    }

    public GraphicsDevice GraphicsDevice { get; }
}

public abstract class GraphicsResource : GraphicsResourceBase
{
    protected GraphicsResource(GraphicsDevice device)
        : base(device)
    {
    }
}

public sealed class SamplerState : GraphicsResourceBase
{
    internal SamplerState(GraphicsDevice device)
        : base(device)
    {
    }
}

/// <summary>Records the render targets bound for drawing. Copies move no pixels: textures hold none.</summary>
public sealed class CommandList : GraphicsResourceBase
{
    private Texture[] _renderTargets = [];

    private CommandList(GraphicsDevice device)
        : base(device)
    {
    }

    public int RenderTargetCount => _renderTargets.Length;
    public ReadOnlySpan<Texture> RenderTargets => _renderTargets;
    public Texture? DepthStencilBuffer { get; private set; }

    public static CommandList New(GraphicsDevice device) => new(device);

    public void SetRenderTargets(Texture? depthStencilView, params Texture[] renderTargetViews)
    {
        DepthStencilBuffer = depthStencilView;
        _renderTargets = renderTargetViews.ToArray();
    }

    public void Copy(GraphicsResource source, GraphicsResource destination)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destination);
    }
}
