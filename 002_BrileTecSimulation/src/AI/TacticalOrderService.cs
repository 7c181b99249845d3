/*
 * Turns what an AI observer can see within 30 units into ranked groups of combat power, and holds
 * the mutable state of a tactical order. Observe filters nearby agents and players, scores each
 * one's power, and then joins members into groups with a union-find over _parents. Two members are
 * joined only if they share battle, side, owner and friendliness, stand within 8 units with line
 * of sight, and have walkable ground between them. Each observer's result is cached for one
 * 10-tick epoch, together with per-target counts of committed friendly agents. Strongest and
 * SafetyAt read the sorted group list.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using CombatCore.Geometry;
using BrileTec.Shared.AI;
using BrileTec.Simulation.AI.Behaviors;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Diplomacy;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.AI;

public sealed class TacticalObservation
{
    public const int RefreshTicks = 10;
    public const float ObservationRadius = 30f;
    /// <summary>
    /// One cached view per observer id; entries stay until Remove or Clear is called for that id.
    /// </summary>
    private readonly Dictionary<int, View> _views = new();
    /// <summary>
    /// These scratch buffers are shared by all observers and refilled on every rebuild; _geometry
    /// and _parents start at 128 and are always resized together.
    /// </summary>
    private readonly List<Member> _members = new(128);
    private readonly List<(int Id, float DistanceSquared)> _nearby = new(128);
    private WeightedGroupMember[] _geometry = new WeightedGroupMember[128];
    private int[] _parents = new int[128];

    private sealed class View
    {
        /// <summary>
        /// -1 never equals tick / RefreshTicks for a non-negative tick, so a new view always
        /// rebuilds on its first Observe.
        /// </summary>
        public int Epoch = -1;
        public readonly List<TacticalConcentration> Groups = new(16);
        public readonly Dictionary<int, int> Defenders = new();
    }

    /// <summary>
    /// Player keeps agent ids and player ids apart in sorting; Side holds the team id.
    /// </summary>
    private readonly record struct Member(
        int Id, bool Player, Vector2 Position, float Power,
        int Arena, int Battle, int Side, int Owner, bool Ranged,
        bool Support, bool Friendly);

    public void Remove(int actorId) { _views.Remove(actorId); }
    public void Clear() => _views.Clear();

    /// <summary>Number of agents friendly to the observer that are committed to the
    /// given target in the observer's current view.</summary>
    public int CommittedDefenders(int observerId, int targetId)
    {
        // Yields 0 when the observer has no view yet or no friendly agent is committed to the
        // target.
        return _views.TryGetValue(observerId, out View? view) &&
               view.Defenders.TryGetValue(targetId, out int defenders) ? defenders : 0;
    }

    public IReadOnlyList<TacticalConcentration> Observe(
        AIAgentState observer,
        AIBehaviorContext context,
        int tick)
    {
        if (!_views.TryGetValue(observer.EntityId, out View? view)) _views[observer.EntityId] = view = new View();
        // Ticks 20 through 29 all give epoch 2, so those calls return the same Groups list without
        // recomputing, and changes show up at most 10 ticks late.
        int epoch = tick / RefreshTicks;
        if (view.Epoch == epoch) return view.Groups;
        view.Epoch = epoch;
        view.Groups.Clear();
        view.Defenders.Clear();
        _members.Clear();
        _nearby.Clear();

        SimulationContext sim = context.Simulation;
        ArenaLayout? layout = context.ResolveArenaLayout(observer.X, observer.Z, observer.ArenaIndex);
        sim.QueryAgentsInRadius(observer.Position, ObservationRadius, _nearby);
        foreach ((int id, float _) in _nearby)
        {
            AIAgentState? other = sim.GetAgentIfExists(id);
            if (other == null || !other.IsAlive || !other.IsSpawned ||
                other.ArenaIndex != observer.ArenaIndex ||
                other.BattleId != observer.BattleId ||
                !context.CanObserve(observer, id, out _)) continue;
            // MaxHealth is floored at 1 so a zero maximum cannot divide by zero; the fraction is
            // then held to 0..1.
            float health = Math.Clamp(
                other.Vitals.Health / MathF.Max(1f, other.Vitals.MaxHealth),
                0f,
                1f);
            sim.GameData.Creatures.TryGetValue(other.CreatureTemplateId, out var other_def);
            SquadCombatRole other_role = SquadRoleClassifier.Classify(
                other_def,
                sim.GameData.Skills,
                other.EquippedWeaponType);
            bool isSupport = other_role == SquadCombatRole.Support;
            // Power: projected health plus attack damage scaled by remaining health
            // and by whether the next strike is ready. A friendly unit committed to
            // another target than the observer's counts for less, and morale scales
            // the whole.
            bool friendly0 = !DiplomacyResolver.AreAgentsOpposed(sim, observer, other);
            // A standing order's target takes precedence over the current target; an id of 0 or
            // below counts as uncommitted.
            int committedId = other.TacticalOrder?.TargetId ?? other.State.TargetEntityId;
            float defenderCommitment = other.State.AttackCooldownRemaining <= 0 ? 1f : 0.65f;
            // The observer never counts itself as a defender. A friendly on cooldown that is also
            // committed elsewhere ends at 0.65 * 0.65 = 0.4225.
            if (friendly0 && other.EntityId != observer.EntityId && committedId > 0)
            {
                view.Defenders.TryGetValue(committedId, out int defended);
                view.Defenders[committedId] = defended + 1;
                if (committedId != observer.State.TargetEntityId)
                    defenderCommitment *= 0.65f;
            }
            // Example: Health 100, AttackDamage 20, full health, strike ready, not support, morale
            // 1 gives sqrt(100) + 20 * 1 * 1 = 30. The sum is floored at 1 before the morale
            // factor, which is clamped to 0.5..1.5.
            float power = MathF.Max(1f,
                MathF.Sqrt(MathF.Max(0f, other.Vitals.Health)) +
                MathF.Max(0f, other.Agent.AttackDamage) *
                    (0.5f + 0.5f * health) *
                    defenderCommitment +
                (isSupport ? 3f : 0f)) *
                Math.Clamp(other.MoraleCourageScale(tick), 0.5f, 1.5f);
            // Ranged and support members are counted per group; a mixed group still
            // forms one concentration purely on proximity.
            _members.Add(new Member(id, false, new Vector2(other.X, other.Z), power,
                other.ArenaIndex, other.BattleId, other.TeamId, other.OwnerPlayerId,
                other_role == SquadCombatRole.Ranged, isSupport,
                friendly0));
        }
        _nearby.Clear();
        sim.QueryPlayersInRadius(observer.Position, ObservationRadius, _nearby);
        foreach ((int id, float _) in _nearby)
        {
            PlayerState? player = sim.GetPlayerIfExists(id);
            if (player == null || !player.IsAlive || !player.IsSpawned ||
                player.ArenaIndex != observer.ArenaIndex ||
                !context.CanObserve(observer, id, out _)) continue;
            float power = MathF.Sqrt(MathF.Max(0f, player.Vitals.Health)) +
                MathF.Max(0f, player.CombatStats.Attack);
            // Players take the observer's battle and their own id as owner. A player is friendly
            // when the observer cannot damage them.
            _members.Add(new Member(id, true, new Vector2(player.X, player.Y), MathF.Max(1f, power),
                player.ArenaIndex, observer.BattleId, player.TeamId, id, false, false,
                !DiplomacyResolver.CanAgentDamagePlayer(sim, observer, player)));
        }
        // Agents sort before players, then by id, so the joins and each group's root member do not
        // depend on query order.
        _members.Sort(static (a, b) => a.Player == b.Player
            ? a.Id.CompareTo(b.Id)
            : a.Player.CompareTo(b.Player));
        // Both buffers grow to twice the member count, so _geometry always fits any group.
        if (_parents.Length < _members.Count)
        {
            Array.Resize(ref _parents, _members.Count * 2);
            Array.Resize(ref _geometry, _parents.Length);
        }
        NavigationGrid? grid = context.ResolveNavigationGrid(observer.X, observer.Z, observer.ArenaIndex);
        WeightedGroupSummary geometry_summary = default;
        for (int i = 0; i < _members.Count; i++) _parents[i] = i;
        // Every pair is tested once, with quadratic cost in the member count.
        for (int index = 0; index < _members.Count; index++)
        {
            for (int other = 0; other < index; other++)
            {
                Member a = _members[index], b = _members[other];
                if (a.Battle != b.Battle || a.Side != b.Side || a.Owner != b.Owner ||
                    a.Friendly != b.Friendly ||
                    Vector2.DistanceSquared(a.Position, b.Position) > 8f * 8f) continue;
                if (layout != null &&
                    !WallCollisionHelper.HasLineOfSight(layout, a.Position.X, a.Position.Y, b.Position.X, b.Position.Y))
                    continue;
                bool connected = true;
                if (grid != null)
                {
                    // Eight evenly spaced points from one eighth of the way to b are probed; a's
                    // own position is not sampled.
                    for (int sample = 1; sample <= 8; sample++)
                    {
                        Vector2 point = Vector2.Lerp(a.Position, b.Position, sample / 8f);
                        if (!grid.IsWalkable(point.X, point.Y)) { connected = false; break; }
                    }
                }
                // Only roots are relinked, so the existing grouping is kept and two groups merge
                // into one.
                if (connected) _parents[Root(index)] = Root(other);
            }
        }
        for (int start = 0; start < _members.Count; start++)
        {
            // Each root represents one group, and the inner loop gathers that group's members in
            // sorted order.
            if (Root(start) != start) continue;
            int length = 0, ranged = 0, support = 0;
            for (int m = 0; m < _members.Count; m++)
            {
                if (Root(m) != start) continue;
                Member member = _members[m];
                _geometry[length++] = new WeightedGroupMember(member.Position, member.Power);
                if (member.Ranged) ranged++;
                if (member.Support) support++;
            }
            // A group that TrySummarize rejects is dropped without producing a concentration.
            if (!WeightedGroupGeometry.TrySummarize(_geometry.AsSpan(0, length), out geometry_summary))
                continue;
            // The root's battle, side, owner and friendliness stand for the whole group, since the
            // join condition makes all members share them.
            Member first = _members[start];
            view.Groups.Add(new TacticalConcentration(
                first.Battle,
                first.Side,
                first.Owner,
                geometry_summary.Center.X,
                geometry_summary.Center.Y,
                geometry_summary.Spread,
                geometry_summary.TotalPower,
                length,
                ranged,
                support,
                first.Friendly));
        }
        // Groups are ordered by descending power, with ties broken by ascending centre X and then
        // Z, which keeps the order deterministic.
        view.Groups.Sort(static (a, b) => b.Power.CompareTo(a.Power) is var c and not 0
            ? c : a.CenterX.CompareTo(b.CenterX) is var x and not 0 ? x : a.CenterZ.CompareTo(b.CenterZ));
        return view.Groups;
    }

    /// <summary>
    /// Path halving points each visited node at its grandparent, which shortens later lookups.
    /// </summary>
    private int Root(int index)
    {
        while (_parents[index] != index)
        {
            _parents[index] = _parents[_parents[index]];
            index = _parents[index];
        }
        return index;
    }

    // Copies up to two of the strongest groups on the requested side into output;
    // the power of the remaining groups on that side is folded into residualPower.
    public static int Strongest(
        IReadOnlyList<TacticalConcentration> groups,
        bool friendly,
        Span<TacticalConcentration> output,
        out float residualPower)
    {
        // The input is assumed to be sorted by power, as Observe returns it, so the first matches
        // are the strongest. At most two are copied, fewer if output is shorter.
        int count = 0; residualPower = 0f;
        for (int i = 0; i < groups.Count; i++)
        {
            TacticalConcentration group = groups[i];
            if (group.Friendly != friendly) continue;
            if (count < Math.Min(2, output.Length)) output[count++] = group;
            else residualPower += group.Power;
        }
        return count;
    }

    public static float SafetyAt(IReadOnlyList<TacticalConcentration> groups, Vector2 position)
    {
        float safety = 0f;
        for (int i = 0; i < groups.Count; i++)
        {
            TacticalConcentration group = groups[i];
            float distance = Vector2.Distance(position, new Vector2(group.CenterX, group.CenterZ));
            // Example: power 30 at distance 4 with spread 2 gives 30 / (1 + 2.4 + 2) ≈ 5.56. A
            // friendly group adds this amount; an enemy group subtracts 1.25 times it, about 6.94.
            float influence = group.Power / (1f + distance * distance * 0.15f + group.Spread);
            safety += group.Friendly ? influence : -influence * 1.25f;
        }
        return safety;
    }
}

/// <summary>
/// Order and OwnerId are fixed at construction; anchor, status, evade timing and target choice can
/// be changed afterwards.
/// </summary>
public sealed class TacticalOrderState(TacticalOrder order, int ownerId, Vector2 anchor)
{
    public TacticalOrder Order => order;
    public int OwnerId => ownerId;
    public Vector2 Anchor { get; set; } = anchor;
    public TacticalOrderStatus Status { get; set; }
    public string Reason { get; set; } = "";
    public int EvadeUntilTick { get; set; }
    public int EvadeReadyTick { get; set; }
    public Vector2 EvadeDestination { get; set; }
    public int TargetId { get; set; }
    public int TargetChosenTick { get; set; }
}
