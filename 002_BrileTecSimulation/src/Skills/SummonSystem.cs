/*
 * Manages summoned creatures in bands, one band per successful cast. Raise validates the caster,
 * spec and template, records a band and queues one pending rise per unit, spaced by the rise
 * interval, then rises any units already due. Update runs each tick in three steps: it rises due
 * units, retires dead or expired ones, and drops bands that have no live units and no pending
 * rises. Before each unit is created, the per-caster, per-skill cap evicts that caster's oldest
 * units. Expiry ticks are kept in a dictionary and also stamped onto each agent.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Systems;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Skills
{
    internal sealed class SummonSystem
    {
        /// <summary>
        /// One scheduled unit: its band, its index within the band (which fixes its rise point),
        /// and the tick from which it may rise.
        /// </summary>
        private readonly record struct PendingRise(int BandId, int Index, int RiseTick);

        /// <summary>
        /// Holds the caster object itself, so a player replaced under the same id can be detected.
        /// LiveEntityIds is in creation order, so index 0 is the band's oldest unit.
        /// </summary>
        private sealed class Band
        {
            public required int BandId { get; init; }
            public required PlayerState Caster { get; init; }
            public int CasterPlayerId => Caster.PlayerId;
            public required int SkillId { get; init; }
            public required int CreatureTemplateId { get; init; }
            public required int Count { get; init; }
            public required float CenterX { get; init; }
            public required float CenterZ { get; init; }
            public required float ScatterRadius { get; init; }
            public required int ArenaIndex { get; init; }
            public required int TeamId { get; init; }
            public required int Rank { get; init; }
            public required int LifetimeTicks { get; init; }
            public required int MaxActivePerCaster { get; init; }
            public readonly List<int> LiveEntityIds = new();
        }

        private readonly SimulationContext _context;
        private readonly int _ticksPerSecond;
        private readonly Action<SimulationEventPayload>? _emit;
        private readonly List<Band> _bands = new();
        private readonly List<PendingRise> _pendingRises = new();
        /// <summary>
        /// A live entity missing from this map is treated as expired by RetireExpiredUnits.
        /// </summary>
        private readonly Dictionary<int, int> _expiryTickByEntity = new();
        /// <summary>
        /// Reused buffer so removals happen after iterating LiveEntityIds, since the list cannot
        /// change during foreach.
        /// </summary>
        private readonly List<int> _removalScratch = new();
        private int _nextBandId = 1;

        internal SummonSystem(SimulationContext context, int ticksPerSecond, Action<SimulationEventPayload>? emit = null)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _ticksPerSecond = Math.Max(1, ticksPerSecond);
            _emit = emit;
        }

        /// <summary>
        /// Counts across every skill of the caster, unlike CountLiveUnitsForSkill.
        /// </summary>
        internal int CountLiveUnits(int casterPlayerId)
        {
            int total = 0;
            foreach (Band band in _bands)
                if (band.CasterPlayerId == casterPlayerId)
                    total += band.LiveEntityIds.Count;
            return total;
        }

        internal int PendingRiseCount => _pendingRises.Count;

        internal bool Raise(PlayerState caster, BrileTec.Shared.GameData.SkillDefinition skill,
            in BrileTec.Simulation.Skills.Effects.SkillCastInfo cast, int currentTick)
        {
            // The caster must be the exact object registered under its id, alive and spawned;
            // otherwise nothing is queued.
            if (!ReferenceEquals(_context.GetPlayerIfExists(caster.PlayerId), caster)
                || !caster.IsAlive || !caster.IsSpawned) return false;
            var spec = skill.Summon;
            if (spec == null)
            {
                SimLogger.Warn($"Summon skill {skill.Id} has no summon spec; raise dropped.");
                return false;
            }
            if (!_context.GameData.TryGetCreature(spec.CreatureTemplateId, out var template) || template == null)
            {
                SimLogger.Warn($"Summon skill {skill.Id} references missing creature template {spec.CreatureTemplateId}; raise dropped.");
                return false;
            }

            int count = SummonGeometry.ResolveCount(spec, cast.Level);
            var band = new Band
            {
                BandId = _nextBandId == int.MaxValue ? (_nextBandId = 1) : _nextBandId++,
                Caster = caster,
                SkillId = skill.Id,
                CreatureTemplateId = spec.CreatureTemplateId,
                Count = count,
                CenterX = cast.TargetCenterX,
                CenterZ = cast.TargetCenterZ,
                ScatterRadius = Math.Clamp(spec.ScatterRadius, 0.5f, SummonGeometry.MaxScatterRadius),
                ArenaIndex = caster.ArenaIndex,
                TeamId = caster.TeamId,
                Rank = cast.Level,
                LifetimeTicks = SummonGeometry.ResolveLifetimeTicks(spec, _ticksPerSecond),
                MaxActivePerCaster = Math.Clamp(spec.MaxActivePerCaster, 1, 24)
            };
            _bands.Add(band);

            int interval = SummonGeometry.ResolveRiseIntervalTicks(spec, _ticksPerSecond);
            // Unit i is due at currentTick + i * interval. With interval 8 and 3 units, the due
            // ticks are t, t+8 and t+16, so unit 0 rises in the call just below.
            for (int i = 0; i < count; i++)
                _pendingRises.Add(new PendingRise(band.BandId, i, currentTick + i * interval));

            RiseDueUnits(currentTick);
            return true;
        }

        internal void Update(int currentTick)
        {
            // Pending rises are only queued with a band, and a band is kept while it has any, so
            // no bands means nothing to do.
            if (_bands.Count == 0) return;
            // Rise before retiring, and prune last, so a band is dropped only once both its live
            // list and its queue are empty.
            RiseDueUnits(currentTick);
            RetireExpiredUnits(currentTick);
            PruneFinishedBands();
        }

        internal void Clear()
        {
            // Removes agents without emitting SummonExpired events.
            foreach (Band band in _bands)
                foreach (int entityId in band.LiveEntityIds)
                    _context.RemoveAgent(entityId);
            _bands.Clear();
            _pendingRises.Clear();
            _expiryTickByEntity.Clear();
            _removalScratch.Clear();
            _nextBandId = 1;
        }

        private void RiseDueUnits(int currentTick)
        {
            // Walks backwards so RemoveAt does not shift entries not yet visited.
            for (int i = _pendingRises.Count - 1; i >= 0; i--)
            {
                PendingRise pending = _pendingRises[i];
                if (currentTick < pending.RiseTick) continue;
                // Dequeued before the checks, so a rise whose band is gone or whose caster is dead
                // is dropped, not retried.
                _pendingRises.RemoveAt(i);
                Band? band = FindBand(pending.BandId);
                if (band == null) continue;
                PlayerState? caster = _context.GetPlayerIfExists(band.CasterPlayerId);
                if (!ReferenceEquals(caster, band.Caster) || caster == null || !caster.IsAlive || !caster.IsSpawned) continue;
                TryRiseUnit(band, pending.Index, currentTick);
            }
        }

        private void TryRiseUnit(Band band, int index, int currentTick)
        {
            // The template is looked up again at rise time; if it is now missing, this unit is
            // skipped.
            if (!_context.GameData.TryGetCreature(band.CreatureTemplateId, out var template) || template == null) return;
            (float riseX, float riseZ) = SummonGeometry.ResolveRisePoint(
                band.BandId, index, band.Count, band.CenterX, band.CenterZ, band.ScatterRadius);
            // With no usable ground, the unit is skipped and the cap is not enforced.
            if (!TryResolveGround(band.ArenaIndex, riseX, riseZ, out Vector3 position)) return;

            // Evicts before creating, so the caster's live count for this skill stays at or below
            // the cap once this unit is added. The evicted units may come from older bands of the
            // same skill.
            EnforceCasterCap(band, currentTick);

            AIAgentComponent component = AIAgentComponent.CreateWaveEnemy(
                MathF.Max(0.25f, template.AttackRange),
                template.AttackDamage,
                template.MoveSpeed);
            component.TeamId = band.TeamId;
            AIAgentState? summoned = _context.CreateAgent(
                position,
                component,
                template.Name,
                band.ArenaIndex,
                template.Id,
                Math.Max(1, template.Level),
                MathF.Max(1f, template.MaxHealth));
            if (summoned == null) return;

            // The team is set on both the component and the agent state.
            summoned.TeamId = band.TeamId;
            summoned.OwnerPlayerId = band.CasterPlayerId;
            summoned.IsSummonedUnit = true;
            summoned.EquippedWeaponType = template.WeaponType;
            summoned.ArchetypeId = 1;
            summoned.Radius = BrileTec.Shared.Physics.AgentArchetypes
                .ResolveCollisionRadius(summoned.ArchetypeId) * template.CollisionRadiusFactor;
            // Falls back to a height of 2.7 when the template gives none.
            summoned.Height = template.HitHeightMeters > 0f ? template.HitHeightMeters : 2.7f;
            summoned.GoldPurseTier = 0;
            CreaturePersonalities.Stamp(summoned, template.Class, template.Ai, template);
            CreatureLootPlanner.Assign(_context, summoned);
            band.Caster.SquadOrders.ApplyTo(summoned);

            band.LiveEntityIds.Add(summoned.EntityId);
            // Stored both here, for retirement, and on the agent itself.
            _expiryTickByEntity[summoned.EntityId] = currentTick + band.LifetimeTicks;
            summoned.SummonExpiryTick = currentTick + band.LifetimeTicks;
            summoned.SummonLifetimeTicks = band.LifetimeTicks;
        }

        private void EnforceCasterCap(Band band, int currentTick)
        {
            int cap = Math.Max(1, band.MaxActivePerCaster);
            // Stops when nothing more can be removed, so the loop cannot spin forever.
            while (CountLiveUnitsForSkill(band.CasterPlayerId, band.SkillId) >= cap)
            {
                if (!TryRemoveOldestUnit(band.CasterPlayerId, band.SkillId)) break;
            }
        }

        private int CountLiveUnitsForSkill(int casterPlayerId, int skillId)
        {
            int total = 0;
            foreach (Band band in _bands)
                if (band.CasterPlayerId == casterPlayerId && band.SkillId == skillId)
                    total += band.LiveEntityIds.Count;
            return total;
        }

        private bool TryRemoveOldestUnit(int casterPlayerId, int skillId)
        {
            // Bands are in creation order, so the first matching band with live units holds the
            // caster's oldest unit for this skill. Eviction emits no event.
            foreach (Band band in _bands)
            {
                if (band.CasterPlayerId != casterPlayerId || band.SkillId != skillId) continue;
                if (band.LiveEntityIds.Count == 0) continue;
                int entityId = band.LiveEntityIds[0];
                band.LiveEntityIds.RemoveAt(0);
                _expiryTickByEntity.Remove(entityId);
                _context.RemoveAgent(entityId);
                return true;
            }
            return false;
        }

        private void RetireExpiredUnits(int currentTick)
        {
            foreach (Band band in _bands)
            {
                _removalScratch.Clear();
                foreach (int entityId in band.LiveEntityIds)
                {
                    // A unit with no recorded expiry counts as expired.
                    bool expired = !_expiryTickByEntity.TryGetValue(entityId, out int expiryTick)
                        || currentTick >= expiryTick;
                    AIAgentState? agent = _context.GetAgentIfExists(entityId);
                    // Dead or vanished agents are only dropped from tracking: no event is emitted
                    // and RemoveAgent is not called.
                    if (agent == null || !agent.IsAlive)
                    {
                        _removalScratch.Add(entityId);
                        continue;
                    }
                    if (!expired) continue;
                    _removalScratch.Add(entityId);
                    _emit?.Invoke(new SimulationEventPayload(
                        SimulationEventType.SummonExpired,
                        band.CasterPlayerId,
                        entityId,
                        0f,
                        SimulationEventFlags.None));
                    // Removing the agent here is allowed because LiveEntityIds itself is changed
                    // only after the loop.
                    _context.RemoveAgent(entityId);
                }
                foreach (int entityId in _removalScratch)
                {
                    band.LiveEntityIds.Remove(entityId);
                    _expiryTickByEntity.Remove(entityId);
                }
            }
            _removalScratch.Clear();
        }

        private void PruneFinishedBands()
        {
            // Iterates backwards for the same reason as RiseDueUnits.
            for (int i = _bands.Count - 1; i >= 0; i--)
            {
                Band band = _bands[i];
                if (band.LiveEntityIds.Count > 0) continue;
                if (HasPendingRises(band.BandId)) continue;
                _bands.RemoveAt(i);
            }
        }

        private bool HasPendingRises(int bandId)
        {
            foreach (PendingRise pending in _pendingRises)
                if (pending.BandId == bandId) return true;
            return false;
        }

        private Band? FindBand(int bandId)
        {
            foreach (Band band in _bands)
                if (band.BandId == bandId) return band;
            return null;
        }

        private bool TryResolveGround(int arenaIndex, float x, float z, out Vector3 position)
        {
            // Prefers the arena's grid and otherwise looks a grid up by position. With no grid at
            // all, the raw point is accepted at height 0.
            NavigationGrid? grid = _context.GetGridForArena(arenaIndex) ?? _context.GetGridForPosition(x, z);
            if (grid == null)
            {
                position = new Vector3(x, 0f, z);
                return true;
            }
            if (grid.IsValidSpawnPosition(x, z))
            {
                position = new Vector3(x, 0f, z);
                return true;
            }
            (float nx, float nz)? nearest = grid.FindNearestValidCell(x, z, maxSearchRadius: 4);
            if (nearest != null)
            {
                position = new Vector3(nearest.Value.nx, 0f, nearest.Value.nz);
                return true;
            }
            position = default;
            return false;
        }
    }
}
