using System;
using CombatCore.Animation;

namespace BrileTec.Simulation.AI
{
    /// <summary>
    /// Shared AI movement-speed envelope. The envelope derives from the player's walk
    /// speed; roaming profiles may grant a larger sprint allowance without raising the
    /// absolute cap.
    /// </summary>
    internal static class AiSpeedEnvelope
    {
        /// <summary>Maximum ordinary AI speed, as a ratio of the player walk speed.</summary>
        public const float WalkCapRatio = 1.10f;

        /// <summary>Maximum deliberate roaming sprint, as a ratio of the player walk speed.</summary>
        public const float SprintCapRatio = 1.35f;

        /// <summary>Absolute maximum, as a ratio of the player walk speed.</summary>
        public const float AbsoluteCapRatio = 1.40f;

        /// <summary>Highest authored sustained AI locomotion cap, in world units per second.</summary>
        public const float MaxAuthoredMoveSpeed = 11f;

        /// <summary>The player's default walk speed in world units per second.</summary>
        public static float PlayerWalkWorldSpeed() =>
            CombatTempoTuning.ScaleMovementSpeed(
                PlayerMovementTuning.ResolveBaseMoveSpeed(),
                isSprinting: false);

        /// <summary>Ordinary ceiling, in world units per second.</summary>
        public static float WalkCap() => PlayerWalkWorldSpeed() * WalkCapRatio;

        /// <summary>Roaming sprint ceiling, in world units per second.</summary>
        public static float SprintCap() => PlayerWalkWorldSpeed() * SprintCapRatio;

        /// <summary>Absolute ceiling, in world units per second.</summary>
        public static float AbsoluteCap() => PlayerWalkWorldSpeed() * AbsoluteCapRatio;

        /// <summary>
        /// Bounds a desired speed to the profile's real raw-walk-speed ceiling.
        /// A raw walk speed above the ordinary ceiling scales the target down, and the
        /// result never exceeds the sprint ceiling.
        /// </summary>
        public static float ClampTargetSpeed(float targetSpeed, float rawWalkSpeed)
        {
            // NaN, infinity, zero and negative targets all yield 0.
            if (!float.IsFinite(targetSpeed) || targetSpeed <= 0f)
            {
                return 0f;
            }

            float walkCap = WalkCap();
            // Profiles whose raw walk exceeds the ordinary ceiling are scaled proportionally.
            // Example: with a ceiling of 5.5 and raw 7, the target is multiplied by 5.5/7. A
            // non-positive raw speed skips the scaling.
            if (rawWalkSpeed > walkCap)
            {
                targetSpeed *= walkCap / rawWalkSpeed;
            }

            // The result is capped at the sprint ratio (1.35), below the absolute ratio (1.40).
            return MathF.Min(targetSpeed, SprintCap());
        }
    }
}
