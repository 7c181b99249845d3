/*
 * Immutable value types for scattered scenery: one placed item with its kind, ground position,
 * species value, scale and spin, and one rock collision box given as center and size on all three
 * axes, with a tolerant comparison.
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
    /// All six fields must lie within the tolerance, inclusive; with the default 0.05, a CenterX of
    /// 1.00 matches 1.04 but not 1.06, and a NaN on either side never matches.
    /// </summary>
    public bool Matches(float centerX, float centerY, float centerZ, float sizeX, float sizeY, float sizeZ, float tolerance = 0.05f)
    {
        return MathF.Abs(CenterX - centerX) <= tolerance
            && MathF.Abs(CenterY - centerY) <= tolerance
            && MathF.Abs(CenterZ - centerZ) <= tolerance
            && MathF.Abs(SizeX - sizeX) <= tolerance
            && MathF.Abs(SizeY - sizeY) <= tolerance
            && MathF.Abs(SizeZ - sizeZ) <= tolerance;
    }
}
