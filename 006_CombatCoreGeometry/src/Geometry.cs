using System;
using System.Numerics;

namespace CombatCore.Geometry;

public readonly record struct WeightedGroupMember(Vector2 Position, float Power);

public readonly record struct WeightedGroupSummary(Vector2 Center, float TotalPower, float Spread, int Count);

public static class WeightedGroupGeometry
{
    /// <summary>
    /// Invalid members are skipped. The centre is the power-weighted mean position and the spread
    /// the power-weighted root-mean-square distance from it; for example, power 1 at (0,0) and
    /// power 3 at (4,0) give centre (3,0), spread 1.73 and total power 4. A group with no valid
    /// member is refused.
    /// </summary>
    public static bool TrySummarize(ReadOnlySpan<WeightedGroupMember> members, out WeightedGroupSummary summary)
    {
        summary = default;
        double totalPower = 0d, sumX = 0d, sumY = 0d;
        int count = 0;
        foreach (ref readonly var member in members)
        {
            if (!IsValid(member))
            {
                continue;
            }

            totalPower += member.Power;
            sumX += (double)member.Position.X * member.Power;
            sumY += (double)member.Position.Y * member.Power;
            count++;
        }

        if (count == 0 || !double.IsFinite(totalPower))
        {
            return false;
        }

        double centerX = sumX / totalPower;
        double centerY = sumY / totalPower;
        double weightedSquares = 0d;
        foreach (ref readonly var member in members)
        {
            if (!IsValid(member))
            {
                continue;
            }

            double dx = member.Position.X - centerX;
            double dy = member.Position.Y - centerY;
            weightedSquares += (dx * dx + dy * dy) * member.Power;
        }

        summary = new WeightedGroupSummary(
            new Vector2((float)centerX, (float)centerY),
            (float)totalPower,
            (float)Math.Sqrt(weightedSquares / totalPower),
            count);
        return true;
    }

    private static bool IsValid(in WeightedGroupMember member)
    {
        // Members with zero, negative or non-finite power, or non-finite positions, count as
        // invalid.
        return float.IsFinite(member.Power) && member.Power > 0f
            && float.IsFinite(member.Position.X) && float.IsFinite(member.Position.Y);
    }
}

public readonly record struct BallisticTrajectory(Vector3 Origin, Vector3 InitialVelocity, float Gravity)
{
    public Vector3 PositionAt(float seconds)
    {
        return Origin + InitialVelocity * seconds - Vector3.UnitY * (0.5f * Gravity * seconds * seconds);
    }

    public Vector3 VelocityAt(float seconds)
    {
        return InitialVelocity - Vector3.UnitY * (Gravity * seconds);
    }

    public static bool TryCreate(
        Vector3 origin,
        Vector3 target,
        float horizontalSpeed,
        float gravity,
        float maximumFlightSeconds,
        out BallisticTrajectory trajectory,
        out float flightSeconds)
    {
        trajectory = default;
        flightSeconds = 0f;
        if (!IsFinite(origin) || !IsFinite(target) || !float.IsFinite(horizontalSpeed) || horizontalSpeed <= 0f ||
            !float.IsFinite(gravity) || gravity <= 0f || !float.IsFinite(maximumFlightSeconds) || maximumFlightSeconds <= 0f)
        {
            return false;
        }

        // Work in double so the distance, time and division keep precision before narrowing to
        // float.
        var deltaX = (double)target.X - origin.X;
        var deltaZ = (double)target.Z - origin.Z;
        var horizontalDistance = Math.Sqrt(deltaX * deltaX + deltaZ * deltaZ);
        var time = horizontalDistance / horizontalSpeed;
        // Near-zero horizontal distance is refused because dividing by the tiny time would give
        // huge speeds; a target straight above or below can never be planned.
        if (time < 0.0001 || time > maximumFlightSeconds)
        {
            return false;
        }

        var initialVelocity = new Vector3(
            (float)(deltaX / time),
            (float)((target.Y - (double)origin.Y) / time + 0.5 * gravity * time),
            (float)(deltaZ / time));
        if (!IsFinite(initialVelocity))
        {
            return false;
        }

        var candidate = new BallisticTrajectory(origin, initialVelocity, gravity);
        // Each component can be finite while the float sum at arrival still overflows, so the end
        // point is checked too.
        if (!IsFinite(candidate.PositionAt((float)time)))
        {
            return false;
        }

        flightSeconds = (float)time;
        trajectory = candidate;
        return true;
    }

    public float ChordDeviation(float stepSeconds)
    {
        // The largest gap between the parabola and the straight chord over a step is at its
        // midpoint, g·t²/8; for example, g = 9.8 and a 0.5 s step give about 0.31.
        return Gravity * stepSeconds * stepSeconds * 0.125f;
    }

    private static bool IsFinite(Vector3 value)
    {
        return float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);
    }
}

