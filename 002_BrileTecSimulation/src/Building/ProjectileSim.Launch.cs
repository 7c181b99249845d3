/*
 * Stateless helpers that turn shooter state and authored shot values into launch height, spawn
 * point, velocity and tick counts. The same descent speed drives both the initial vertical
 * velocity and the settle-tick count. Note that ComputeVelocity compares against a cruise height
 * passed in by the caller, while ResolveMuzzleSettleTicks uses a fixed 1.15.
 */
using System;
using System.Numerics;
using BrileTec.Shared.Physics;

namespace BrileTec.Simulation.Building;

public static class ProjectileLaunchMath
{
    public const float ArrowFlightSpeedMultiplier = 1.3f;
    public const float MuzzleForwardOffset = 0.6f;

    /// <summary>
    /// Arrows are sped up by shortening flight time: ticks are divided by 1.3 and rounded up, never
    /// below 1. For example, 10 authored ticks give 8, and 0 or less gives 0.
    /// </summary>
    public static int ResolveArrowFlightTicks(float authoredTicks)
    {
        return authoredTicks <= 0f
            ? 0
            : Math.Max(1, (int)MathF.Ceiling(authoredTicks / ArrowFlightSpeedMultiplier));
    }

    /// <summary>
    /// Base muzzle height is 3.05 plus any upward jump, 0.35 lower when crouching, floored at 0.2;
    /// standing without a jump gives 3.05, crouching gives 2.7.
    /// </summary>
    public static float ResolvePlayerLaunchHeight(float jumpHeight, bool isCrouching)
    {
        float launchHeight = 3.05f + MathF.Max(0f, jumpHeight);
        if (isCrouching) launchHeight -= 0.35f;
        return MathF.Max(0.2f, launchHeight);
    }

    /// <summary>
    /// Muzzle height of a humanoid shooter: the standing launch height, lowered as far as the
    /// crouch has ramped (fully when crouching and no ramp is given), scaled by the body (the
    /// presentation scale when given, else the entity's hashed scale times its archetype's body
    /// scale), plus the jump lift.
    /// </summary>
    public static float ResolveHumanoidLaunchHeight(
        int entityId,
        byte archetypeId,
        float jumpHeight,
        bool isCrouching,
        float? presentationScale = null,
        float? crouchRampFactor = null)
    {
        float scale = presentationScale ?? ActorPresentationScale.Humanoid(entityId, archetypeId);
        float crouch = Math.Clamp(crouchRampFactor ?? (isCrouching ? 1f : 0f), 0f, 1f);
        // Only the standing height and the crouch drop are scaled, while the jump lift is added
        // unscaled. For example, scale 1.2 at half crouch gives 2.875 × 1.2 = 3.45 before the
        // jump.
        float launchHeight = (3.05f - 0.35f * crouch) * scale + MathF.Max(0f, jumpHeight);
        return MathF.Max(0.2f, launchHeight);
    }

    /// <summary>
    /// 1.9 / 1.3, about 1.46 units per second.
    /// </summary>
    public static float ResolveDescentSpeed()
        => 1.9f / MathF.Max(0.01f, ArrowFlightSpeedMultiplier);

    /// <summary>
    /// Ticks needed to fall from the launch height to the fixed cruise height 1.15; launching from
    /// 3.05 descends 1.9 units in about 1.3 s, roughly 65 ticks at 50 per second.
    /// </summary>
    public static int ResolveMuzzleSettleTicks(
        float launchHeight,
        int tickRate = 50,
        float flightSpeedMultiplier = 1f)
    {
        const float EnemyCruiseHeight = 1.15f;
        float descentDistance = launchHeight - EnemyCruiseHeight;
        if (descentDistance <= 0.0001f) return 0;

        float descentTime = descentDistance /
            MathF.Max(0.01f, ResolveDescentSpeed() * flightSpeedMultiplier);
        return Math.Max(1, (int)MathF.Ceiling(descentTime * tickRate));
    }

    public static Vector3 ComputeSpawnPosition(
        float shooterX,
        float shooterZ,
        Vector2 planarDir,
        float launchHeight)
    {
        return new Vector3(
            shooterX + planarDir.X * MuzzleForwardOffset,
            launchHeight,
            shooterZ + planarDir.Y * MuzzleForwardOffset);
    }

    public static Vector3 ComputeVelocity(
        Vector2 planarDir,
        float speed,
        float spawnHeight,
        float cruiseHeight)
    {
        // The projectile descends only when spawned above cruise height, at the base descent speed
        // with no extra multiplier. planarDir is used as given, so its length scales the planar
        // speed.
        float verticalVelocity = spawnHeight - cruiseHeight > 0.0001f
            ? -ResolveDescentSpeed()
            : 0f;

        return new Vector3(planarDir.X * speed, verticalVelocity, planarDir.Y * speed);
    }
}
