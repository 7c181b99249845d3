// Stands in for GolgedarEngine (the host 2D game engine; not served by any registry): the RTS camera controller.
// Each update it pans the camera with the arrow keys and/or the window edges when those are enabled, then keeps
// the view size within its limits and the view inside its bounds.
using SFML.Graphics;
using SFML.System;
using SFML.Window;

namespace GolgedarEngine;

public sealed class RtsCameraController
{
    /// <summary>Pan speed in view widths per second.</summary>
    private const float PanViewsPerSecond = 0.75f;

    /// <summary>How close to a window edge, in pixels, the cursor pans the view.</summary>
    private const float EdgeMarginPixels = 8f;

    private readonly Camera _camera;

    public RtsCameraController(Camera camera)
    {
        _camera = camera ?? throw new ArgumentNullException(nameof(camera));
    }

    /// <summary>The world rectangle the view stays inside; an empty one leaves the view where it is.</summary>
    public FloatRect Bounds { get; set; }

    /// <summary>Smallest view size; zero means no limit.</summary>
    public Vector2f MinViewSize { get; set; }

    /// <summary>Largest view size; zero means no limit.</summary>
    public Vector2f MaxViewSize { get; set; }

    public bool EnableKeyboardScroll { get; set; } = true;
    public bool EnableEdgeScroll { get; set; } = true;

    public void Update(float deltaSeconds)
    {
        var engine = _camera.Engine;
        float panX = 0f, panY = 0f;
        if (EnableKeyboardScroll)
        {
            panX += (engine.IsKeyDown(Keyboard.Key.Right) ? 1f : 0f) - (engine.IsKeyDown(Keyboard.Key.Left) ? 1f : 0f);
            panY += (engine.IsKeyDown(Keyboard.Key.Down) ? 1f : 0f) - (engine.IsKeyDown(Keyboard.Key.Up) ? 1f : 0f);
        }

        if (EnableEdgeScroll)
        {
            var mouse = engine.MousePosition;
            panX += (mouse.X >= engine.Settings.Width - EdgeMarginPixels ? 1f : 0f) - (mouse.X <= EdgeMarginPixels ? 1f : 0f);
            panY += (mouse.Y >= engine.Settings.Height - EdgeMarginPixels ? 1f : 0f) - (mouse.Y <= EdgeMarginPixels ? 1f : 0f);
        }

        var size = new Vector2f(Limit(_camera.Size.X, MinViewSize.X, MaxViewSize.X),
            Limit(_camera.Size.Y, MinViewSize.Y, MaxViewSize.Y));
        var step = size.X * PanViewsPerSecond * deltaSeconds;
        var position = _camera.Position + new Vector2f(Math.Sign(panX), Math.Sign(panY)) * step;

        if (Bounds.Width > 0f && Bounds.Height > 0f)
        {
            position = new Vector2f(
                Confine(position.X, size.X, Bounds.Left, Bounds.Width),
                Confine(position.Y, size.Y, Bounds.Top, Bounds.Height));
        }

        _camera.Size = size;
        _camera.Position = position;
    }

    private static float Limit(float value, float min, float max)
    {
        if (min > 0f && value < min) value = min;
        if (max > 0f && value > max) value = max;
        return value;
    }

    /// <summary>Keeps a view of <paramref name="span"/> centred at <paramref name="centre"/> inside the bounds; a
    /// view wider than the bounds is centred on them.</summary>
    private static float Confine(float centre, float span, float start, float length) =>
        span >= length
            ? start + length * 0.5f
            : Math.Clamp(centre, start + span * 0.5f, start + length - span * 0.5f);
}
