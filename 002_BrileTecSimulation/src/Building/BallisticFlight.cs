/*
 * Checks whether a projectile under constant gravity gets to a point without hitting walls or
 * terrain. Step advances a BallisticTrajectory. IsClear chains Step over short intervals and
 * passes each straight segment to TrySweep. TrySweep tests that chord against the arena walls and
 * against the terrain height from Ground, padded so the curved arc between the endpoints stays
 * inside the tested volume.
 */
using System.Numerics;
using CombatCore.Geometry;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Building;

public static class BallisticFlight
{
    public const float SalvoGravity = 18f;
    public const float SalvoHorizontalSpeed = 11f;
    public const float MaximumFlightSeconds = 4f;

    /// <summary>
    /// Builds a fresh trajectory from the current state on each call, so repeated calls chain short
    /// intervals rather than evaluating one long arc.
    /// </summary>
    public static Vector3 Step(Vector3 position, ref Vector3 velocity, float gravity, float seconds)
    {
        var flight = new BallisticTrajectory(position, velocity, gravity);
        velocity = flight.VelocityAt(seconds);
        return flight.PositionAt(seconds);
    }

    public static bool TrySweep(SimulationContext context, Vector3 from, Vector3 to, float radius,
        float gravity, float seconds, out ProjectileObstacleHit hit)
    {
        const float StepPrecision = 0.2f;
        // Under gravity g, a parabola sags at most g·t²/8 from the chord joining its ends over t
        // seconds, so this padding covers the true arc. For g 18 and t 0.02 the extra padding is
        // 0.0009.
        var radialPadding = radius + gravity * seconds * seconds * 0.125f;
        hit = default;
        var found = context.ArenaLayout is { } walls &&
            WallCollisionHelper.TryIntersectProjectileObstacle(walls, from, to, radialPadding, out hit);
        var wallBoundary = found ? hit.EntryT : float.MaxValue;
        // Probes sit at most 0.2 apart along the chord, with at least one step. A chord of length
        // 1.0 gives 5 steps, with probes at scales 0, 0.2, … 1.0.
        var steps = Math.Max(1, (int)MathF.Ceiling(Vector3.Distance(from, to) / StepPrecision));
        var lastVisibleScale = 0f;
        for (var step = 0; step <= steps; step++)
        {
            var scale = step / (float)steps;
            if (scale > wallBoundary)
            {
                break;
            }
            var probe = Vector3.Lerp(from, to, scale);
            if (probe.Y - radialPadding <= Ground(context, probe.X, probe.Z))
            {
                // Bisects between the last probe above ground and the first probe at or below it.
                // Ten halvings shrink a 0.2 step to about 0.0002. If the first probe is already
                // under ground, both bounds are 0 and the hit is at the start.
                var lowVisibleScale = lastVisibleScale;
                var highGroundScale = scale;
                for (var refinement = 0;
                     refinement < 10 && highGroundScale > lowVisibleScale;
                     refinement++)
                {
                    var midpoint = (lowVisibleScale + highGroundScale) * 0.5f;
                    var candidate = Vector3.Lerp(from, to, midpoint);
                    if (candidate.Y - radialPadding <= Ground(context, candidate.X, candidate.Z))
                    {
                        highGroundScale = midpoint;
                    }
                    else
                    {
                        lowVisibleScale = midpoint;
                    }
                }

                // A ground contact at or past the wall entry loses to the wall, so the wall hit
                // stays in hit and found stays true.
                if (highGroundScale >= wallBoundary)
                {
                    break;
                }
                var ground = Vector3.Lerp(from, to, highGroundScale);
                ground.Y = Ground(context, ground.X, ground.Z);
                hit = new ProjectileObstacleHit(highGroundScale, ground, Vector3.UnitY,
                    ProjectileObstacleHit.RoofFromBelow);
                found = true;
                break;
            }
            lastVisibleScale = scale;
        }
        return found;
    }

    public static bool IsClear(SimulationContext context, BallisticTrajectory flight, float seconds, float radius)
    {
        const float StepSeconds = 0.02f;
        var origin = flight.Origin;
        var velocity = flight.InitialVelocity;
        var remaining = seconds;
        // The small threshold ends the loop despite float rounding: 0.05 seconds runs as 0.02,
        // 0.02 and 0.01. The method returns false at the first blocked segment.
        while (remaining > 1e-5f)
        {
            var interval = MathF.Min(StepSeconds, remaining);
            var next = Step(origin, ref velocity, flight.Gravity, interval);
            if (TrySweep(context, origin, next, radius, flight.Gravity, interval, out _))
            {
                return false;
            }
            origin = next;
            remaining -= interval;
        }
        return true;
    }

    /// <summary>
    /// Without a multi-arena layout the ground is flat at height 0.
    /// </summary>
    public static float Ground(SimulationContext context, float x, float z)
        => context.MultiArena is { } arenas ? TerrainHeight.Sample(arenas, arenas.GetArenaIndex(x, z), x, z) : 0f;
}
