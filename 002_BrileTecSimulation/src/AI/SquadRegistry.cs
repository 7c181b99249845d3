using System;
using System.Collections.Generic;
using CombatCore.Attacks;
using BrileTec.Shared.AI;
using BrileTec.Shared.GameData;
using Stride.Core.Mathematics;
using BrileTec.Simulation.Core;

namespace BrileTec.Simulation.AI;

/// <summary>
/// Bounded ephemeral soldier groups. Groups are sorted-ID anchored: the lowest EntityId in a
/// compatible neighborhood becomes leader, and members join when within radius of that leader.
/// New squads only start from unsquaded agents, so adding a member never rewrites an existing
/// roster. No Dictionary iteration determines membership order.
/// </summary>
public sealed class SquadRegistry
{
    public const int MaxSquadSize = 6;
    /// <summary>
    /// Squared distance in the XZ plane (18² = 324) avoids a square root.
    /// </summary>
    private const float GroupRadiusSq = 18f * 18f;
    public bool EnableSquads { get; set; } = true;

    /// <summary>
    /// Squad IDs only grow, and are reused only after Clear.
    /// </summary>
    private int _nextSquadId = 1;
    private readonly Dictionary<int, Squad> _squads = new();
    private readonly Dictionary<int, int> _agentSquad = new();
    private readonly Dictionary<int, AIAgentState> _aliveById = new();
    private readonly List<AIAgentState> _unsquaded = new();
    private readonly List<int> _deadMembers = new();
    private readonly List<int> _emptySquads = new();
    private readonly Dictionary<int, SquadDoctrine> _doctrines = new();

    public int SquadCount => _squads.Count;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static bool IsOrdinaryMember(AIAgentState actor, int tick)
        => actor.IsAlive
            && actor.IsSpawned
            && actor.Agent.IsActive
            && actor.Agent.BehaviorType == AIBehaviorType.Aggressive
            && !actor.IsCompanion
            && !actor.IsSummonedUnit
            && actor.OwnerPlayerId <= 0
            && !actor.AlwaysPrecise
            && !actor.NeverFlee
            && actor.Ability == SpecialAbilityId.None
            && actor.ArchetypeId is not (byte)EnemyArchetype.Warden
                                     and not (byte)EnemyArchetype.MageSummoner
                                     and not (byte)EnemyArchetype.BossChampion
                                     and not (byte)EnemyArchetype.BossRitualist
            && (actor.ControlOverride is not { } controlOverride || controlOverride.ExpiresAtTick <= tick);

    private static bool TryGetProfile(AIAgentState actor, out MovementProfile profile)
    {
        profile = default;
        // NaN, infinite or non-positive values yield no profile. Such an agent is left out of
        // _aliveById, so it is never squaded.
        if (actor.CreatureTemplateId < 0 ||
            !Enum.IsDefined(actor.Class) ||
            !Enum.IsDefined(actor.EquippedWeaponType) ||
            !float.IsFinite(actor.Agent.MoveSpeed) ||
            actor.Agent.MoveSpeed <= 0f ||
            !float.IsFinite(actor.Radius) ||
            actor.Radius <= 0f ||
            !float.IsFinite(actor.Height) ||
            actor.Height <= 0f ||
            !float.IsFinite(actor.RunEntrySpeedRatio) ||
            actor.RunEntrySpeedRatio <= 0f)
            return false;

        profile = new MovementProfile(
            actor.CreatureTemplateId,
            actor.Class,
            actor.EquippedWeaponType,
            actor.Agent.MoveSpeed,
            actor.Radius,
            actor.Height,
            actor.RunEntrySpeedRatio,
            actor.CanMoveWhileAttacking);
        return true;
    }

    /// <summary>
    /// Every field must match exactly, including the float fields of the profile, so any change in
    /// move speed, radius or height separates an agent from its squad at the next Maintain.
    /// </summary>
    private static bool Matches(Squad squad, AIAgentState actor)
        => actor.ArenaIndex == squad.ArenaIndex
            && actor.TeamId == squad.TeamId
            && actor.OwnerPlayerId == squad.OwnerId
            && actor.BattleId == squad.BattleId
            && TryGetProfile(actor, out var profile)
            && profile == squad.Profile;

    /// <summary>
    /// Inheritance requires the leader to still lead this squad, with both agents passing this
    /// tick's membership filters.
    /// </summary>
    internal bool CanInheritTarget(Squad squad, AIAgentState follower, AIAgentState leader, int tick)
        => squad.LeaderId == leader.EntityId
            && IsOrdinaryMember(follower, tick)
            && IsOrdinaryMember(leader, tick)
            && Matches(squad, follower)
            && Matches(squad, leader);

