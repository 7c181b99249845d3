// Stands in for SFML.Net (SFML.System; the SFML 2.x .NET binding, not served by the package registry):
// the 2D float vector the Galtarex client uses for positions and sizes.
namespace SFML.System;

public struct Vector2f : IEquatable<Vector2f>
{
    public float X;
    public float Y;

    public Vector2f(float x, float y)
    {
        X = x;
        Y = y;
    }

    public static Vector2f operator +(Vector2f a, Vector2f b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2f operator -(Vector2f a, Vector2f b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2f operator *(Vector2f v, float s) => new(v.X * s, v.Y * s);

    public bool Equals(Vector2f other) => X == other.X && Y == other.Y;
    public override bool Equals(object? obj) => obj is Vector2f other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public override string ToString() => $"[Vector2f] X({X}) Y({Y})";
}
