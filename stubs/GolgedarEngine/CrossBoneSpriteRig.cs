// Stands in for GolgedarEngine (the host 2D game engine; not served by any registry): the batch that draws posed
// CrossBone skeletons as bone segments. Segments are placed in world pixels (rig metres times PixelsPerMetre, rig Y
// up, the figure mirrored when it faces left) and drawn in one call, which keeps the batch on the target.
using SFML.Graphics;
using SFML.System;

namespace GolgedarEngine;

/// <summary>One drawn bone: a stroke from its parent's joint to its own.</summary>
public readonly record struct BoneSegment(Vector2f From, Vector2f To, float Thickness, Color Color);

public sealed class CrossBoneSpriteRig
{
    private readonly List<BoneSegment> _segments = [];
    private FloatRect _visible;

    public CrossBoneSpriteRig(float pixelsPerMetre)
    {
        PixelsPerMetre = pixelsPerMetre;
    }

    /// <summary>Scale applied to the rig's metres by the next <see cref="AddBoneSegment"/>.</summary>
    public float PixelsPerMetre { get; set; }

    public IReadOnlyList<BoneSegment> Segments => _segments;

    /// <summary>Starts a frame's batch; actors outside <paramref name="visibleArea"/> are culled.</summary>
    public void Begin(FloatRect visibleArea)
    {
        _segments.Clear();
        _visible = visibleArea;
    }

    /// <summary>True when a circle of <paramref name="radius"/> around the point touches the visible area.</summary>
    public bool IsActorVisible(Vector2f position, float radius) =>
        position.X + radius >= _visible.Left && position.X - radius <= _visible.Left + _visible.Width
        && position.Y + radius >= _visible.Top && position.Y - radius <= _visible.Top + _visible.Height;

    /// <summary>
    /// Adds the segment between two rig points (metres, relative to the actor) for an actor at
    /// <paramref name="origin"/>. A facing with a leftward component mirrors the figure.
    /// </summary>
    public void AddBoneSegment(Vector2f origin, float fromX, float fromY, float toX, float toY,
        float thickness, Color color, float facingDegrees)
    {
        var mirror = MathF.Cos(facingDegrees * MathF.PI / 180f) < 0f ? -1f : 1f;
        _segments.Add(new BoneSegment(
            new Vector2f(origin.X + fromX * mirror * PixelsPerMetre, origin.Y - fromY * PixelsPerMetre),
            new Vector2f(origin.X + toX * mirror * PixelsPerMetre, origin.Y - toY * PixelsPerMetre),
            thickness, color));
    }

    public void Draw(RenderSurface target) => target.Keep(_segments.ToArray());
}
