/*
 * Defines the per-cast data passed to skill effects and several ISkillEffect implementations: area
 * explosion, single-target laser, self or toggled aura, an empowered next plunge, meteor rain and
 * blink. Each Execute takes the caster, the skill definition, a SkillCastInfo and the current
 * tick, then works through SkillEffectContext to queue damage, apply or remove status effects,
 * recalculate stats and emit an AttackStrike simulation event. BlinkEffect also has a static
 * helper that limits a requested blink point by range, arena bounds and walls, and reports whether
 * the result moves far enough.
 */
using System;
using System.Numerics;
using CombatCore.Animation;
using CombatCore.Status;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;
using BrileTec.Shared.UI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Skills.Effects;

/// <summary>
/// Immutable snapshot of one cast; Power, Radius, Range and Level are read from Tuning on each
/// access, so they always match it, while ContinuationTuning is only stored.
/// </summary>
public readonly struct SkillCastInfo
{
    public SkillCastInfo(
        float targetCenterX,
        float targetCenterZ,
        float lockedDirX,
        float lockedDirY,
        int lockedTargetId,
        ResolvedSkillCastTuning tuning,
        ResolvedSkillCastTuning continuationTuning,
        CombatAnimationPreset animationPreset,
        EquipmentSlot targetWeaponSlot)
    {
        TargetCenterX = targetCenterX;
        TargetCenterZ = targetCenterZ;
        LockedDirX = lockedDirX;
        LockedDirY = lockedDirY;
        LockedTargetId = lockedTargetId;
        Tuning = tuning;
        ContinuationTuning = continuationTuning;
        AnimationPreset = animationPreset;
        TargetWeaponSlot = targetWeaponSlot;
    }

    public float TargetCenterX { get; }
    public float TargetCenterZ { get; }
    public float LockedDirX { get; }
    public float LockedDirY { get; }
    public int LockedTargetId { get; }
    public ResolvedSkillCastTuning Tuning { get; }
    public ResolvedSkillCastTuning ContinuationTuning { get; }
    public float Power => Tuning.Power;
    public float Radius => Tuning.Radius;
    public float Range => Tuning.Range;
    /// <summary>
    /// Level is the tuning's EffectiveRank, not a separately stored value.
    /// </summary>
    public int Level => Tuning.EffectiveRank;
    public CombatAnimationPreset AnimationPreset { get; }
    public EquipmentSlot TargetWeaponSlot { get; }
}

public sealed class ExplosionEffect : ISkillEffect
{
    public void Execute(PlayerState player, SkillDefinition skill, in SkillCastInfo cast, int currentTick, SkillEffectContext ctx)
    {
        // The target point lies on the ground plane, so height is fixed at 0 and the cast's X/Z
        // become the X/Z of the center.
        Vector3 center = new(cast.TargetCenterX, 0f, cast.TargetCenterZ);
        // Floors keep the blast usable when tuning is zero or negative, e.g. a radius of 0 becomes
        // 0.5 and a power of 0 becomes 1.
        float radius = MathF.Max(0.5f, cast.Radius);
        float power = MathF.Max(1f, cast.Power);

        // The strike event always uses SingleAttackA rather than cast.AnimationPreset, and it is
        // emitted before the area damage is applied.
        ctx.DamageSystem.EmitSimulationEvent(SimulationEventPayload.AttackStrike(player.PlayerId, cast.LockedTargetId, CombatAnimationPreset.SingleAttackA, 0f, false, false));
        ctx.ApplyAreaDamage(player, center, radius, power, skill, cast.Tuning, currentTick);
    }
}

