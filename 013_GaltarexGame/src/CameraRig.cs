using System;
using GolgedarEngine;
using SFML.Graphics;
using SFML.System;
using Galtarex.Match;

namespace Galtarex.Game;

/// <summary>
/// Frames the arena with the engine's RTS camera: the view is fitted to the window's
/// aspect and panning stops at the arena edge.
/// </summary>
public sealed class CameraRig : GameObject
{
    private readonly IMatchView _view;
    private RtsCameraController? _controller;
    private ArenaGeometry _builtFor;

    public CameraRig(IMatchView view) : base("")
    {
        _view = view;
    }

    public override void Loop()
    {
        // Built on the first frame and rebuilt whenever the arena the view reports changes.
        if (_controller is null || !_builtFor.Equals(_view.Arena))
        {
            _builtFor = _view.Arena;
            _controller = Build();
        }

        _controller.Update(Engine.DeltaSeconds);
    }

    private RtsCameraController Build()
    {
        var arena = WorldView.ArenaRect(_view.Arena);
        // The aspect is height over width; dividing the arena height by it converts that height to
        // the view width it needs. For example, a 1280x720 window gives 0.5625, and a 1000x1000
        // arena needs 1000 / 0.5625 = 1778 wide, times 1.06 gives about 1885.
        var aspect = (float)Engine.Settings.Height / Engine.Settings.Width;

        // Fit the whole arena at the window's aspect, with a small margin around it.
        float viewWidth = MathF.Max(arena.Width, arena.Height / aspect) * 1.06f;
        var viewSize = new Vector2f(viewWidth, viewWidth * aspect);

        var centre = new Vector2f(arena.Left + arena.Width * 0.5f, arena.Top + arena.Height * 0.5f);
        Engine.Camera.Position = centre;
        Engine.Camera.Size = viewSize;

        return new RtsCameraController(Engine.Camera)
        {
            Bounds = arena,
            MinViewSize = new Vector2f(640f, 640f * aspect),
            MaxViewSize = viewSize,
            // Keys belong to the local player; edge scrolling would fight the click aim.
            EnableKeyboardScroll = false,
            EnableEdgeScroll = false,
        };
    }

    public override void Draw() { }
}
