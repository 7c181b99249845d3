/*
 * Turns a cast into one arrow projectile. The launch height comes from the player's jump, crouch
 * and presentation scale, and BowReleaseResolver picks the release frame toward the locked
 * direction and target. A gravity-affected straight projectile is built from that frame, with its
 * lifetime derived from the cast range. The skill's debuff data is copied into the projectile's
 * hit-status fields. The projectile then goes to the projectile system and an attack-strike event
 * is emitted. The same bow frame is stored on both the projectile and player.LastBowFrame.
 */
using CombatCore.Damage;
using CombatCore.Animation;
using BrileTec.Shared.Combat;
using BrileTec.Shared.Networking;
using BrileTec.Shared.Physics;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using CombatCore.Skills;
using CombatCore.Status;
using System.Numerics;
using BrileTec.Shared.GameData;

namespace BrileTec.Simulation.Skills.Effects;

public sealed class ArrowEffect : ISkillEffect
{
    private const float ArrowProjectileSpeed = 23f;

    public void Execute(PlayerState player, SkillDefinition skill, in SkillCastInfo cast, int currentTick, SkillEffectContext ctx)
    {
        var direction = new Vector2(cast.LockedDirX, cast.LockedDirY);
        var projectilePower = MathF.Max(1, cast.Power);
        // Shortens the usable range by 0.6 and floors it at zero; for example, a range of 10
        // becomes 9.4, and a range of 0.4 becomes 0.
        var projectileRange = MathF.Max(0f, cast.Range - 0.6f);
        var launchHeight = ProjectileLaunchMath.ResolveHumanoidLaunchHeight(
            player.PlayerId,
            0,
            player.JumpHeight,
            player.IsCrouching,
            ActorPresentationScale.Player(player.PlayerId, player.Appearance),
            player.CrouchRampFactor);
        var bowFrame = BowReleaseResolver.Resolve(ctx.Simulation, player.PlayerId, DamageSourceKind.Player,
            new Vector2(player.X, player.Y), direction, launchHeight,
            currentTick, cast.LockedTargetId, cast.Range);
        var projectilePosition = bowFrame.Center;
        // Launch speed is 37.95 along the resolved direction; ArrowProjectileSpeed is used only
        // below, for the lifetime estimate.
        var projectileVelocity = bowFrame.Direction * 37.95f;
        var projectile = ProjectileState.CreateStraightProjectileFromVelocity(
            projectileId: 0,
            player.PlayerId,
            projectilePosition,
            projectileVelocity,
            projectilePower,
            player.TeamId,
            currentTick);
        projectile.SourceKind = DamageSourceKind.Player;
        projectile.DeclaredTargetEntityId = cast.LockedTargetId;
        projectile.BowFrame = bowFrame;
        projectile.Gravity = 18f;
        projectile.WorldSpaceLaunch = true;
        player.LastBowFrame = bowFrame;
        projectile.CollisionRadius = 0.12f;
        projectile.DamageType = skill.DamageType;
        projectile.SourceSkillId = skill.Id;
        // Basic-form casts scale damage by output only, and every other form scales both base
        // damage and output.
        projectile.DamageScalingMode = cast.Tuning.ExecutionForm == SkillExecutionForm.Basic
            ? DamageScalingMode.OutputOnly
            : DamageScalingMode.BaseDamageAndOutput;
        projectile.SourceOutputMultiplier = cast.Tuning.DamageOutputMultiplier;
        projectile.CruiseHeightY = null;
        projectile.MuzzleSettleEndTick = 0;
        // Lifetime is flight seconds (range / 23) times the tick rate, passed through
        // ResolveArrowFlightTicks and floored at 1. For example, 9.4 / 23 ≈ 0.409 s, which at 30
        // ticks per second gives about 12.3 before resolving.
        projectile.MaxLifetimeTicks = Math.Max(1, ProjectileLaunchMath.ResolveArrowFlightTicks(
            projectileRange / ArrowProjectileSpeed * ctx.TicksPerSecond));

        // Only debuffs are attached; None or a non-debuff status leaves the hit-status fields
        // untouched.
        if (skill.StatusEffect != StatusEffectType.None && skill.StatusEffect.IsDebuff())
        {
            projectile.HitStatusEffect = skill.StatusEffect;
            projectile.HitStatusMagnitude = cast.Tuning.EffectMagnitude;
            projectile.HitStatusDurationTicks = ctx.ResolveStatusDurationTicks(skill, cast.Tuning);
            projectile.HitStatusStackMode = skill.EffectStackMode;
            // A max stack count of zero or less is raised to 1.
            projectile.HitStatusMaxStacks = Math.Max(1, skill.EffectMaxStacks);
            projectile.HitStatusPeriodicPulseCount = ctx.ResolveAuthoredPeriodicPulseCount(skill);
            projectile.HitStatusTier = cast.Tuning.StatusTier;
        }

        ctx.ProjectileSystem.SpawnProjectile(projectile);

        ctx.DamageSystem.EmitSimulationEvent(
            SimulationEventPayload.AttackStrike(player.PlayerId, cast.LockedTargetId, cast.AnimationPreset));
    }

    void ISkillEffect.Execute(PlayerState player, SkillDefinition skill, in SkillCastInfo cast, int currentTick, SkillEffectContext ctx)
        => Execute(player, skill, in cast, currentTick, ctx);
}
