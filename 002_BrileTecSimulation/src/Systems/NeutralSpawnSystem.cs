/*
 * Spawns and tracks creatures for neutral camps, checking each area once per tick in Update.
 * Update removes tracked agents that are gone or dead, applies the area's schedule,
 * player-visibility and reinforcement-warning rules, then calls TrySpawnOne until the area reaches
 * its active cap. TrySpawnOne picks the creature (a roster entry by ordinal, or a weighted roll),
 * a stat variant and a free position, then builds the agent and records its id. All per-area state
 * lives in dictionaries keyed by the normalized area id, and the static suppression flag applies
 * to every instance. Reset forgets tracked agents without removing them, and ClearSpawnedAgents
 * removes them first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CombatCore.Determinism;
using BrileTec.Shared.AI;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Events;
using BrileTec.Shared.Physics;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.World;
using BrileTec.Simulation.Settlement;
using Stride.Core.Mathematics;
using sVector3 = System.Numerics.Vector3;

namespace BrileTec.Simulation.Systems;

/// <summary>
/// Spawns neutral-camp creatures around spawn markers. A marker's roster supplies authored camp
/// membership when populated; otherwise creatures are rolled from the marker's weighted list.
/// </summary>
public sealed class NeutralSpawnSystem
{
    /// <summary>
    /// Raised when a visible area that opts into warned reinforcements first becomes due to spawn;
    /// if it is null, the warning still starts its countdown but no message is sent.
    /// </summary>
    public Action<GameMessageEvent>? Announce { get; set; }

    /// <summary>
    /// Stat multipliers and an archetype id applied on top of a creature definition; a non-blank
    /// prefix is put in front of the creature's display name.
    /// </summary>
    public readonly struct NeutralSpawnVariant
    {
        /// <summary>
        /// Base leaves every stat unchanged, and its empty prefix keeps the plain creature name.
        /// </summary>
        public static readonly NeutralSpawnVariant Base = new(string.Empty, 1f, 1f, 1f, 0);
        public static readonly NeutralSpawnVariant EliteI = new("Elite I", 1.25f, 1.05f, 1f, 4);
        public static readonly NeutralSpawnVariant EliteII = new("Elite II", 1.55f, 1.10f, 1f, 5);
        /// <summary>
        /// Leader is the only variant that scales attack range. HasLeader matches its ArchetypeId,
        /// and while one is alive in the area SelectVariant gets a zero leader weight.
        /// </summary>
        public static readonly NeutralSpawnVariant Leader = new("Leader", 2.0f, 1.20f, 1.10f, 6);

        public NeutralSpawnVariant(string prefix, float healthMultiplier, float damageMultiplier, float attackRangeMultiplier, byte archetypeId)
        {
            Prefix = prefix;
            HealthMultiplier = healthMultiplier;
            DamageMultiplier = damageMultiplier;
            AttackRangeMultiplier = attackRangeMultiplier;
            ArchetypeId = archetypeId;
        }

        public string Prefix { get; }
        public float HealthMultiplier { get; }
        public float DamageMultiplier { get; }
        public float AttackRangeMultiplier { get; }
        public byte ArchetypeId { get; }
    }

    /// <summary>
    /// Squared distance, so spawns closer than 1.5 units to any live spawned agent are rejected.
    /// </summary>
    private const float MinimumSpawnSpacingSq = 2.25f;
    /// <summary>
    /// Random positions tried per spawn before the fallback in TryResolveSpawnPosition.
    /// </summary>
    private const int MaxSpawnPositionAttempts = 16;
    /// <summary>
    /// Static, so SetRuntimeSuppressed pauses Update on every instance at once.
    /// </summary>
    private static bool s_runtimeSuppressed;

    private readonly GameDataCatalog _data;
    /// <summary>
    /// Earliest tick at which an area is checked again; a missing key means the area is due now.
    /// </summary>
    private readonly Dictionary<string, int> _nextCheckTickByArea = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Entity ids this system spawned, per area; their count is the area's live population, and
    /// PruneAreaAgents trims it each Update.
    /// </summary>
    private readonly Dictionary<string, HashSet<int>> _spawnedAgentIdsByArea = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Tick at which the reinforcement warning was announced; while an entry exists, the 15-second
    /// countdown is running.
    /// </summary>
    private readonly Dictionary<string, int> _reinforcementWarning = new();
    private readonly int _ticksPerSecond;

    public NeutralSpawnSystem(GameDataCatalog data, int ticksPerSecond = 50)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));
        // Clamped to at least 1 so that the 15-second and half-second tick conversions cannot
        // become zero.
        _ticksPerSecond = Math.Max(1, ticksPerSecond);
    }

    public void Reset()
    {
        _nextCheckTickByArea.Clear();
        _reinforcementWarning.Clear();
        _spawnedAgentIdsByArea.Clear();
    }

    /// <summary>
    /// Removes every tracked agent from the simulation and then clears all schedules. A null
    /// context does nothing and keeps the tracking intact.
    /// </summary>
    public void ClearSpawnedAgents(SimulationContext? context)
    {
        if (context is null)
        {
            return;
        }

        foreach (HashSet<int> ids in _spawnedAgentIdsByArea.Values)
        {
            foreach (int entityId in ids)
            {
                context.RemoveAgent(entityId);
            }
        }

        Reset();
    }

    public void Update(SimulationGameTime gameTime, SimulationContext? context)
    {
        if (s_runtimeSuppressed || context is null || _data.NeutralSpawnAreas.Count == 0)
        {
            return;
        }

        int currentTick = context.CurrentTick;
        foreach (NeutralSpawnAreaDefinition area in _data.NeutralSpawnAreas.Values)
        {
            // Areas with an arena index outside 0 to 8 are never spawned.
            if (area.ArenaIndex < 0 || area.ArenaIndex >= 9)
                continue;
            string areaId = NormalizeAreaId(area.Id);
            // Counting before and after pruning shows whether the area's last tracked agents died
            // since the previous Update.
            int initiallyLive = CountAreaAgents(areaId);
            PruneAreaAgents(context, areaId);
            int live = CountAreaAgents(areaId);
            // Applies only to roster camps whose tracked agents were all alive before this prune
            // and none of which are now. For example, at tick 1000 with CheckIntervalTicks 500,
            // the next check is at tick 1500.
            if (area.Roster.Length > 0 && initiallyLive > 0 && live == 0)
            {
                // A whole encounter has ended. The player sees a long, clean lull
                // before the area fills again rather than an immediate reset tick.
                _nextCheckTickByArea[areaId] = currentTick + Math.Max(1, area.CheckIntervalTicks);
                _reinforcementWarning.Remove(areaId);
                continue;
            }
            // Area is not due yet.
            if (_nextCheckTickByArea.TryGetValue(areaId, out int nextCheck) && currentTick < nextCheck)
            {
                continue;
            }

            int interval = Math.Max(1, area.CheckIntervalTicks);
            // Rescheduled before any spawning, so each exit below waits one interval. The warning
            // and roster-rollback branches overwrite this value with their own delay.
            _nextCheckTickByArea[areaId] = currentTick + interval;

            // A MaxActive of zero or less is treated as 1.
            int maxActive = Math.Max(1, area.MaxActive);
            if (live >= maxActive)
            {
                continue;
            }

            // Roster camps refill only once they are fully cleared. Weighted areas top up one
            // creature at a time.
            if (area.Roster.Length > 0 && live > 0)
            {
                continue;
            }

            // Areas hidden from players spawn without notice. Visible areas spawn only if they opt
            // into warnings: the first due check announces the warning and pushes the next check
            // 15 seconds out (750 ticks at 50 ticks per second).
            if (!IsAreaHiddenFromPlayers(context, area))
            {
                if (!area.WarnedReinforcements)
                    continue;
                if (!_reinforcementWarning.TryGetValue(areaId, out int warnedAt))
                {
                    _reinforcementWarning[areaId] = currentTick;
                    _nextCheckTickByArea[areaId] = currentTick + 15 * _ticksPerSecond;
                    Announce?.Invoke(new GameMessageEvent(
                        GameMessageType.Info,
                        $"Reinforcements approach {area.Name}. Clear the marked camp; they arrive in 15 seconds.",
                        8f,
                        currentTick));
                    continue;
                }
                // The countdown has not finished, for example when CheckIntervalTicks is shorter
                // than the warning delay.
                if (currentTick - warnedAt < 15 * _ticksPerSecond) continue;
            }

            // The running count doubles as the spawn ordinal, so roster entries are used in order,
            // starting from the current live count.
            int spawned = live;
            bool spawnFailed = false;
            while (spawned < maxActive)
            {
                if (!TrySpawnOne(context, area, areaId, spawned, currentTick))
                {
                    spawnFailed = true;
                    break;
                }
                spawned++;
            }
            // Roster camps spawn all or nothing. If any member fails, the members spawned in this
            // pass are removed and the area retries in one second.
            if (area.Roster.Length > 0 && spawnFailed)
            {
                HashSet<int> rejectedIds = GetOrCreateAreaSet(areaId);
                foreach (int entityId in rejectedIds)
                {
                    context.RemoveAgent(entityId);
                }
                rejectedIds.Clear();
                _nextCheckTickByArea[areaId] = currentTick + _ticksPerSecond;
            }
            // The warning is cleared only when the area is exactly full. If it stays below the
            // cap, a later visible check skips the countdown because warnedAt is already old.
            if (CountAreaAgents(areaId) == maxActive)
            {
                _reinforcementWarning.Remove(areaId);
            }
        }
    }

    public static void SetRuntimeSuppressed(bool suppressed)
    {
        s_runtimeSuppressed = suppressed;
    }

    /// <summary>
    /// Test entry point for the private variant roll.
    /// </summary>
    public static NeutralSpawnVariant SelectVariantForTest(NeutralSpawnVariantWeights weights, DeterministicRandomStream rng, bool leaderAlreadyActive)
    {
        return SelectVariant(weights, rng, leaderAlreadyActive);
    }

    /// <summary>
    /// Test entry point for the private weighted creature roll.
    /// </summary>
    public static global::BrileTec.Shared.GameData.CreatureDefinition? SelectCreatureForTest(NeutralSpawnAreaDefinition area, GameDataCatalog data, DeterministicRandomStream rng)
    {
        return SelectCreature(area, data, rng);
    }

    /// <summary>
    /// Creates one agent, or returns false without creating anything when no creature or position
    /// can be found. The id is recorded under areaId only after the agent is fully configured.
    /// </summary>
    private bool TrySpawnOne(SimulationContext context, NeutralSpawnAreaDefinition area, string areaId, int ordinal, int currentTick)
    {
        // The stream is keyed by tick, arena, area-id hash and ordinal, so each spawn in the same
        // tick draws from its own stream. Creature, variant and position rolls all come from it,
        // in that order.
        var rng = context.AuthoritativeRng.CreateScopedStream(0x4E535041u, currentTick, area.ArenaIndex, StableHash(areaId), ordinal);
        CreatureDefinition? creature;
        if (area.Roster.Length > 0)
        {
            // The roster wraps by modulo: with 3 entries, ordinal 4 uses entry 1. An id that is
            // not in the catalog gives null and the spawn fails.
            creature = _data.Creatures.TryGetValue(area.Roster[ordinal % area.Roster.Length], out CreatureDefinition? rostered) ? rostered : null;
        }
        else
        {
            creature = SelectCreature(area, _data, rng);
        }
        if (creature is null)
            return false;

        // Checked before each spawn, so a leader spawned earlier in the same loop blocks a second
        // leader.
        bool leaderAlreadyActive = HasLeader(areaId, context);
        NeutralSpawnVariant variant = SelectVariant(area.Variants, rng, leaderAlreadyActive);

        Vector3 position;
        if (!TryResolveSpawnPosition(context, area, areaId, ordinal, rng, out position)) return false;

        AIAgentComponent config = CreateAgentConfig(creature, area, variant, _ticksPerSecond);
        string displayName = string.IsNullOrWhiteSpace(variant.Prefix)
            ? creature.Name
            : $"{variant.Prefix} {creature.Name}";
        // Health is rounded up and never below 1. For example, 30 × 1.55 = 46.5 becomes 47.
        int maxHealth = (int)MathF.Ceiling(MathF.Max(1f, creature.MaxHealth * variant.HealthMultiplier));

        AIAgentState agent = context.CreateAgent(position, config, displayName, area.ArenaIndex, creature.Id, creature.Level, maxHealth);
        agent.ArchetypeId = variant.ArchetypeId;
        agent.EquippedWeaponType = ResolveWeaponType(creature.WeaponType, variant);
        CreaturePersonalities.Stamp(agent, creature.Class, creature.Ai);
        // The collision radius comes from the variant's archetype, scaled by the creature's own
        // factor.
        agent.Radius = AgentArchetypes.ResolveCollisionRadius(variant.ArchetypeId) * creature.CollisionRadiusFactor;
        // A hit height of zero or less falls back to 2.7.
        agent.Height = creature.HitHeightMeters > 0f ? creature.HitHeightMeters : 2.7f;
        // Roster agents are anchored to the world, given the authored patrol flattened to y = 0,
        // and guard the marker centre. State is read into a local, changed and written back.
        if (area.Roster.Length > 0)
        {
            agent.IsWorldAnchored = true;
            agent.AuthoredPatrol = area.Patrol.Select(p => new sVector3(p.X, 0, p.Z)).ToArray();
            var state = agent.State;
            state.GuardPosition = new sVector3(area.X, 0, area.Z);
            agent.State = state;
        }
        GetOrCreateAreaSet(areaId).Add(agent.EntityId);
        return true;
    }

    /// <summary>
    /// Neutral and Aggressive areas use the factory presets. Every other behavior takes the final
    /// branch, which builds a creature config from the creature's AI settings.
    /// </summary>
    private static AIAgentComponent CreateAgentConfig(CreatureDefinition creature, NeutralSpawnAreaDefinition area, NeutralSpawnVariant variant, int ticksPerSecond)
    {
        float damage = MathF.Max(0f, creature.AttackDamage * variant.DamageMultiplier);
        float attackRange = MathF.Max(0.25f, creature.AttackRange * variant.AttackRangeMultiplier);
        // Half a second in ticks, at least 1. At 50 ticks per second this is 25; at 1 tick per
        // second MathF.Round(0.5) gives 0, which is clamped to 1.
        int attackCooldown = Math.Max(1, (int)MathF.Round(ticksPerSecond / 2f));

        if (area.Behavior == AIBehaviorType.Neutral)
        {
            // The neutral preset uses only move speed; damage, range and cooldown are not applied.
            return AIAgentComponent.CreateNeutral(creature.MoveSpeed);
        }

        if (area.Behavior == AIBehaviorType.Aggressive)
        {
            var wave = AIAgentComponent.CreateWaveEnemy(attackRange, damage, creature.MoveSpeed);
            wave.TeamId = ResolveTeamId(area);
            wave.WeaponTemplateId = ResolveWeaponTemplate(creature.WeaponType);
            wave.AttackCooldownTicks = attackCooldown;
            return wave;
        }

        // SentryNpcGuardian
        var ai = creature.Ai ?? new CreatureAiDefinition();
        // AggroRange takes the alert range. Search time is at least 0.1 s (5 ticks at 50 per
        // second), the flee ratio is capped at 0.95, and move speed is doubled.
        return new AIAgentComponent
        {
            BehaviorType = AIBehaviorType.Creature,
            AggroRange = MathF.Max(0f, ai.AlertRange),
            VisionRange = MathF.Max(0f, ai.VisionRange),
            VisionAngleDegrees = MathF.Max(0f, ai.VisionAngleDegrees),
            AlertRange = MathF.Max(0f, ai.AlertRange),
            SearchDurationTicks = Math.Max(1, (int)MathF.Round(MathF.Max(0.1f, ai.SearchDurationSeconds) * ticksPerSecond)),
            FleeHealthRatio = Math.Clamp(ai.FleeHealthRatio, 0f, 0.95f),
            LeashRange = MathF.Max(0f, ai.LeashRange),
            Goal = ai.Goal,
            AttackRange = attackRange,
            MoveSpeed = creature.MoveSpeed * 2f,
            AttackCooldownTicks = attackCooldown,
            AttackDamage = damage,
            WeaponTemplateId = ResolveWeaponTemplate(creature.WeaponType),
            TeamId = ResolveTeamId(area),
            IsActive = true,
        };
    }

    private static int ResolveTeamId(NeutralSpawnAreaDefinition area)
    {
        // Neutral areas use team 2; every other behavior uses team 4.
        return area.Behavior == AIBehaviorType.Neutral ? 2 : 4;
    }

    /// <summary>
    /// Weapon types not listed here, including None, map to the default template.
    /// </summary>
    internal static int ResolveWeaponTemplate(CombatCore.Attacks.WeaponType weaponType) => weaponType switch
    {
        CombatCore.Attacks.WeaponType.GreatSword => 1041,
        CombatCore.Attacks.WeaponType.LongSword  => 1040,
        CombatCore.Attacks.WeaponType.Mace       => 1006,
        CombatCore.Attacks.WeaponType.Dagger     => 1042,
        _ => 1002,
    };

    private static CombatCore.Attacks.WeaponType ResolveWeaponType(CombatCore.Attacks.WeaponType creatureWeapon, NeutralSpawnVariant variant)
    {
        // A creature with no weapon fights unarmed.
        if (creatureWeapon == CombatCore.Attacks.WeaponType.None)
        {
            return CombatCore.Attacks.WeaponType.Unarmed;
        }
        return creatureWeapon;
    }

    /// <summary>
    /// Weighted roll over entries that have a positive weight and a creature id known to the
    /// catalog. For example, with weights 1 and 3 the total is 4; a pick of 2.0 becomes 1 after the
    /// first entry and -2 after the second, so the second entry is chosen.
    /// </summary>
    private static CreatureDefinition? SelectCreature(NeutralSpawnAreaDefinition area, GameDataCatalog data, DeterministicRandomStream rng)
    {
        if (area.Creatures is null || area.Creatures.Count == 0)
        {
            return null;
        }

        float totalWeight = 0f;
        for (int i = 0; i < area.Creatures.Count; i++)
        {
            NeutralSpawnCreatureWeight weight = area.Creatures[i];
            if (weight.Weight <= 0f || !data.Creatures.ContainsKey(weight.CreatureId))
            {
                continue;
            }

            totalWeight += weight.Weight;
        }

        // Returns null when no entry qualifies, which makes TrySpawnOne fail.
        if (totalWeight <= 0f)
        {
            return null;
        }

        float pick = rng.NextFloat() * totalWeight;
        for (int i = 0; i < area.Creatures.Count; i++)
        {
            NeutralSpawnCreatureWeight weight = area.Creatures[i];
            if (weight.Weight <= 0f || !data.TryGetCreature(weight.CreatureId, out CreatureDefinition? candidate))
            {
                continue;
            }

            pick -= weight.Weight;
            if (pick <= 0f)
            {
                return candidate;
            }
        }

        // Reached only if float rounding leaves pick slightly above zero. It returns the last
        // entry whose creature exists, whatever its weight.
        for (int i = area.Creatures.Count - 1; i >= 0; i--)
        {
            if (data.TryGetCreature(area.Creatures[i].CreatureId, out CreatureDefinition? fallback))
            {
                return fallback;
            }
        }

        return null;
    }

    /// <summary>
    /// Negative weights count as zero, and null weights use a default instance. For example, with
    /// weights base 6, elite I 2, elite II 1 and leader 1 the total is 10; a pick of 8.5 becomes
    /// 2.5, then 0.5, then -0.5, which gives EliteII.
    /// </summary>
    private static NeutralSpawnVariant SelectVariant(NeutralSpawnVariantWeights weights, DeterministicRandomStream rng, bool leaderAlreadyActive)
    {
        weights ??= new NeutralSpawnVariantWeights();
        float baseWeight = MathF.Max(0f, weights.BaseWeight);
        float eliteI = MathF.Max(0f, weights.EliteIWeight);
        float eliteII = MathF.Max(0f, weights.EliteIIWeight);
        float leader = leaderAlreadyActive ? 0f : MathF.Max(0f, weights.LeaderWeight);

        float total = baseWeight + eliteI + eliteII + leader;
        // With all weights at zero the creature spawns as Base.
        if (total <= 0f)
        {
            return NeutralSpawnVariant.Base;
        }

        float pick = rng.NextFloat() * total;
        pick -= baseWeight;
        if (pick <= 0f)
        {
            return NeutralSpawnVariant.Base;
        }

        pick -= eliteI;
        if (pick <= 0f)
        {
            return NeutralSpawnVariant.EliteI;
        }

        pick -= eliteII;
        return pick <= 0f ? NeutralSpawnVariant.EliteII : NeutralSpawnVariant.Leader;
    }

    /// <summary>
    /// Visibility is judged from the area centre, using the area's minimum player distance.
    /// </summary>
    private static bool IsAreaHiddenFromPlayers(SimulationContext context, NeutralSpawnAreaDefinition area)
    {
        return SpawnVisibilityProbe.IsHiddenFromPlayers(
            context, area.ArenaIndex, area.X, area.Z, area.MinPlayerDistance);
    }

    /// <summary>
    /// Samples up to MaxSpawnPositionAttempts points inside the area's circle. Each point is
    /// clamped, snapped to the navigation grid and filtered, and the first one clear of live agents
    /// is used.
    /// </summary>
    private static bool TryResolveSpawnPosition(
        SimulationContext context,
        NeutralSpawnAreaDefinition area,
        string areaId,
        int ordinal,
        DeterministicRandomStream rng,
        out Vector3 position)
    {
        position = default;
        NavigationGrid grid = context.GetGridForArena(area.ArenaIndex) ?? context.NavigationGrid;
        // Radius is at least 0.5 so the sample circle never collapses.
        float radius = MathF.Max(0.5f, area.Radius);
        for (int attempt = 0; attempt < MaxSpawnPositionAttempts; attempt++)
        {
            float angle = rng.NextFloat() * MathF.PI * 2f;
            // The square root of a uniform draw spreads points evenly over the disk's area; a
            // plain uniform distance would bunch them near the centre.
            float distance = MathF.Sqrt(rng.NextFloat()) * radius;
            var candidate = new Vector3(
                area.X + MathF.Cos(angle) * distance,
                0f,
                area.Z + MathF.Sin(angle) * distance);
            if (context.MultiArena != null)
            {
                (candidate.X, candidate.Z) = context.MultiArena.ClampToPlayableArea(
                    candidate.X, candidate.Z, area.ArenaIndex);
            }
            // An unwalkable point is moved to the nearest valid cell within a search of 10; if
            // none exists, this attempt is dropped.
            if (grid != null && !grid.IsValidSpawnPosition(candidate.X, candidate.Z))
            {
                var corrected = grid.FindNearestValidCell(candidate.X, candidate.Z, 10);
                if (!corrected.HasValue)
                {
                    continue;
                }
                candidate.X = corrected.Value.Item1;
                candidate.Z = corrected.Value.Item2;
            }
            if (!SettlementAreaCatalog.IsSpawnAllowed(context, area.ArenaIndex, candidate.X, candidate.Z))
                continue;

            // Clamping and snapping can push a point outside the circle, so roster camps re-check
            // the radius. They also reject points within 8 units of the matching NPCs, within 4
            // units of a spawned player, or on a world passage.
            if (area.Roster.Length > 0)
            {
                if (Vector3.DistanceSquared(candidate, new Vector3(area.X, 0f, area.Z)) > radius * radius)
                    continue;

                bool hasNearinteractable = context.GameData.Npcs.Values.Any(n =>
                    n.ArenaIndex == area.ArenaIndex &&
                    (n.ShopId.HasValue || n.CraftingStationId.HasValue || n.Id <= 20) &&
                    ((n.X - candidate.X) * (n.X - candidate.X) + (n.Z - candidate.Z) * (n.Z - candidate.Z) < 64f));
                bool tooCloseToLiveonePlayer = context.GetAllPlayers().Any(p =>
                    p.IsSpawned &&
                    p.ArenaIndex == area.ArenaIndex &&
                    (p.X - candidate.X) * (p.X - candidate.X) + (p.Y - candidate.Z) * (p.Y - candidate.Z) < 16f);
                bool inWorldPassage = context.MultiArena is not null &&
                    WorldPassageCatalog.At(context.MultiArena, area.ArenaIndex, candidate.X, candidate.Z) is not null;
                if (hasNearinteractable || tooCloseToLiveonePlayer || inWorldPassage)
                {
                    continue;
                }
            }

            // Spacing is checked against every live spawned agent in the context.
            if (!IsTooCloseToTrackedAgents(context, candidate, areaId))
            {
                position = candidate;
                return true;
            }
        }

        // Only weighted areas fall back: they take the valid cell nearest the centre within 18,
        // then let the settlement resolver move it. Roster camps never fall back, so their failure
        // leads to the rollback in Update.
        if (grid != null && area.Roster.Length == 0)
        {
            var corrected = grid.FindNearestValidCell(area.X, area.Z, 18);
            if (corrected.HasValue)
            {
                var candidate = new Vector3(corrected.Value.Item1, 0f, corrected.Value.Item2);
                if (SettlementAreaCatalog.TryResolveAllowedSpawnPosition(
                    context, area.ArenaIndex, grid, candidate.X, candidate.Z, 18, out var allowed))
                {
                    position = new Vector3(allowed.Item1, 0f, allowed.Item2);
                    return !IsTooCloseToTrackedAgents(context, position, areaId);
                }
            }
        }
        return false;
    }

    private static bool IsTooCloseToTrackedAgents(SimulationContext context, Vector3 candidate, string areaId)
    {
        IReadOnlyList<AIAgentState> agents = context.GetAllAgents();
        for (int i = 0; i < agents.Count; i++)
        {
            AIAgentState agent = agents[i];
            if (!agent.IsSpawned || !agent.IsAlive)
            {
                continue;
            }

            float dx = candidate.X - agent.X;
            float dz = candidate.Z - agent.Z;
            if (dx * dx + dz * dz < MinimumSpawnSpacingSq)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Drops ids whose agent no longer exists, is not alive, or has dead vitals.
    /// </summary>
    private void PruneAreaAgents(SimulationContext context, string areaId)
    {
        if (!_spawnedAgentIdsByArea.TryGetValue(areaId, out HashSet<int>? ids) || ids.Count == 0)
        {
            return;
        }

        ids.RemoveWhere(id =>
        {
            AIAgentState? agent = context.GetAgentIfExists(id);
            return agent is null || !agent.IsAlive || agent.Vitals.IsDead;
        });
    }

    private int CountAreaAgents(string areaId)
    {
        return _spawnedAgentIdsByArea.TryGetValue(areaId, out HashSet<int>? ids) ? ids.Count : 0;
    }

    private bool HasLeader(string areaId, SimulationContext context)
    {
        string normalized = areaId;
        if (!_spawnedAgentIdsByArea.TryGetValue(normalized, out HashSet<int>? ids))
        {
            return false;
        }

        foreach (int id in ids)
        {
            AIAgentState? agent = context.GetAgentIfExists(id);
            if (agent is not null && agent.IsAlive && agent.ArchetypeId == NeutralSpawnVariant.Leader.ArchetypeId)
            {
                return true;
            }
        }

        return false;
    }

    private HashSet<int> GetOrCreateAreaSet(string areaId)
    {
        if (!_spawnedAgentIdsByArea.TryGetValue(areaId, out HashSet<int>? ids))
        {
            ids = new HashSet<int>();
            _spawnedAgentIdsByArea[areaId] = ids;
        }

        return ids;
    }

    /// <summary>
    /// Blank ids share one placeholder key, so such areas share a schedule and a tracked set.
    /// </summary>
    private static string NormalizeAreaId(string? id)
    {
        return string.IsNullOrWhiteSpace(id) ? "<neutral-spawn-area>" : id.Trim();
    }

    /// <summary>
    /// 32-bit FNV-1a over the UTF-16 characters, with overflow wrapping inside unchecked. Unlike
    /// string.GetHashCode, which is randomized per process on .NET Core, it gives the same value on
    /// every run, which keeps the scoped random stream reproducible.
    /// </summary>
    private static int StableHash(string value)
    {
        unchecked
        {
            uint hash = 2166136261u;
            for (int i = 0; i < value.Length; i++)
            {
                hash ^= value[i];
                hash *= 16777619u;
            }

            return (int)hash;
        }
    }
}
