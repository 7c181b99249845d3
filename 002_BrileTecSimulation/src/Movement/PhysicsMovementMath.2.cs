/*
 * Scalar and vector guards for values headed to physics: finite checks, clamping, body radius
 * sanitising and planar velocity capping. Block recovery maps candidate points onto a navigation
 * grid through IsDynamicBlocked, which treats only Wall cells as blocked.
 */
using System;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.Movement;

/// <summary>Pure scalar/vector helpers for unit tests and physics body reconciliation.</summary>
public static class PhysicsMovementMath
{
    public static float Clamp(float value, float min, float max)
    {
        if (value < min)
            return min;
        if (value > max)
            return max;
        return value;
    }

    public static bool IsFinite(float value) =>
        !float.IsNaN(value) && !float.IsInfinity(value);

    public static bool IsFiniteVector3(Vector3 value) =>
        IsFinite(value.X) && IsFinite(value.Y) && IsFinite(value.Z);

    /// <summary>Sanitise setBodyRadius input before touching native collider/character handles.</summary>
    public static float SanitizeBodyRadius(float radius, float minRadius, float maxRadius)
    {
        // A NaN radius must be caught here, because every comparison with NaN is false and Clamp
        // would return it unchanged.
        if (!IsFinite(radius))
            return minRadius;
        return Clamp(radius, minRadius, maxRadius);
    }

    /// <summary>Zero or horizontally cap bad velocity before pushing it to physics.</summary>
    public static Vector3 SanitizePlanarVelocity(Vector3 velocity, float maxPlanarSpeed, out bool corrected)
    {
        corrected = false;
        if (!IsFiniteVector3(velocity))
        {
            corrected = true;
            return Vector3.Zero;
        }

        // Y is dropped in every finite case, even when no cap applies and corrected stays false.
        velocity.Y = 0;
        var planarSq = velocity.X * velocity.X + velocity.Z * velocity.Z;
        var maxSq = maxPlanarSpeed * maxPlanarSpeed;
        // Example: (3,0,4) with max 2 has planarSq 25 > 4, so scale is 2/5 = 0.4, giving
        // (1.2,0,1.6). The 0.0001 floor keeps the square root divisor away from zero.
        if (planarSq > maxSq && planarSq > 0.0001f)
        {
            var scale = maxPlanarSpeed / MathF.Sqrt(planarSq);
            velocity.X *= scale;
            velocity.Z *= scale;
            corrected = true;
        }

        return velocity;
    }

    /// <summary>Slide-only block recovery used after native desync or dynamic grid updates.</summary>
    public static bool TryResolveBlockedPosition(
        float previousX,
        float previousZ,
        ref Vector3 position,
        World.NavigationGrid navGrid)
    {
        if (!IsDynamicBlocked(navGrid, position.X, position.Z))
            return false;

        var resolvedX = position.X;
        var resolvedZ = position.Z;

        // Fallbacks are tried in order: new X with old Z, then old X with new Z, then the full
        // previous point, so a diagonal move into a wall slides along X first.
        if (!IsDynamicBlocked(navGrid, position.X, previousZ))
            resolvedZ = previousZ;
        else if (!IsDynamicBlocked(navGrid, previousX, position.Z))
            resolvedX = previousX;
        else
        {
            resolvedX = previousX;
            resolvedZ = previousZ;
        }

        // When the chosen fallback lands on the current point, e.g. previous equals current,
        // nothing changes and false is returned.
        if (Math.Abs(resolvedX - position.X) < 0.0001f && Math.Abs(resolvedZ - position.Z) < 0.0001f)
            return false;

        position = new Vector3(resolvedX, position.Y, resolvedZ);
        return true;
    }

    public static bool IsDynamicBlocked(World.NavigationGrid navGrid, float worldX, float worldZ)
    {
        var (row, col) = navGrid.WorldToGrid(worldX, worldZ);
        var state = navGrid.GetCell(row, col);
        return state == BrileTec.Shared.Navigation.CellState.Wall;
    }
}
