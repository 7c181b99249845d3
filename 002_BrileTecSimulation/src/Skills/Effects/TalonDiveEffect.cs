/*
 * Starts a diving strike for a skill cast. It picks a target, steers the player toward it while
 * airborne, sets up a plunge of ascent, apex hold and descent, and starts a Plunge attack whose
 * windup lasts the whole flight. Target choice falls back from the locked target to the nearest
 * hostile around the touched ground, then to the ground point itself.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using CombatCore.Damage;
using CombatCore.Status;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Diplomacy;
using BrileTec.Simulation.Systems;

namespace BrileTec.Simulation.Skills.Effects;

public sealed class TalonDiveEffect : ISkillEffect
{
        /// <summary>
        /// Handed to the attack as its plunge radius override.
        /// </summary>
        internal const float LandingRadius = 1.6f;
        /// <summary>
        /// Search radius used when the cast tuning gives none.
        /// </summary>
        internal const float DefaultAcquireRadius = 4f;

        public void Execute(PlayerState player, SkillDefinition skill, in SkillCastInfo cast, int currentTick, SkillEffectContext ctx)
        {
            var attackSystem = ctx.AttackSystem;
            // With no attack system the cast does nothing at all: no target lock and no plunge.
            if (attackSystem is null)
                return;

            var touchedGround = new Vector2(cast.TargetCenterX, cast.TargetCenterZ);
            var targetEntityId = cast.LockedTargetId;
            if (!ctx.TryGetHostilePosition(player, targetEntityId, out var targetPosition) &&
                !ctx.TryAcquireNearestHostile(
                    player,
                    touchedGround,
                    ResolveAcquireRadius(cast.Tuning),
                    out targetEntityId,
                    out targetPosition))
            {
                // Neither search found a target, so 0 marks no lock and the dive aims at the
                // touched ground.
                targetEntityId = 0;
                targetPosition = touchedGround;
            }

            player.DiveLockTargetId = targetEntityId;
            // Only a dive with a real target is listed among the active dives.
            if (targetEntityId > 0)
                ctx.ActiveDivePlayerIds.Add(player.PlayerId);
            // Bias horizontal motion toward the target while airborne.
            player.HasPlungeSteerTarget = true;
            player.PlungeSteerTargetX = targetPosition.X;
            player.PlungeSteerTargetY = targetPosition.Y;
            // Clamped to 1..3, so a tuning of 5 gives 3 and a tuning of 0.5 gives 1.
            player.DiveAirControlMultiplier = Math.Clamp(
                PlayerJumpTuning.DiveAirControlMultiplier,
                1f,
                3f);
            var descentTicks = Math.Max(1, PlayerJumpTuning.DiveDropTicks);
            var ascentTicks = Math.Max(1, PlayerJumpTuning.DiveAscentTicks);
            // Ascent and descent last at least one tick, while the apex hold may be zero.
            var apexHoldTicks = Math.Max(0, PlayerJumpTuning.DiveApexHoldTicks);

            // Three-phase timeline: ascent, apex hold, then descent.
            player.BeginPlunge(
                descentTicks,
                Math.Max(0.1f, PlayerJumpTuning.DiveHeight));
            // Ascent fields are set after BeginPlunge, which receives only the descent ticks and
            // the dive height.
            player.DiveAscentTicks = ascentTicks;
            player.DiveAscentTotalTicks = ascentTicks;
            player.PlungeApexHoldTicks = apexHoldTicks;
            player.PlungeTriggered = true;
            player.PlungePending = false;

            var facing = ResolveFacing(player, targetPosition, cast);
            attackSystem.BeginPlayerAttack(
                player,
                facing,
                AttackStyleId.Plunge);
            // The phase is edited on the value read after BeginPlayerAttack and assigned back to
            // the player at the end. Windup covers the whole flight: for example, 6 ascent + 2
            // hold + 8 descent gives 16 ticks.
            var attackPhase = player.AttackPhase;
            // Windup spans ascent, apex hold and descent.
            attackPhase.WindupTicks = Math.Max(
                1,
                ascentTicks + apexHoldTicks + descentTicks);
            attackPhase.StrikeTicks = Math.Max(
                1,
                PlayerJumpTuning.PlungeStrikeTicks);
            attackPhase.RecoveryTicks = Math.Max(
                1,
                PlayerJumpTuning.PlungeRecoveryTicks);
            attackPhase.PlungeDamageMultiplier = 1f;
            // Never below 1. Output 1.5 at power 2 gives 3, output 0.5 at power 1 gives 1, and a
            // negative output counts as 0.
            attackPhase.PlungeSkillOutputMultiplier = MathF.Max(
                1f,
                MathF.Max(0f, cast.Tuning.DamageOutputMultiplier) * cast.Tuning.Power);
            attackPhase.PlungeSourceSkillId = skill.Id;
            attackPhase.PlungeRadiusOverride = LandingRadius;
            player.AttackPhase = attackPhase;
            player.SeismicCharge = default;
        }

        /// <summary>
        /// Uses the tuning radius when it is above 0.01, else DefaultAcquireRadius, so a radius of
        /// 0 searches 4 units.
        /// </summary>
        internal static float ResolveAcquireRadius(in ResolvedSkillCastTuning tuning) =>
            tuning.Radius > 0.01f
                ? tuning.Radius
                : DefaultAcquireRadius;

        private static Vector2 ResolveFacing(
            PlayerState player,
            Vector2 targetPosition,
            in SkillCastInfo cast)
        {
            var facing = new Vector2(
                targetPosition.X - player.X,
                targetPosition.Y - player.Y);
            // Faces the target unless it lies within 0.01 units of the player, where the vector is
            // too short to normalize.
            if (facing.LengthSquared() > 0.0001f)
                return Vector2.Normalize(facing);

            var castDirection = new Vector2(cast.LockedDirX, cast.LockedDirY);
            // Otherwise falls back to the locked cast direction, and then to (0, 1).
            return castDirection.LengthSquared() > 0.0001f
                ? Vector2.Normalize(castDirection)
                : new Vector2(0f, 1f);
        }
        void ISkillEffect.Execute(PlayerState player, SkillDefinition skill, in SkillCastInfo cast, int currentTick, SkillEffectContext ctx) => Execute(player, skill, in cast, currentTick, ctx);
}