public sealed class LaserEffect : ISkillEffect
{
    public void Execute(PlayerState player, SkillDefinition skill, in SkillCastInfo cast, int currentTick, SkillEffectContext ctx)
    {
        float laserDamage = MathF.Max(1f, cast.Power);
        int targetId = cast.LockedTargetId;
        ctx.DamageSystem.EmitSimulationEvent(SimulationEventPayload.AttackStrike(player.PlayerId, targetId, CombatAnimationPreset.SingleAttackB, 0f, false, false));

        // A target counts as an enemy when its id is positive or decodes as a tower; for any other
        // id no damage is queued, but the strike event above has already been sent.
        bool targetIsTower = SimulationEntityId.TryDecodeTower(targetId, out _);
        bool targetIsEnemy = targetId > 0 || targetIsTower;
        if (targetIsEnemy)
        {
            // True damage with crits allowed; non-tower targets are flagged knockback/knockup
            // immune, and towers receive no status effects from the hit.
            ctx.DamageSystem.QueueDamage(new DamageRequest(
                targetId,
                player.PlayerId,
                laserDamage,
                skill.DamageType,
                CombatCore.Damage.DamageScalingMode.TrueDamage,
                AllowCrit: true,
                EnemyKnockbackKnockupImmune: !targetIsTower,
                AllowStatusEffects: !targetIsTower,
                Bleed: default,
                Burn: default,
                ImpactProfile: CombatCore.Damage.DamageImpactProfile.NormalHit,
                DamageOutputMultiplier: cast.Tuning.DamageOutputMultiplier,
                SkillId: skill.Id)
            {
                SourceKind = DamageSourceKind.Player
            });

            // The skill's own status effect is added only when it is set, is a debuff and the
            // target is not a tower.
            if (!targetIsTower && skill.StatusEffect != 0 && skill.StatusEffect.IsDebuff())
                ctx.ApplySkillStatusEffect(targetId, player.PlayerId, skill, cast.Tuning, currentTick);
        }
    }
}

public sealed class AuraEffect : ISkillEffect
{
    public void Execute(PlayerState player, SkillDefinition skill, in SkillCastInfo cast, int currentTick, SkillEffectContext ctx)
    {
        // Non-toggle auras apply the skill's status effect to the caster once, emit the strike and
        // refresh stats.
        if (!skill.IsToggle)
        {
            ctx.ApplySkillStatusEffect(player.PlayerId, player.PlayerId, skill, cast.Tuning, currentTick);
            ctx.DamageSystem.EmitSimulationEvent(SimulationEventPayload.AttackStrike(player.PlayerId, cast.LockedTargetId, cast.AnimationPreset, 0f, false, false));
            ctx.StatsSystem.RecalculatePlayerStats(player, currentTick);
            return;
        }
        var loadout = player.SkillLoadout;
        var state = loadout.GetOrCreateState(skill.Id);
        // The new toggle state is the inverse of the stored one, e.g. IsToggled false means this
        // cast turns the aura on.
        bool toggledOn = !state.IsToggled;
        if (toggledOn)
        {
            player.AuraActive = true;
            player.ActiveAuraSkillId = skill.Id;
            state.IsToggled = true;
            ctx.ApplyAuraStatusEffect(player, skill, cast.Tuning, currentTick);
        }
        else
        {
            player.AuraActive = false;
            player.ActiveAuraSkillId = 0;
            state.IsToggled = false;
            // Turning off removes only the effect of the skill's type that this player applied to
            // themself.
            if (skill.StatusEffect != StatusEffectType.None)
                ctx.StatusEffectSystem.RemoveEffect(player.PlayerId, skill.StatusEffect, player.PlayerId, currentTick);
        }
        // Writes the changed state back into the loadout after the flag was flipped.
        player.SkillLoadout.SetState(skill.Id, state);
        ctx.DamageSystem.EmitSimulationEvent(SimulationEventPayload.AttackStrike(player.PlayerId, cast.LockedTargetId, cast.AnimationPreset, 0f, false, false));
        // Stats are recalculated after AuraActive and the status effect change, so they reflect
        // the new aura state.
        ctx.StatsSystem.RecalculatePlayerStats(player, currentTick);
    }
}

public sealed class NextPlungeEmpowerEffect : ISkillEffect
{
    public void Execute(PlayerState player, SkillDefinition skill, in SkillCastInfo cast, int currentTick, SkillEffectContext ctx)
    {
        // Expiry is at least one tick after the cast, e.g. a duration that converts to 0 ticks
        // still expires at currentTick + 1.
        int durationTicks = ctx.SecondsToTicks(cast.Tuning.DurationSeconds);
        // Power and radius are clamped to at least 0, and a NaN or infinite damage multiplier
        // falls back to 1.
        player.SeismicCharge = new SeismicChargeState(
            skill.Id,
            cast.Level,
            currentTick + Math.Max(1, durationTicks),
            MathF.Max(0f, cast.Power),
            MathF.Max(0f, cast.Radius),
            float.IsFinite(cast.Tuning.DamageOutputMultiplier)
                ? MathF.Max(0f, cast.Tuning.DamageOutputMultiplier)
                : 1f);
        ctx.DamageSystem.EmitSimulationEvent(SimulationEventPayload.AttackStrike(player.PlayerId, cast.LockedTargetId, cast.AnimationPreset, 0f, false, false));
    }
}

internal sealed class MeteorRainEffect : ISkillEffect
{
    /// <summary>
    /// The shared meteor rain system that runs the rain after Begin; this effect only starts it and
    /// emits the strike.
    /// </summary>
    private readonly MeteorRainSystem _rainSystem;

