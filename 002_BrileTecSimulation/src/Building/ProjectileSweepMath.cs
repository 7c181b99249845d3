using System;
using System.Numerics;

namespace BrileTec.Simulation.Building;

/// <summary>
/// XZ-plane sweep and deterministic arrow-stick helpers for projectile completion.
/// </summary>
public static class ProjectileSweepMath
{
    private const float StickCenterWeight = 0.6f;
    private const float StickDrawWeight = 0.4f;
    private const float StickJitterSpan = 0.3f;
    private const float StickThreshold = 0.45f;

    /// <summary>
    /// Tests only the XZ plane; height is checked separately. t is the entry fraction along start
    /// to end. A start inside or on the circle counts as a hit with t 0.
    /// </summary>
    public static bool TrySweptCircleHit(
        Vector3 start,
        Vector3 end,
        Vector3 center,
        float radius,
        out float t)
    {
        t = 0f;
        float fx = start.X - center.X;
        float fz = start.Z - center.Z;
        float a = fx * fx + fz * fz - radius * radius;
        if (a <= 0f) return true;

        float dx = end.X - start.X;
        float dz = end.Z - start.Z;
        float segmentMagnitudeSquared = dx * dx + dz * dz;
        // The start is outside, so a segment with no XZ movement cannot reach the circle.
        if (segmentMagnitudeSquared < 1e-10f) return false;

        float b = 2f * (fx * dx + fz * dz);
        float discriminant = b * b - 4f * segmentMagnitudeSquared * a;
        if (discriminant < 0f) return false;

        // The smaller root is the entry point. For example, start (-2,0,0), end (2,0,0), center at
        // the origin and radius 1 give t 0.25, which is x -1.
        float hit = (-b - MathF.Sqrt(discriminant)) / (2f * segmentMagnitudeSquared);
        if (hit < 0f || hit > 1f) return false;

        t = hit;
        return true;
    }

    /// <summary>
    /// The band is inclusive. Base 0, height 2 and margin 0.1 accept heights from -0.1 through 2.1.
    /// </summary>
    public static bool IsWithinVerticalBand(
        float projectileYAtHit,
        float targetBaseY,
        float targetHeight,
        float margin)
        => projectileYAtHit >= targetBaseY - margin &&
           projectileYAtHit <= targetBaseY + targetHeight + margin;

    /// <summary>
    /// Returns how far the target center lies from the XZ path line, normalized to
    /// [0, 1] by the combined collision + target radius. Zero when the path passes through
    /// the center; one when the path crosses at or beyond the combined boundary. Used to bias
    /// arrows away from sticking when they graze a target off-center.
    /// </summary>
    public static float ResolveGrazeFraction(
        Vector3 start,
        Vector3 end,
        Vector3 center,
        float combinedRadius)
    {
        if (combinedRadius <= 1e-5f) return 0f;

        float dx = end.X - start.X;
        float dz = end.Z - start.Z;
        float lengthSq = dx * dx + dz * dz;
        if (lengthSq < 1e-10f) return 0f;

        float toCenterX = center.X - start.X;
        float toCenterZ = center.Z - start.Z;
        // Measures distance to the infinite line, not to the segment. A path from (0,0) to (4,0)
        // in XZ with the center at z 1 gives 4 / 4 = 1; over a combined radius of 2 that is 0.5.
        float perpendicular = MathF.Abs(toCenterX * dz - toCenterZ * dx);
        float distanceToLine = perpendicular / MathF.Sqrt(lengthSq);
        return Math.Clamp(distanceToLine / combinedRadius, 0f, 1f);
    }

    /// <summary>
    /// Deterministic per-projectile arrow sticking: graze proximity and draw bias set the
    /// probability, and a mix-hash of the projectile id supplies up to ±0.15 jitter. A
    /// dead-center shot (graze=0, draw=1) scores 1.0 and always sticks; a glancing weak
    /// shot (graze=1, draw=0) scores 0 and always slips past. No RNG is consumed.
    /// </summary>
    public static bool ResolveArrowSticks(
        int projectileId,
        float grazeFraction,
        float drawBias)
    {
        float probability =
            StickCenterWeight * (1f - Math.Clamp(grazeFraction, 0f, 1f)) +
            StickDrawWeight * Math.Clamp(drawBias, 0f, 1f);

        // Deterministic mix-hash (golden-ratio odd constant, xorshift-multiply avalanche)
        uint hash = unchecked((uint)(projectileId * -1640531535));
        hash ^= hash >> 13;
        hash *= 0x85EBCA77u;
        hash ^= hash >> 16;
        // Jitter spans -0.15 to 0.15. Graze 0.5 and draw 0.5 give 0.5, which sticks unless jitter
        // falls below -0.05.
        float jitter = ((hash & 0xFFFFu) / (float)0xFFFF - 0.5f) * StickJitterSpan;

        return probability + jitter >= StickThreshold;
    }

    /// <summary>
    /// Returns the surface position on an actor's XZ edge, keeping the impact height.
    /// </summary>
    public static Vector3 ResolveSurfaceHitPosition(
        Vector3 impactPoint,
        Vector3 targetCenter,
        float targetRadius)
    {
        float dx = impactPoint.X - targetCenter.X;
        float dz = impactPoint.Z - targetCenter.Z;
        float distance = MathF.Sqrt(dx * dx + dz * dz);
        // An impact at the center returns the center itself, including its Y.
        if (distance < 1e-5f) return targetCenter;
        float scale = MathF.Max(0f, targetRadius) / distance;
        return new Vector3(
            targetCenter.X + dx * scale,
            impactPoint.Y,
            targetCenter.Z + dz * scale);
    }
}
