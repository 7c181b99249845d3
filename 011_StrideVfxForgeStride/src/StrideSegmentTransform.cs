using Stride.Core.Mathematics;

namespace StrideVfxForge.Stride;

/// <summary>
/// Shaderless cylinder transform helper for segment thickness.
/// </summary>
public static class StrideSegmentTransform
{
    /// <summary>
    /// Scale only a unit cylinder's transverse XY extent.
    /// The caller owns translation, rotation and height Z.
    /// </summary>
    public static Vector3 ScaleThickness(float pulse)
    {
        // Only X and Y are scaled. Z stays 1 so the height is left to the caller.
        return new Vector3(pulse, pulse, 1);
    }
}
