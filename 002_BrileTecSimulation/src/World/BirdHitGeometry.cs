using System.Numerics;

namespace BrileTec.Simulation.World;

/// The birds' hearts as spheres rather than points, so a moving probe can be
/// swept against them instead of only being tested at its sample positions.
public static class BirdHitGeometry
{
    /// The earliest contact parameter in [0, 1] at which a ray from -> to enters the sphere
    /// around center, and whether it does at all inside the segment. A heart the
    /// sweep already overlaps at its own start counts as contact at zero.
    public static bool TrySweep(Vector3 from,
        Vector3 to,
        Vector3 center,
        float radius,
        out float contact)
    {
        contact = 0f;
        Vector3 delta = from - center;
        // c of zero or less means the start is inside or on the sphere.
        float c = delta.LengthSquared() - radius * radius;
        if (c <= 0f)
        {
            return true;
        }
        Vector3 motion = to - from;
        float a = motion.LengthSquared();
        if (a < 1e-10f || !float.IsFinite(a))
        {
            return false; // no usable motion, and the start is outside
        }
        float halfB = Vector3.Dot(delta, motion);
        float disc = halfB * halfB - a * c;
        if (disc < 0f)
        {
            return false;
        }
        // The smaller root of a·t² + 2·halfB·t + c = 0 is the entry. Example: from (0,0,0) to
        // (10,0,0) with centre (5,0,0) and radius 1 gives contact 0.4. contact keeps this root
        // even when false is returned.
        contact = (-halfB - MathF.Sqrt(disc)) / a;
        return contact is >= 0f and <= 1f;
    }
}
