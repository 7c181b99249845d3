// Stands in for Stride (Stride.Engine.Game): the game with its scene system, input and graphics device manager.
using Stride.Games;
using Stride.Graphics;
using Stride.Input;

namespace Stride.Engine;

public class Game : GameBase
{
    public Game()
    {
        GraphicsDeviceManager = new GraphicsDeviceManager();
        SceneSystem = new SceneSystem(Services);
        Input = new InputManager();
        GameSystems.Add(SceneSystem);
    }

    public GraphicsDeviceManager GraphicsDeviceManager { get; }
    public SceneSystem SceneSystem { get; }
    public InputManager Input { get; }
    public override GraphicsDevice? GraphicsDevice => GraphicsDeviceManager.GraphicsDevice;

    private protected override InputManager WindowInput => Input;

    private protected override void CreateDevice() => GraphicsDeviceManager.GraphicsDevice ??= GraphicsDevice.New();
}