    internal MeteorRainEffect(MeteorRainSystem rainSystem)
    {
        _rainSystem = rainSystem;
    }

    public void Execute(PlayerState player, SkillDefinition skill, in SkillCastInfo cast, int currentTick, SkillEffectContext ctx)
    {
        _rainSystem.Begin(player, skill, in cast, currentTick);
        ctx.DamageSystem.EmitSimulationEvent(SimulationEventPayload.AttackStrike(player.PlayerId, cast.LockedTargetId, cast.AnimationPreset, 0f, false, false));
    }
}

public sealed class BlinkEffect : ISkillEffect
{
    /// <summary>
    /// Minimum distance a resolved blink must travel for TryResolveDestination to report success.
    /// </summary>
    internal const float MinimumBlinkDistance = 1f;
    /// <summary>
    /// Distance kept between the blink destination and a wall the path hits.
    /// </summary>
    private const float WallStopInset = 0.02f;

    public void Execute(PlayerState player, SkillDefinition skill, in SkillCastInfo cast, int currentTick, SkillEffectContext ctx)
    {
        // Execute moves the player straight to the cast target without checks of its own, clearing
        // movement and knockback velocity and ending knockback at this tick.
        Vector2 destination = new(cast.TargetCenterX, cast.TargetCenterZ);
        player.X = destination.X;
        player.Y = destination.Y;
        player.VelocityX = 0f;
        player.VelocityY = 0f;
        player.KnockbackVelX = 0f;
        player.KnockbackVelY = 0f;
        player.KnockbackEndTick = currentTick;
        // Spatial grids are invalidated because the player's position changed outside normal
        // movement.
        ctx.Simulation.InvalidateDynamicSpatialGrids();

        ctx.ApplySkillStatusEffect(player.PlayerId, player.PlayerId, skill, cast.Tuning, currentTick);
        // The blink handler is optional and skipped when null.
        ctx.SuccessfulBlinkHandler?.Invoke(player, currentTick);
        ctx.DamageSystem.EmitSimulationEvent(SimulationEventPayload.AttackStrike(player.PlayerId, cast.LockedTargetId, cast.AnimationPreset, 0f, false, false));
        ctx.StatsSystem.RecalculatePlayerStats(player, currentTick);
    }

    /// <summary>
    /// Limits the requested point by range, then by the player's arena, then by wall collision;
    /// resolved is always set, even when false is returned.
    /// </summary>
    internal static bool TryResolveDestination(SimulationContext simulation, PlayerState player, Vector2 desired, float maxDistance, out Vector2 resolved)
    {
        Vector2 start = new(player.X, player.Y);
        Vector2 movement = desired - start;
        float distance = movement.Length();
        // A negative maximum counts as 0.
        maxDistance = MathF.Max(0f, maxDistance);
        if (distance > maxDistance && distance > 0.0001f)
        {
            // Scales the move back to the range limit, e.g. from (0,0) toward (6,8), distance 10
            // with max 5, the factor 0.5 gives (3,4).
            movement *= maxDistance / distance;
            desired = start + movement;
        }

        // Clamping to the playable area can change the destination, so movement and distance are
        // recomputed from it.
        if (simulation.MultiArena != null)
        {
            (float clampedX, float clampedY) = simulation.MultiArena!.ClampToPlayableArea(desired.X, desired.Y, player.ArenaIndex);
            desired = new Vector2(clampedX, clampedY);
            movement = desired - start;
            distance = movement.Length();
        }

        // The swept path uses the player's radius; wallProgress is the fraction of the path
        // travelled before the first wall contact.
        if (simulation.ArenaLayout != null
            && distance > 0.0001f
            && WallCollisionHelper.TryIntersectAnyWall(
                simulation.ArenaLayout!,
                start.X,
                start.Y,
                desired.X,
                desired.Y,
                player.Radius,
                out float wallProgress,
                out _,
                out _,
                0f))
        {
            // Dividing by distance turns the fixed inset into a fraction of the path, e.g. 0.02 /
            // 5 = 0.004, so a hit at 0.6 stops at 0.596; the max keeps the fraction non-negative.
            float stopInset = WallStopInset / distance;
            desired = start + movement * MathF.Max(0f, wallProgress - stopInset);
        }

        resolved = desired;
        // Success requires the final point to be at least MinimumBlinkDistance from the start.
        return Vector2.Distance(start, resolved) >= MinimumBlinkDistance;
    }
}
