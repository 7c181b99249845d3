/*
 * Fires one storm link arrow. Once the storm link system accepts the shot, a fast straight
 * projectile is spawned along the cast direction, tagged with the arrow's instance id and shot
 * index, and an attack strike event is emitted. Flight time is derived from cast range and
 * projectile speed, and it also caps the projectile's lifetime.
 */
using System;
using System.Numerics;
using CombatCore.Damage;
using CombatCore.Status;
using BrileTec.Shared.Combat;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;
using BrileTec.Shared.Physics;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;

namespace BrileTec.Simulation.Skills.Effects;

internal sealed class StormLinkEffect : ISkillEffect
{
    private const float ProjectileSpeed = 23f;
    private readonly StormLinkSystem _stormLinkSystem;

    public StormLinkEffect(StormLinkSystem stormLinkSystem)
    {
        _stormLinkSystem = stormLinkSystem ?? throw new ArgumentNullException(nameof(stormLinkSystem));
    }

    public void Execute(PlayerState player, SkillDefinition skill, in SkillCastInfo cast, int currentTick, SkillEffectContext ctx)
    {
        var fireDir = new Vector2(cast.LockedDirX, cast.LockedDirY);
        // Motor injury misdirects the release.
        if (StatusEffectSystem.ShakesAim(player.StatusEffects, player.StatusTiers))
        {
            // The tremor is computed from the player id and the current tick.
            fireDir = AimTremor.Apply(fireDir, player.PlayerId, currentTick, 6f);
        }

        // Range is shortened by 0.6, never below zero. Example at 50 ticks per second: a range of
        // 12.1 leaves 11.5, which at speed 23 is 0.5 s, or 25 raw ticks, before
        // ResolveArrowFlightTicks adjusts it; the result is at least 1.
        var range = MathF.Max(0f, cast.Range - 0.6f);
        var flightTicks = Math.Max(1, ProjectileLaunchMath.ResolveArrowFlightTicks(range / ProjectileSpeed * ctx.TicksPerSecond));
        // If the storm link system refuses the shot, nothing is spawned and no strike event is
        // sent. The continuation tuning goes to the link here, while the damage output multiplier
        // below comes from the main cast tuning.
        if (!_stormLinkSystem.TryBeginArrow(player, skill, cast.ContinuationTuning, currentTick, flightTicks, out var arrowToken))
        {
            return;
        }

        var launchHeight = ProjectileLaunchMath.ResolveHumanoidLaunchHeight(
            player.PlayerId,
            0,
            player.JumpHeight,
            player.IsCrouching,
            presentationScale: ActorPresentationScale.Player(player.PlayerId, player.Appearance));
        var spawnPosition = ProjectileLaunchMath.ComputeSpawnPosition(player.X, player.Y, fireDir, launchHeight);
        // Launch velocity is scaled by 1.65, and the muzzle settle time below is computed with the
        // same flight speed multiplier.
        var velocity = ProjectileLaunchMath.ComputeVelocity(
            fireDir,
            ProjectileSpeed,
            launchHeight,
            1.15f) * 1.65f;
        // Damage is the cast power, but never less than 1.
        var projectile = ProjectileState.CreateStraightProjectileFromVelocity(
            projectileId: 0,
            sourceEntityId: player.PlayerId,
            spawnPosition: spawnPosition,
            velocity: velocity,
            damage: MathF.Max(1f, cast.Power),
            teamId: player.TeamId,
            currentTick: currentTick);
        projectile.SourceKind = DamageSourceKind.Player;
        projectile.DeclaredTargetEntityId = cast.LockedTargetId;
        projectile.CollisionRadius = 0.12f;
        projectile.DamageType = skill.DamageType;
        projectile.SourceSkillId = skill.Id;
        projectile.DamageScalingMode = DamageScalingMode.Magnitude;
        projectile.SourceOutputMultiplier = cast.Tuning.DamageOutputMultiplier;
        projectile.StormLinkInstanceId = arrowToken.InstanceId;
        projectile.StormLinkShotIndex = arrowToken.ShotIndex;
        projectile.CruiseHeightY = 1.15f;
        projectile.MuzzleSettleEndTick = currentTick + ProjectileLaunchMath.ResolveMuzzleSettleTicks(
            launchHeight,
            tickRate: 50,
            flightSpeedMultiplier: 1.65f);
        projectile.MaxLifetimeTicks = flightTicks;
        ctx.ProjectileSystem.SpawnProjectile(projectile);
        ctx.DamageSystem.EmitSimulationEvent(SimulationEventPayload.AttackStrike(
            player.PlayerId,
            cast.LockedTargetId,
            cast.AnimationPreset,
            0f,
            false,
            false));
    }
}
