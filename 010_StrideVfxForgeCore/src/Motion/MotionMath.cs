/*
 * Small numeric helpers for motion vectors and rotations: finiteness checks, magnitude clamping
 * and turning an angular velocity into a rotation.
 */
using System.Numerics;

namespace StrideVfxForge.Core.Motion;

internal static class MotionMath
{
    internal static bool IsFinite(Vector3 v)
        => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);

    /// <summary>
    /// A quaternion with squared length at or below 1e-10 is rejected like NaN, since it cannot be
    /// normalized.
    /// </summary>
    internal static bool IsFinite(Quaternion q)
        => float.IsFinite(q.X) && float.IsFinite(q.Y) && float.IsFinite(q.Z) && float.IsFinite(q.W) && q.LengthSquared() > 1e-10f;

    internal static Vector3 Limit(Vector3 v, float limit)
    {
        // The negated comparison returns NaN vectors unchanged. For example, (6,8,0) with limit 5
        // becomes (3,4,0).
        if (!(v.LengthSquared() > limit * limit))
        {
            return v;
        }

        return Vector3.Normalize(v) * limit;
    }

    internal static Quaternion Spin(Vector3 angular, float time)
    {
        float speed = angular.Length();
        if (speed < 1e-6f)
        {
            return Quaternion.Identity;
        }

        // Speeds under 1e-6 return identity above, avoiding division by a near-zero length.
        return Quaternion.CreateFromAxisAngle(angular / speed, speed * time);
    }
}
