/*
 * Groups living enemy agents into per-arena squads of at most six and plans a tactic for each
 * squad. Squads are stored by id, and a second index maps each agent to its squad; every method
 * that changes membership updates both. Each tick, Maintain rebuilds the set of eligible enemies,
 * drops members missing from it, dissolves empty squads, and then places unsquaded enemies in
 * EntityId order. Each one joins the nearest non-full squad whose leader is within range, or else
 * starts a new squad. UpdateTactics then turns each squad's state into fact flags and passes them
 * to SquadTacticPlanner.Select, which returns retreat when the squad is hurt and otherwise the
 * cheapest allowed option. Per-arena doctrines scale the hurt thresholds and the cost of
 * surrounding.
 */
using System;
using System.Collections.Generic;
using BrileTec.Shared.AI;
using BrileTec.Simulation.Core;

namespace BrileTec.Simulation.AI;

/// <summary>
/// Squad: persistent group of cooperatively advancing enemies with a
/// tactic. Membership is maintained each tick. Tactic
/// (focus/surround/advance/retreat) is planned here via
/// <see cref="SquadTacticPlanner"/>.
/// </summary>
public sealed class SquadRegistry
{
    /// <summary>
    /// Members holds entity ids, and LeaderId is kept at the lowest member id by pruning, joining
    /// and RemoveAgent; the list capacity of 6 matches MaxSquadSize.
    /// </summary>
    public sealed class Squad
    {
        /// <summary>
        /// Taken from _nextSquadId, so ids start at 1 and repeat only after Clear.
        /// </summary>
        public int Id;
        public int ArenaIndex;
        public int LeaderId; // lowest EntityId member (stable)
        /// <summary>
        /// Written only by UpdateTactics, so a new squad keeps the enum default until the next
        /// planning pass.
        /// </summary>
        public SquadTactic Tactic;
        public readonly List<int> Members = new(6);
    }

    private int _nextSquadId = 1;
    private readonly Dictionary<int, Squad> _squads = new();
    /// <summary>
    /// Agent id to squad id; an entry exists exactly while the agent's id is in that squad's
    /// Members.
    /// </summary>
    private readonly Dictionary<int, int> _agentSquad = new();

    // Rule switch, default ON. Off at runtime dissolves every squad.
    public bool EnableSquads { get; set; } = true;
    public int SquadCount => _squads.Count;

    /// <summary>
    /// Returns null when the agent has no entry or its squad id is no longer registered.
    /// </summary>
    public Squad? GetSquadOf(int agentId)
    {
        return _agentSquad.TryGetValue(agentId, out var sid) && _squads.TryGetValue(sid, out var s)
            ? s
            : null;
    }

    /// <summary>
    /// Also drops every per-arena doctrine, so arenas fall back to Neutral until SetDoctrine is
    /// called again.
    /// </summary>
    public void Clear()
    {
        _squads.Clear();
        _agentSquad.Clear();
        _doctrines.Clear();
        _nextSquadId = 1;
    }

    public void SetDoctrine(int arenaIndex, SquadDoctrine doctrine)
    {
        // Stores the clamped doctrine and replaces any earlier one for the arena.
        _doctrines[arenaIndex] = doctrine.Clamped();
    }

    public SquadDoctrine GetDoctrine(int arenaIndex)
    {
        return _doctrines.TryGetValue(arenaIndex, out var doctrine)
            ? doctrine
            : SquadDoctrine.Neutral;
    }

    /// <summary>
    /// The enemy count uses its own filter: unlike Maintain, it does not exclude inactive agents,
    /// companions or summoned units.
    /// </summary>
    public SquadArenaSummary BuildArenaSummary(SimulationContext sim, int arenaIndex, int waveNumber)
    {
        var enemyCount = 0;
        var agents = sim.GetAllAgents();
        for (int i = 0; i < agents.Count; i++)
        {
            var agent = agents[i];
            if (agent.ArenaIndex == arenaIndex && agent.IsAlive && agent.IsSpawned &&
                agent.Agent.BehaviorType == AIBehaviorType.Enemy)
            {
                enemyCount++;
            }
        }

        // Reflects squads as of the last Maintain or RemoveAgent, not a fresh grouping.
        var squadCount = 0;
        foreach (var squad in _squads.Values)
        {
            if (squad.ArenaIndex == arenaIndex)
            {
                squadCount++;
            }
        }

        var playerCount = 0;
        // Starting at 1 means players at full health never lower the minimum.
        var minHealth = 1f;
        var sumHealth = 0f;
        var players = sim.GetAllPlayers();
        for (int i = 0; i < players.Count; i++)
        {
            var player = players[i];
            if (player.ArenaIndex != arenaIndex || !player.IsAlive || !player.IsSpawned)
            {
                continue;
            }

            // A MaxHealth of 0 counts as full health, which avoids dividing by zero; 30 of 120
            // gives 0.25.
            var healthRatio = player.Vitals.MaxHealth > 0 ? player.Vitals.Health / player.Vitals.MaxHealth : 1f;
            playerCount++;
            sumHealth += healthRatio;
            if (healthRatio < minHealth)
            {
                minHealth = healthRatio;
            }
        }

        // With no qualifying players, both the average and the minimum report 1.
        var avgHealth = playerCount > 0 ? sumHealth / playerCount : 1f;
        if (playerCount == 0)
        {
            minHealth = 1f;
        }

        return new SquadArenaSummary(arenaIndex, waveNumber, enemyCount, squadCount, playerCount, minHealth, avgHealth);
    }