public static class MeleeTelegraphGeometry
{
    /// <summary>
    /// The capsule's core segment runs from Start to End along Direction; Radius is half the
    /// width, so the rounded ends reach Radius beyond both points.
    /// </summary>
    public readonly record struct CapsuleFootprint(
        Vector2 Start,
        Vector2 End,
        Vector2 Center,
        Vector2 Direction,
        float Offset,
        float Radius,
        float SegmentLength,
        float TotalLength,
        float Yaw,
        float LateralOffset);

    /// <summary>
    /// The segment starts offset ahead of the origin and lateralOffset to the right of the
    /// direction (negative moves it left) and runs length forward. Yaw uses Atan2(X, Y), so +Y is
    /// 0. For example, origin (0,0), direction (0,1), offset 0.5, length 2 and width 1 give a
    /// segment from (0,0.5) to (0,2.5), radius 0.5 and total length 3.
    /// </summary>
    public static CapsuleFootprint CreateCapsule(
        Vector2 origin,
        Vector2 direction,
        float offset,
        float length,
        float width,
        float lateralOffset)
    {
        var forward = NormalizeDirection(direction);
        var lateralAxis = new Vector2(forward.Y, -forward.X);
        var start = origin + forward * offset + lateralAxis * lateralOffset;
        var end = start + forward * length;
        float radius = width * 0.5f;
        return new CapsuleFootprint(
            start,
            end,
            (start + end) * 0.5f,
            forward,
            offset,
            radius,
            length,
            length + radius * 2f,
            MathF.Atan2(forward.X, forward.Y),
            lateralOffset);
    }

    /// <summary>
    /// A near-zero or non-finite direction gives zero, which callers test for to pick their own
    /// fallback.
    /// </summary>
    public static Vector2 NormalizeDirection(Vector2 direction)
    {
        float lengthSquared = direction.LengthSquared();
        if (!float.IsFinite(lengthSquared) || lengthSquared < 0.0001f)
        {
            return Vector2.Zero;
        }

        return direction / MathF.Sqrt(lengthSquared);
    }
}

public static class MeleeGeometry
{
    /// <summary>
    /// The target circle, shrunk or grown by targetRadiusFactor and widened by hitPadding, hits
    /// when it touches the capsule of <see cref="MeleeTelegraphGeometry.CreateCapsule"/>. The
    /// reach straight ahead is therefore offset + length + width/2 + radius·factor + padding.
    /// </summary>
    public static bool CapsuleOverlapsCircle(
        Vector2 attackerPos,
        Vector2 direction,
        Vector2 targetPos,
        float targetRadius,
        float slashOffset,
        float slashLength,
        float slashWidth,
        float lateralOffset,
        float targetRadiusFactor,
        float hitPadding)
    {
        var capsule = MeleeTelegraphGeometry.CreateCapsule(
            attackerPos, direction, slashOffset, slashLength, slashWidth, lateralOffset);
        float limit = capsule.Radius + MathF.Max(0f, targetRadius) * targetRadiusFactor + hitPadding;
        if (!float.IsFinite(limit) || limit < 0f)
        {
            return false;
        }

        var segment = capsule.End - capsule.Start;
        float segmentLengthSquared = segment.LengthSquared();
        // The closest point on the segment is the start when the segment has no length.
        float along = segmentLengthSquared > 0f
            ? Math.Clamp(Vector2.Dot(targetPos - capsule.Start, segment) / segmentLengthSquared, 0f, 1f)
            : 0f;
        var closest = capsule.Start + segment * along;
        return Vector2.DistanceSquared(targetPos, closest) <= limit * limit;
    }
}
