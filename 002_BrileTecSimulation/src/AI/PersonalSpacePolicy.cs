/*
 * Computes how hard one body is pushed away from another when their radii plus padding overlap,
 * dropping the padding against the current opponent. Bodies that are already far enough apart get
 * a zero push and a zero deficit.
 */
using System.Numerics;

namespace BrileTec.Simulation.AI;

/// <summary>
/// Deterministic local separation between two bodies.
/// </summary>
public static class PersonalSpacePolicy
{
    public const float Padding = 0.22f;
    public const float MarchingPadding = 0.35f;
    public const float CalmPadding = 0.55f;
    public const float MaximumAdjustmentSpeed = 0.65f;

    public static Vector2 Force(
        int actorId,
        int otherId,
        Vector2 difference,
        float radius,
        float otherRadius,
        bool currentOpponent,
        out float deficit,
        float padding = Padding)
    {
        float distance = difference.Length();
        float required = Math.Max(0.01f, radius) + Math.Max(0.01f, otherRadius);
        float target = required + (currentOpponent ? 0f : Math.Max(0f, padding));
        // Radii 0.5 and 0.5 with padding 0.22 at distance 0.9 give a target of 1.22 and a deficit
        // of 0.32.
        deficit = Math.Max(0f, target - distance);
        if (deficit <= 0f)
            return Vector2.Zero;

        Vector2 direction;
        if (distance > 0.0001f)
            direction = difference / distance;
        else
        {
            // Coincident bodies pick an axis from the ordered id pair so both agree, and the
            // higher id flips it so they separate in opposite directions.
            int low = Math.Min(actorId, otherId), high = Math.Max(actorId, otherId);
            direction = ((low * 397 ^ high) & 1) == 0 ? Vector2.UnitX : Vector2.UnitY;
            if (actorId > otherId) direction = -direction;
        }

        // Equal radii give share 1. Continuing the example, 0.32 / max(0.22, 0.5) = 0.64, so the
        // push has length 0.64.
        float otherMass = otherRadius * otherRadius;
        float share = otherMass / MathF.Max(0.0001f, radius * radius + otherMass);
        return direction * Math.Clamp(deficit / MathF.Max(Padding, required * 0.5f), 0f, 1f) * (share * 2f);
    }
}