    /// <summary>
    /// Removes one agent immediately rather than waiting for Maintain, dissolving its squad if it
    /// empties and electing a new leader if needed.
    /// </summary>
    public void RemoveAgent(int agentId)
    {
        if (!_agentSquad.TryGetValue(agentId, out var squadId))
        {
            return;
        }

        _agentSquad.Remove(agentId);
        if (!_squads.TryGetValue(squadId, out var squad))
        {
            return;
        }

        squad.Members.Remove(agentId);
        if (squad.Members.Count == 0)
        {
            _squads.Remove(squadId);
        }
        else if (squad.LeaderId == agentId)
        {
            squad.LeaderId = LowestId(squad.Members);
        }
    }

    public void Maintain(IReadOnlyList<AIAgentState> agents, int currentTick)
    {
        // Turning squads off dissolves them through Clear, which also drops doctrines; later calls
        // do nothing until the switch is back on.
        if (!EnableSquads)
        {
            if (_squads.Count > 0)
            {
                Clear();
            }

            return;
        }

        // This set decides membership: only these agents may stay in or join squads, and
        // FindJoinableSquad reads it to locate leaders.
        _aliveById.Clear();
        for (int i = 0; i < agents.Count; i++)
        {
            var a = agents[i];
            if (a.IsAlive && a.IsSpawned && a.Agent.IsActive && a.Agent.BehaviorType == AIBehaviorType.Enemy &&
                !a.IsCompanion && !a.IsSummonedUnit)
            {
                _aliveById[a.EntityId] = a;
            }
        }

        // Prune dead / despawned (incl. eliminated) members. We mutate
        // Members/LeaderId inside the loop and dissolve empties after.
        _emptySquads.Clear();
        // Only Squad objects change inside this loop; removing dictionary entries during
        // enumeration would throw, so emptied squad ids are collected and removed afterwards.
        foreach (var kv in _squads)
        {
            var squad = kv.Value;
            // Dead ids are gathered first because removing from Members while enumerating it would
            // throw.
            _deadMembers.Clear();
            foreach (var mid in squad.Members)
            {
                if (!_aliveById.ContainsKey(mid))
                {
                    _deadMembers.Add(mid);
                }
            }

            if (_deadMembers.Count == 0)
            {
                continue;
            }

            foreach (var deadId in _deadMembers)
            {
                squad.Members.Remove(deadId);
                _agentSquad.Remove(deadId);
            }

            if (squad.Members.Count == 0)
            {
                _emptySquads.Add(kv.Key);
                continue;
            }

            // The leader left, so the lowest remaining id takes over, as RemoveAgent does.
            if (!squad.Members.Contains(squad.LeaderId))
            {
                squad.LeaderId = LowestId(squad.Members);
            }
        }

        foreach (var sid in _emptySquads)
        {
            _squads.Remove(sid);
        }

        // Assign unsquaded alive enemies to nearest compatible squad or a
        // new solo squad. Deterministic ordering: sort unsquaded by
        // EntityId before assignment.
        _unsquaded.Clear();
        // Dictionary order is not relied on; the sort below fixes the processing order.
        foreach (var kv in _aliveById)
        {
            var id = kv.Key;
            var a = kv.Value;
            if (!_agentSquad.ContainsKey(id))
            {
                _unsquaded.Add(a);
            }
        }

        if (_unsquaded.Count == 0)
        {
            return;
        }

        // Lower ids go first, so they create squads that later ids can join; enemies 4 and 9
        // standing close together end up in a squad led by 4.
        _unsquaded.Sort(static (a, b) => a.EntityId.CompareTo(b.EntityId));

        foreach (var agent in _unsquaded)
        {
            // A squad created earlier in this loop is already registered, so later agents in the
            // same pass can join it.
            var squad = FindJoinableSquad(agent);
            if (squad == null)
            {
                squad = new Squad { Id = _nextSquadId++, ArenaIndex = agent.ArenaIndex, LeaderId = agent.EntityId };
                _squads[squad.Id] = squad;
            }

            squad.Members.Add(agent.EntityId);
            _agentSquad[agent.EntityId] = squad.Id;
            // Keeps the lowest-id rule when joining: an agent 7 joining a squad led by 12 becomes
            // its leader.
            if (agent.EntityId < squad.LeaderId)
            {
                squad.LeaderId = agent.EntityId;
            }
        }
    }

