/*
 * Gives skill effects one shared handle on the simulation: the damage, status, stats and
 * projectile systems, plus queries that pick hostile targets. Area damage sweeps birds, agents,
 * players and structures in turn. It queues one damage request per hit, knocks back agents and
 * players, and gives them a status when the skill's status is a debuff. The line, nearest-hostile
 * and bond lookups choose one target by distance and break exact ties by id order. Structures must
 * pass an admission gate that reports a refusal at most once per sweep or channel. The three read
 * buffers are reused by every query, so a list returned here is only valid until the next query
 * refills it.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;
using BrileTec.Shared.Physics;
using BrileTec.Simulation.Systems;
using CombatCore.Damage;
using CombatCore.Status;
using BrileTec.Simulation.Diplomacy;

namespace BrileTec.Simulation.Skills.Effects;

public sealed class SkillEffectContext
{
    private readonly SimulationContext _context;
    private readonly DamageSystem _damageSystem;
    private readonly StatusEffectSystem _statusEffectSystem;
    private readonly int _ticksPerSecond;
    /// <summary>
    /// Scratch lists that each query refills from the simulation and that the ReadBuffer properties
    /// also expose; a list handed out here is overwritten by the next query that uses the same
    /// buffer.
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
        EquipmentSystem equipmentSystem,
        int ticksPerSecond,
        AttackSystem? attackSystem = null)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        Data = data ?? throw new ArgumentNullException(nameof(data));
        _damageSystem = damageSystem ?? throw new ArgumentNullException(nameof(damageSystem));
        _statusEffectSystem = statusEffectSystem ?? throw new ArgumentNullException(nameof(statusEffectSystem));
        StatsSystem = statsSystem ?? throw new ArgumentNullException(nameof(statsSystem));
        ProjectileSystem = projectileSystem ?? throw new ArgumentNullException(nameof(projectileSystem));
        EquipmentSystem = equipmentSystem;
        AttackSystem = attackSystem;
        // Clamped to at least 1 so SecondsToTicks never scales by zero or a negative rate.
        _ticksPerSecond = Math.Max(1, ticksPerSecond);
    }

    internal SimulationContext Simulation => _context;
    internal GameDataCatalog Data { get; }
    internal DamageSystem DamageSystem => _damageSystem;
    internal StatusEffectSystem StatusEffectSystem => _statusEffectSystem;
    internal StatsSystem StatsSystem { get; }
    internal ProjectileSystem ProjectileSystem { get; }
    internal EquipmentSystem EquipmentSystem { get; }
    internal int TicksPerSecond => _ticksPerSecond;
    /// <summary>
    /// These three are assigned after construction and stay nullable, so anything reading them must
    /// allow for null.
    /// </summary>
    internal AreaSkillRuntime? Areas { get; set; }
    internal BasicDeviceRuntime? Devices { get; set; }
    internal Action<PlayerState, int>? SuccessfulBlinkHandler { get; set; }

    /// <summary>
    /// Defaults to null when the caller passes no attack system.
    /// </summary>
    internal AttackSystem? AttackSystem { get; }

    internal List<PlayerState> PlayerReadBuffer => _playerReadBuffer;
    internal List<AIAgentState> AgentReadBuffer => _agentReadBuffer;
    internal List<TowerState> TowerReadBuffer => _towerReadBuffer;

    /// <summary>
    /// Returns the shared tower buffer, holding only structures the gate accepts as combat targets
    /// for the caster's arena at this tick, ordered by tower id.
    /// </summary>
    internal List<TowerState> ReadStructureTargets(PlayerState source, int currentTick)
    {
        _context.ReadTowers(_towerReadBuffer);
        // Walking backwards keeps RemoveAt from shifting an unchecked tower into an index the loop
        // has already passed.
        for (var i = _towerReadBuffer.Count - 1; i >= 0; i--)
        {
            if (!StructureAttackGate.IsCombatTarget(_towerReadBuffer[i], currentTick, source.ArenaIndex))
            {
                _towerReadBuffer.RemoveAt(i);
            }
        }

        // Id order makes which tower is hit first, and which refusal gets reported, independent of
        // the order ReadTowers produced.
        _towerReadBuffer.Sort(static (left, right) => left.TowerId.CompareTo(right.TowerId));
        return _towerReadBuffer;
    }

    /// <summary>
    /// A tower with no rejection reason is admitted at once. A refused tower returns false, and the
    /// rejection event is emitted only while the caller's flag is still false; setting the flag
    /// limits a sweep that crosses several forbidden structures to one report.
    /// </summary>
    internal bool TryAdmitStructureHit(PlayerState source, TowerState tower, ref bool rejectionEmitted)
    {
        if (!StructureAttackGate.TryResolveRejection(
                _context,
                source,
                tower,
                out var reason))
        {
            return true;
        }

        if (!rejectionEmitted)
        {
            rejectionEmitted = true;
            StructureAttackGate.EmitRejection(_damageSystem, source.PlayerId, tower.TowerId, reason);
        }

        return false;
    }

    internal void ApplySkillStatusEffect(
        int targetEntityId,
        int sourceEntityId,
        SkillDefinition skill,
        ResolvedSkillCastTuning tuning,
        int currentTick)
    {
        // Skills without a status effect leave the target untouched.
        if (skill.StatusEffect == StatusEffectType.None)
        {
            return;
        }

        // A duration of zero ticks, from a non-positive or non-finite tuned duration, skips the
        // effect; only bleed has a fallback, in ResolveStatusDurationTicks.
        var durationTicks = ResolveStatusDurationTicks(skill, tuning);
        if (durationTicks <= 0)
        {
            return;
        }

        // Bleed and energy leak are applied unscaled but carry the damage output multiplier;
        // regeneration is scaled and carries the healing multiplier; every other status is scaled
        // with a multiplier of 1.
        var periodicMode = skill.StatusEffect is StatusEffectType.PeriodicBleed or StatusEffectType.PeriodicEnergyLeak;
        var scalingMode = periodicMode ? DamageScalingMode.None : DamageScalingMode.Scaled;
        var outputMultiplier = periodicMode
            ? tuning.DamageOutputMultiplier
            : skill.StatusEffect == StatusEffectType.PeriodicRegeneration ? tuning.HealingOutputMultiplier : 1f;
        // Only the two periodic damage statuses get an authored pulse count, taken from the
        // skill's authored duration rather than the tuned one; every other status passes -1.
        var authoredPulseCount = periodicMode ? ResolveAuthoredPeriodicPulseCount(skill) : -1;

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
            authoredPulseCount,
            tuning.StatusTier);
    }

    /// <summary>
    /// Applies the aura skill's status to the caster itself with a fixed 50-tick duration, Replace
    /// stacking and a single stack, ignoring the tuned duration. Unlike ApplySkillStatusEffect,
    /// every status here is scaled and gets no authored pulse count.
    /// </summary>
    internal void ApplyAuraStatusEffect(PlayerState player, SkillDefinition skill, ResolvedSkillCastTuning tuning, int currentTick)
    {
        if (skill.StatusEffect == StatusEffectType.None)
        {
            return;
        }

        _statusEffectSystem.ApplyEffect(
            player.PlayerId,
            player.PlayerId,
            skill.StatusEffect,
            50,
            tuning.EffectMagnitude,
            currentTick,
            StatusEffectStackMode.Replace,
            1,
            skill.Id,
            DamageScalingMode.Scaled,
            skill.StatusEffect == StatusEffectType.PeriodicRegeneration ? tuning.HealingOutputMultiplier : 1f,
            periodicPulseCount: -1);
    }

    /// <summary>
    /// Hits every eligible target within radius of center. Birds are tested by 3D distance from a
    /// center raised by the ground height, while agents, players and structures are tested by
    /// horizontal distance alone, so height never excludes them. Each hit queues one damage request
    /// with the caster as source and the skill's id attached.
    /// </summary>
    internal void ApplyAreaDamage(PlayerState source, Vector3 center, float radius, float damage, SkillDefinition skill, ResolvedSkillCastTuning tuning, int currentTick)
    {
        var damageType = skill.DamageType;
        // Basic-form casts queue unscaled damage; every other execution form is scaled.
        var scalingMode = tuning.ExecutionForm == SkillExecutionForm.Basic
            ? DamageScalingMode.None
            : DamageScalingMode.Scaled;
        var impactProfile = skill.EffectType == SkillEffectType.RepulsionAura
            ? DamageImpactProfile.EnvironmentalForceField
            : DamageImpactProfile.EnvironmentalEruption;
        // A status is passed on to hit agents and players only when it reports itself as a debuff;
        // towers never receive one.
        var appliesDebuff = skill.StatusEffect != StatusEffectType.None && skill.StatusEffect.IsDebuff();
        var radiusSquared = radius * radius;
        // One impulse profile is shared by every agent and player knocked back by this blast.
        var areaImpulse = new AttackImpulseProfile(5f, 10);

        // Startle wildlife within the blast's hearing radius: any question of what
        // the explosion struck never gates the noise.
        var birds = _context.Birds;
        var center2 = new Vector2(center.X, center.Z);
        if (birds != null)
        {
            // center.Y is offset by the ground height found at the blast's X and Z, and that
            // raised point is used for both startling and bird hits; the startle radius is 10
            // units wider than the blast, e.g. radius 4 startles out to 14.
            var groundY = World.BirdWildlifeSystem.Ground(_context, source.ArenaIndex, center2.X, center2.Y);
            birds.Startle(center with { Y = center.Y + groundY }, radius + 10f, source.ArenaIndex);
            // Birds are filtered only by life and arena; no diplomacy check applies to them.
            foreach (var bird in birds.Birds)
            {
                if (!bird.IsAlive || bird.ArenaIndex != source.ArenaIndex)
                {
                    continue;
                }

                // Clipping the edge of the blast still hurts: reach the body's silhouette.
                if (Vector3.DistanceSquared(bird.Position, center with { Y = center.Y + groundY }) <= (radius + 0.19f) * (radius + 0.19f))
                {
                    // Example: with radius 3 a bird up to 3.19 units from the raised center is
                    // hit. Birds always take GroundedImpact rather than the blast's impact
                    // profile.
                    _damageSystem.QueueDamage(new DamageRequest(
                        bird.EntityId,
                        source.PlayerId,
                        damage,
                        damageType,
                        scalingMode,
                        false,
                        false,
                        false,
                        0,
                        0,
                        DamageImpactProfile.GroundedImpact,
                        tuning.DamageOutputMultiplier,
                        skill.Id)
                    {
                        SourceKind = DamageSourceKind.Player
                    });
                }
            }
        }

        _context.ReadAgents(_agentReadBuffer);
        // Sorting by entity id makes requests, knockbacks and statuses come out in the same order
        // every run, whatever order ReadAgents used.
        _agentReadBuffer.Sort(static (left, right) => left.EntityId.CompareTo(right.EntityId));
        foreach (var agent in _agentReadBuffer)
        {
            if (!agent.IsAlive || agent.ArenaIndex != source.ArenaIndex || !DiplomacyResolver.CanPlayerDamageAgent(_context, source, agent))
            {
                continue;
            }

            var dx = agent.X - center.X;
            var dz = agent.Z - center.Z;
            // Squared distances on the X/Z plane avoid a square root; a target exactly on the edge
            // is still hit.
            if (dx * dx + dz * dz > radiusSquared)
            {
                continue;
            }

            _damageSystem.QueueDamage(new DamageRequest(
                agent.EntityId,
                source.PlayerId,
                damage,
                damageType,
                scalingMode,
                true,
                true,
                true,
                0,
                0,
                impactProfile,
                tuning.DamageOutputMultiplier,
                skill.Id)
            {
                SourceKind = DamageSourceKind.Player
            });

            KnockbackUtility.ApplyToAgent(
                agent,
                ResolveAreaPushDirection(agent.X, agent.Z, center, source),
                areaImpulse,
                currentTick);
            if (appliesDebuff)
            {
                ApplySkillStatusEffect(agent.EntityId, source.PlayerId, skill, tuning, currentTick);
            }
        }

        // Players are read and sorted the same way, and the caster is always skipped.
        _context.ReadPlayers(_playerReadBuffer);
        _playerReadBuffer.Sort(static (left, right) => left.PlayerId.CompareTo(right.PlayerId));
        foreach (var target in _playerReadBuffer)
        {
            if (!target.IsAlive ||
                target.PlayerId == source.PlayerId ||
                !DiplomacyResolver.CanPlayerDamage(_context, source, target.PlayerId, target.Team) ||
                target.ArenaIndex != source.ArenaIndex)
            {
                continue;
            }

            // Player state keeps its ground-plane position in X and Y, so Y is compared against
            // the center's Z here.
            var dx = target.X - center.X;
            var dz = target.Y - center.Z;
            if (dx * dx + dz * dz > radiusSquared)
            {
                continue;
            }

            _damageSystem.QueueDamage(new DamageRequest(
                target.PlayerId,
                source.PlayerId,
                damage,
                damageType,
                scalingMode,
                true,
                true,
                true,
                0,
                0,
                impactProfile,
                tuning.DamageOutputMultiplier,
                skill.Id)
            {
                SourceKind = DamageSourceKind.Player
            });

            KnockbackUtility.ApplyToPlayer(
                target,
                ResolveAreaPushDirection(target.X, target.Y, center, source),
                areaImpulse,
                currentTick);
            if (appliesDebuff)
            {
                ApplySkillStatusEffect(target.PlayerId, source.PlayerId, skill, tuning, currentTick);
            }
        }

        // One flag spans the whole tower loop, so at most one structure rejection is emitted per
        // blast.
        var structureRejectionEmitted = false;
        foreach (var tower in ReadStructureTargets(source, currentTick))
        {
            var dx = tower.Position.X - center.X;
            var dz = tower.Position.Z - center.Z;
            // The range test runs first and short-circuits, so only towers actually inside the
            // blast can trigger a rejection report.
            if (dx * dx + dz * dz > radiusSquared ||
                !TryAdmitStructureHit(source, tower, ref structureRejectionEmitted))
            {
                continue;
            }

            // Structures are addressed by their encoded tower entity id and get no knockback or
            // status.
            _damageSystem.QueueDamage(new DamageRequest(
                SimulationEntityId.EncodeTower(tower.TowerId),
                source.PlayerId,
                damage,
                damageType,
                scalingMode,
                true,
                false,
                false,
                0,
                0,
                impactProfile,
                tuning.DamageOutputMultiplier,
                skill.Id)
            {
                SourceKind = DamageSourceKind.Player
            });
        }
    }

    /// <summary>
    /// Pushes away from the blast center. A target within 0.01 units of it (squared length at most
    /// 0.0001) is pushed away from the caster instead, and one on the caster too takes the caster's
    /// last attack direction. Example: center (0,0) and target (3,4) give (3,4); the vector is
    /// returned unnormalized.
    /// </summary>
    private static Vector2 ResolveAreaPushDirection(float targetX, float targetZ, Vector3 center, PlayerState source)
    {
        var fromCenter = new Vector2(targetX - center.X, targetZ - center.Z);
        if (fromCenter.LengthSquared() > 0.0001f)
        {
            return fromCenter;
        }

        var fromSource = new Vector2(targetX - source.X, targetZ - source.Y);
        return fromSource.LengthSquared() > 0.0001f
            ? fromSource
            : new Vector2(source.LastAttackDirX, source.LastAttackDirY);
    }

    /// <summary>
    /// Single-shot line search: a fresh flag means a refused structure is reported at most once,
    /// for this call only.
    /// </summary>
    internal LineHitResult FindLineTarget(PlayerState source, Vector2 direction, float range, float width)
    {
        var channelRejectionReported = false;
        return FindLineTarget(source, direction, range, width, ref channelRejectionReported);
    }

    /// <summary>Line search that reports an inadmissible-but-nearer structure through
    /// the shared channel. The outcome is cached, shape-level: channeling toward a
    /// forbidden structure reports once per channel.</summary>
    internal LineHitResult FindLineTarget(PlayerState source, Vector2 direction, float range, float width, ref bool channelRejectionReported)
        => FindLineTarget(source, new Vector2(source.X, source.Y), direction, range, width, ref channelRejectionReported);

    /// <summary>Swept beam primitive: targets are tested as center closed on the segment
    /// [origin, origin + direction·range] with a tube of radius <paramref name="width"/>;
    /// the first target along the segment wins instead of a perpendicular stripe.</summary>
    internal LineHitResult FindLineTarget(PlayerState source, Vector2 origin, Vector2 direction, float range, float width, ref bool channelRejectionReported)
    {
        // Zero means no target has been chosen yet.
        var targetEntityId = 0;
        var bestAlongDistance = float.MaxValue;
        var widthSquared = width * width;

        _context.ReadAgents(_agentReadBuffer);
        foreach (var agent in _agentReadBuffer)
        {
            if (!agent.IsAlive || agent.ArenaIndex != source.ArenaIndex || !DiplomacyResolver.CanPlayerDamageAgent(_context, source, agent))
            {
                continue;
            }

            var toTarget = new Vector2(agent.X - origin.X, agent.Z - origin.Y);
            // The dot product is a true distance along the line only if direction has unit length,
            // which the range and tube tests below rely on.
            var alongDistance = Vector2.Dot(toTarget, direction);
            // Targets behind or level with the origin, or past range, are ignored; the range limit
            // itself is inclusive.
            if (alongDistance <= 0f || alongDistance > range)
            {
                continue;
            }

            // By Pythagoras, squared length minus squared along-distance leaves the squared
            // distance from the line, which is compared with width squared to form the tube.
            var perpendicularDistanceSquared = toTarget.LengthSquared() - alongDistance * alongDistance;
            if (perpendicularDistanceSquared > widthSquared)
            {
                continue;
            }

            // The target nearest along the line wins, and an exact tie goes to the lower entity
            // id, so the unsorted read order does not change the result.
            if (alongDistance < bestAlongDistance || (alongDistance == bestAlongDistance && (targetEntityId == 0 || agent.EntityId < targetEntityId)))
            {
                bestAlongDistance = alongDistance;
                targetEntityId = agent.EntityId;
            }
        }

        _context.ReadPlayers(_playerReadBuffer);
        foreach (var target in _playerReadBuffer)
        {
            if (!target.IsAlive ||
                target.PlayerId == source.PlayerId ||
                !DiplomacyResolver.CanPlayerDamage(_context, source, target.PlayerId, target.Team) ||
                target.ArenaIndex != source.ArenaIndex)
            {
                continue;
            }

            var toTarget = new Vector2(target.X - origin.X, target.Y - origin.Y);
            var alongDistance = Vector2.Dot(toTarget, direction);
            if (alongDistance <= 0f || alongDistance > range)
            {
                continue;
            }

            var perpendicularDistanceSquared = toTarget.LengthSquared() - alongDistance * alongDistance;
            if (perpendicularDistanceSquared > widthSquared)
            {
                continue;
            }

            // Players use the same rule and can displace an agent chosen above when nearer, or
            // tied with a lower id.
            if (alongDistance < bestAlongDistance || (alongDistance == bestAlongDistance && (targetEntityId == 0 || target.PlayerId < targetEntityId)))
            {
                bestAlongDistance = alongDistance;
                targetEntityId = target.PlayerId;
            }
        }

        // Seeded from the caller's flag so a channel that already reported a refusal stays quiet
        // on later calls.
        var rejectionEmitted = channelRejectionReported;
        foreach (var tower in ReadStructureTargets(source, _context.CurrentTick))
        {
            var toTarget = new Vector2(tower.Position.X - origin.X, tower.Position.Z - origin.Y);
            var alongDistance = Vector2.Dot(toTarget, direction);
            if (alongDistance <= 0f || alongDistance > range)
            {
                continue;
            }

            var perpendicularDistanceSquared = toTarget.LengthSquared() - alongDistance * alongDistance;
            // Towers farther than the current best are dropped before admission, so a refusal is
            // only reported for a structure that would be the hit at that point in the loop.
            if (perpendicularDistanceSquared > widthSquared || alongDistance > bestAlongDistance)
            {
                continue;
            }

            if (!TryAdmitStructureHit(source, tower, ref rejectionEmitted))
            {
                continue;
            }

            var entityId = SimulationEntityId.EncodeTower(tower.TowerId);
            // Only a strictly nearer tower replaces the current choice, so on a tie the earlier
            // choice keeps the hit, whether it is a creature or a lower-id tower.
            if (alongDistance < bestAlongDistance || targetEntityId == 0)
            {
                bestAlongDistance = alongDistance;
                targetEntityId = entityId;
            }
        }

        // The possibly updated flag is handed back to the caller for its next call.
        channelRejectionReported = rejectionEmitted;
        // A miss reports the full range as its distance, e.g. id 0 and distance 8 for a range of
        // 8.
        return new LineHitResult(
            targetEntityId,
            targetEntityId != 0 ? bestAlongDistance : range);
    }

    /// <summary>
    /// Finds the closest damageable agent or player within acquireRadius of center on the ground
    /// plane, returning false with zeroed outputs when none qualifies.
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
        // Seeding the best distance with the squared radius makes the radius the outer limit; a
        // target exactly on it still qualifies.
        var bestDistanceSquared = acquireRadius * acquireRadius;
        var found = false;

        _context.ReadAgents(_agentReadBuffer);
        foreach (var agent in _agentReadBuffer)
        {
            if (!agent.IsAlive || agent.ArenaIndex != source.ArenaIndex || !DiplomacyResolver.CanPlayerDamageAgent(_context, source, agent))
            {
                continue;
            }

            var agentPosition = new Vector2(agent.X, agent.Z);
            var distanceSquared = Vector2.DistanceSquared(agentPosition, center);
            if (distanceSquared > bestDistanceSquared)
            {
                continue;
            }

            // After the check above, this skips only exact ties whose id is not lower than the
            // current pick. Example: agents 7 and 4, both at squared distance 9, resolve to 4
            // whichever is read first.
            if (found && distanceSquared >= bestDistanceSquared && agent.EntityId >= targetEntityId)
            {
                continue;
            }

            bestDistanceSquared = distanceSquared;
            targetEntityId = agent.EntityId;
            targetPosition = agentPosition;
            found = true;
        }

        // Players follow with the caster excluded, and can replace an agent under the same
        // distance and id rule.
        _context.ReadPlayers(_playerReadBuffer);
        foreach (var target in _playerReadBuffer)
        {
            if (!target.IsAlive ||
                target.PlayerId == source.PlayerId ||
                target.ArenaIndex != source.ArenaIndex ||
                !DiplomacyResolver.CanPlayerDamage(_context, source, target.PlayerId, target.Team))
            {
                continue;
            }

            var targetPlayerPosition = new Vector2(target.X, target.Y);
            var distanceSquared = Vector2.DistanceSquared(targetPlayerPosition, center);
            if (distanceSquared > bestDistanceSquared)
            {
                continue;
            }

            if (found && distanceSquared >= bestDistanceSquared && target.PlayerId >= targetEntityId)
            {
                continue;
            }

            bestDistanceSquared = distanceSquared;
            targetEntityId = target.PlayerId;
            targetPosition = targetPlayerPosition;
            found = true;
        }

        return found;
    }

    /// <summary>Re-resolves a sustained-channel bond to current position. Returns false
    /// when the bonded target is gone or no longer admissible, which lets the channel
    /// hold a bearing instead of snapping past it to a farther structure line shot.</summary>
    internal bool TryGetHostilePosition(PlayerState source, int targetEntityId, out Vector2 position)
    {
        position = default;
        // Non-positive ids never name a bond.
        if (targetEntityId <= 0)
        {
            return false;
        }

        // If an agent exists with this id, it alone decides the result; players are looked up only
        // when no agent matches, and structures are never resolved here.
        var agent = _context.GetAgentIfExists(targetEntityId);
        if (agent != null)
        {
            if (!agent.IsAlive ||
                agent.ArenaIndex != source.ArenaIndex ||
                !DiplomacyResolver.CanPlayerDamageAgent(_context, source, agent))
            {
                return false;
            }

            position = new Vector2(agent.X, agent.Z);
            return true;
        }

        // The same liveness, arena and diplomacy checks as the searches apply, so a target that
        // became undamageable or left the arena breaks the bond.
        var target = _context.GetPlayerIfExists(targetEntityId);
        if (target == null ||
            !target.IsAlive ||
            target.PlayerId == source.PlayerId ||
            target.ArenaIndex != source.ArenaIndex ||
            !DiplomacyResolver.CanPlayerDamage(_context, source, target.PlayerId, target.Team))
        {
            return false;
        }

        position = new Vector2(target.X, target.Y);
        return true;
    }

    /// <summary>
    /// Converts the tuned duration to ticks. Only PeriodicBleed with a zero result falls back to
    /// 150 ticks; every other status keeps 0, which ApplySkillStatusEffect treats as no effect.
    /// </summary>
    internal int ResolveStatusDurationTicks(SkillDefinition skill, ResolvedSkillCastTuning tuning)
    {
        var durationTicks = SecondsToTicks(tuning.DurationSeconds);
        if (skill.StatusEffect != StatusEffectType.PeriodicBleed || durationTicks > 0)
        {
            return durationTicks;
        }

        return 150;
    }

    /// <summary>
    /// Built only from the status type and the skill's authored duration, so tuning that changes
    /// the cast duration cannot change this pulse count.
    /// </summary>
    internal int ResolveAuthoredPeriodicPulseCount(SkillDefinition skill)
        => StatusFamilyCatalog.AuthoredPulseCount(skill.StatusEffect, SecondsToTicks(skill.DurationSeconds));

    internal int SecondsToTicks(float seconds) => SecondsToTicks(seconds, _ticksPerSecond);

    internal static int SecondsToTicks(float seconds, int ticksPerSecond)
    {
        // NaN, infinities, zero and negatives all map to 0 ticks.
        if (!float.IsFinite(seconds) || seconds <= 0f)
        {
            return 0;
        }

        // Rounds to the nearest tick but never below 1 for a positive input. Example at 20 ticks
        // per second: 0.25 s gives 5, while 0.01 s gives 0.2, which rounds to 0 and is raised to
        // 1.
        return Math.Max(1, (int)MathF.Round(seconds * ticksPerSecond));
    }

    /// <summary>
    /// Returns the current counter and advances it in place. After int.MaxValue it restarts at 1
    /// instead of overflowing, so a wrapped counter never yields zero or a negative id.
    /// </summary>
    internal static int AllocateInstanceId(ref int nextInstanceId)
    {
        var instanceId = nextInstanceId;
        nextInstanceId = nextInstanceId >= int.MaxValue ? 1 : nextInstanceId + 1;
        return instanceId;
    }
}
