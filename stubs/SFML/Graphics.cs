// Stands in for SFML.Net (SFML.Graphics; the SFML 2.x .NET binding, not served by the package registry): colours,
// rectangles and the two shapes the Galtarex client draws. Nothing is rasterised: a shape is its properties, and
// the host engine's draw targets keep a copy of each shape they are given.
using SFML.System;

namespace SFML.Graphics;

public struct Color : IEquatable<Color>
{
    public byte R;
    public byte G;
    public byte B;
    public byte A;

    public Color(byte red, byte green, byte blue, byte alpha = 255)
    {
        R = red;
        G = green;
        B = blue;
        A = alpha;
    }

    public static readonly Color Transparent = new(0, 0, 0, 0);
    public static readonly Color White = new(255, 255, 255);

    public bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
    public override bool Equals(object? obj) => obj is Color other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(R, G, B, A);
    public override string ToString() => $"[Color] R({R}) G({G}) B({B}) A({A})";
}

/// <summary>An axis-aligned rectangle: left/top corner and size (the SFML 2.x field names).</summary>
public struct FloatRect : IEquatable<FloatRect>
{
    public float Left;
    public float Top;
    public float Width;
    public float Height;

    public FloatRect(float left, float top, float width, float height)
    {
        Left = left;
        Top = top;
        Width = width;
        Height = height;
    }

    /// <summary>True when the point lies inside; the left/top edges count, the right/bottom ones do not.</summary>
    public bool Contains(float x, float y) =>
        x >= Left && x < Left + Width && y >= Top && y < Top + Height;

    public bool Equals(FloatRect other) =>
        Left == other.Left && Top == other.Top && Width == other.Width && Height == other.Height;
    public override bool Equals(object? obj) => obj is FloatRect other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(Left, Top, Width, Height);
    public override string ToString() => $"[FloatRect] Left({Left}) Top({Top}) Width({Width}) Height({Height})";
}

/// <summary>Something a render target can draw.</summary>
public interface Drawable
{
}

/// <summary>Position, origin and rotation (degrees) of a drawable.</summary>
public class Transformable
{
    public Vector2f Position { get; set; }
    public Vector2f Origin { get; set; }
    public float Rotation { get; set; }
}

public abstract class Shape : Transformable, Drawable
{
    protected Shape()
    {
    }

    protected Shape(Shape copy)
    {
        Position = copy.Position;
        Origin = copy.Origin;
        Rotation = copy.Rotation;
        FillColor = copy.FillColor;
        OutlineColor = copy.OutlineColor;
        OutlineThickness = copy.OutlineThickness;
    }

    public Color FillColor { get; set; } = Color.White;
    public Color OutlineColor { get; set; } = Color.White;
    public float OutlineThickness { get; set; }
}

public class RectangleShape : Shape
{
    public RectangleShape()
    {
    }

    public RectangleShape(Vector2f size)
    {
        Size = size;
    }

    public RectangleShape(RectangleShape copy) : base(copy)
    {
        Size = copy.Size;
    }

    public Vector2f Size { get; set; }
}

public class CircleShape : Shape
{
    private uint _pointCount = 30;

    public CircleShape(float radius = 0f)
    {
        Radius = radius;
    }

    public CircleShape(CircleShape copy) : base(copy)
    {
        Radius = copy.Radius;
        _pointCount = copy._pointCount;
    }

    public float Radius { get; set; }

    /// <summary>The number of outline points; 3 gives a triangle.</summary>
    public uint GetPointCount() => _pointCount;

    public void SetPointCount(uint count) => _pointCount = count;
}