    public Squad? GetSquadOf(int agentId)
        => _agentSquad.TryGetValue(agentId, out int squadId) && _squads.TryGetValue(squadId, out Squad? squad)
            ? squad : null;

    /// <summary>
    /// Doctrines are dropped too, so every arena falls back to the neutral doctrine until
    /// SetDoctrine is called again.
    /// </summary>
    public void Clear()
    {
        _squads.Clear();
        _agentSquad.Clear();
        _doctrines.Clear();
        _nextSquadId = 1;
    }

    /// <summary>Stores the arena's doctrine, clamped to its valid range.</summary>
    public void SetDoctrine(int arenaIndex, SquadDoctrine doctrine)
    {
        // Clamping on store means GetDoctrine only ever returns a clamped or the neutral doctrine.
        _doctrines[arenaIndex] = doctrine.Clamped();
    }

    /// <summary>The arena's doctrine, or the neutral one when none was set.</summary>
    public SquadDoctrine GetDoctrine(int arenaIndex)
        => _doctrines.TryGetValue(arenaIndex, out var doctrine) ? doctrine : SquadDoctrine.Neutral;

    /// <summary>
    /// Counts the arena's living directed soldiers and its squads, and the lowest and average
    /// health ratio of its living players (1 when there are none).
    /// </summary>
    public SquadArenaSummary BuildArenaSummary(SimulationContext sim, int arenaIndex, int waveNumber)
    {
        int soldierCount = 0;
        var agents = sim.GetAllAgents();
        for (int i = 0; i < agents.Count; i++)
        {
            var agent = agents[i];
            // This counts every living directed soldier, not only squad-eligible ones, so it can
            // exceed the number of squaded agents.
            if (agent.ArenaIndex == arenaIndex && agent.IsAlive && agent.IsSpawned &&
                agent.Agent.BehaviorType == AIBehaviorType.Aggressive)
                soldierCount++;
        }

        int squadCount = 0;
        foreach (var squad in _squads.Values)
        {
            if (squad.ArenaIndex == arenaIndex)
                squadCount++;
        }

        int playerCount = 0;
        float lowestHpRatio = 1f;
        float hpRatioSum = 0f;
        var players = sim.GetAllPlayers();
        for (int i = 0; i < players.Count; i++)
        {
            var player = players[i];
            if (player.ArenaIndex != arenaIndex || !player.IsAlive || !player.IsSpawned)
                continue;
            // A MaxHealth of zero or less counts as full health instead of dividing by zero.
            float ratio = player.Vitals.MaxHealth > 0f ? player.Vitals.Health / player.Vitals.MaxHealth : 1f;
            playerCount++;
            hpRatioSum += ratio;
            if (ratio < lowestHpRatio)
                lowestHpRatio = ratio;
        }

        // With no living players, both ratios report 1.
        float averageHpRatio = playerCount > 0 ? hpRatioSum / playerCount : 1f;
        if (playerCount == 0)
            lowestHpRatio = 1f;
        return new SquadArenaSummary(arenaIndex, waveNumber, soldierCount, squadCount, playerCount, lowestHpRatio, averageHpRatio);
    }

    public void RemoveAgent(int agentId)
    {
        // An agent not in any squad is a no-op.
        if (!_agentSquad.TryGetValue(agentId, out int squadId))
            return;
        _agentSquad.Remove(agentId);
        if (!_squads.TryGetValue(squadId, out Squad? squad))
            return;
        squad.Members.Remove(agentId);
        if (squad.Members.Count == 0)
        {
            _squads.Remove(squadId);
            return;
        }

        // Deterministic leader transition: the oldest (lowest) remaining ID.
        if (squad.LeaderId == agentId)
            squad.LeaderId = LowestId(squad.Members);
    }

