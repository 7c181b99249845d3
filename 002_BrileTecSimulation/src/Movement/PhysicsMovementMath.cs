/*
 * Guards and corrects body movement values by clamping radii, flattening and capping velocity to
 * the XZ plane, and stepping positions back out of navigation-grid cells marked Blocked. Every
 * method is stateless. Position resolution depends on IsDynamicBlocked, which maps a world point
 * to its grid cell.
 */
using System;
using Stride.Core.Mathematics;
using BrileTec.Shared.Navigation;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Movement;

public static class PhysicsMovementMath
{
    public static float Clamp(float value, float min, float max)
    {
        if (value < min)
        {
            return min;
        }

        if (value > max)
        {
            return max;
        }

        return value;
    }

    public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    public static bool IsFiniteVector3(Vector3 value)
    {
        return IsFinite(value.X) && IsFinite(value.Y) && IsFinite(value.Z);
    }

    /// <summary>
    /// A NaN radius would pass through Clamp unchanged, because both comparisons are false. So any
    /// non-finite radius falls back to minRadius first.
    /// </summary>
    public static float SanitizeBodyRadius(float radius, float minRadius, float maxRadius)
    {
        if (!IsFinite(radius))
        {
            return minRadius;
        }

        return Clamp(radius, minRadius, maxRadius);
    }

    /// <summary>
    /// Any non-finite component zeroes the whole vector and sets corrected. Dropping Y alone does
    /// not count as a correction.
    /// </summary>
    public static Vector3 SanitizePlanarVelocity(Vector3 velocity, float maxPlanarSpeed, out bool corrected)
    {
        corrected = false;

        if (!IsFiniteVector3(velocity))
        {
            corrected = true;
            return Vector3.Zero;
        }

        velocity.Y = 0f;
        float planarSpeedSquared = velocity.X * velocity.X + velocity.Z * velocity.Z;
        float maxSpeedSquared = maxPlanarSpeed * maxPlanarSpeed;

        // Example: (6,0,8) with max 5 has length 10, so scale 0.5 gives (3,0,4). The 0.0001 floor
        // avoids dividing by a near-zero length.
        if (planarSpeedSquared > maxSpeedSquared && planarSpeedSquared > 0.0001f)
        {
            float scale = maxPlanarSpeed / MathF.Sqrt(planarSpeedSquared);
            velocity.X *= scale;
            velocity.Z *= scale;
            corrected = true;
        }

        return velocity;
    }

    /// <summary>
    /// Only acts when the new point is blocked. It first slides along X with the old Z, then along
    /// Z with the old X, and otherwise reverts both axes.
    /// </summary>
    public static bool TryResolveBlockedPosition(
        float previousX,
        float previousZ,
        ref Vector3 position,
        NavigationGrid navGrid)
    {
        if (!IsDynamicBlocked(navGrid, position.X, position.Z))
        {
            return false;
        }

        float resolvedX = position.X;
        float resolvedZ = position.Z;

        if (!IsDynamicBlocked(navGrid, position.X, previousZ))
        {
            resolvedZ = previousZ;
        }
        else if (!IsDynamicBlocked(navGrid, previousX, position.Z))
        {
            resolvedX = previousX;
        }
        else
        {
            resolvedX = previousX;
            resolvedZ = previousZ;
        }

        // Reports no change when the chosen fallback equals the current point, for example when
        // the previous coordinates already match it.
        if (Math.Abs(resolvedX - position.X) < 0.0001f && Math.Abs(resolvedZ - position.Z) < 0.0001f)
        {
            return false;
        }

        position = new Vector3(resolvedX, position.Y, resolvedZ);
        return true;
    }

    /// <summary>
    /// Only the Blocked state counts; every other cell state is treated as passable.
    /// </summary>
    public static bool IsDynamicBlocked(NavigationGrid navGrid, float worldX, float worldZ)
    {
        var (gridX, gridZ) = navGrid.WorldToGrid(worldX, worldZ);
        CellState state = navGrid.GetCell(gridX, gridZ);
        return state == CellState.Blocked;
    }
}
