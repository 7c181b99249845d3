/*
 * Throws a basic-form device as a gravity-affected projectile aimed at a ground point, and deals
 * area damage where it lands. Throw builds the projectile and attaches a payload to it. Resolve,
 * subscribed in the constructor, reads that payload back when the projectile system reports the
 * projectile's resolution, then stores an impact visual entry. AppendSnapshots drops expired
 * entries and copies the rest out each tick, and Clear empties them.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Skills.Effects;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Skills;

internal sealed record BasicDevicePayload(PlayerState Caster, int ArenaIndex,
    SkillDefinition Skill, ResolvedSkillCastTuning Tuning);

internal sealed class BasicDeviceRuntime
{
    private readonly SkillEffectContext _effects;
    private readonly List<SkillCastStateEntrySnapshot> _impacts = [];

    internal BasicDeviceRuntime(SkillEffectContext effects)
    {
        _effects = effects;
        // Resolved skill projectiles reach Resolve through this event, and Resolve ignores any
        // that carry no device payload.
        effects.ProjectileSystem.SkillProjectileResolved += Resolve;
    }

    internal void Throw(PlayerState caster, SkillDefinition skill, in SkillCastInfo cast, int tick)
    {
        float y = WorldObjectGround.Sample(_effects.Simulation.MultiArena, caster.ArenaIndex, caster.X, caster.Y);
        Vector3 launch = new(caster.X, y + 1.1f + caster.JumpHeight, caster.Y);
        Vector3 target = new(cast.TargetCenterX,
            WorldObjectGround.Sample(_effects.Simulation.MultiArena, caster.ArenaIndex,
                cast.TargetCenterX, cast.TargetCenterZ) + 0.12f, cast.TargetCenterZ);
        float horizontal = Vector2.Distance(new(launch.X, launch.Z), new(target.X, target.Z));
        // Flight time assumes 12 units per second of horizontal travel, clamped to 0.2–1.2 s: 6
        // units gives 0.5 s, while 30 units gives 2.5 s, which is clamped to 1.2 s.
        float seconds = Math.Clamp(horizontal / 12f, 0.2f, 1.2f);
        // The offset divided by flight time is the straight-line velocity; adding g·t/2 upward
        // cancels the gravity drop of g·t²/2, so the arc reaches the target height exactly at time
        // t.
        Vector3 velocity = (target - launch) / seconds + new Vector3(0f, 9.81f * seconds * 0.5f, 0f);
        ProjectileState projectile = ProjectileState.CreateStraightProjectileFromVelocity(0,
            caster.PlayerId, launch, velocity, 0f, caster.TeamId, tick);
        projectile.SourceKind = DamageSourceKind.Player;
        projectile.SourceSkillId = skill.Id;
        projectile.WorldSpaceLaunch = true;
        projectile.Gravity = 9.81f;
        projectile.CollisionRadius = 0.12f;
        projectile.PredictedImpact = new(target.X, target.Z);
        // Flight time is converted to ticks and rounded up, with at least one tick; at 30 ticks
        // per second, 0.5 s lands 15 ticks later.
        projectile.PredictedImpactTick = tick + Math.Max(1, (int)MathF.Ceiling(
            seconds * _effects.TicksPerSecond));
        // Lifetime runs two ticks past the predicted impact tick.
        projectile.MaxLifetimeTicks = projectile.PredictedImpactTick - tick + 2;
        projectile.BasicDevice = new BasicDevicePayload(caster, caster.ArenaIndex, skill, cast.Tuning);
        _effects.ProjectileSystem.SpawnProjectile(projectile);
    }

    private void Resolve(SkillProjectileResolution hit)
    {
        BasicDevicePayload? payload = hit.BasicDevice;
        // The hit is skipped if the player now registered under the source id is not the original
        // caster, or if the caster has changed arena since throwing.
        if (payload is null || _effects.Simulation.GetPlayerIfExists(hit.SourceEntityId) != payload.Caster ||
            payload.Caster.ArenaIndex != payload.ArenaIndex) return;
        System.Numerics.Vector3 center = hit.ImpactPosition;
        _effects.ApplyAreaDamage(payload.Caster, center, payload.Tuning.Radius,
            payload.Tuning.Power, payload.Skill, payload.Tuning, hit.Tick);
        // The entry id is the negated projectile id, and the impact visual expires 15 ticks after
        // the hit.
        _impacts.Add(new SkillCastStateEntrySnapshot(-hit.ProjectileId, hit.SourceEntityId,
            payload.Caster.TeamId, payload.Skill.Id, payload.Skill.VisualTheme,
            SkillTargetMode.Point, SkillCastVisualState.Impact,
            SkillCastVisualFlags.BasicForm,
            center.X, center.Z, 0f, 1f, payload.Tuning.Radius, payload.Tuning.Range,
            hit.Tick, hit.Tick, hit.Tick + 15, 1));
    }

    internal void AppendSnapshots(List<SkillCastStateEntrySnapshot> casts, int tick)
    {
        // Expired entries are pruned here, so the list only shrinks when snapshots are requested.
        _impacts.RemoveAll(i => tick >= i.EndTick);
        casts.AddRange(_impacts);
    }

    internal void Clear() => _impacts.Clear();
}
