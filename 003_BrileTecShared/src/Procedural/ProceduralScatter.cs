/*
 * Defines two immutable value carriers for scattered scenery. ScatterPlacement records one placed
 * item's kind, ground position, species value, scale and spin. ScatterRockCollisionBox records a
 * box as a center and a size on each axis.
 */
namespace BrileTec.Shared.Procedural;

public readonly struct ScatterPlacement
{
    public ScatterPlacement(ScatterKind kind, float x, float z, float speciesUnit, float scale, float spin)
    {
        Kind = kind;
        X = x;
        Z = z;
        SpeciesUnit = speciesUnit;
        Scale = scale;
        Spin = spin;
    }

    public ScatterKind Kind { get; }
    public float X { get; }
    public float Z { get; }
    public float SpeciesUnit { get; }
    public float Scale { get; }
    public float Spin { get; }
}

public readonly struct ScatterRockCollisionBox
{
    public ScatterRockCollisionBox(float centerX, float centerY, float centerZ, float sizeX, float sizeY, float sizeZ)
    {
        CenterX = centerX;
        CenterY = centerY;
        CenterZ = centerZ;
        SizeX = sizeX;
        SizeY = sizeY;
        SizeZ = sizeZ;
    }

    public float CenterX { get; }
    public float CenterY { get; }
    public float CenterZ { get; }
    public float SizeX { get; }
    public float SizeY { get; }
    public float SizeZ { get; }

    /// <summary>
    /// Each of the six values is compared separately against an inclusive absolute tolerance. With
    /// the default 0.05, a box off by 0.04 on every value still matches, but one off by 0.06 on a
    /// single value does not.
    /// </summary>
    public bool Matches(
        float centerX,
        float centerY,
        float centerZ,
        float sizeX,
        float sizeY,
        float sizeZ,
        float tolerance = 0.05f) =>
        MathF.Abs(CenterX - centerX) <= tolerance &&
        MathF.Abs(CenterY - centerY) <= tolerance &&
        MathF.Abs(CenterZ - centerZ) <= tolerance &&
        MathF.Abs(SizeX - sizeX) <= tolerance &&
        MathF.Abs(SizeY - sizeY) <= tolerance &&
        MathF.Abs(SizeZ - sizeZ) <= tolerance;
}
