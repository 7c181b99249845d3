// Stands in for Stride (Stride.Rendering.Compositing): the graphics compositor tree, camera slots and post-processing hooks.
using Stride.Core;
using Stride.Core.Mathematics;
using Stride.Graphics;

namespace Stride.Rendering.Compositing;

public sealed class GraphicsCompositor
{
    public List<RootRenderFeature> RenderFeatures { get; } = new();
    public List<SceneCameraSlot> Cameras { get; } = new();
    public ISceneRenderer? Game { get; set; }
}

public abstract class RootRenderFeature
{
}

public sealed class MeshRenderFeature : RootRenderFeature
{
}

public sealed class SceneCameraSlot
{
    public string? Name { get; set; }
    public Guid Id { get; set; } = Guid.NewGuid();

    public SceneCameraSlotId ToSlotId() => new(Id);
}

public readonly record struct SceneCameraSlotId(Guid Id);

/// <summary>
/// Empty in this stub, so these renderers only hold settings; Stride's scene renderers also collect
/// and draw.
/// </summary>
public interface ISceneRenderer
{
}

public sealed class ClearRenderer : ISceneRenderer
{
    public Color4 Color { get; set; } = Core.Mathematics.Color.CornflowerBlue.ToColor4();
}

public sealed class SceneRendererCollection : ISceneRenderer
{
    public List<ISceneRenderer> Children { get; } = new();
}

public sealed class SceneCameraRenderer : ISceneRenderer
{
    public SceneCameraSlot? Camera { get; set; }
    public ISceneRenderer? Child { get; set; }
}

public interface IPostProcessingEffects : IIdentifiable, IGraphicsRendererBase, IDisposable
{
    string Name { get; }
    bool RequiresVelocityBuffer { get; }
    bool RequiresNormalBuffer { get; }
    bool RequiresSpecularRoughnessBuffer { get; }

    void Collect(RenderContext context);

    void Draw(RenderDrawContext drawContext, RenderOutputValidator outputValidator, Span<Texture> inputs, Texture? inputDepthStencil, Texture outputTarget);
}

/// <summary>Checks the outputs a render stage writes.</summary>
public sealed class RenderOutputValidator
{
}
