/*
 * Fires one straight arrow along the cast's locked direction and sends an attack-strike event for
 * the locked target. Launch height, spawn point, velocity and muzzle settle all come from
 * ProjectileLaunchMath. The flight lifetime comes from the cast range and this file's arrow speed.
 */
using System;
using System.Numerics;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using Database = BrileTec.Simulation.Combat.Database;
using CombatCore.Damage;
using CombatCore.Status;

namespace BrileTec.Simulation.Skills.Effects;

public sealed class ArrowEffect : ISkillEffect
{
    /// <summary>
    /// Used twice: in the launch velocity and in the lifetime. With a range of 12.1 the arrow
    /// travels 11.5, which is 0.5 s at this speed, or 10 ticks at 20 ticks per second.
    /// </summary>
    private const float ArrowProjectileSpeed = 23f;

    public void Execute(PlayerState player, SkillDefinition skill, in SkillCastInfo cast, int currentTick, SkillEffectContext ctx)
    {
        var direction = new Vector2(cast.LockedDirX, cast.LockedDirY);
        // Power is floored at 1, so a zero or negative cast power still makes a damaging arrow.
        var raw = MathF.Max(1f, cast.Power);
        // The range is shortened by 0.6 and never goes below zero, so a very short range gives a
        // lifetime of the minimum one tick.
        float travelDistance = MathF.Max(0f, cast.Range - 0.6f);
        float playerHeight = ProjectileLaunchMath.ResolvePlayerLaunchHeight(player.JumpHeight, player.IsCrouching);
        var spawn = ProjectileLaunchMath.ComputeSpawnPosition(player.X, player.Y, direction, playerHeight);
        // The 1.3 factor is applied after ComputeVelocity, so it scales every component, including
        // any vertical part.
        var velocity = ProjectileLaunchMath.ComputeVelocity(direction, ArrowProjectileSpeed, playerHeight, 1.15f) * 1.3f;
        var arrow = ProjectileState.CreateStraightProjectileFromVelocity(0, player.PlayerId, spawn, velocity, raw, player.TeamId, currentTick);
        arrow.SourceKind = DamageSourceKind.Player;
        arrow.CollisionRadius = 0.12f;
        arrow.DamageType = skill.DamageType;
        arrow.SourceSkillId = skill.Id;
        arrow.DamageScalingMode = DamageScalingMode.FlatPower;
        arrow.SourceOutputMultiplier = cast.Tuning.DamageOutputMultiplier;
        arrow.CruiseHeightY = 1.15f;
        arrow.MuzzleSettleEndTick = currentTick + ProjectileLaunchMath.ResolveMuzzleSettleTicks(playerHeight, 50, 1.3f);
        // Ticks are worked out as distance / speed × ticks per second, passed through
        // ResolveArrowFlightTicks, and clamped to at least one tick.
        arrow.MaxLifetimeTicks = Math.Max(1, ProjectileLaunchMath.ResolveArrowFlightTicks(travelDistance / ArrowProjectileSpeed * ctx.TicksPerSecond));
        // Only debuff status effects are copied onto the arrow. They apply on hit, with the
        // duration and pulse count taken from the context.
        if (skill.StatusEffect != StatusEffectType.None && skill.StatusEffect.IsDebuff())
        {
            arrow.HitStatusEffect = skill.StatusEffect;
            arrow.HitStatusMagnitude = cast.Tuning.EffectMagnitude;
            arrow.HitStatusDurationTicks = ctx.ResolveStatusDurationTicks(skill, cast.Tuning);
            arrow.HitStatusStackMode = skill.EffectStackMode;
            arrow.HitStatusMaxStacks = Math.Max(1, skill.EffectMaxStacks);
            arrow.HitStatusPeriodicPulseCount = ctx.ResolveAuthoredPeriodicPulseCount(skill);
        }
        // The projectile is spawned before the strike event is emitted.
        ctx.ProjectileSystem.SpawnProjectile(arrow);
        ctx.DamageSystem.EmitSimulationEvent(SimulationEventPayload.AttackStrike(player.PlayerId, cast.LockedTargetId, cast.AnimationPreset, 0f, false, false));
    }
}
