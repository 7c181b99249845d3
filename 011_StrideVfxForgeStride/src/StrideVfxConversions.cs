/*
 * Extension methods copy components one-to-one between the Vfx vector and colour types and Stride
 * math types, and only Vector3 converts both ways.
 */
using StrideVfxForge.Core;
using Stride.Core.Mathematics;

namespace StrideVfxForge.Stride;

public static class StrideVfxConversions
{
    public static Vector2 ToStride(this VfxVec2 value) => new(value.X, value.Y);

    public static Vector3 ToStride(this VfxVec3 value) => new(value.X, value.Y, value.Z);

    public static Color4 ToStride(this VfxColor value) => new(value.R, value.G, value.B, value.A);

    public static VfxVec3 ToVfx(this Vector3 value) => new(value.X, value.Y, value.Z);
}
