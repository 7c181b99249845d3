using System;
using System.Numerics;

namespace BrileTec.Simulation.AI
{
    public static class PersonalSpacePolicy
    {
        /// <summary>Constant visual-gap overhang; the stop-distance rule adds no reach term.</summary>
        public const float Padding = 0.22f;

        public const float MaximumAdjustmentSpeed = 0.65f;

        public static Vector2 Force(
            int actorId,
            int otherId,
            Vector2 difference,
            float radius,
            float otherRadius,
            bool currentOpponent,
            out float deficit)
        {
            float distance = difference.Length();
            // Radii below 0.01 are raised to 0.01, so zero-size bodies still repel.
            float surfaceGap = MathF.Max(.01f, radius) + MathF.Max(.01f, otherRadius);
            // Approach may enter only to radius_a + radius_b; every other body sees
            // that same pair center distance plus the constant visual-gap overhang.
            float standoff = surfaceGap + (currentOpponent ? 0f : Padding);
            deficit = MathF.Max(0f, standoff - distance);
            if (deficit <= 0f)
            {
                return Vector2.Zero;
            }

            Vector2 normal;
            if (distance > .0001f)
            {
                normal = difference / distance;
            }
            else
            {
                // Coincident centres get an axis that depends only on the unordered pair. The sign
                // flip makes the two agents push in opposite directions.
                int first = Math.Min(actorId, otherId);
                int second = Math.Max(actorId, otherId);
                normal = (((first * 397) ^ second) & 1) == 0 ? Vector2.UnitX : Vector2.UnitY;
                if (actorId > otherId)
                {
                    normal = -normal;
                }
            }

            // Force is applied maximally at zero distance and fades to zero at the
            // standoff; actorId and otherId fix every otherwise-ambiguous order.
            float divisor = MathF.Max(Padding, surfaceGap * .5f);
            // Full strength is reached once the deficit reaches the divisor. Example: radii 0.5 at
            // distance 1.0 with padding gives a deficit of 0.22, a divisor of 0.5 and a depth of
            // 0.44.
            float depthMagnitude = Math.Clamp(deficit / divisor, 0f, 1f);
            float otherMass = otherRadius * otherRadius;
            // A larger other body pushes harder. With equal radii the weight is 0.5, so the gain
            // of 2 makes the force equal the depth.
            float pairWeight = otherMass / MathF.Max(.0001f, radius * radius + otherMass);
            float responseGain = 2f;
            return normal * depthMagnitude * (pairWeight * responseGain);
        }
    }
}
