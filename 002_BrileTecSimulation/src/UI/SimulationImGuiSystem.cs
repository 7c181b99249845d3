using System;
using Hexa.NET.ImGui;
using Stride.Core;
using Stride.Games;

namespace BrileTec.Simulation.UI;

/// <summary>
/// The server window's ImGui overlay: a game system that owns the ImGui context and, on each draw, starts an ImGui
/// frame sized to the back buffer and hands it to <see cref="OnRenderUI"/>.
/// </summary>
public sealed class SimulationImGuiSystem : GameSystem
{
    private readonly GraphicsDeviceManager _graphicsDeviceManager;

    public SimulationImGuiSystem(IServiceRegistry services, GraphicsDeviceManager graphicsDeviceManager)
        : base(services)
    {
        _graphicsDeviceManager = graphicsDeviceManager ?? throw new ArgumentNullException(nameof(graphicsDeviceManager));
        ImGui.CreateContext();
    }

    /// <summary>Called once per draw inside a begun ImGui frame.</summary>
    public Action<GameTime>? OnRenderUI { get; set; }

    public override void Draw(GameTime time)
    {
        ImGui.GetIO().DisplaySize = new System.Numerics.Vector2(
            _graphicsDeviceManager.PreferredBackBufferWidth,
            _graphicsDeviceManager.PreferredBackBufferHeight);
        ImGui.NewFrame();
        OnRenderUI?.Invoke(time);
    }
}
