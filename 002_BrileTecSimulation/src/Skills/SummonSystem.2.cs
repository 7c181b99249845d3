/*
 * Runs summoned bands on the simulation tick. Raise records a Band and queues one PendingRise per
 * unit, spaced by the rise interval. Update then spawns due units through SummonGeometry placement
 * and ground snapping, retires dead or expired ones, and drops empty bands. The three collections
 * are linked by band id and entity id. Every unit spawned is listed in its band's LiveEntityIds
 * and in _expiryTickByEntity, and retirement removes it from both. Clear removes every live agent
 * from the context and resets all of this state.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Skills.Effects;
using BrileTec.Simulation.World;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Physics;

namespace BrileTec.Simulation.Skills;

/// <summary>
/// Simulation-tick-driven runtime for Phase 1B cast-shaped Summon bands.
/// </summary>
/// <remarks>
/// No entity pools, no GC-churning LINQ, and no RNG consumption in placement, pacing
/// or retirement.
/// </remarks>
internal sealed class SummonSystem
{
    private readonly SimulationContext _context;
    private readonly int _ticksPerSecond;
    /// <summary>
    /// Bands are kept in creation order, and TryRemoveOldestUnit relies on that order to evict
    /// oldest-first.
    /// </summary>
    private readonly List<Band> _bands = new();
    /// <summary>
    /// Unordered; RiseDueUnits scans the whole list every tick, so order of entries does not
    /// matter.
    /// </summary>
    private readonly List<PendingRise> _pendingRises = new();

    // Expiry tick per live summoned entity.
    private readonly Dictionary<int, int> _expiryTickByEntity = new();
    /// <summary>
    /// Reused buffer so LiveEntityIds is never modified while it is being enumerated in
    /// RetireExpiredUnits.
    /// </summary>
    private readonly List<int> _removalScratch = new();

    /// <summary>
    /// Also seeds placement, because ResolveRisePoint receives the band id as its instanceId.
    /// </summary>
    private int _nextBandId = 1;

    internal SummonSystem(SimulationContext context, int ticksPerSecond)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        // Clamped to at least 1 so tick conversions in SummonGeometry never see zero ticks per
        // second.
        _ticksPerSecond = Math.Max(1, ticksPerSecond);
    }

    /// <summary>Counts live summoned instances owned by the caster.</summary>
    internal int CountLiveUnits(int casterPlayerId)
    {
        // Sums across all of the caster's skills, unlike CountLiveUnitsForSkill, which the cap
        // uses.
        int total = 0;
        foreach (Band band in _bands)
        {
            if (band.CasterPlayerId == casterPlayerId)
            {
                total += band.LiveEntityIds.Count;
            }
        }

        return total;
    }

    /// <summary>Count of staggered rise entries still waiting for their tick.</summary>
    internal int PendingRiseCount => _pendingRises.Count;

    /// <summary>
    /// Registers a new band and stages the staggered rise. Units that become due the same
    /// tick spawn immediately inside the cast pipeline.
    /// </summary>
    internal bool Raise(
        PlayerState caster,
        SkillDefinition skill,
        in SkillCastInfo cast,
        int currentTick)
    {
        SummonSpec spec = skill.Summon;
        if (spec is null)
        {
            SimLogger.Warn($"Summon skill {skill.Id} has no summon spec; raise dropped.");
            return false;
        }

        // The template is checked here so a bad reference fails the cast; TryRiseUnit looks it up
        // again at each rise.
        if (!_context.GameData.TryGetCreature(spec.CreatureTemplateId, out CreatureDefinition creature)
            || creature is null)
        {
            SimLogger.Warn(
                $"Summon skill {skill.Id} references missing creature template {spec.CreatureTemplateId}; raise dropped.");
            return false;
        }

        // cast.Level is the rank; the result is always between 1 and MaxCountPerRaise.
        int count = SummonGeometry.ResolveCount(spec, cast.Level);
        // Ids are taken post-increment. At int.MaxValue the counter is set to 1 and 1 is used
        // instead of overflowing. Scatter radius is held to at least 0.5, so units never stack
        // exactly on the centre.
        Band band = new()
        {
            BandId = _nextBandId == int.MaxValue ? _nextBandId = 1 : _nextBandId++,
            CasterPlayerId = caster.PlayerId,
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
            MaxActivePerCaster = Math.Clamp(spec.MaxActivePerCaster, 1, SummonGeometry.MaxCountPerRaise),
        };
        _bands.Add(band);

        // Example: count 4 with a 10-tick interval cast at tick 100 queues rises at 100, 110, 120
        // and 130.
        int intervalTicks = SummonGeometry.ResolveRiseIntervalTicks(spec, _ticksPerSecond);
        for (int index = 0; index < count; index++)
        {
            _pendingRises.Add(new PendingRise
            {
                BandId = band.BandId,
                Index = index,
                RiseTick = currentTick + (index * intervalTicks),
            });
        }

        // The interval is at least one tick, so only index 0 of this band is due now and spawns
        // inside the cast.
        RiseDueUnits(currentTick);
        return true;
    }

    internal void Update(int currentTick)
    {
        // Order matters below: rising first gives new units an expiry, retiring frees slots, and
        // pruning then removes bands left with nothing.
        if (_bands.Count == 0)
        {
            return;
        }

        RiseDueUnits(currentTick);
        RetireExpiredUnits(currentTick);
        PruneFinishedBands();
    }

    /// <summary>Removes every live summoned unit and resets all band state.</summary>
    internal void Clear()
    {
        // Agents are removed from the context before the lists are cleared, so no summoned entity
        // outlives its bookkeeping.
        foreach (Band band in _bands)
        {
            foreach (int entityId in band.LiveEntityIds)
            {
                _context.RemoveAgent(entityId);
            }
        }

        _bands.Clear();
        _pendingRises.Clear();
        _expiryTickByEntity.Clear();
        _removalScratch.Clear();
        _nextBandId = 1;
    }

    private void RiseDueUnits(int currentTick)
    {
        // Walks backwards so RemoveAt does not shift unvisited entries.
        for (int index = _pendingRises.Count - 1; index >= 0; index--)
        {
            PendingRise entry = _pendingRises[index];
            if (currentTick < entry.RiseTick)
            {
                continue;
            }

            // The entry is removed before the checks, so a rise for a missing band or a dead or
            // unspawned caster is dropped, not retried.
            _pendingRises.RemoveAt(index);
            Band band = FindBand(entry.BandId);
            if (band is null)
            {
                continue;
            }

            PlayerState caster = _context.GetPlayerIfExists(band.CasterPlayerId);
            if (caster is null || !caster.IsAlive || !caster.IsSpawned)
            {
                continue;
            }

            TryRiseUnit(band, entry.Index, currentTick);
        }
    }

    private void TryRiseUnit(Band band, int index, int currentTick)
    {
        if (!_context.GameData.TryGetCreature(band.CreatureTemplateId, out CreatureDefinition creature)
            || creature is null)
        {
            // A template missing at rise time skips this unit silently; the rest of the band still
            // rises later.
            return;
        }

        (float x, float z) =
            SummonGeometry.ResolveRisePoint(band.BandId, index, band.Count, band.CenterX, band.CenterZ, band.ScatterRadius);
        // If no valid ground is found nearby, the unit is skipped and the band simply ends up
        // smaller.
        if (!TryResolveGround(band.ArenaIndex, x, z, out Vector3 position))
        {
            return;
        }

        // The cap is made room for before spawning. Example: cap 3 with 3 live evicts the oldest,
        // leaving 2, and the new unit makes 3 again.
        EnforceCasterCap(band, currentTick);

        // Attack range is floored at 0.25; the with-expression overrides only TeamId on the built
        // component.
        AIAgentComponent ai = AIAgentComponent.CreateWaveEnemy(
            Math.Max(0.25f, creature.AttackRange),
            creature.AttackDamage,
            creature.MoveSpeed) with
        {
            TeamId = band.TeamId,
        };

        AIAgentState entity = _context.CreateAgent(
            position,
            ai,
            creature.Name,
            band.ArenaIndex,
            creature.Id,
            Math.Max(1, creature.Level),
            Math.Max(1f, creature.MaxHealth));
        if (entity is null)
        {
            return;
        }

        // These fields are set after creation. Height falls back to 2.7 when the template gives
        // zero or less.
        entity.TeamId = band.TeamId;
        entity.OwnerPlayerId = band.CasterPlayerId;
        entity.IsSummonedUnit = true;
        entity.EquippedWeaponType = creature.WeaponType;
        entity.ArchetypeId = 1;
        entity.Radius = AgentArchetypes.ResolveCollisionRadius(entity.ArchetypeId) * creature.CollisionRadiusFactor;
        entity.Height = creature.HitHeightMeters > 0f ? creature.HitHeightMeters : 2.7f;
        entity.GoldPurseTier = 0;

        CreaturePersonalities.Stamp(entity, creature.Class, creature.Ai);

        // The caster is looked up again so the new unit takes the caster's current squad orders,
        // if the caster still exists.
        PlayerState caster = _context.GetPlayerIfExists(band.CasterPlayerId);
        if (caster is not null)
        {
            caster.SquadOrders.ApplyTo(entity);
        }

        band.LiveEntityIds.Add(entity.EntityId);
        // Example: at 20 ticks per second, a 30-second lifetime is 600 ticks, so a unit risen at
        // tick 100 expires at 700.
        int expiryTick = currentTick + band.LifetimeTicks;
        _expiryTickByEntity[entity.EntityId] = expiryTick;
        entity.SummonExpiryTick = expiryTick;
        entity.SummonLifetimeTicks = band.LifetimeTicks;
    }

    private void EnforceCasterCap(Band band, int currentTick)
    {
        int cap = Math.Max(1, band.MaxActivePerCaster);
        // The loop stops below the cap, or when no live unit of this skill is left to evict.
        while (CountLiveUnitsForSkill(band.CasterPlayerId, band.SkillId) >= cap)
        {
            if (!TryRemoveOldestUnit(band.CasterPlayerId, band.SkillId))
            {
                return;
            }
        }
    }

    /// <summary>
    /// Counts across every band from this caster and skill, so repeated casts share one cap.
    /// </summary>
    private int CountLiveUnitsForSkill(int casterPlayerId, int skillId)
    {
        int total = 0;
        foreach (Band band in _bands)
        {
            if (band.CasterPlayerId == casterPlayerId && band.SkillId == skillId)
            {
                total += band.LiveEntityIds.Count;
            }
        }

        return total;
    }

    private bool TryRemoveOldestUnit(int casterPlayerId, int skillId)
    {
        foreach (Band band in _bands)
        {
            if (band.CasterPlayerId != casterPlayerId || band.SkillId != skillId || band.LiveEntityIds.Count == 0)
            {
                continue;
            }

            // The first matching band in creation order is the oldest, and LiveEntityIds holds
            // spawn order, so index 0 is the oldest unit.
            int oldest = band.LiveEntityIds[0];
            band.LiveEntityIds.RemoveAt(0);
            _expiryTickByEntity.Remove(oldest);
            _context.RemoveAgent(oldest);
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
                // An entity with no expiry entry is treated as expired.
                bool expired = !_expiryTickByEntity.TryGetValue(entityId, out int expiry)
                    || currentTick >= expiry;
                AIAgentState entity = _context.GetAgentIfExists(entityId);
                // Missing or dead entities are only dropped from bookkeeping here; RemoveAgent is
                // called just for live units whose time ran out.
                if (entity is null || !entity.IsAlive)
                {
                    _removalScratch.Add(entityId);
                    continue;
                }

                if (!expired)
                {
                    continue;
                }

                _removalScratch.Add(entityId);
                _context.RemoveAgent(entityId);
            }

            foreach (int removed in _removalScratch)
            {
                band.LiveEntityIds.Remove(removed);
                _expiryTickByEntity.Remove(removed);
            }
        }

        _removalScratch.Clear();
    }

    private void PruneFinishedBands()
    {
        // A band is kept while it has live units or still-queued rises, so a staggered band
        // survives between its rises.
        for (int index = _bands.Count - 1; index >= 0; index--)
        {
            Band band = _bands[index];
            if (band.LiveEntityIds.Count > 0)
            {
                continue;
            }

            if (HasPendingRises(band.BandId))
            {
                continue;
            }

            _bands.RemoveAt(index);
        }
    }

    private bool HasPendingRises(int bandId)
    {
        foreach (PendingRise entry in _pendingRises)
        {
            if (entry.BandId == bandId)
            {
                return true;
            }
        }

        return false;
    }

    private Band FindBand(int bandId)
    {
        foreach (Band band in _bands)
        {
            if (band.BandId == bandId)
            {
                return band;
            }
        }

        return null;
    }

    private bool TryResolveGround(int arenaIndex, float x, float z, out Vector3 position)
    {
        NavigationGrid grid = _context.GetGridForArena(arenaIndex);
        // Without an arena grid, the grid covering the point itself is tried.
        grid ??= _context.GetGridForPosition(x, z);
        if (grid is null)
        {
            // With no grid at all, the raw point at height 0 is accepted.
            position = new Vector3(x, 0f, z);
            return true;
        }

        if (grid.IsValidSpawnPosition(x, z))
        {
            position = new Vector3(x, 0f, z);
            return true;
        }

        (float NearestX, float NearestZ)? nearest = grid.FindNearestValidCell(x, z, 4);
        if (nearest is not null)
        {
            position = new Vector3(nearest.Value.NearestX, 0f, nearest.Value.NearestZ);
            return true;
        }

        position = default;
        return false;
    }

    /// <summary>Live band of summoned units raised by a single cast.</summary>
    private sealed class Band
    {
        public required int BandId { get; init; }
        public required int CasterPlayerId { get; init; }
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
        /// <summary>
        /// Ids are appended in spawn order, so the list runs from oldest to newest.
        /// </summary>
        public readonly List<int> LiveEntityIds = new();
    }

    /// <summary>
    /// One queued unit: its band, its index within the band for placement, and the tick it becomes
    /// due.
    /// </summary>
    private readonly struct PendingRise
    {
        public required int BandId { get; init; }
        public required int Index { get; init; }
        public required int RiseTick { get; init; }
    }
}
