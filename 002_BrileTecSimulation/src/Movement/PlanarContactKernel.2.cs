/*
 * Detects overlap between two planar bodies and turns it into a contact carrying a unit normal,
 * the measured distance and the penetration depth. TryBuildContact rejects non-finite or separated
 * input and normalizes the offset when it has length. When the offset has no length it falls back
 * to the relative velocity and then to an axis derived from the two keys, so every accepted
 * contact carries a unit normal.
 */
namespace BrileTec.Simulation.Movement;

/// <summary>
/// Shared planar contact math for obstacle sweeping and teammate separation.
/// One radius stackup determines both collision and release distances.
/// </summary>
internal static class PlanarContactKernel
{
    /// <summary>
    /// Squared-length floor below which an offset or velocity is treated as having no direction;
    /// 1e-12 squared corresponds to a length of 1e-6.
    /// </summary>
    private const float DirectionEpsilonSquared = 1e-12f;

    /// <summary>
    /// Returns false with a default contact when any input is non-finite, the minimum distance is
    /// not positive, or the bodies are at or beyond the minimum distance. Example: delta (3, 4)
    /// with minimum 10 gives squared 25 &lt; 100, distance 5, normal (0.6, 0.8) and penetration 5.
    /// </summary>
    internal static bool TryBuildContact(float deltaX,
                                         float deltaZ,
                                         float minimumDistance,
                                         float relativeVelocityX,
                                         float relativeVelocityZ,
                                         PlanarContactKey keyA,
                                         PlanarContactKey keyB,
                                         out PlanarContact contact)
    {
        contact = default;
        if (!float.IsFinite(deltaX) ||
            !float.IsFinite(deltaZ) ||
            !float.IsFinite(minimumDistance) ||
            minimumDistance <= 0f)
            return false;
        float separationSquared = deltaX * deltaX + deltaZ * deltaZ;
        float minimumSquared = minimumDistance * minimumDistance;
        // Squaring can overflow to infinity for large finite inputs, so the products are checked
        // again; touching exactly at the minimum distance is not a contact.
        if (!float.IsFinite(separationSquared) ||
            !float.IsFinite(minimumSquared) ||
            separationSquared >= minimumSquared)
            return false;
        float distance;
        float normalX;
        float normalZ;
        if (separationSquared > DirectionEpsilonSquared)
        {
            distance = MathF.Sqrt(separationSquared);
            normalX = deltaX / distance;
            normalZ = deltaZ / distance;
        }
        else
        {
            // Coincident centres report zero distance, so the penetration equals the full minimum
            // distance.
            distance = 0f;
            // Relative velocity supplies the separation direction when it is usable; the key-based
            // axis is the last resort.
            if (!TryNormalize(relativeVelocityX,
                              relativeVelocityZ,
                              out normalX,
                              out normalZ))
                ResolveStableAxis(keyA, keyB, out normalX, out normalZ);
        }
        contact = new PlanarContact(normalX,
                                   normalZ,
                                   distance,
                                   minimumDistance - distance);
        return true;
    }

    /// <summary>
    /// Outputs stay zero when this returns false, so the caller must check the result before using
    /// the normal.
    /// </summary>
    private static bool TryNormalize(float x, float z, out float normalX, out float normalZ)
    {
        normalX = 0f;
        normalZ = 0f;
        if (!float.IsFinite(x) || !float.IsFinite(z))
            return false;
        float lengthSquared = x * x + z * z;
        if (!float.IsFinite(lengthSquared) || lengthSquared <= DirectionEpsilonSquared)
            return false;
        float length = MathF.Sqrt(lengthSquared);
        normalX = x / length;
        normalZ = z / length;
        return true;
    }

    // Exact coincidence has no meaningful geometric direction. Use the two identities as a
    // commutative tiebreak so sweep order and simulation restarts do not change the pair.
    private static void ResolveStableAxis(PlanarContactKey keyA,
                                          PlanarContactKey keyB,
                                          out float normalX,
                                          out float normalZ)
    {
        ulong a = keyA.PackedValue;
        ulong b = keyB.PackedValue;
        ulong low = Math.Min(a, b);
        ulong high = Math.Max(a, b);
        // Shifts bind tighter than XOR, so this compares bit 0 of the smaller key with bit 1 of
        // the larger; high << 1 adds nothing to bit 0. Because low and high ignore argument order,
        // the axis is the same for (A, B) and (B, A).
        bool axisX = ((low ^ high >> 1 ^ high << 1) & 1ul) == 0ul;
        // The sign does depend on order: swapping the keys flips it, so the two sides of a pair
        // get opposite normals, and equal keys give +1.
        float sign = a == b || a > b ? 1f : -1f;
        normalX = axisX ? sign : 0f;
        normalZ = axisX ? 0f : sign;
    }
}
