using System.Numerics;

namespace StrideVfxForge.Core.Motion;

/// <summary>
/// Validates and evaluates <see cref="MotionPathSpec"/> paths. Time is path seconds; the
/// normalized progress u is time / recipe Duration (wrapped when the recipe loops, clamped
/// otherwise) and is shaped by the path's Ease.
/// <list type="bullet">
/// <item>Parametric: Start + Offset·u + ControlOffset·4u(1−u), plus the parametric law around
/// Axis, windowed by sin(πu) on a non-looping path so both endpoints are met exactly.</item>
/// <item>Waypoints: the timed waypoints, eased per segment, holding the ends.</item>
/// <item>Ballistic: Start + InitialVelocity·t + ½·Gravity·t², optionally bouncing on GroundHeight
/// with BounceRestitution up to MaxTimedBounces times.</item>
/// <item>Collection: a quadratic arc from Start to the live anchor (plus Offset), lifted by
/// ControlOffset: the body is collected by the anchor.</item>
/// </list>
/// Additive motions are summed on top (faded by sin(πu) when FadeAdditiveAtEndpoints). A
/// RelativeToAnchor path is then carried by the anchor pose. Rotation is the recipe's
/// LocalRotation spun by SpinRadiansPerSecond.
/// </summary>
public static class MotionPaths
{
    private const float VelocityStep = 1e-3f;

    public static void Validate(MotionPathSpec path)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(path.Waypoints);
        ArgumentNullException.ThrowIfNull(path.AdditiveMotion);
        if (!Enum.IsDefined(path.Kind) || !Enum.IsDefined(path.Parametric) || !Enum.IsDefined(path.Ease) ||
            !MotionMath.IsFinite(path.Start) || !MotionMath.IsFinite(path.Offset) || !MotionMath.IsFinite(path.ControlOffset) ||
            !MotionMath.IsFinite(path.InitialVelocity) || !MotionMath.IsFinite(path.Gravity) || !MotionMath.IsFinite(path.Axis) ||
            !MotionMath.IsFinite(path.Amplitude) ||
            !float.IsFinite(path.FrequencyHz) || path.FrequencyHz < 0 || !float.IsFinite(path.FrequencyRatio) ||
            !float.IsFinite(path.Phase) || !float.IsFinite(path.RadialGrowth) || !float.IsFinite(path.AxialRise) ||
            !float.IsFinite(path.GroundHeight) || !float.IsFinite(path.BounceRestitution) ||
            path.BounceRestitution is < 0 or > 1 || path.MaxTimedBounces < 0)
            throw new ArgumentException("Invalid motion path settings.", nameof(path));

        var previous = 0f;
        foreach (var waypoint in path.Waypoints)
        {
            if (waypoint is null || !float.IsFinite(waypoint.Time) || waypoint.Time < previous || !MotionMath.IsFinite(waypoint.Position))
                throw new ArgumentException("Waypoints need finite positions and non-decreasing, non-negative times.", nameof(path));
            previous = waypoint.Time;
        }

        if (path.Kind == MotionPathKind.Waypoints && path.Waypoints.Count == 0)
            throw new ArgumentException("A waypoint path needs at least one waypoint.", nameof(path));

