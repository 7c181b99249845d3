/*
 * Builds an X/Z-plane contact between two bodies that are closer than a minimum distance, giving a
 * unit normal, their separation and the penetration depth. TryBuildContact rejects non-finite or
 * non-positive input and takes the normal from the offset. When the offset is near zero, it tries
 * the relative velocity direction through TryNormalize, then an axis chosen from the two keys by
 * ResolveStableAxis.
 */
using System;

namespace BrileTec.Simulation.Movement;

internal readonly record struct PlanarContactKey(PlanarContactBodyKind Kind, int EntityId)
{
    /// <summary>
    /// Kind fills the upper 32 bits and EntityId's bit pattern the lower 32; the uint cast keeps
    /// negative ids from sign-extending over the kind bits.
    /// </summary>
    internal ulong PackedValue => ((ulong)Kind << 32) | (uint)EntityId;
}

internal readonly record struct PlanarContact(float NormalX, float NormalZ, float Distance, float Penetration);

internal static class PlanarContactKernel
{
    /// <summary>
    /// Squared threshold, so vectors shorter than 1e-6 count as having no direction.
    /// </summary>
    private const float DirectionEpsilonSquared = 0.000000000001f;

    internal static bool TryBuildContact(
        float deltaX,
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
        {
            return false;
        }

        var distanceSquared = deltaX * deltaX + deltaZ * deltaZ;
        var minimumDistanceSquared = minimumDistance * minimumDistance;
        // Also catches overflowing squares; pairs exactly at the minimum distance are not in
        // contact.
        if (!float.IsFinite(distanceSquared) ||
            !float.IsFinite(minimumDistanceSquared) ||
            distanceSquared >= minimumDistanceSquared)
        {
            return false;
        }

        float distance, normalX, normalZ;
        if (distanceSquared > DirectionEpsilonSquared)
        {
            distance = MathF.Sqrt(distanceSquared);
            normalX = deltaX / distance;
            normalZ = deltaZ / distance;
        }
        else
        {
            distance = 0f;
            if (!TryNormalize(relativeVelocityX, relativeVelocityZ, out normalX, out normalZ))
                ResolveStableAxis(keyA, keyB, out normalX, out normalZ);
        }

        // Example: minimum 1 and offset (0.3, 0.4) give distance 0.5, normal (0.6, 0.8) and
        // penetration 0.5.
        contact = new PlanarContact(normalX, normalZ, distance, minimumDistance - distance);
        return true;
    }

    private static bool TryNormalize(float x, float z, out float normalX, out float normalZ)
    {
        normalX = 0f;
        normalZ = 0f;
        if (!float.IsFinite(x) || !float.IsFinite(z))
            return false;

        var lengthSquared = x * x + z * z;
        if (!float.IsFinite(lengthSquared) || lengthSquared <= DirectionEpsilonSquared)
            return false;

        var length = MathF.Sqrt(lengthSquared);
        normalX = x / length;
        normalZ = z / length;
        return true;
    }

    private static void ResolveStableAxis(PlanarContactKey keyA, PlanarContactKey keyB, out float normalX, out float normalZ)
    {
        var packedA = keyA.PackedValue;
        var packedB = keyB.PackedValue;
        var low = Math.Min(packedA, packedB);
        var high = Math.Max(packedA, packedB);
        // Uses only the ordered low/high pair, so swapping A and B picks the same axis.
        var horizontal = (((low ^ (high >> 1)) ^ (high << 1)) & 1UL) == 0UL;
        // The sign flips when the arguments swap, so each body gets the opposite normal; equal
        // keys give +1.
        var sign = packedA == packedB || packedA > packedB ? 1f : -1f;
        normalX = horizontal ? sign : 0f;
        normalZ = horizontal ? 0f : sign;
    }
}