    public void Maintain(IReadOnlyList<AIAgentState> agents, int currentTick)
    {
        // Disabling drops all squads, memberships and doctrines. Re-enabling regrows squads from
        // scratch, with IDs starting at 1.
        if (!EnableSquads)
        {
            if (_squads.Count > 0)
                Clear();
            return;
        }

        _aliveById.Clear();
        for (int i = 0; i < agents.Count; i++)
        {
            var actor = agents[i];
            if (IsOrdinaryMember(actor, currentTick) &&
                TryGetProfile(actor, out _))
            {
                _aliveById[actor.EntityId] = actor;
            }
        }

        _emptySquads.Clear();
        foreach (var (squadId, squad) in _squads)
        {
            _deadMembers.Clear();
            foreach (int memberId in squad.Members)
            {
                // A member that changed arena, team, owner, battle or movement profile is dropped
                // here but is still in _aliveById, so it can join or found another squad later in
                // this same call.
                if (!_aliveById.TryGetValue(memberId, out var actor) ||
                    !Matches(squad, actor))
                    _deadMembers.Add(memberId);
            }

            if (_deadMembers.Count == 0)
                continue;

            // Removals are collected in _deadMembers first so Members is not changed while the
            // loop above enumerates it.
            foreach (int memberId in _deadMembers)
            {
                squad.Members.Remove(memberId);
                _agentSquad.Remove(memberId);
            }

            if (squad.Members.Count == 0)
                _emptySquads.Add(squadId);
            else if (!squad.Members.Contains(squad.LeaderId))
                squad.LeaderId = LowestId(squad.Members);
        }

        // Empty squads are removed only after the loop because removing entries from _squads while
        // enumerating it would throw.
        foreach (int squadId in _emptySquads)
            _squads.Remove(squadId);

        _unsquaded.Clear();
        foreach (var (agentId, actor) in _aliveById)
        {
            if (!_agentSquad.ContainsKey(agentId))
                _unsquaded.Add(actor);
        }

        if (_unsquaded.Count == 0)
            return;

        // EntityId is globally unique, so an unstable list sort has a total order.
        _unsquaded.Sort(static (a, b) => a.EntityId.CompareTo(b.EntityId));
        // Ascending ID order means the lowest unsquaded agent founds a squad and leads it, and
        // higher IDs nearby then join that squad within this same loop.
        foreach (var actor in _unsquaded)
        {
            // The result is ignored because every agent in _unsquaded already passed TryGetProfile
            // when _aliveById was built.
            TryGetProfile(actor, out var profile);
            var squad = FindJoinableSquad(actor, profile);
            if (squad is null)
            {
                squad = new Squad
                {
                    Id = _nextSquadId++,
                    ArenaIndex = actor.ArenaIndex,
                    LeaderId = actor.EntityId,
                    TeamId = actor.TeamId,
                    OwnerId = actor.OwnerPlayerId,
                    BattleId = actor.BattleId,
                    Profile = profile,
                };
                _squads[squad.Id] = squad;
            }
            // Members grows by appending, so roster order is join order, and capacity is enforced
            // only by FindJoinableSquad.
            squad.Members.Add(actor.EntityId);
            _agentSquad[actor.EntityId] = squad.Id;
        }
    }

    /// <summary>
    /// Re-plans each squad's tactic from its current facts and the doctrine of its own arena.
    /// </summary>
    public void UpdateTactics(SimulationContext sim, int currentTick)
    {
        if (!EnableSquads)
            return;
        foreach (var squad in _squads.Values)
        {
            var doctrine = GetDoctrine(squad.ArenaIndex);
            squad.Tactic = SquadTacticPlanner.Select(ComputeFacts(squad, sim, doctrine), doctrine);
        }
    }

    // ---- Squad tactic evaluation ----------------------------------------------------------------
    // Per-squad work only — O(squads × members). Reads the squad roster and each member's own
    // live target; never another arena's agents.

    // A hurt leader alone marks the whole squad as hurt; otherwise a strict majority of its living
    // members must be hurt (count*2 > total). Both thresholds are scaled by the arena's doctrine.
    private const float MemberHurtHpRatio = 0.35f;
    private const float LeaderHurtHpRatio = 0.3f;
    // SquadLargeThreshold is the manpower at which the planner considers overwhelming the same
    // target productive (cheaper than advancing); a single soldier should not auto-surround.
    private const int SquadLargeThreshold = 3;
    // "In engage range" reuses the member's own attack range with a small multiplier so an
    // imminent contact (just outside the immediate threat envelope) still counts.
    private const float EngageRangeMultiplier = 1.6f;

