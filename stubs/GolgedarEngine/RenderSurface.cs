// Stands in for GolgedarEngine (the host 2D game engine; not served by any registry): a draw target. Nothing is
// rendered; each frame the surface keeps, in order, a copy of what it was given to draw (shapes as they were at
// the call, text as DrawnText, bone batches as BoneSegment arrays), readable until the next frame starts.
using SFML.Graphics;
using SFML.System;

namespace GolgedarEngine;

/// <summary>A text label as it was drawn.</summary>
public sealed record DrawnText(string Value, Vector2f Position, uint Size, Color Color);

public sealed class RenderSurface
{
    private readonly List<object> _drawn = [];

    public IReadOnlyList<object> Drawn => _drawn;

    public void Draw(Drawable drawable)
    {
        ArgumentNullException.ThrowIfNull(drawable);
        _drawn.Add(drawable switch
        {
            RectangleShape rectangle => new RectangleShape(rectangle),
            CircleShape circle => new CircleShape(circle),
            _ => drawable,
        });
    }

    internal void Keep(object item) => _drawn.Add(item);

    internal void Clear() => _drawn.Clear();
}
