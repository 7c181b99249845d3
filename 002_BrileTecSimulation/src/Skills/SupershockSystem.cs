/*
 * Runs a charge-and-release area burst. TryStart stores a SupershockChargeState on the player. The
 * burst fires when the player releases from the same hotbar slot, or automatically in Update once
 * full charge is reached. Detonate scales radius, damage, stun and knockback by the charge
 * fraction, hits agents, other players and hostile projectiles inside the circle, then applies the
 * optional heal and cooldown refund. Each burst leaves a short-lived snapshot in a per-player
 * dictionary, so AppendSnapshots can report both live charges and recent bursts. Players, agents
 * and projectiles are sorted by id before processing, so effects are queued in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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

namespace BrileTec.Simulation.Skills;

/// <summary>
/// Per-player channel state; the default value has IsChanneling false and counts as no charge at
/// all.
/// </summary>
public readonly record struct SupershockChargeState(
    bool IsChanneling,
    int SkillId,
    int HotbarSlot,
    int CastId,
    int StartTick,
    int FullChargeTick,
    float BaseRadius,
    ResolvedSupershockTuning Tuning)
{
    /// <summary>
    /// Returns progress from 0 to 1; for example StartTick 100, FullChargeTick 160 and tick 130
    /// give 30/60 = 0.5. A non-channeling state or a zero-length window yields 0 instead of
    /// dividing by zero.
    /// </summary>
    public float GetCharge(int currentTick)
    {
        if (!IsChanneling || FullChargeTick <= StartTick)
            return 0f;

        return Math.Clamp(
            (float)(currentTick - StartTick) / (FullChargeTick - StartTick),
            0f,
            1f);
    }

    /// <summary>
    /// Basic attacks stay blocked while channeling until the charge fraction reaches the tuning's
    /// threshold.
    /// </summary>
    public bool IsBasicAttackBlocked(int currentTick) =>
        IsChanneling && GetCharge(currentTick) < Tuning.BasicAttackBlockedUntilCharge;
}

internal sealed class SupershockSystem
{
    private readonly SimulationContext _context;
    private readonly DamageSystem _damageSystem;
    private readonly StatusEffectSystem _statusEffectSystem;
    private readonly ProjectileSystem _projectileSystem;
    private readonly int _ticksPerSecond;
    /// <summary>
    /// Update and AppendSnapshots read players into _players. Detonate uses _targetPlayers because
    /// it runs inside Update's loop over _players, and refilling that list would overwrite it
    /// mid-iteration.
    /// </summary>
    private readonly List<PlayerState> _players = new();
    private readonly List<PlayerState> _targetPlayers = new();
    private readonly List<AIAgentState> _agents = new();
    private readonly List<ProjectileState> _projectiles = new();
    /// <summary>
    /// Keyed by player id, this holds the burst snapshot shown after a detonation, kept until its
    /// EndTick has passed.
    /// </summary>
    private readonly Dictionary<int, SkillCastStateEntrySnapshot> _releasePresentation = new();
    private readonly List<int> _removal = new();

    public SupershockSystem(
        SimulationContext context,
        DamageSystem damageSystem,
        StatusEffectSystem statusEffectSystem,
        ProjectileSystem projectileSystem,
        int ticksPerSecond)
    {
        _context = context;
        _damageSystem = damageSystem;
        _statusEffectSystem = statusEffectSystem;
        _projectileSystem = projectileSystem;
        // Clamped to at least 1 so conversions from seconds to ticks, such as stun and display
        // duration, never collapse to zero.
        _ticksPerSecond = Math.Max(1, ticksPerSecond);
    }

    public bool TryStart(PlayerState player, SkillDefinition skill, int hotbarSlot, int castId,
        int currentTick, out string? error)
    {
        error = null;
        var spec = skill.Supershock;
        if (spec is null)
        {
            error = "Supershock tuning is unavailable.";
            return false;
        }

        // Ranks of three specialization skills, looked up by fixed skill id; a missing or
        // level-zero skill gives rank 0.
        int bang = GetSpecializationRank(player, 2026);
        int power = GetSpecializationRank(player, 2027);
        int wamper = GetSpecializationRank(player, 2028);
        var tuning = ResolvedSupershockTuning.Resolve(spec, bang, power, wamper,
            player.GodModeActive, _ticksPerSecond);
        // Starting again overwrites any charge already in progress. The base radius is clamped to
        // non-negative here, so the charging preview can use it directly.
        player.SupershockCharge = new SupershockChargeState(
            true,
            skill.Id,
            hotbarSlot,
            castId,
            currentTick,
            currentTick + tuning.FullChargeTicks,
            MathF.Max(0f, spec.BaseRadius),
            tuning);
        // Drops a lingering burst snapshot so it is not reported alongside the new charge.
        _releasePresentation.Remove(player.PlayerId);
        return true;
    }

    public bool TryRelease(PlayerState player, int hotbarSlot, int currentTick, out string? error)
    {
        if (!TryResolveRelease(player, hotbarSlot, out var skill, out bool tuningUnavailable, out error))
        {
            // Only missing tuning ends the charge; a wrong slot or no active charge leaves any
            // channel running, so a correct release can still follow.
            if (tuningUnavailable)
                Cancel(player);
            return false;
        }

        Detonate(player, skill!, player.SupershockCharge, currentTick);
        return true;
    }

    /// <summary>
    /// Runs the same checks as TryRelease without detonating or cancelling anything.
    /// </summary>
    public bool CanRelease(PlayerState player, int hotbarSlot, out string? error) =>
        TryResolveRelease(player, hotbarSlot, out _, out _, out error);

    private bool TryResolveRelease(PlayerState player, int hotbarSlot, out SkillDefinition? skill,
        out bool tuningUnavailable, out string? error)
    {
        skill = null;
        tuningUnavailable = false;
        error = null;
        var charge = player.SupershockCharge;
        if (!charge.IsChanneling)
        {
            error = "Supershock is not charging.";
            return false;
        }

        // The release must come from the slot that started the charge, and that slot must still
        // hold the same skill, so changing the loadout mid-charge blocks release.
        if (charge.HotbarSlot != hotbarSlot ||
            player.SkillLoadout.Slots[hotbarSlot] != charge.SkillId)
        {
            error = "Release Supershock from its charging slot.";
            return false;
        }

        if (!_context.GameData.TryGetSkill(charge.SkillId, out skill) ||
            skill.Supershock is null)
        {
            tuningUnavailable = true;
            error = "Supershock tuning is unavailable.";
            return false;
        }

        return true;
    }

    public void Update(int currentTick)
    {
        // Expired bursts are collected first and removed afterwards, because a Dictionary cannot
        // be modified while it is being enumerated.
        _removal.Clear();
        foreach (var pair in _releasePresentation)
        {
            if (currentTick > pair.Value.EndTick)
                _removal.Add(pair.Key);
        }
        foreach (int playerId in _removal)
            _releasePresentation.Remove(playerId);

        _context.ReadPlayers(_players);
        _players.Sort((left, right) => left.PlayerId.CompareTo(right.PlayerId));
        foreach (var player in _players)
        {
            var charge = player.SupershockCharge;
            if (!charge.IsChanneling)
                continue;

            // Dead or despawned players lose their charge without any burst.
            if (!player.IsAlive || !player.IsSpawned)
            {
                Cancel(player);
                continue;
            }

            // Auto-release passes FullChargeTick rather than currentTick, so a late update still
            // detonates at exactly full charge (q = 1), and the effects are timed from that tick.
            if (currentTick >= charge.FullChargeTick &&
                _context.GameData.TryGetSkill(charge.SkillId, out var skill) &&
                skill.Supershock is not null)
            {
                Detonate(player, skill, charge, charge.FullChargeTick);
            }
            else if (currentTick >= charge.FullChargeTick)
            {
                Cancel(player);
            }
        }
    }

    public void AppendSnapshots(List<SkillCastStateEntrySnapshot> casts, int currentTick)
    {
        _context.ReadPlayers(_players);
        _players.Sort((left, right) => left.PlayerId.CompareTo(right.PlayerId));
        foreach (var player in _players)
        {
            var charge = player.SupershockCharge;
            if (charge.IsChanneling)
                casts.Add(BuildChargingSnapshot(player, charge, currentTick));
        }
        // Burst snapshots are ordered by caster id, and only those still inside their display
        // window are added; Update prunes expired ones on its next run.
        foreach (var entry in _releasePresentation.Values.OrderBy(x => x.CasterEntityId))
        {
            if (currentTick <= entry.EndTick)
                casts.Add(entry);
        }
    }

    /// <summary>
    /// Clears both the charge and any burst snapshot for this player.
    /// </summary>
    public void Cancel(PlayerState player)
    {
        player.SupershockCharge = default;
        _releasePresentation.Remove(player.PlayerId);
    }

    public void Clear()
    {
        _context.ReadPlayers(_players);
        foreach (var player in _players)
            player.SupershockCharge = default;
        _releasePresentation.Clear();
    }

    private void Detonate(PlayerState player, SkillDefinition skill,
        SupershockChargeState charge, int currentTick)
    {
        // q runs from 0 to 1, so the radius scales from 0.8x to 1.4x the base; base 4 with q 0.5
        // and multiplier 1 gives 4 * 1.1 = 4.4.
        float q = charge.GetCharge(currentTick);
        var spec = skill.Supershock!;
        var tuning = charge.Tuning;
        float radius = MathF.Max(0f, spec.BaseRadius) *
            (0.8f + 0.6f * q) * tuning.RadiusMultiplier;
        // Damage is ceil(60% Attack) + ceil(60% MagicPower), doubled at full charge. Attack 10 and
        // MagicPower 5 give 6 + 3 = 9, or 18 at q = 1. Negative stats count as 0.
        float casterStats = (MathF.Ceiling(0.6f * MathF.Max(0f, player.CombatStats.Attack)) +
                             MathF.Ceiling(0.6f * MathF.Max(0f, player.CombatStats.MagicPower)))
                            * (1f + q);
        float stunSeconds = spec.BaseStunSeconds +
            spec.FullChargeStunBonusSeconds * q + tuning.ExtraStunSeconds;
        // Seconds convert to ticks rounding up, with a one-tick minimum; 1.25 s at 20 ticks per
        // second is 25 ticks.
        int stunTicks = Math.Max(1, (int)MathF.Ceiling(stunSeconds * _ticksPerSecond));

        // Horizontal knockback grows from 5 at no charge to 12.5 at full charge. It is also the
        // minimum outward speed given to redirected projectiles.
        float horizontalImpulse = 5f + 7.5f * q;
        var impulse = new AttackImpulseProfile(horizontalImpulse, 10);
        var centre = new Vector2(player.X, player.Y);
        // Distances are compared squared, which avoids a square root per target.
        float radiusSq = radius * radius;

        _context.ReadAgents(_agents);
        _agents.Sort((left, right) => left.EntityId.CompareTo(right.EntityId));
        foreach (var agent in _agents)
        {
            if (!agent.IsAlive || agent.ArenaIndex != player.ArenaIndex)
                continue;
            if (!DiplomacyResolver.CanPlayerDamageAgent(_context, player, agent))
            {
                continue;
            }

            // Agents are placed by X and Z on the ground plane, matched against the player's X and
            // Y.
            var delta = new Vector2(agent.X - centre.X, agent.Z - centre.Y);
            if (delta.LengthSquared() > radiusSq)
                continue;

            QueueExplosionDamage(player, agent.EntityId, skill.Id, casterStats);
            KnockbackUtility.ApplyToAgent(agent, ResolveOutward(delta), impulse, currentTick);
            ApplyStunAndBurn(agent.EntityId, player.PlayerId, skill.Id, casterStats,
                tuning, stunTicks, currentTick);
        }

        _context.ReadPlayers(_targetPlayers);
        _targetPlayers.Sort((left, right) => left.PlayerId.CompareTo(right.PlayerId));
        foreach (var target in _targetPlayers)
        {
            // The caster never hits itself. Only living players in the same arena that diplomacy
            // lets the caster damage are considered.
            if (!target.IsAlive || target.PlayerId == player.PlayerId ||
                target.ArenaIndex != player.ArenaIndex)
            {
                continue;
            }
            if (!DiplomacyResolver.CanPlayerDamage(_context, player, target.PlayerId,
                    target.Team))
            {
                continue;
            }

            var delta = new Vector2(target.X - centre.X, target.Y - centre.Y);
            if (delta.LengthSquared() > radiusSq)
                continue;

            QueueExplosionDamage(player, target.PlayerId, skill.Id, casterStats);
            KnockbackUtility.ApplyToPlayer(target, ResolveOutward(delta), impulse, currentTick);
            ApplyStunAndBurn(target.PlayerId, player.PlayerId, skill.Id, casterStats,
                tuning, stunTicks, currentTick);
        }

        // Projectile and Wamper effects run after all targets are processed, and the charge is
        // cleared last, so the whole burst works from the copied charge state.
        ApplyProjectileImpulse(player, centre, radiusSq, horizontalImpulse);
        ApplyWamper(player, charge, q, currentTick);

        // The burst snapshot lasts 0.35 s, with at least one tick; at 20 ticks per second that is
        // 7 ticks.
        int displayTicks = Math.Max(1, (int)MathF.Ceiling(0.35f * _ticksPerSecond));
        _releasePresentation[player.PlayerId] = new SkillCastStateEntrySnapshot(
            charge.CastId,
            player.PlayerId,
            player.TeamId,
            charge.SkillId,
            ResolveTheme(tuning.DominantPath),
            SkillTargetMode.Self,
            SkillCastVisualState.Casting,
            ResolveFlags(tuning),
            player.X,
            player.Y,
            0f,
            1f,
            radius,
            radius,
            charge.StartTick,
            currentTick,
            currentTick + displayTicks,
            1);
        // Resetting to default ends the channel, so Update and TryRelease see no charge
        // afterwards.
        player.SupershockCharge = default;
    }

    private void ApplyStunAndBurn(int targetId, int sourceId, int skillId, float rawDamage,
        ResolvedSupershockTuning tuning, int stunTicks, int currentTick)
    {
        _statusEffectSystem.ApplyEffect(targetId, sourceId, StatusEffectType.Stun,
            stunTicks, 1f, currentTick, sourceSkillId: skillId);
        // The stun always applies. The burn is added only when a RadiatPower rank exists and the
        // tuning gives a positive burn fraction.
        if (tuning.RadiatPowerRank <= 0 || tuning.BurnDamageFraction <= 0f)
            return;

        // Burn lasts two seconds. Its total is a fraction of the explosion's raw damage and is
        // passed as half that total; raw 18 with fraction 0.5 gives 9 total and 4.5 as the effect
        // value.
        int burnTicks = 2 * _ticksPerSecond;
        float totalBurn = rawDamage * tuning.BurnDamageFraction;
        _statusEffectSystem.ApplyEffect(targetId, sourceId, StatusEffectType.Burn,
            burnTicks, totalBurn / 2f, currentTick,
            sourceSkillId: skillId,
            scalingMode: CombatCore.Damage.DamageScalingMode.Magic,
            sourceOutputMultiplier: 1f,
            sourceKind: DamageSourceKind.Player);
    }

    private void QueueExplosionDamage(PlayerState player, int targetId, int skillId, float rawDamage)
    {
        // Explosion damage uses magic scaling and cannot crit. The raw value goes into the damage
        // system's queue instead of being applied here.
        _damageSystem.QueueDamage(new DamageRequest(
            targetId,
            player.PlayerId,
            rawDamage,
            DamageType.Explosion,
            CombatCore.Damage.DamageScalingMode.Magic,
            CanCrit: false,
            true,
            true,
            0,
            0,
            ImpactProfile: DamageImpactProfile.Strong,
            1f,
            skillId)
        {
            SourceKind = DamageSourceKind.Player
        });
    }

    private void ApplyProjectileImpulse(PlayerState source, Vector2 center, float radiusSq,
        float impulseSpeed)
    {
        // Active projectiles are copied and sorted by id so redirection happens in a fixed order.
        _projectiles.Clear();
        foreach (var projectile in _projectileSystem.ActiveProjectiles)
            _projectiles.Add(projectile);
        _projectiles.Sort((left, right) => left.ProjectileId.CompareTo(right.ProjectileId));
        foreach (var projectile in _projectiles)
        {
            // Projectiles from the caster's own team are left untouched.
            if (!projectile.IsActive || projectile.TeamId == source.TeamId)
                continue;

            var delta = new Vector2(projectile.Position.X - center.X,
                projectile.Position.Z - center.Y);
            if (delta.LengthSquared() > radiusSq)
                continue;

            var outward = ResolveOutward(delta);
            // The new speed is the larger of the current speed and the knockback impulse, capped
            // at 25. A projectile at 10 hit by a 12.5 impulse leaves at 12.5, and one at 30 is
            // slowed to 25. Vertical velocity is kept.
            float speed = Math.Clamp(
                MathF.Max(projectile.Velocity.Length(), impulseSpeed),
                0f,
                25f);
            projectile.Velocity = new Vector3(outward.X * speed, projectile.Velocity.Y,
                outward.Y * speed);
            projectile.Speed = projectile.Velocity.Length();
            // Clearing the target and homing stops a redirected projectile from steering back
            // toward its original target.
            projectile.TargetEntityId = 0;
            projectile.HomingStrength = 0f;
        }
    }

    private void ApplyWamper(PlayerState player, SupershockChargeState charge, float q,
        int currentTick)
    {
        var tuning = charge.Tuning;
        if (tuning.WamperRank <= 0)
            return;

        // Benefit interpolates between the tuning's minimum and maximum by charge fraction. It
        // sets both the self-heal, as a fraction of max health, and the share of cooldown
        // refunded.
        float benefit = tuning.WamperMinimumBenefit + (tuning.WamperMaximumBenefit -
            tuning.WamperMinimumBenefit) * q;
        _damageSystem.QueueHealing(
            player.PlayerId,
            player.PlayerId,
            player.Vitals.MaxHealth * benefit);

        var state = player.SkillLoadout.GetOrCreateState(charge.SkillId);
        // Cooldown measured from charge start is cut by the benefit share, but never below the
        // current tick. Cooldown until 400, start 100 and benefit 0.2 remove 60, leaving 340.
        int remainingCooldown = Math.Max(0, state.CooldownUntilTick - charge.StartTick);
        state.CooldownUntilTick = Math.Max(
            currentTick,
            state.CooldownUntilTick - (int)MathF.Round(remainingCooldown * benefit));
        player.SkillLoadout.SetState(charge.SkillId, state);
    }

    /// <summary>
    /// Uses the same radius formula as Detonate, so the preview grows to the size the burst will
    /// have. The start and end ticks span the charge window.
    /// </summary>
    private static SkillCastStateEntrySnapshot BuildChargingSnapshot(PlayerState player,
        SupershockChargeState charge, int currentTick)
    {
        float q = charge.GetCharge(currentTick);
        float radius = charge.BaseRadius * (0.8f + 0.6f * q) *
            charge.Tuning.RadiusMultiplier;
        return new SkillCastStateEntrySnapshot(
            charge.CastId,
            player.PlayerId,
            player.TeamId,
            charge.SkillId,
            ResolveTheme(charge.Tuning.DominantPath),
            SkillTargetMode.Self,
            SkillCastVisualState.Casting,
            ResolveFlags(charge.Tuning),
            player.X,
            player.Y,
            0f,
            1f,
            radius,
            radius,
            charge.StartTick,
            charge.FullChargeTick,
            charge.FullChargeTick,
            1);
    }

    /// <summary>
    /// Area is always set, and each path with a positive rank adds its own flag, so several flags
    /// can combine.
    /// </summary>
    private static SkillCastVisualFlags ResolveFlags(ResolvedSupershockTuning tuning)
    {
        var flags = SkillCastVisualFlags.Area;
        if (tuning.GrayBangRank > 0)
            flags |= SkillCastVisualFlags.Special;
        if (tuning.RadiatPowerRank > 0)
            flags |= SkillCastVisualFlags.RadiatPower;
        if (tuning.WamperRank > 0)
            flags |= SkillCastVisualFlags.Wamper;
        return flags;
    }

    /// <summary>
    /// Any path outside the three listed falls back to the gray theme.
    /// </summary>
    private static SkillVisualTheme ResolveTheme(SupershockPath path) => path switch
    {
        SupershockPath.GrayBang => SkillVisualTheme.SupershockGray,
        SupershockPath.RadiatPower => SkillVisualTheme.SupershockRadiat,
        SupershockPath.Wamper => SkillVisualTheme.SupershockWamper,
        _ => SkillVisualTheme.SupershockGray,
    };

    /// <summary>
    /// A target at the exact centre gives a zero vector that cannot be normalized, so it is pushed
    /// along +X instead.
    /// </summary>
    private static Vector2 ResolveOutward(Vector2 delta) =>
        delta.LengthSquared() > 0.000001f ? Vector2.Normalize(delta) : Vector2.UnitX;

    private static int GetSpecializationRank(PlayerState player, int skillId)
    {
        if (!player.SkillLoadout.SkillStates.TryGetValue(skillId, out var state) ||
            state.Level <= 0)
        {
            return 0;
        }

        // A missing skill or a non-positive level returns 0 early; otherwise the level passes
        // through DeviceChargePolicy.EffectiveRank.
        return DeviceChargePolicy.EffectiveRank(player, state.Level);
    }
}
