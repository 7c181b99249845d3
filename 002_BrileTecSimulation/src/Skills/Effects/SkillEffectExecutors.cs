/*
 * Provides the shared runtime that skill effects use when a cast resolves, plus three effect
 * implementations. SkillEffectContext holds the simulation systems and reusable read buffers. Its
 * helpers read agents, players and towers from the simulation and filter them by life, arena and
 * diplomacy. They then either queue damage and status effects or return a chosen target. Each
 * effect class receives the context in Execute and uses its helpers or exposed systems to perform
 * a dash with a self status, fire a linked arrow projectile, or raise a summon. The read buffers
 * are shared, so every helper refills them before reading, and a returned buffer stays valid only
 * until the next refill.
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

/// <summary>
/// Gathers the systems and per-call scratch lists that skill effects need, so an effect receives
/// one object instead of many dependencies. Methods here only queue damage, apply statuses or pick
/// targets; none of them owns the entities they read.
/// </summary>
public sealed class SkillEffectContext
{
    private readonly SimulationContext _context;
    private readonly DamageSystem _damageSystem;
    private readonly StatusEffectSystem _statusEffectSystem;
    private readonly int _ticksPerSecond;
    /// <summary>
    /// Reused scratch lists, refilled by each helper that reads entities, so repeated casts avoid
    /// allocating new lists. Any caller that keeps iterating one of these lists must not call
    /// another helper that refills the same list.
    /// </summary>
    private readonly List<PlayerState> _playerReadBuffer = new();
    private readonly List<AIAgentState> _agentReadBuffer = new();
    private readonly List<TowerState> _towerReadBuffer = new();

    internal HashSet<int> ActiveDivePlayerIds { get; } = new();

    internal SkillEffectContext(
        SimulationContext context,
        GameDataCatalog data,
        DamageSystem damageSystem,
        StatusEffectSystem statusEffectSystem,
        StatsSystem statsSystem,
        ProjectileSystem projectileSystem,
        EquipmentSystem? equipmentSystem,
        int ticksPerSecond)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        Data = data ?? throw new ArgumentNullException(nameof(data));
        _damageSystem = damageSystem ?? throw new ArgumentNullException(nameof(damageSystem));
        _statusEffectSystem = statusEffectSystem ?? throw new ArgumentNullException(nameof(statusEffectSystem));
        StatsSystem = statsSystem ?? throw new ArgumentNullException(nameof(statsSystem));
        ProjectileSystem = projectileSystem ?? throw new ArgumentNullException(nameof(projectileSystem));
        EquipmentSystem = equipmentSystem;
        // Clamped to at least 1 so second-to-tick conversions never multiply by zero or a negative
        // rate.
        _ticksPerSecond = Math.Max(1, ticksPerSecond);
    }

    internal SimulationContext Simulation => _context;

    internal GameDataCatalog Data { get; }

    internal DamageSystem DamageSystem => _damageSystem;

    internal StatusEffectSystem StatusEffectSystem => _statusEffectSystem;

    internal StatsSystem StatsSystem { get; }

    internal ProjectileSystem ProjectileSystem { get; }

    internal EquipmentSystem? EquipmentSystem { get; }

    internal int TicksPerSecond => _ticksPerSecond;

    /// <summary>
    /// The three settable members are attached after construction and may stay null, so code
    /// reading them must handle null.
    /// </summary>
    internal AreaSkillRuntime? Areas { get; set; }

    internal Action<PlayerState, int>? SuccessfulBlinkHandler { get; set; }

    internal AttackSystem? AttackSystem { get; set; }

    internal List<PlayerState> PlayerReadBuffer => _playerReadBuffer;

    internal List<AIAgentState> AgentReadBuffer => _agentReadBuffer;

    internal List<TowerState> TowerReadBuffer => _towerReadBuffer;

    /// <summary>
    /// Returns the shared tower buffer itself, not a copy, so the result is overwritten by the next
    /// call. Towers that are not combat targets for the source's arena at this tick are removed.
    /// </summary>
    internal List<TowerState> ReadStructureTargets(PlayerState source, int currentTick)
    {
        _context.ReadTowers(_towerReadBuffer);
        // Walks backwards so that RemoveAt does not shift entries that have not been checked yet.
        for (var index = _towerReadBuffer.Count - 1; index >= 0; index--)
        {
            if (!StructureAttackGate.IsCombatTarget(_towerReadBuffer[index], currentTick, source.ArenaIndex))
                _towerReadBuffer.RemoveAt(index);
        }

        // Sorting by TowerId gives a fixed visiting order, which keeps queued damage order and
        // tie-breaks deterministic.
        _towerReadBuffer.Sort((left, right) => left.TowerId.CompareTo(right.TowerId));
        return _towerReadBuffer;
    }

    /// <summary>
    /// Returns true when the gate finds no reason to reject the hit. Otherwise it returns false and
    /// emits a rejection event only if the caller's flag is still false. One flag per cast
    /// therefore yields at most one rejection event, even when a blast covers several blocked
    /// towers.
    /// </summary>
    internal bool TryAdmitStructureHit(
        PlayerState source,
        TowerState tower,
        ref bool rejectionEmitted)
    {
        if (!StructureAttackGate.TryResolveRejection(
                _context,
                source,
                tower,
                out var rejectReason))
        {
            return true;
        }

        if (!rejectionEmitted)
        {
            rejectionEmitted = true;
            StructureAttackGate.EmitRejection(
                _damageSystem,
                source.PlayerId,
                tower.TowerId,
                rejectReason);
        }

        return false;
    }

    /// <summary>
    /// Applies the skill's status to one target using the tuned duration. Burn and Poison scale
    /// fully and use the damage output multiplier. Regeneration uses the healing multiplier, and
    /// every other status uses a multiplier of 1 with output-multiplier-only scaling. Stacks are
    /// clamped to at least 1.
    /// </summary>
    internal void ApplySkillStatusEffect(
        int targetEntityId,
        int sourceEntityId,
        SkillDefinition skill,
        ResolvedSkillCastTuning tuning,
        int currentTick)
    {
        if (skill.StatusEffect == StatusEffectType.None)
            return;

        var durationTicks = ResolveStatusDurationTicks(skill, tuning);
        // A zero duration, which covers a missing, non-finite or non-positive tuned duration,
        // means nothing is applied, except for Burn, which falls back to 150 ticks.
        if (durationTicks <= 0)
            return;

        var appliesDot = skill.StatusEffect is StatusEffectType.Burn
            or StatusEffectType.Poison;
        var scalingMode = appliesDot
            ? DamageScalingMode.Full
            : DamageScalingMode.OutputMultiplierOnly;
        var outputMultiplier = appliesDot
            ? tuning.DamageOutputMultiplier
            : skill.StatusEffect == StatusEffectType.Regeneration
                ? tuning.HealingOutputMultiplier
                : 1f;
        // Periodic status pulses: a DoT pulses a number of times derived from
        // its authored duration.
        var pulsesPerSecond = appliesDot ? ResolveAuthoredPeriodicPulseCount(skill) : -1;

        _statusEffectSystem.ApplyEffect(
            targetEntityId,
            sourceEntityId,
            skill.StatusEffect,
            durationTicks,
            tuning.EffectMagnitude,
            currentTick,
            skill.EffectStackMode,
            Math.Max(1, skill.EffectMaxStacks),
            skill.Id,
            scalingMode,
            outputMultiplier,
            pulsesPerSecond);
    }

    /// <summary>
    /// Applies the skill's status to the caster itself with a fixed 50-tick duration and a single
    /// stack in Refresh mode. Repeated calls therefore refresh one stack instead of adding more.
    /// </summary>
    internal void ApplyAuraStatusEffect(
        PlayerState player,
        SkillDefinition skill,
        ResolvedSkillCastTuning tuning,
        int currentTick)
    {
        if (skill.StatusEffect == StatusEffectType.None)
            return;

        var outputMultiplier = skill.StatusEffect == StatusEffectType.Regeneration
            ? tuning.HealingOutputMultiplier
            : 1f;
        _statusEffectSystem.ApplyEffect(
            player.PlayerId,
            player.PlayerId,
            skill.StatusEffect,
            50,
            tuning.EffectMagnitude,
            currentTick,
            StatusEffectStackMode.Refresh,
            1,
            skill.Id,
            DamageScalingMode.OutputMultiplierOnly,
            outputMultiplier);
    }

    /// <summary>
    /// Hits every hostile within a horizontal circle around center and ignores height. Agents are
    /// hit first, then players, then towers, each group in ascending id order so the damage queue
    /// is built deterministically. Agents and players also get knocked back and, for debuff
    /// statuses, receive the skill's status. Towers get damage only.
    /// </summary>
    internal void ApplyAreaDamage(
        PlayerState source,
        Vector3 center,
        float radius,
        float damage,
        SkillDefinition skill,
        ResolvedSkillCastTuning tuning,
        int currentTick)
    {
        var damageType = skill.DamageType;
        var impactProfile = skill.EffectType == SkillEffectType.AreaHeal
            ? DamageImpactProfile.MagicHit
            : DamageImpactProfile.HeavyStrike;
        // Only debuffs are spread to victims, so a buff or regeneration on an area skill never
        // lands on enemies here.
        var appliesStatus = skill.StatusEffect != StatusEffectType.None
            && skill.StatusEffect.IsDebuff();
        // Comparing squared distances avoids a square root. For example, radius 4 gives 16, and a
        // victim at dx 3, dz 3 has 18, so it is skipped.
        var radiusSquared = radius * radius;

        // Shockwave: pushes every hit victim away from the cast center.
        var push = new AttackImpulseProfile(baseSpeed: 5f, lingerTicks: 10);

        _context.ReadAgents(_agentReadBuffer);
        _agentReadBuffer.Sort((left, right) => left.EntityId.CompareTo(right.EntityId));
        foreach (var agent in _agentReadBuffer)
        {
            if (!agent.IsAlive || agent.ArenaIndex != source.ArenaIndex ||
                !DiplomacyResolver.CanPlayerDamageAgent(_context, source, agent))
                continue;

            var dx = agent.X - center.X;
            var dz = agent.Z - center.Z;
            if (dx * dx + dz * dz > radiusSquared)
                continue;

            _damageSystem.QueueDamage(new DamageRequest(
                agent.EntityId,
                source.PlayerId,
                damage,
                damageType,
                DamageScalingMode.OutputMultiplierOnly,
                useActorSkillActivation: true,
                useTargetLateralImpactThresholds: true,
                useActorImpactBoost: true,
                impactProfile: impactProfile,
                sourceOutputMultiplier: tuning.DamageOutputMultiplier,
                sourceSkillId: skill.Id)
            {
                SourceKind = DamageSourceKind.Player
            });
            KnockbackUtility.ApplyToAgent(
                agent,
                ResolveAreaPushDirection(agent.X, agent.Z, center, source),
                push,
                currentTick);
            if (appliesStatus)
                ApplySkillStatusEffect(agent.EntityId, source.PlayerId, skill, tuning, currentTick);
        }

        _context.ReadPlayers(_playerReadBuffer);
        _playerReadBuffer.Sort((left, right) => left.PlayerId.CompareTo(right.PlayerId));
        // Players keep their horizontal position in X and Y, so player.Y is compared against
        // center.Z.
        foreach (var player in _playerReadBuffer)
        {
            // The caster is always excluded, even when diplomacy would allow self-damage.
            if (!player.IsAlive || player.PlayerId == source.PlayerId ||
                !DiplomacyResolver.CanPlayerDamage(
                    _context,
                    source,
                    player.PlayerId,
                    player.Team) || player.ArenaIndex != source.ArenaIndex)
                continue;

            var dx = player.X - center.X;
            var dz = player.Y - center.Z;
            if (dx * dx + dz * dz > radiusSquared)
                continue;

            _damageSystem.QueueDamage(new DamageRequest(
                player.PlayerId,
                source.PlayerId,
                damage,
                damageType,
                DamageScalingMode.OutputMultiplierOnly,
                useActorSkillActivation: true,
                useTargetLateralImpactThresholds: true,
                useActorImpactBoost: true,
                impactProfile: impactProfile,
                sourceOutputMultiplier: tuning.DamageOutputMultiplier,
                sourceSkillId: skill.Id)
            {
                SourceKind = DamageSourceKind.Player
            });
            KnockbackUtility.ApplyToPlayer(
                player,
                ResolveAreaPushDirection(player.X, player.Y, center, source),
                push,
                currentTick);
            if (appliesStatus)
                ApplySkillStatusEffect(player.PlayerId, source.PlayerId, skill, tuning, currentTick);
        }

        // Shared by every tower in this blast, so at most one structure rejection event is emitted
        // per cast.
        var blockerHitEmitted = false;
        foreach (var tower in ReadStructureTargets(source, currentTick))
        {
            var dx = tower.Position.X - center.X;
            var dz = tower.Position.Z - center.Z;
            // The range test runs first, so towers outside the circle never trigger a rejection
            // event.
            if (dx * dx + dz * dz > radiusSquared ||
                !TryAdmitStructureHit(source, tower, ref blockerHitEmitted))
                continue;

            // Towers use an encoded entity id and turn off the lateral-impact and impact-boost
            // options that agents and players use.
            _damageSystem.QueueDamage(new DamageRequest(
                SimulationEntityId.EncodeTower(tower.TowerId),
                source.PlayerId,
                damage,
                damageType,
                DamageScalingMode.OutputMultiplierOnly,
                useActorSkillActivation: true,
                useTargetLateralImpactThresholds: false,
                useActorImpactBoost: false,
                impactProfile: impactProfile,
                sourceOutputMultiplier: tuning.DamageOutputMultiplier,
                sourceSkillId: skill.Id)
            {
                SourceKind = DamageSourceKind.Player
            });
        }
    }

    // Direction the victim should be pushed in when an area effect hits at
    // `center`. Prefers the radial direction (center → victim) so the blast
    // reads as omnidirectional from the cast center; falls back to the source
    // → victim heading, then the player's last attack heading when the victim
    // happens to overlap the cast center exactly.
    private static Vector2 ResolveAreaPushDirection(
        float targetX,
        float targetZ,
        Vector3 center,
        PlayerState source)
    {
        // The returned vector is not normalised. A squared length above 0.0001, meaning a distance
        // above 0.01, counts as a usable direction.
        var radial = new Vector2(targetX - center.X, targetZ - center.Z);
        if (radial.LengthSquared() > 0.0001f)
            return radial;
        var sourceVector = new Vector2(targetX - source.X, targetZ - source.Y);
        if (sourceVector.LengthSquared() > 0.0001f)
            return sourceVector;
        return new Vector2(source.LastAttackDirX, source.LastAttackDirY);
    }

    /// <summary>
    /// Finds the single nearest hostile along a ray from the source. Forward is the projection of
    /// the offset onto direction, which equals a distance when direction has unit length. Lateral
    /// offset squared is derived by Pythagoras. The result carries the hit id and its forward
    /// distance, or id 0 and the full range when nothing qualifies.
    /// </summary>
    internal LineHitResult FindLineTarget(
        PlayerState source,
        Vector2 direction,
        float range,
        float width)
    {
        var targetId = 0;
        var nearestForward = float.MaxValue;
        // Example: direction (1,0), width 1 and a target offset (3,1) give forward 3 and lateral
        // squared 10 - 9 = 1. That is not greater than 1, so the target is accepted.
        var halfWidthSquared = width * width;

        void Consider(float targetX, float targetZ, int candidateId)
        {
            var to = new Vector2(targetX - source.X, targetZ - source.Y);
            var forward = Vector2.Dot(to, direction);
            if (forward <= 0f || forward > range)
                return;

            var lateralSq = to.LengthSquared() - forward * forward;
            if (lateralSq > halfWidthSquared)
                return;

            // On equal forward distance the lower id wins. This keeps the choice deterministic
            // even though the agent and player buffers are not sorted here.
            if (forward < nearestForward ||
                (forward == nearestForward && (targetId == 0 || candidateId < targetId)))
            {
                nearestForward = forward;
                targetId = candidateId;
            }
        }

        _context.ReadAgents(_agentReadBuffer);
        foreach (var agent in _agentReadBuffer)
        {
            // Player spells, including projectile casts, stop at the first valid hit.
            if (agent.IsAlive && agent.ArenaIndex == source.ArenaIndex &&
                DiplomacyResolver.CanPlayerDamageAgent(_context, source, agent))
            {
                Consider(agent.X, agent.Z, agent.EntityId);
            }
        }

        _context.ReadPlayers(_playerReadBuffer);
        foreach (var player in _playerReadBuffer)
        {
            if (!player.IsAlive || player.PlayerId == source.PlayerId ||
                !DiplomacyResolver.CanPlayerDamage(
                    _context,
                    source,
                    player.PlayerId,
                    player.Team) || player.ArenaIndex != source.ArenaIndex)
                continue;

            Consider(player.X, player.Y, player.PlayerId);
        }

        var blockerHitEmitted = false;
        foreach (var tower in ReadStructureTargets(source, _context.CurrentTick))
        {
            var to = new Vector2(
                tower.Position.X - source.X,
                tower.Position.Z - source.Y);
            var forward = Vector2.Dot(to, direction);
            if (forward <= 0f || forward > range)
                continue;

            var lateralSquared = to.LengthSquared() - forward * forward;
            // Towers farther than the current best are skipped before the gate check, so no
            // rejection event is emitted for a tower that could not have been hit.
            if (lateralSquared > halfWidthSquared ||
                forward > nearestForward)
                continue;

            if (!TryAdmitStructureHit(source, tower, ref blockerHitEmitted))
                continue;

            var encodedTowerId = SimulationEntityId.EncodeTower(tower.TowerId);
            // A tower replaces an agent or player only when strictly nearer. Among towers at equal
            // distance, the first in TowerId order is kept.
            if (forward < nearestForward || targetId == 0)
            {
                nearestForward = forward;
                targetId = encodedTowerId;
            }
        }

        // When nothing is hit, the reported distance is the full range so callers can draw the
        // effect to its end.
        return new LineHitResult(
            targetId,
            targetId != 0 ? nearestForward : range);
    }

    /// <summary>
    /// Searches agents, then players, for the hostile closest to center within acquireRadius,
    /// skipping line-of-sight requirements. bestRadiusSquared starts at the radius limit and
    /// shrinks to each accepted distance. It returns false and leaves id 0 when nothing qualifies.
    /// </summary>
    internal bool TryAcquireNearestHostile(
        PlayerState source,
        Vector2 center,
        float acquireRadius,
        out int targetEntityId,
        out Vector2 targetPosition)
    {
        targetEntityId = 0;
        targetPosition = default;
        var bestRadiusSquared = acquireRadius * acquireRadius;
        var found = false;

        _context.ReadAgents(_agentReadBuffer);
        foreach (var agent in _agentReadBuffer)
        {
            if (!agent.IsAlive || agent.ArenaIndex != source.ArenaIndex ||
                !DiplomacyResolver.CanPlayerDamageAgent(_context, source, agent, requireLoSDefaultTrue: false))
            {
                continue;
            }

            var candidatePosition = new Vector2(agent.X, agent.Z);
            var distanceSquared = Vector2.DistanceSquared(candidatePosition, center);
            if (distanceSquared > bestRadiusSquared)
                continue;
            // A candidate at exactly the current best distance replaces the holder only if its id
            // is lower, so ties across agents and players resolve to the lowest id.
            if (found && distanceSquared >= bestRadiusSquared && agent.EntityId >= targetEntityId)
                continue;

            bestRadiusSquared = distanceSquared;
            targetEntityId = agent.EntityId;
            targetPosition = candidatePosition;
            found = true;
        }

        _context.ReadPlayers(_playerReadBuffer);
        foreach (var player in _playerReadBuffer)
        {
            if (!player.IsAlive || player.PlayerId == source.PlayerId ||
                player.ArenaIndex != source.ArenaIndex ||
                !DiplomacyResolver.CanPlayerDamage(
                    _context,
                    source,
                    player.PlayerId,
                    player.Team,
                    requireLoSDefaultTrue: false))
            {
                continue;
            }

            var candidatePosition = new Vector2(player.X, player.Y);
            var distanceSquared = Vector2.DistanceSquared(candidatePosition, center);
            if (distanceSquared > bestRadiusSquared)
                continue;
            if (found && distanceSquared >= bestRadiusSquared && player.PlayerId >= targetEntityId)
                continue;

            bestRadiusSquared = distanceSquared;
            targetEntityId = player.PlayerId;
            targetPosition = candidatePosition;
            found = true;
        }

        return found;
    }

    /// <summary>
    /// Re-validates a previously chosen target and reports its horizontal position. Ids of 0 or
    /// below are rejected immediately.
    /// </summary>
    internal bool TryGetHostilePosition(
        PlayerState source,
        int targetEntityId,
        out Vector2 position)
    {
        position = default;
        if (targetEntityId <= 0)
            return false;

        // Agents are checked first. An id that names an existing agent never falls through to the
        // player lookup, even if that agent fails the hostility checks.
        if (_context.GetAgentIfExists(targetEntityId) is { } agent)
        {
            if (!agent.IsAlive || agent.ArenaIndex != source.ArenaIndex ||
                !DiplomacyResolver.CanPlayerDamageAgent(
                    _context,
                    source,
                    agent,
                    requireLoSDefaultTrue: false))
            {
                return false;
            }

            position = new Vector2(agent.X, agent.Z);
            return true;
        }

        var target = _context.GetPlayerIfExists(targetEntityId);
        if (target is not { IsAlive: true } ||
            target.PlayerId == source.PlayerId ||
            target.ArenaIndex != source.ArenaIndex ||
            !DiplomacyResolver.CanPlayerDamage(
                _context,
                source,
                target.PlayerId,
                target.Team,
                requireLoSDefaultTrue: false))
        {
            return false;
        }

        position = new Vector2(target.X, target.Y);
        return true;
    }

    /// <summary>
    /// Converts the tuned duration to ticks, and gives Burn 150 ticks when that conversion yields
    /// 0.
    /// </summary>
    internal int ResolveStatusDurationTicks(SkillDefinition skill, ResolvedSkillCastTuning tuning)
    {
        var durationTicks = SecondsToTicks(tuning.DurationSeconds);
        if (skill.StatusEffect == StatusEffectType.Burn && durationTicks <= 0)
            durationTicks = 150;
        return durationTicks;
    }

    internal int ResolveAuthoredPeriodicPulseCount(SkillDefinition skill)
    {
        var periodicStatus = skill.StatusEffect is StatusEffectType.Burn
            or StatusEffectType.Poison;
        if (!periodicStatus)
            return -1;

        var durationTicks = SecondsToTicks(skill.DurationSeconds);
        if (skill.StatusEffect == StatusEffectType.Burn && durationTicks <= 0)
            durationTicks = 150;
        // Example: an authored duration of 75 ticks gives 75 / 25 = 3 pulses. A Burn with no
        // duration uses 150 ticks and gives 6 pulses. The result is never below 1.
        return Math.Max(1, durationTicks / 25);
    }

    internal int SecondsToTicks(float seconds) =>
        SecondsToTicks(seconds, _ticksPerSecond);

    /// <summary>
    /// Rounds to the nearest tick but never returns less than 1 for a positive finite input. For
    /// example, 0.01 s at 20 ticks per second rounds 0.2 to 0 and is raised to 1. NaN, infinity,
    /// zero and negative values return 0.
    /// </summary>
    internal static int SecondsToTicks(float seconds, int ticksPerSecond)
    {
        if (!float.IsFinite(seconds) || seconds <= 0f)
            return 0;
        return Math.Max(1, (int)MathF.Round(seconds * ticksPerSecond));
    }

    /// <summary>
    /// Returns the current value and advances the counter. After int.MaxValue it wraps to 1, so 0
    /// and negative ids are not produced by the wrap.
    /// </summary>
    internal static int AllocateInstanceId(ref int nextInstanceId)
    {
        var instanceId = nextInstanceId;
        nextInstanceId = nextInstanceId >= int.MaxValue ? 1 : nextInstanceId + 1;
        return instanceId;
    }
}

/// <summary>
/// Dashes the caster along the locked cast direction, applies the skill's status to the caster, and
/// then recalculates stats.
/// </summary>
public sealed class SpeedEffect : ISkillEffect
{

        public void Execute(PlayerState player, SkillDefinition skill, in SkillCastInfo cast, int currentTick, SkillEffectContext ctx)
        {
            const int DashLingerTicks = 10; // ~400 ms trailing burst.
            var dashImpulse = new AttackImpulseProfile(
                baseSpeed: SkillTuning.DashImpulseSpeed,
                lingerTicks: DashLingerTicks);

            KnockbackUtility.ApplyToPlayer(
                player,
                new Vector2(cast.LockedDirX, cast.LockedDirY),
                dashImpulse,
                currentTick);
            ctx.ApplySkillStatusEffect(player.PlayerId, player.PlayerId, skill, cast.Tuning, currentTick);
            // Runs after the status is applied, so the recalculated stats already include the new
            // effect.
            ctx.StatsSystem.RecalculatePlayerStats(player, currentTick);
        }
    /// <summary>
    /// The explicit interface member forwards to the public Execute, so both call paths run the
    /// same code.
    /// </summary>
    void ISkillEffect.Execute(PlayerState player, SkillDefinition skill, in SkillCastInfo cast, int currentTick, SkillEffectContext ctx) => Execute(player, skill, in cast, currentTick, ctx);
}

/// <summary>
/// Fires one straight arrow whose lifetime is derived from the cast range and registers it with the
/// storm link system. The token returned by that system is stamped onto the projectile so that
/// later hits can be matched back to this cast and shot.
/// </summary>
internal sealed class StormLinkEffect : ISkillEffect
{
    private const float ProjectileSpeed = 23f;
    private readonly StormLinkSystem _stormLinkSystem;

    public StormLinkEffect(StormLinkSystem stormLinkSystem)
    {
        _stormLinkSystem = stormLinkSystem ??
            throw new ArgumentNullException(nameof(stormLinkSystem));
    }
        public void Execute(PlayerState player, SkillDefinition skill, in SkillCastInfo cast, int currentTick, SkillEffectContext ctx)
        {
            var dir = new Vector2(cast.LockedDirX, cast.LockedDirY);
            // Example: range 12 gives (12 - 0.6) / 23 ≈ 0.496 s. At 25 ticks per second that is
            // about 12.4 ticks before flight-tick resolution. A range at or below 0.6 yields 0 s,
            // and the outer Math.Max keeps the lifetime at least 1 tick.
            var lifetimeSeconds = MathF.Max(0f, cast.Range - 0.6f) / ProjectileSpeed;
            var lifetimeTicks = Math.Max(
                1,
                ProjectileLaunchMath.ResolveArrowFlightTicks(
                    lifetimeSeconds * ctx.TicksPerSecond));
            // If the storm link system refuses the arrow, the method stops before spawning
            // anything, so neither a projectile nor a strike event is produced.
            if (!_stormLinkSystem.TryBeginArrow(
                    player,
                    skill,
                    cast.ContinuationTuning,
                    currentTick,
                    lifetimeTicks,
                    out var arrowToken))
            {
                return;
            }

            var launchHeight = ProjectileLaunchMath.ResolvePlayerLaunchHeight(
                player.JumpHeight,
                player.IsCrouching);
            var spawn = ProjectileLaunchMath.ComputeSpawnPosition(
                player.X,
                player.Y,
                dir,
                launchHeight);
            var direction = ProjectileLaunchMath.ComputeVelocity(
                dir,
                ProjectileSpeed,
                launchHeight,
                1.15f);
            // The launch velocity is computed at ProjectileSpeed and then scaled by 1.3, while the
            // lifetime above uses the unscaled speed.
            var arrowVelocity = direction * 1.3f;
            var projectile = ProjectileState.CreateStraightProjectileFromVelocity(
                0,
                player.PlayerId,
                spawn,
                arrowVelocity,
                MathF.Max(1f, cast.Power),
                player.TeamId,
                currentTick);
            projectile.SourceKind = DamageSourceKind.Player;
            projectile.CollisionRadius = 0.12f;
            projectile.DamageType = skill.DamageType;
            projectile.SourceSkillId = skill.Id;
            // Damage scales only with skill power, which is clamped to at least 1 in the
            // constructor call above.
            projectile.DamageScalingMode = DamageScalingMode.SkillPowerOnly;
            projectile.SourceOutputMultiplier = cast.Tuning.DamageOutputMultiplier;
            projectile.StormLinkInstanceId = arrowToken.InstanceId;
            projectile.StormLinkShotIndex = arrowToken.ShotIndex;
            // Cruise at 1.15 m altitude.
            projectile.CruiseHeightY = 1.15f;
            projectile.MuzzleSettleEndTick = currentTick +
                ProjectileLaunchMath.ResolveMuzzleSettleTicks(
                    launchHeight,
                    50,
                    1.3f);
            projectile.MaxLifetimeTicks = lifetimeTicks;
            ctx.ProjectileSystem.SpawnProjectile(projectile);

            // The strike event is emitted after the projectile is spawned, using the locked target
            // and animation preset from the cast.
            ctx.DamageSystem.EmitSimulationEvent(SimulationEventPayload.AttackStrike(
                player.PlayerId,
                cast.LockedTargetId,
                cast.AnimationPreset));
        }
    void ISkillEffect.Execute(PlayerState player, SkillDefinition skill, in SkillCastInfo cast, int currentTick, SkillEffectContext ctx) => Execute(player, skill, in cast, currentTick, ctx);
}

/// <summary>
/// Delegates the summon to the summon system, then emits a strike event so the cast still shows an
/// attack animation.
/// </summary>
internal sealed class SummonUndeadEffect : ISkillEffect
{
    private readonly SummonSystem _summonSystem;
    internal SummonUndeadEffect(SummonSystem summonSystem) => _summonSystem = summonSystem;
        public void Execute(PlayerState player, SkillDefinition skill, in SkillCastInfo cast, int currentTick, SkillEffectContext ctx)
        {
            _summonSystem.Raise(player, skill, cast, currentTick);
            ctx.DamageSystem.EmitSimulationEvent(SimulationEventPayload.AttackStrike(
                player.PlayerId,
                cast.LockedTargetId,
                cast.AnimationPreset));
        }
    void ISkillEffect.Execute(PlayerState player, SkillDefinition skill, in SkillCastInfo cast, int currentTick, SkillEffectContext ctx) => Execute(player, skill, in cast, currentTick, ctx);
}