    private SquadFact ComputeFacts(Squad squad, SimulationContext sim, SquadDoctrine doctrine)
    {
        SquadFact f = SquadFact.None;

        // SquadLarge: manpower the planner can convert into a surround.
        if (squad.Members.Count >= SquadLargeThreshold)
            f |= SquadFact.SquadLarge;

        // For example, a RetreatHpScale of 1.5 puts the leader threshold at 0.45 and the member
        // threshold at 0.525.
        float leaderHurtRatio = LeaderHurtHpRatio * doctrine.RetreatHpScale;
        float memberHurtRatio = MemberHurtHpRatio * doctrine.RetreatHpScale;

        // SquadHurt: a hurt leader overrides the majority vote.
        AIAgentState? leader = sim.GetAgentIfExists(squad.LeaderId);
        if (IsHurt(leader, leaderHurtRatio))
        {
            f |= SquadFact.SquadHurt;
        }
        else
        {
            // Majority vote over living members; missing or dead members are skipped.
            int alive = 0, critical = 0;
            foreach (int id in squad.Members)
            {
                var a = sim.GetAgentIfExists(id);
                if (a is null || !a.IsAlive) continue;
                alive++;
                if (IsHurt(a, memberHurtRatio)) critical++;
            }
            // Majority of living members hurt -> squad-wide hurt cue.
            if (alive > 0 && critical * 2 > alive)
                f |= SquadFact.SquadHurt;
        }

        // HasTarget / TargetInRange: a member within engage range of the leader's CURRENT live target.
        int targetId = leader?.State.TargetEntityId ?? 0;
        if (targetId != 0 && sim.TryGetLiveEntityPosition(targetId, out var targetPos, squad.ArenaIndex))
        {
            f |= SquadFact.HasTarget;
            foreach (int id in squad.Members)
            {
                var a = sim.GetAgentIfExists(id);
                if (a is null || !a.IsAlive) continue;
                float dx = a.X - targetPos.X;
                float dz = a.Z - targetPos.Z;
                // For example, an AttackRange of 2.5 gives an engage radius of 4, compared against
                // a squared distance of 16.
                float engageR = a.Agent.AttackRange * EngageRangeMultiplier;
                if (dx * dx + dz * dz <= engageR * engageR)
                {
                    f |= SquadFact.TargetInRange;
                    break;               // Facts are idempotent flags; no further scan needed.
                }
            }
        }
        return f;
    }

    private static bool IsHurt(AIAgentState? agent, float ratio)
    {
        // A missing agent never counts as hurt.
        if (agent is null) return false;
        // A MaxHealth of zero or less never counts as hurt and avoids division by zero.
        return agent.Vitals.MaxHealth > 0f && agent.Vitals.Health / agent.Vitals.MaxHealth < ratio;
    }

    // Nearest squad with room whose leader is owner+team+battle compatible; ties go to the lowest ID.
    private Squad? FindJoinableSquad(AIAgentState agent, MovementProfile profile)
    {
        Squad? best = null;
        // Starting at GroupRadiusSq with the ID tie-break admits leaders at exactly 18 units. For
        // example, dx 10 and dz 15 give 325, which is above 324 and is not joined.
        float bestDistSq = GroupRadiusSq;
        int bestSquadId = int.MaxValue;
        foreach (var (squadId, squad) in _squads)
        {
            // Compatibility is checked against the leader's live state, and the leader must have
            // qualified this tick, so a squad whose leader was pruned or dropped cannot take new
            // members.
            if (squad.ArenaIndex != agent.ArenaIndex ||
                squad.Members.Count >= MaxSquadSize ||
                squad.Profile != profile ||
                !_aliveById.TryGetValue(squad.LeaderId, out var leader) ||
                leader.TeamId != agent.TeamId || leader.OwnerPlayerId != agent.OwnerPlayerId
                || leader.BattleId != agent.BattleId)
                continue;

            float dx = leader.X - agent.X;
            float dz = leader.Z - agent.Z;
            float distSq = dx * dx + dz * dz;
            if (distSq < bestDistSq ||
                (distSq == bestDistSq && squadId < bestSquadId))
            {
                bestDistSq = distSq;
                best = squad;
                bestSquadId = squadId;
            }
        }

        return best;
    }

    private static int LowestId(List<int> ids)
    {
        // An empty list would return int.MaxValue, but both callers only pass non-empty rosters.
        int lowest = int.MaxValue;
        foreach (int v in ids)
            if (v < lowest) lowest = v;
        return lowest;
    }