        foreach (var additive in path.AdditiveMotion)
        {
            if (additive is null || !float.IsFinite(additive.Amplitude) || additive.Amplitude < 0 ||
                !float.IsFinite(additive.FrequencyHz) || additive.FrequencyHz < 0)
                throw new ArgumentException("Additive motions need finite, non-negative amplitude and frequency.", nameof(path));
        }
    }

    public static MotionPathSample Evaluate(MotionRecipe recipe, float time, MotionAnchorPose anchor)
    {
        ArgumentNullException.ThrowIfNull(recipe);
        ArgumentNullException.ThrowIfNull(anchor);
        var path = recipe.Path;
        time = MathF.Max(0f, time);

        // Velocity is the symmetric difference of the path inside its time window; a finished
        // non-looping path holds still.
        var position = PathPosition(recipe, time, anchor, 0f);
        Vector3 velocity;
        if (!recipe.Loop && time >= recipe.Duration)
        {
            velocity = path.Kind == MotionPathKind.Collection || path.RelativeToAnchor ? anchor.LinearVelocity : Vector3.Zero;
        }
        else
        {
            var before = MathF.Max(0f, time - VelocityStep);
            var after = recipe.Loop ? time + VelocityStep : MathF.Min(recipe.Duration, time + VelocityStep);
            velocity = (PathPosition(recipe, after, anchor, after - time) - PathPosition(recipe, before, anchor, before - time)) / MathF.Max(1e-6f, after - before);
        }

        var carrier = path.RelativeToAnchor ? anchor.Rotation : Quaternion.Identity;
        var rotation = Quaternion.Normalize(carrier * recipe.LocalRotation * MotionMath.Spin(recipe.SpinRadiansPerSecond, time));
        var angular = Vector3.Transform(recipe.SpinRadiansPerSecond, carrier) + (path.RelativeToAnchor ? anchor.AngularVelocity : Vector3.Zero);
        return new MotionPathSample(position, velocity, rotation, angular);
    }

    /// <summary>
    /// World position at <paramref name="time"/>; <paramref name="anchorLead"/> extrapolates the
    /// anchor by its own velocity, so the velocity difference includes the anchor's motion.
    /// </summary>
    private static Vector3 PathPosition(MotionRecipe recipe, float time, MotionAnchorPose anchor, float anchorLead)
    {
        var path = recipe.Path;
        var duration = MathF.Max(1e-4f, recipe.Duration);
        var progress = recipe.Loop ? time / duration % 1f : Math.Clamp(time / duration, 0f, 1f);
        var eased = VfxMath.Ease(path.Ease, progress);
        var window = MathF.Sin(MathF.PI * progress);
        var anchorPosition = anchor.Position + anchor.LinearVelocity * anchorLead;

        var local = path.Kind switch
        {
            MotionPathKind.Waypoints => SampleWaypoints(path, recipe.Loop ? time % MathF.Max(1e-4f, path.Waypoints[^1].Time) : time),
            MotionPathKind.Ballistic => SampleBallistic(path, time),
            MotionPathKind.Collection => Arc(path.Start, anchorPosition + path.Offset, path.ControlOffset, eased),
            _ => Arc(path.Start, path.Start + path.Offset, path.ControlOffset, eased)
                 + ToNumerics(VfxParametricMath.Evaluate(path.Parametric, time, 0f, VfxShapeSampling.BasisFromAxis(ToVfx(path.Axis)),
                     path.Amplitude.X, path.Amplitude.Y, path.Amplitude.Z, path.FrequencyHz, path.FrequencyRatio, path.Phase,
                     path.RadialGrowth, path.AxialRise)) * (recipe.Loop ? 1f : window),
        };

        var additiveWeight = path.FadeAdditiveAtEndpoints ? window : 1f;
        foreach (var additive in path.AdditiveMotion)
            local += ToNumerics(VfxParametricMath.Evaluate(additive, time, 0f, VfxShapeSampling.BasisFromAxis(additive.Axis))) * additiveWeight;

        if (path.Kind == MotionPathKind.Collection || !path.RelativeToAnchor) return local;
        return anchorPosition + Vector3.Transform(local, anchor.Rotation);
    }

    /// <summary>Quadratic arc from start to end whose middle is lifted by the control offset.</summary>
    private static Vector3 Arc(Vector3 start, Vector3 end, Vector3 control, float u) =>
        Vector3.Lerp(start, end, u) + control * (4f * u * (1f - u));

    private static Vector3 SampleWaypoints(MotionPathSpec path, float time)
    {
        var points = path.Waypoints;
        if (time <= points[0].Time) return points[0].Position;
        for (int i = 1; i < points.Count; i++)
        {
            if (time <= points[i].Time)
            {
                var span = points[i].Time - points[i - 1].Time;
                var local = span <= 0f ? 1f : (time - points[i - 1].Time) / span;
                return Vector3.Lerp(points[i - 1].Position, points[i].Position, VfxMath.Ease(path.Ease, local));
            }
        }

        return points[^1].Position;
    }

    private static Vector3 SampleBallistic(MotionPathSpec path, float time)
    {
        var position = path.Start;
        var velocity = path.InitialVelocity;
        var gravity = path.Gravity;
        var remaining = time;
        var bounces = 0;
        while (path.TimedBounce && remaining > 0f && gravity.Y < 0f)
        {
            // Time until the body falls back to the ground plane: the positive root of
            // y + vy·t + ½·g·t² = ground.
            var height = position.Y - path.GroundHeight;
            var discriminant = velocity.Y * velocity.Y - 2f * gravity.Y * height;
            if (discriminant < 0f) break;
            var hit = (-velocity.Y - MathF.Sqrt(discriminant)) / gravity.Y;
            if (hit <= 1e-5f || hit > remaining) break;
            position += velocity * hit + 0.5f * gravity * hit * hit;
            position.Y = path.GroundHeight;
            remaining -= hit;
            if (++bounces > path.MaxTimedBounces)
            {
                // Out of bounces: the body rests on the ground and slides on.
                return position + new Vector3(velocity.X, 0f, velocity.Z) * remaining;
            }

            velocity = new Vector3(velocity.X, -(velocity.Y + gravity.Y * hit) * path.BounceRestitution, velocity.Z);
        }

        return position + velocity * remaining + 0.5f * gravity * remaining * remaining;
    }

    private static Vector3 ToNumerics(VfxVec3 value) => new(value.X, value.Y, value.Z);
    private static VfxVec3 ToVfx(Vector3 value) => new(value.X, value.Y, value.Z);
}