    /// <summary>
    /// Plan each squad's tactic from this tick's facts.
    /// </summary>
    public void UpdateTactics(SimulationContext sim, int currentTick)
    {
        if (!EnableSquads)
        {
            return;
        }

        // Mutator-only: Squad.Tactic assignment; no insert/remove on
        // _squads, so snapshot iteration is correct.
        foreach (var squad in _squads.Values)
        {
            var doctrine = GetDoctrine(squad.ArenaIndex);
            squad.Tactic = SquadTacticPlanner.Select(ComputeFacts(squad, sim, doctrine), doctrine);
        }
    }

    // Engage range for "target in range" fact = attackRange scaled.
    private const float EngageRangeMultiplier = 1.6f;

    /// <summary>
    /// Builds the flag set that the planner consumes, from squad size, the health of the leader and
    /// members, and the distance of members to the leader's target.
    /// </summary>
    private SquadFact ComputeFacts(Squad squad, SimulationContext sim, SquadDoctrine doctrine)
    {
        var facts = SquadFact.None;
        // Three or more members count as large.
        if (squad.Members.Count >= SquadLargeThreshold)
        {
            facts |= SquadFact.SquadLarge;
        }

        // squadHurt: leader hurt, or >50% of living members hurt. The
        // doctrine.RetreatHpScale scales the "hurt" HP ratio (< 1 lets a
        // doctrine hold out longer, > 1 trips squadHurt early).
        var leaderHurtRatio = LeaderHurtHpRatio * doctrine.RetreatHpScale;
        var memberHurtRatio = MemberHurtHpRatio * doctrine.RetreatHpScale;
        // A leader the simulation no longer has gives null, which IsHurt treats as not hurt, so
        // the member majority check decides.
        var leader = sim.GetAgentIfExists(squad.LeaderId);
        if (IsHurt(leader, leaderHurtRatio))
        {
            facts |= SquadFact.SquadHurt;
        }
        else
        {
            var living = 0;
            var hurt = 0;
            foreach (var mid in squad.Members)
            {
                var m = sim.GetAgentIfExists(mid);
                if (m == null || !m.IsAlive)
                {
                    continue;
                }

                living++;
                if (IsHurt(m, memberHurtRatio))
                {
                    hurt++;
                }
            }

            // A strict majority is needed: 2 hurt of 4 is not enough, 3 of 5 is.
            if (living > 0 && hurt * 2 > living)
            {
                facts |= SquadFact.SquadHurt;
            }
        }

        // targetInRange: any living member within ~1.6*attackRange of
        // the leader's target.
        var tid = leader?.State.TargetEntityId ?? 0;
        // HasTarget is set only when the target's position resolves in the squad's own arena.
        if (tid != 0 && sim.TryGetEntityPosition(tid, out var tp, squad.ArenaIndex))
        {
            facts |= SquadFact.HasTarget;
            foreach (var mid in squad.Members)
            {
                var m = sim.GetAgentIfExists(mid);
                if (m == null || !m.IsAlive)
                {
                    continue;
                }

                var dj = m.X - tp.X;
                var dk = m.Z - tp.Z;
                var range = m.Agent.AttackRange * EngageRangeMultiplier;
                // Compares squared distances to avoid a square root; AttackRange 5 gives range 8,
                // so a member 6 units away (36 ≤ 64) is in range.
                if ((dj * dj + dk * dk) <= range * range)
                {
                    facts |= SquadFact.TargetInRange;
                    break;
                }
            }
        }

        return facts;
    }

    /// <summary>
    /// False for null agents and for a MaxHealth of 0 or less.
    /// </summary>
    private static bool IsHurt(AIAgentState? agent, float hurtRatio)
    {
        return agent != null && agent.Vitals.MaxHealth > 0
            && agent.Vitals.Health / agent.Vitals.MaxHealth < hurtRatio;
    }

