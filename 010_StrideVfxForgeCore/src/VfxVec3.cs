/*
 * Immutable three-component float vector with fixed unit and axis constants, componentwise
 * addition and scaling, a squared length, and conversion to System.Numerics.Vector3.
 */
namespace StrideVfxForge.Core;

/// <summary>Simple 3D vector without Stride dependency.</summary>
public readonly record struct VfxVec3(float X, float Y, float Z)
{
    public static VfxVec3 Zero { get; } = new(0f, 0f, 0f);
    public static VfxVec3 One { get; } = new(1f, 1f, 1f);
    public static VfxVec3 Up { get; } = new(0f, 1f, 0f);
    public static VfxVec3 Forward { get; } = new(0f, 0f, 1f);

    public System.Numerics.Vector3 ToNumerics() => new(X, Y, Z);

    /// <summary>
    /// Sum of squares with no square root, so (1, 2, 2) gives 9, not 3.
    /// </summary>
    public float LengthSquared => X * X + Y * Y + Z * Z;

    public static VfxVec3 operator +(VfxVec3 left, VfxVec3 right) =>
        new(left.X + right.X, left.Y + right.Y, left.Z + right.Z);

    public static VfxVec3 operator *(VfxVec3 value, float scale) =>
        new(value.X * scale, value.Y * scale, value.Z * scale);
}
