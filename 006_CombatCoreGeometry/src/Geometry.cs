using System;
using System.Numerics;

namespace CombatCore.Geometry;

public readonly record struct WeightedGroupMember(Vector2 Position, float Power);

public readonly record struct WeightedGroupSummary(Vector2 Center, float TotalPower, float Spread, int Count);

public static class WeightedGroupGeometry
{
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
