namespace StrideVfxForge.Core;

/// <summary>
/// Nothing here normalizes the three axes or makes them orthogonal; they are stored as supplied.
/// </summary>
public readonly record struct VfxBasis(VfxVec3 U, VfxVec3 V, VfxVec3 W)
{
    // Fantasy effects default to the XZ floor so sparks, circles, and rings remain intuitive in Forge Preview.
    public static VfxBasis GroundPlane { get; } = new(new VfxVec3(1.0f, 0f, 0f), new VfxVec3(0f, 0f, 1.0f), VfxVec3.Up);
}
