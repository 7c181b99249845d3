// The match layers (Galtarex.Match, and the client's views through it) name this type from
// Galtarex.Match, so it keeps that namespace although it ships with the contracts.
namespace Galtarex.Match;

/// <summary>The arena's ground rectangle in metres: a centre and half extents on X and Z.</summary>
public readonly record struct ArenaGeometry(
    int ArenaIndex, float CenterX, float CenterZ, float HalfExtentX, float HalfExtentZ)
{
    /// <summary>Stands in while no arena is known: 40 m square around the origin.</summary>
    public static ArenaGeometry Default { get; } = new(0, 0f, 0f, 20f, 20f);

    public float Width => HalfExtentX * 2f;
    public float Depth => HalfExtentZ * 2f;

    /// <summary>Whether (x, z) lies inside the rectangle grown by <paramref name="margin"/> on every side.</summary>
    public bool Contains(float x, float z, float margin = 0f) =>
        MathF.Abs(x - CenterX) <= HalfExtentX + margin && MathF.Abs(z - CenterZ) <= HalfExtentZ + margin;
}