    /// <summary>
    /// Value equality over all fields is what groups agents, and squads never mix profiles.
    /// </summary>
    internal readonly record struct MovementProfile(
        int CreatureTemplateId,
        CreatureClass Class,
        WeaponType Weapon,
        float MoveSpeed,
        float Radius,
        float Height,
        float RunEntrySpeedRatio,
        bool CanMoveWhileAttacking) : IEquatable<MovementProfile>
    {
        public int CreatureTemplateId { get; init; } = CreatureTemplateId;
        public CreatureClass Class { get; init; } = Class;
        public WeaponType Weapon { get; init; } = Weapon;
        public float MoveSpeed { get; init; } = MoveSpeed;
        public float Radius { get; init; } = Radius;
        public float Height { get; init; } = Height;
        public float RunEntrySpeedRatio { get; init; } = RunEntrySpeedRatio;
        public bool CanMoveWhileAttacking { get; init; } = CanMoveWhileAttacking;
    }

    public sealed class Squad
    {
        public int Id;
        public int ArenaIndex;
        public int LeaderId;
        public int TeamId;
        public int OwnerId;
        public int BattleId;
        internal MovementProfile Profile;
        public readonly List<int> Members = new(MaxSquadSize);
        public SquadTactic Tactic;
    }
}

/// <summary>
/// Pure-function squad tactic picker: maps a fact bitset to one of the tactics via a frozen,
/// declaration-order table. NEVER mutates a SquadRegistry.Squad; the registry calls Select
/// then stores the result. The pick is by lowest cost; ties keep declaration order so the first
/// declared wins deterministically. Hurt overrides everything. The doctrine only biases the
/// Surround cost.
/// </summary>
public static class SquadTacticPlanner
{
    private readonly record struct Option(SquadTactic Tactic, SquadFact Require, SquadFact Forbid, float Cost)
        : IEquatable<Option>
    {
        public SquadTactic Tactic { get; init; } = Tactic;
        public SquadFact Require { get; init; } = Require;
        public SquadFact Forbid { get; init; } = Forbid;
        public float Cost { get; init; } = Cost;
    }

    // Frozen option table. Order does not affect selection — pick is by min Cost
    // with first-declared winning ties — but it is the declared authored order here:
    //   FocusFire   = HasTarget + TargetInRange       (no hurt)
    //   Surround    = HasTarget + SquadLarge          (no in-range, no hurt)
    //   Advance     = HasTarget                       (no hurt) — baseline forward posture
    //   RetreatRegroup = SquadHurt — handled separately as the unconditional hurt override.
    private static readonly Option[] Options =
    [
        new(SquadTactic.FocusFire, Require: SquadFact.HasTarget | SquadFact.TargetInRange, Forbid: SquadFact.SquadHurt, Cost: 1f),
        new(SquadTactic.Surround, Require: SquadFact.HasTarget | SquadFact.SquadLarge, Forbid: SquadFact.TargetInRange | SquadFact.SquadHurt, Cost: 1.6f),
        new(SquadTactic.Advance, Require: SquadFact.HasTarget, Forbid: SquadFact.SquadHurt, Cost: 2f),
    ];

    // Surround uses a slightly higher concentration cost than FocusFire so focusing the existing
    // target gets picked first; once in range FocusFire fires; once flanking is desirable and
    // the squad is large, Surround fires. Order the cost table consistently with that intent.
    private const float SurroundBaseCost = 1.6f;

    /// <summary>Selects with the neutral doctrine.</summary>
    public static SquadTactic Select(SquadFact facts) =>
        Select(facts, SquadDoctrine.Neutral);

    /// <summary>Doctrine overload: folds the doctrine's Surround bias into the Surround cost.</summary>
    public static SquadTactic Select(SquadFact facts, SquadDoctrine doctrine)
    {
        if ((facts & SquadFact.SquadHurt) != 0)
            return SquadTactic.RetreatRegroup;
        // With no target, no option qualifies, so a squad that is not hurt gets Advance.
        var bestTactic = SquadTactic.Advance;
        float bestCost = float.MaxValue;
        foreach (var opt in Options)
        {
            if ((facts & opt.Require) != opt.Require) continue;
            if ((facts & opt.Forbid) != 0) continue;
            // The doctrine scales only Surround. With both Surround and Advance eligible, a
            // SurroundBias above 1.25 pushes Surround past Advance's cost of 2 (for example, 1.6 ×
            // 1.5 = 2.4), so Advance wins.
            float cost = opt.Tactic == SquadTactic.Surround
                ? SurroundBaseCost * doctrine.SurroundBias
                : opt.Cost;
            // The strict less-than keeps the earlier declared option on equal cost. FocusFire and
            // Surround never compete, because Surround forbids TargetInRange.
            if (cost < bestCost)
            {
                bestCost = cost;
                bestTactic = opt.Tactic;
            }
        }

        return bestTactic;
    }
}
