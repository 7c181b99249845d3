/*
 * Turns an emitter spec into a ParticleMotionPlan of spawn jitter, base velocity, velocity spread
 * and size growth. Resolve only reads the spec and never modifies it. It picks a starting jitter,
 * then a switch on MotionPattern raises each component to per-pattern minimums from the nested
 * Tuning constants. Some of those minimums are scaled by the radial bias. ShockwaveVector
 * additionally caps the vertical values. Growth is always the stretch clamped to the pattern's
 * range.
 */
namespace StrideVfxForge.Core;

/// <summary>
/// Derives per-burst particle seeds from the emitter's motion pattern and style values.
/// </summary>
public static class ParticleMotionPolicy {
    /// <summary>
    /// Resolves the emission plan: each motion pattern raises the authored
    /// jitter, velocity and spread to its minimum cloud (scaled by the radial
    /// bias where relevant) and clamps the size growth from the stretch.
    /// </summary>
    public static ParticleMotionPlan Resolve(ParticleEmitterSpec spec) {
        ArgumentNullException.ThrowIfNull(spec);

        // The 0.05 floor keeps a zero or negative RadialBias from cancelling the scaled minimums.
        // For example, a bias of 0 still gives OrbitalCore an XZ jitter minimum of 0.22 * 0.05 =
        // 0.011.
        float radial = MathF.Max(0.05f, spec.RadialBias);
        float stretch = MathF.Max(0.05f, spec.Stretch);
        var velocity = spec.VelocityBase;
        var spread = spec.VelocitySpread;
        // An unset emit shape uses the authored PositionJitter. Any set shape replaces it with the
        // emit radius on every axis, so a radius of 0.8 starts the jitter at (0.8, 0.8, 0.8).
        var jitter = spec.EmitShape == default
            ? spec.PositionJitter
            : new VfxVec3(spec.EmitRadius, spec.EmitRadius, spec.EmitRadius);
        float growth = 1f;

        // Apart from the ShockwaveVector caps, each case only raises values with MathF.Max.
        // Authored values above a minimum pass through unchanged.
        switch (spec.MotionPattern) {
            case ParticleMotionPattern.OrbitalCore: {
                jitter = new VfxVec3(
                    MathF.Max(jitter.X, Tuning.OrbitalJitterXZ * radial),
                    MathF.Max(jitter.Y, Tuning.OrbitalJitterY),
                    MathF.Max(jitter.Z, Tuning.OrbitalJitterXZ * radial));
                spread = new VfxVec3(
                    MathF.Max(spread.X, Tuning.OrbitalSpreadXZ * radial),
                    MathF.Max(spread.Y, Tuning.OrbitalSpreadY),
                    MathF.Max(spread.Z, Tuning.OrbitalSpreadXZ * radial));
                // Only the vertical lift is raised, to at least 0.18. The horizontal velocity
                // stays as authored.
                velocity = new VfxVec3(velocity.X, MathF.Max(velocity.Y, Tuning.OrbitalLiftY), velocity.Z);
                growth = Math.Clamp(stretch, Tuning.OrbitalSizeMin, Tuning.OrbitalSizeMax);
                break;
            }
            case ParticleMotionPattern.RisingSmoke: {
                jitter = new VfxVec3(
                    MathF.Max(jitter.X, Tuning.SmokeJitterXZ * radial),
                    MathF.Max(jitter.Y, Tuning.SmokeJitterY),
                    MathF.Max(jitter.Z, Tuning.SmokeJitterXZ * radial));
                velocity = new VfxVec3(velocity.X, MathF.Max(velocity.Y, Tuning.SmokeLiftY), velocity.Z);
                spread = new VfxVec3(
                    MathF.Max(spread.X, Tuning.SmokeSpreadXZ),
                    MathF.Max(spread.Y, Tuning.SmokeSpreadY),
                    MathF.Max(spread.Z, Tuning.SmokeSpreadXZ));
                growth = Math.Clamp(stretch, Tuning.SmokeSizeMin, Tuning.SmokeSizeMax);
                break;
            }
            // The flame minimums ignore radial bias, so a bias of 3 gives the same 0.08 horizontal
            // jitter as a bias of 1.
            case ParticleMotionPattern.FlameColumn: {
                jitter = new VfxVec3(
                    MathF.Max(jitter.X, Tuning.FlameJitterXZ),
                    MathF.Max(jitter.Y, Tuning.FlameJitterY),
                    MathF.Max(jitter.Z, Tuning.FlameJitterXZ));
                velocity = new VfxVec3(velocity.X, MathF.Max(velocity.Y, Tuning.FlameLiftY), velocity.Z);
                spread = new VfxVec3(
                    MathF.Max(spread.X, Tuning.FlameSpreadXZ),
                    MathF.Max(spread.Y, Tuning.FlameSpreadY),
                    MathF.Max(spread.Z, Tuning.FlameSpreadXZ));
                growth = Math.Clamp(stretch, Tuning.FlameSizeMin, Tuning.FlameSizeMax);
                break;
            }
            case ParticleMotionPattern.DirectionalStreak: {
                jitter = new VfxVec3(
                    MathF.Max(jitter.X, Tuning.StreakJitterX * radial),
                    MathF.Max(jitter.Y, Tuning.StreakJitterY),
                    MathF.Max(jitter.Z, Tuning.StreakJitterZ));
                // Only the X velocity gets a minimum push, 1.7 times the radial bias. With a bias
                // of 1, an authored X velocity of 0.5 becomes 1.7.
                velocity = new VfxVec3(MathF.Max(velocity.X, Tuning.StreakPushX * radial), velocity.Y, velocity.Z);
                spread = new VfxVec3(
                    MathF.Max(spread.X, Tuning.StreakSpreadX),
                    MathF.Max(spread.Y, Tuning.StreakSpreadY),
                    MathF.Max(spread.Z, Tuning.StreakSpreadZ));
                growth = Math.Clamp(stretch, Tuning.StreakSizeMin, Tuning.StreakSizeMax);
                break;
            }
            case ParticleMotionPattern.ShockwaveVector: {
                // The vertical jitter is clamped to 0.02 to 0.08. An authored 0.3 becomes 0.08,
                // and 0 becomes 0.02.
                jitter = new VfxVec3(
                    MathF.Max(jitter.X, Tuning.ShockJitterXZ * radial),
                    MathF.Min(MathF.Max(jitter.Y, Tuning.ShockJitterYMin), Tuning.ShockJitterYMax),
                    MathF.Max(jitter.Z, Tuning.ShockJitterXZ * radial));
                // MathF.Min caps only upward speed at 0.1. A negative authored Y velocity is kept
                // as it is.
                velocity = new VfxVec3(velocity.X, MathF.Min(velocity.Y, Tuning.ShockLiftYMax), velocity.Z);
                spread = new VfxVec3(
                    MathF.Max(spread.X, Tuning.ShockSpreadXZ * radial),
                    MathF.Min(MathF.Max(spread.Y, Tuning.ShockSpreadYMin), Tuning.ShockSpreadYMax),
                    MathF.Max(spread.Z, Tuning.ShockSpreadXZ * radial));
                growth = Math.Clamp(stretch, Tuning.ShockSizeMin, Tuning.ShockSizeMax);
                break;
            }
            // The default branch also receives any pattern value without its own case. It scales
            // the vertical minimums by radial bias as well, and it leaves velocity untouched.
            case ParticleMotionPattern.RadialBurst:
            default: {
                jitter = new VfxVec3(
                    MathF.Max(jitter.X, Tuning.BurstJitterXZ * radial),
                    MathF.Max(jitter.Y, Tuning.BurstJitterY * radial),
                    MathF.Max(jitter.Z, Tuning.BurstJitterXZ * radial));
                spread = new VfxVec3(
                    MathF.Max(spread.X, Tuning.BurstSpreadXZ * radial),
                    MathF.Max(spread.Y, Tuning.BurstSpreadY * radial),
                    MathF.Max(spread.Z, Tuning.BurstSpreadXZ * radial));
                growth = Math.Clamp(stretch, Tuning.BurstSizeMin, Tuning.BurstSizeMax);
                break;
            }
        }

        // Growth always ends within the chosen pattern's [min, max] range. For example, a stretch
        // of 5 under FlameColumn yields 2.
        return new ParticleMotionPlan(jitter, velocity, spread, growth);
    }

