// Stands in for Stride (Stride.CommunityToolkit.Engine): the toolkit's default graphics compositor for a game.
using Stride.Core.Mathematics;
using Stride.Engine;
using Stride.Rendering.Compositing;

namespace Stride.CommunityToolkit.Engine;

public static class GameExtensions
{
    /// <summary>Gives the game a compositor with a mesh feature, one camera slot and a camera renderer that clears first.</summary>
    public static GraphicsCompositor AddGraphicsCompositor(this Game game)
    {
        ArgumentNullException.ThrowIfNull(game);
        var cameraSlot = new SceneCameraSlot();
        var compositor = new GraphicsCompositor
        {
            Game = new SceneCameraRenderer
            {
                Camera = cameraSlot,
                Child = new SceneRendererCollection
                {
                    Children = { new ClearRenderer { Color = Color.CornflowerBlue.ToColor4() } },
                },
            },
        };
        compositor.RenderFeatures.Add(new MeshRenderFeature());
        compositor.Cameras.Add(cameraSlot);
        game.SceneSystem.GraphicsCompositor = compositor;
        return compositor;
    }
}
