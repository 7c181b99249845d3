using System.Numerics;

namespace StrideVfxForge.Core.Motion;

/// <summary>
/// Defines a motion anchor pose value type.
/// </summary>
public sealed record MotionAnchorPose(
    Vector3 Position,
    Quaternion Rotation,
    Vector3 LinearVelocity,
    Vector3 AngularVelocity,
    bool IsValid = true)
{
    /// <summary>
    /// Returns the at value.
    /// </summary>
    /// <param name="position">The position.</param>
    /// <returns>The at value.</returns>
    public static MotionAnchorPose At(Vector3 position) =>
        new(position, Quaternion.Identity, Vector3.Zero, Vector3.Zero);
}