    /// <summary>Per-pattern minimum spawn cloud, lift, spread and size growth range.</summary>
    private static class Tuning {
        // OrbitalCore
        public const float OrbitalJitterXZ = 0.22f, OrbitalJitterY = 0.18f;
        public const float OrbitalSpreadXZ = 0.38f, OrbitalSpreadY = 0.28f;
        public const float OrbitalLiftY = 0.18f;
        public const float OrbitalSizeMin = 0.85f, OrbitalSizeMax = 1.6f;

        // RisingSmoke
        public const float SmokeJitterXZ = 0.55f, SmokeJitterY = 0.15f;
        public const float SmokeLiftY = 0.62f;
        public const float SmokeSpreadXZ = 0.42f, SmokeSpreadY = 0.24f;
        public const float SmokeSizeMin = 1f, SmokeSizeMax = 2.2f;

        // DirectionalStreak
        public const float StreakJitterX = 0.22f, StreakJitterY = 0.06f, StreakJitterZ = 0.08f;
        public const float StreakPushX = 1.7f;
        public const float StreakSpreadX = 0.46f, StreakSpreadY = 0.16f, StreakSpreadZ = 0.12f;
        public const float StreakSizeMin = 1f, StreakSizeMax = 2.8f;

        // ShockwaveVector: the vertical jitter and spread are capped to keep the ring flat.
        public const float ShockJitterXZ = 0.85f, ShockJitterYMin = 0.02f, ShockJitterYMax = 0.08f;
        public const float ShockLiftYMax = 0.1f;
        public const float ShockSpreadXZ = 1.25f, ShockSpreadYMin = 0.05f, ShockSpreadYMax = 0.18f;
        public const float ShockSizeMin = 1.2f, ShockSizeMax = 3.2f;

        // RadialBurst
        public const float BurstJitterXZ = 0.18f, BurstJitterY = 0.12f;
        public const float BurstSpreadXZ = 0.95f, BurstSpreadY = 0.75f;
        public const float BurstSizeMin = 0.85f, BurstSizeMax = 2.2f;

        // FlameColumn: narrow spread and tall lift so the column reads as a
        // flickering tongue rather than a rising smoke plume.
        public const float FlameJitterXZ = 0.08f, FlameJitterY = 0.10f;
        /// <summary>
        /// FlameColumn's 0.95 lift and 0.58 vertical spread are above the 0.5 velocity and 0.2
        /// spread of LowFlameEmitter, so Resolve raises both for that recipe.
        /// </summary>
        public const float FlameLiftY = 0.95f;
        public const float FlameSpreadXZ = 0.18f, FlameSpreadY = 0.58f;
        public const float FlameSizeMin = 1f, FlameSizeMax = 2f;
    }
}