    /// <summary>
    /// Returns the nearest squad in the agent's arena that has room and an eligible leader, or null
    /// when none qualifies.
    /// </summary>
    private SquadRegistry.Squad? FindJoinableSquad(AIAgentState agent)
    {
        Squad? best = null;
        // Seeding with the squared radius and int.MaxValue admits leaders up to exactly 18 units
        // away, since an exact tie at 324 still passes the id check.
        var bestDist = GroupRadiusSq;
        var bestId = int.MaxValue;
        foreach (var kv in _squads)
        {
            var sid = kv.Key;
            var squad = kv.Value;
            // Full squads and squads in other arenas are skipped.
            if (squad.ArenaIndex != agent.ArenaIndex || squad.Members.Count >= MaxSquadSize)
            {
                continue;
            }

            if (!_aliveById.TryGetValue(squad.LeaderId, out var leader))
            {
                continue;
            }

            var dj = leader.X - agent.X;
            var dk = leader.Z - agent.Z;
            var d2 = (dj * dj) + (dk * dk);
            // Deterministic tie-break: nearer squad wins; on exact
            // distance tie, lower SquadId wins (keep the result
            // independent of dict enumeration order).
            if (d2 < bestDist || (d2 == bestDist && sid < bestId))
            {
                bestDist = d2;
                best = squad;
                bestId = sid;
            }
        }

        return best;
    }

    /// <summary>
    /// Returns int.MaxValue for an empty list; both callers pass a non-empty Members list.
    /// </summary>
    private static int LowestId(List<int> ids)
    {
        var min = int.MaxValue;
        foreach (var id in ids)
        {
            if (id < min)
            {
                min = id;
            }
        }

        return min;
    }

    // --- membership maintenance constants
    public const int MaxSquadSize = 6;
    /// <summary>
    /// Distance on the X/Z plane from the agent to a squad's leader.
    /// </summary>
    private const float GroupRadius = 18f;
    private const float GroupRadiusSq = GroupRadius * GroupRadius;
    private const int SquadLargeThreshold = 3;
    private const float MemberHurtHpRatio = 0.35f;
    private const float LeaderHurtHpRatio = 0.3f;
    /// <summary>
    /// Scratch collections reused across calls; their contents are only meaningful within one
    /// Maintain pass.
    /// </summary>
    private readonly Dictionary<int, AIAgentState> _aliveById = new();
    private readonly List<AIAgentState> _unsquaded = new();
    private readonly List<int> _deadMembers = new();
    private readonly List<int> _emptySquads = new();
    /// <summary>
    /// Per-arena doctrines, filled by SetDoctrine and emptied by Clear.
    /// </summary>
    private readonly Dictionary<int, SquadDoctrine> _doctrines = new();
}

/// <summary>
/// Squad-facts style: compute a fact set, then pick the lowest-cost
/// allowed tactic. Pure function for testability.
/// </summary>
public static class SquadTacticPlanner
{
    // Lower cost wins among allowed options.
    private readonly record struct Option(SquadTactic Tactic, SquadFact Require, SquadFact Forbid, float Cost);

    /// <summary>
    /// The order matters only on cost ties, where the earlier entry wins.
    /// </summary>
    private static readonly Option[] Options = new[]
    {
        new Option(
            SquadTactic.FocusFire,
            SquadFact.HasTarget | SquadFact.TargetInRange,
            SquadFact.SquadHurt,
            1.0f),
        new Option(
            SquadTactic.Surround,
            SquadFact.HasTarget | SquadFact.SquadLarge,
            SquadFact.TargetInRange | SquadFact.SquadHurt, // crowd only when not already engaged
        1.6f),
        new Option(
            SquadTactic.Advance,
            SquadFact.HasTarget,
            SquadFact.SquadHurt, // retreat outranks advance
            2.0f),
    };

    /// <summary>
    /// Uses the Neutral doctrine, for callers without a per-arena setting.
    /// </summary>
    public static SquadTactic Select(SquadFact facts)
    {
        return Select(facts, SquadDoctrine.Neutral);
    }

    /// <summary>
    /// Hurt always returns RetreatRegroup; otherwise the cheapest option whose required flags are
    /// all present and whose forbidden flags are absent wins, falling back to Advance when none
    /// fits, such as with no target.
    /// </summary>
    public static SquadTactic Select(SquadFact facts, SquadDoctrine doctrine)
    {
        if ((facts & SquadFact.SquadHurt) != 0)
        {
            return SquadTactic.RetreatRegroup;
        }

        var best = SquadTactic.Advance;
        var bestCost = float.MaxValue;
        foreach (var o in Options)
        {
            if ((facts & o.Require) != o.Require || (facts & o.Forbid) != 0)
            {
                continue;
            }

            // Surround ignores its listed Cost. With HasTarget and SquadLarge but no
            // TargetInRange, a bias of 1.5 makes Surround cost 2.4, so Advance at 2.0 wins
            // instead.
            var effectiveCost = o.Tactic == SquadTactic.Surround ? SurroundBaseCost * doctrine.SurroundBias : o.Cost;
            // A strict comparison keeps the earlier option on equal cost.
            if (effectiveCost < bestCost)
            {
                bestCost = effectiveCost;
                best = o.Tactic;
            }
        }

        return best;
    }

    // Surround base cost, multiplied by doctrine.SurroundBias.
    private const float SurroundBaseCost = 1.6f;
}
