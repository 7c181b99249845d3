/*
 * Organises one player's owned, live, spawned summoned, companion or battle units into numbered
 * squads and runs an optional automatic-commander mode for each squad. Maintain rebuilds the
 * member list every call and sorts units into automatic squads keyed by class, role, arena and
 * battle. It then assigns formation slots, drops empty squads and ages each squad's commander
 * state. Player calls change this state: ControlCommander, NotePlayerOrder, Register, Release and
 * RememberStanding. ApplyCommanderDecision accepts leader decisions only while the squad epoch,
 * tick window and leader identity still match. WriteState and Capture read the same group map in
 * ascending id order.
 */
using BrileTec.Shared.AI;
using BrileTec.Shared.Commands;
using BrileTec.Shared.GameData;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;

namespace BrileTec.Simulation.AI;

/// <summary>
/// Holds squads in a map sorted by id, so every scan, first-match search, serialization and
/// snapshot sees groups in the same order.
/// </summary>
public sealed class PlayerSquadRegistry
{
    /// <summary>
    /// Per-squad record: the shared view, the stored standing orders and protect target, and for
    /// automatic squads the arena and battle that key it.
    /// </summary>
    private sealed class Group
    {
        public SquadGroupView View;
        /// <summary>
        /// Standing orders given to a unit when this registry first adopts it.
        /// </summary>
        public SquadCommandState Standing = new();
        public int ProtectTarget;
        public int Arena, Battle;
        /// <summary>
        /// Deadline for a pending player order. A positive value is a tick, -1 waits for the
        /// current orders to finish, and 0 sets no deadline.
        /// </summary>
        public int ManualUntilTick;
        public Group(SquadGroupView view) { View = view; }
    }
    private readonly SortedDictionary<int, Group> _groups = new();
    /// <summary>
    /// Rebuilt and sorted by EntityId on every Maintain; the other methods read whatever the last
    /// Maintain left here.
    /// </summary>
    private readonly List<AIAgentState> _members = new();
    /// <summary>
    /// Scratch list, so groups are removed only after the loop over _groups has finished.
    /// </summary>
    private readonly List<int> _empty = new();
    /// <summary>
    /// Scratch set reused for each group's formation-slot pass.
    /// </summary>
    private readonly HashSet<int> _occupied = new();
    /// <summary>
    /// Holds at most the last 128 receipts; older ones are dropped first.
    /// </summary>
    private readonly Queue<SquadCommandReceipt> _receipts = new();
    /// <summary>
    /// Automatic squad ids start at 10 and only go up. The counter is saved by WriteState.
    /// </summary>
    private int _nextAuto = 10;

    /// <summary>
    /// Relies on enum order: every action whose value is at or above GroupSelectToggleCommander
    /// counts as a commander action.
    /// </summary>
    public static bool IsCommanderAction(PlayerSquadAction action) => (int)action >= (int)PlayerSquadAction.GroupSelectToggleCommander;

    /// <summary>
    /// The checks run in a fixed order and the first failure decides the result: unknown group, bad
    /// member context, foreign control, stale epoch, then foreign unit ids. An accepted command
    /// bumps the epoch, so decisions issued under the old epoch are rejected.
    /// </summary>
    public BrileTec.Shared.AI.SquadCommandResult ControlCommander(
        BrileTec.Simulation.Core.SimulationContext sim,
        BrileTec.Simulation.Core.PlayerState owner,
        PlayerSquadCommand command)
    {
        if (!_groups.TryGetValue(command.GroupId, out var group)) return SquadCommandResult.InvalidUnits;
        var members = _members.Where(a => a.PlayerSquadId == command.GroupId).ToArray();
        // Each current member must be alive, spawned, owned by the player, in the player's arena
        // and in the command's battle. A group with no members also fails here.
        if (members.Length == 0 || members.Any(a => !a.IsAlive || !a.IsSpawned || a.OwnerPlayerId != owner.PlayerId ||
            a.ArenaIndex != owner.ArenaIndex || a.BattleId != command.BattleId)) return SquadCommandResult.NoBattleContext;
        // An unexpired control override held by any other session blocks the whole group.
        if (members.Any(a => a.ControlOverride is { } c && c.ExpiresAtTick > sim.CurrentTick &&
            c.OwnerSessionId != "player:" + owner.PlayerId)) return SquadCommandResult.NotAuthorized;
        var commander = members.FirstOrDefault(a => a.EntityId == command.TargetId);
        // A group that has never been automated gets a fresh view, with the arena taken from the
        // owner and the center taken from the first member's position.
        var state = group.View.Automation ?? new SquadAutomationView(0, 0, false, 0, owner.ArenaIndex, members[0].X, members[0].Z);
        // The caller must echo the current epoch. A command built from an older snapshot gets
        // Stale and changes nothing.
        if (command.CommanderEpoch != state.Epoch) return SquadCommandResult.Stale;
        if (command.UnitIds.Any(id => !members.Any(a => a.EntityId == id))) return SquadCommandResult.InvalidUnits;

        // The duration is clamped to 250 to 6000 ticks. At tick 1000, a request for 100 gives
        // until 1250, and a request for 9000 gives 7000.
        int until = sim.CurrentTick + Math.Clamp(command.DurationTicks, 250, 6000);
        switch (command.Action)
        {
            case PlayerSquadAction.GroupSelectToggleCommander:
                // Toggling requires exactly one unit id, and it must be the named target.
                if (commander == null || command.UnitIds.Length != 1 || command.UnitIds[0] != commander.EntityId)
                    return SquadCommandResult.InvalidUnits;
                state = state with { CommanderId = commander.EntityId, Automatic = true, PauseUntilTick = 0,
                    ArenaIndex = commander.ArenaIndex, CenterX = commander.X, CenterZ = commander.Z,
                    CenterPinned = false, PlayerOrderPending = false };
                // Clears every member's order, override and timers so the new commander starts
                // from a clean squad.
                ReleaseAutomaticOrders(members);
                break;
            case PlayerSquadAction.GroupSelectRelease:
                // A pending player order keeps its unit orders; only the commander and automation
                // are switched off.
                if (!state.PlayerOrderPending) ReleaseAutomaticOrders(members);
                state = state with { CommanderId = 0, Automatic = false, PauseUntilTick = 0 };
                break;
            case PlayerSquadAction.GroupSelectManual:
                // Param 1 turns automation on and clears orders; Param 0 turns it off and keeps
                // any pending player order.
                if (command.Param > 1) return SquadCommandResult.InvalidUnits;
                if (command.Param == 1 || !state.PlayerOrderPending) ReleaseAutomaticOrders(members);
                state = state with { Automatic = command.Param == 1, PauseUntilTick = 0,
                    PlayerOrderPending = command.Param == 0 && state.PlayerOrderPending };
                break;
            case PlayerSquadAction.GroupSelectOverride:
                if (!state.Automatic) return SquadCommandResult.InvalidCommander;
                // An override during an active pause extends from the pause end, capped at 6000
                // ticks from now. At tick 1000, with a pause until 3000 and a duration of 2000,
                // until becomes min(7000, 5000) = 5000.
                if (state.PauseUntilTick > sim.CurrentTick) until = Math.Min(sim.CurrentTick + 6000,
                    state.PauseUntilTick + Math.Clamp(command.DurationTicks, 250, 6000));
                foreach (var a in members)
                {
                    // The previous order is saved only when no regroup is running. A repeated
                    // override therefore keeps the first saved order instead of saving its own
                    // move order.
                    if (a.SquadRegroupExpiryTick <= sim.CurrentTick) a.SuspendedSquadOrder = a.TacticalOrder;
                    a.SquadRegroupExpiryTick = until;
                    // Each unit is ordered to move to the point where it already stands, so the
                    // squad halts in place and engages until the timers lapse.
                    a.TacticalOrder = new TacticalOrderState(new TacticalOrder(a.BattleId, command.Revision,
                        TacticalOrderKind.MoveToWorldPoint, a.X, a.Z), owner.PlayerId, new(a.X, a.Z));
                    a.TempSquadStance = SquadStance.Engage;
                    a.TempSquadStanceExpiryTick = until;
                }
                state = state with { PauseUntilTick = until };
                break;
            case PlayerSquadAction.GroupSelectAutomatic:
                state = state with { Automatic = true, PauseUntilTick = 0, PlayerOrderPending = false };
                ReleaseAutomaticOrders(members);
                break;
            case PlayerSquadAction.GroupSelectCenter:
                // Param 1 pins the center so commander decisions cannot move it; values above 1
                // and unwalkable or off-arena points are rejected.
                if (command.Param > 1 || !ValidCenter(sim, state.ArenaIndex, command.X, command.Z))
                    return SquadCommandResult.InvalidCenter;
                state = state with { CenterX = command.X, CenterZ = command.Z, CenterPinned = command.Param == 1 };
                break;
            default: return SquadCommandResult.InvalidUnits;
        }
        // Every accepted action bumps the epoch and resets LastDecisionTick, so a commander
        // decision with any source tick can land again. The checked add throws at int.MaxValue
        // instead of wrapping.
        group.View = group.View with { Automation = state with { Epoch = checked(state.Epoch + 1), LastDecisionTick = 0 } };
        return SquadCommandResult.Accepted;
    }

    /// <summary>
    /// Returns members to plain managed-squad positioning by clearing orders, saved orders,
    /// overrides and both expiry timers.
    /// </summary>
    private static void ReleaseAutomaticOrders(IEnumerable<AIAgentState> members)
    {
        foreach (var a in members)
        {
            a.TacticalOrder = null;
            a.SuspendedSquadOrder = null;
            a.SquadRegroupExpiryTick = 0;
            a.TempSquadStanceExpiryTick = 0;
            a.ControlOverride = null;
            a.SquadPositionMode = SquadPositionMode.ManagedSquad;
        }
    }

    /// <summary>
    /// Marks every automated squad that contains a selected unit as having a pending player order.
    /// It also bumps the squad's epoch and cancels any pause, which blocks commander decisions
    /// until MaintainCommander clears the flag.
    /// </summary>
    public void NotePlayerOrder(IEnumerable<AIAgentState> selected, int untilTick = 0)
    {
        foreach (int id in selected.Select(a => a.PlayerSquadId).Distinct())
            if (_groups.TryGetValue(id, out var group) && group.View.Automation is { } state)
            {
                // The deadline is written unless an order is already pending with no deadline set
                // and a positive tick arrives. In that case the existing 0 is kept.
                if (!state.PlayerOrderPending || group.ManualUntilTick != 0 || untilTick <= 0)
                    group.ManualUntilTick = untilTick; // 正数は期限、-1 は現在の計画完了を待つ。
                group.View = group.View with { Automation = state with { Epoch = checked(state.Epoch + 1),
                    PlayerOrderPending = true, PauseUntilTick = 0 } };
            }
    }

    /// <summary>
    /// Runs once per group from Maintain, after slots are assigned, and writes the adjusted
    /// automation state back even when nothing changed.
    /// </summary>
    private void MaintainCommander(Group group, BrileTec.Simulation.Core.SimulationContext sim)
    {
        var state = group.View.Automation;
        if (state == null) return;
        // A commander that is no longer a member in the squad's arena is dropped, which also turns
        // automation off and bumps the epoch.
        if (state.CommanderId != 0 && !_members.Any(a => a.PlayerSquadId == group.View.Id && a.EntityId == state.CommanderId && a.ArenaIndex == state.ArenaIndex))
            state = state with { CommanderId = 0, Automatic = false, PauseUntilTick = 0, Epoch = checked(state.Epoch + 1) };
        // An expired pause is reset to 0 so later checks treat the squad as unpaused.
        if (state.PauseUntilTick > 0 && state.PauseUntilTick <= sim.CurrentTick) state = state with { PauseUntilTick = 0 };
        var members = _members.Where(a => a.PlayerSquadId == group.View.Id).ToArray();
        // 個別選択の許可は、短い上書きの期限切れ、すべての上書き命令適用済み、選択者の通常行動の完了を表す。
        // 完了時は保管済みの自動隊形を残し、プレイヤー命令中だけそれを一時停止したままにする。
        bool windowExpired = group.ManualUntilTick > 0 && group.ManualUntilTick <= sim.CurrentTick &&
            members.All(a => a.TempSquadStanceExpiryTick <= sim.CurrentTick && a.SquadRegroupExpiryTick <= sim.CurrentTick);
        // In wait-for-completion mode, each member must have no order or an order that failed with
        // a non-empty reason.
        bool currentComplete = group.ManualUntilTick == -1 && members.All(a => a.TacticalOrder is not { } order ||
            order.Status == TacticalOrderStatus.Failed && order.Reason is { Length: > 0 });
        if (state.PlayerOrderPending && (windowExpired || currentComplete))
        {
            // Failed orders are cleared only in wait-for-completion mode, so the next automatic
            // cycle starts without them.
            if (currentComplete) foreach (var a in members) a.TacticalOrder = null;
            state = state with { PlayerOrderPending = false, Epoch = checked(state.Epoch + 1) };
        }
        group.View = group.View with { Automation = state };
    }

    /// <summary>
    /// Returns false without side effects when the decision is out of date or does not match. The
    /// source tick must be newer than the last one applied, not in the future, and at most 1500
    /// ticks old.
    /// </summary>
    public bool ApplyCommanderDecision(BrileTec.Simulation.Core.SimulationContext sim,
        BrileTec.Simulation.Input.CommanderDecisionInputCommand command)
    {
        if (!_groups.TryGetValue(command.GroupId, out var group) || group.View.Automation is not { } state ||
            !state.Automatic || state.PlayerOrderPending || state.PauseUntilTick > sim.CurrentTick ||
            state.CommanderId != command.CommanderId || state.CommanderId == 0 || state.Epoch != command.Epoch ||
            command.SourceTick <= state.LastDecisionTick || command.SourceTick > sim.CurrentTick ||
            sim.CurrentTick - command.SourceTick > 1500 || !Enum.IsDefined(command.Activity)) return false;
        var leader = sim.GetAgentIfExists(state.CommanderId);
        // The leader must still be the same live agent: same owner, squad, arena, agent key and
        // conversation generation as when the decision was issued.
        if (leader == null || !leader.IsAlive || !leader.IsSpawned || leader.OwnerPlayerId != command.OwnerId ||
            leader.PlayerSquadId != command.GroupId || leader.ArenaIndex != state.ArenaIndex ||
            leader.AgentKey != command.AgentKey || leader.ConversationGeneration != command.Generation) return false;
        // A pinned center overrides the coordinates in the decision.
        float x = state.CenterPinned ? state.CenterX : command.X;
        float z = state.CenterPinned ? state.CenterZ : command.Z;
        if (!ValidCenter(sim, state.ArenaIndex, x, z)) return false;

        bool changed = false;
        foreach (var a in _members.Where(a => a.PlayerSquadId == command.GroupId &&
            a.ArenaIndex == state.ArenaIndex && a.OwnerPlayerId == command.OwnerId &&
            a.IsAlive && a.IsSpawned && a.BattleId == leader.BattleId))
        {
            // Units carrying a player or override order, or under an unexpired control override,
            // are left alone.
            if (a.TacticalOrder != null || a.ControlOverride is { } o && o.ExpiresAtTick > sim.CurrentTick) continue;
            a.SquadHomeX = x; a.SquadHomeZ = z; a.SquadPositionMode = SquadPositionMode.Protect;
            // Idle keeps each unit's own stance; any other activity forces Engage for 150 ticks,
            // so decisions must keep arriving to sustain it.
            a.TempSquadStance = command.Activity == CommanderActivity.Idle ?
                a.SquadStance : SquadStance.Engage;
            a.TempSquadStanceExpiryTick = sim.CurrentTick + 150;
            changed = true;
        }
        // If no unit could take the decision, the stored center and LastDecisionTick stay
        // unchanged.
        if (!changed) return false;
        group.View = group.View with { Automation = state with { CenterX = x, CenterZ = z,
            Activity = command.Activity, LastDecisionTick = command.SourceTick } };
        return true;
    }

    /// <summary>
    /// A center is valid only if both coordinates are finite numbers, the point lies in the given
    /// arena when several arenas exist, and the matching navigation grid marks it walkable.
    /// </summary>
    internal static bool ValidCenter(BrileTec.Simulation.Core.SimulationContext sim, int arena, float x, float z)
    {
        if (!float.IsFinite(x) || !float.IsFinite(z)) return false;
        if (sim.MultiArena != null && sim.MultiArena.GetArenaIndex(x, z) != arena) return false;
        var grid = sim.MultiArena == null ? sim.NavigationGrid : sim.GetGridForArena(arena);
        return grid != null && grid.IsWalkable(x, z);
    }
    public int Revision { get; private set; }
    /// <summary>
    /// Revision only increases, so a late receipt for an older revision does not move it back.
    /// </summary>
    public void Receipt(int revision, SquadCommandResult result, int count)
    {
        Revision = Math.Max(Revision, revision);
        _receipts.Enqueue(new SquadCommandReceipt(revision, result, count));
        while (_receipts.Count > 128) _receipts.Dequeue();
    }
    /// <summary>
    /// The call order matters: membership, then squad assignment, then formation slots and
    /// commander upkeep, then removal of empty groups.
    /// </summary>
    public void Maintain(BrileTec.Simulation.Core.SimulationContext sim, BrileTec.Simulation.Core.PlayerState owner,
        IReadOnlyList<AIAgentState> agents)
    {
        _members.Clear();
        foreach (var a in agents)
            if (a.OwnerPlayerId == owner.PlayerId && a.IsAlive && a.IsSpawned && (a.IsSummonedUnit || a.IsCompanion || a.IsBattleUnit))
                _members.Add(a);
        _members.Sort((a, b) => a.EntityId.CompareTo(b.EntityId));
        foreach (var a in _members)
        {
            sim.GameData.Creatures.TryGetValue(a.CreatureTemplateId, out var def);
            var cls = def?.Class ?? CreatureClass.Humanoid;
            var role = SquadRoleClassifier.Classify(def, sim.GameData.Skills, a.EquippedWeaponType);
            // A unit is reassigned if it is new to this owner's registry, has no squad, its squad
            // is gone, or its automatic squad no longer matches. Manual squads keep their units
            // whatever their class, role, arena or battle.
            if (a.SquadRegistryOwnerId != owner.PlayerId || a.PlayerSquadId == 0 ||
                !_groups.TryGetValue(a.PlayerSquadId, out var assigned) || !assigned.View.Manual &&
                (assigned.Arena != a.ArenaIndex || assigned.Battle != a.BattleId || assigned.View.Role != role || assigned.View.Family != cls))
            {
                Group? target = null;
                // The first matching automatic group in id order is reused. A new group is created
                // only when none matches, and it copies the owner's squad orders.
                foreach (var g in _groups.Values) if (!g.View.Manual && g.View.Family == cls && g.View.Role == role && g.Arena == a.ArenaIndex && g.Battle == a.BattleId) { target = g; break; }
                if (target == null)
                {
                    target = new Group(new SquadGroupView(_nextAuto++, false, cls, role)) { Arena = a.ArenaIndex, Battle = a.BattleId };
                    CopyStanding(owner.SquadOrders, target.Standing); _groups.Add(target.View.Id, target);
                }
                a.PlayerSquadId = target.View.Id; a.SquadFormationSlot = -1;
                // Standing orders are applied only when the unit is first adopted. Units moving
                // between this owner's squads keep their current orders.
                if (a.SquadRegistryOwnerId != owner.PlayerId)
                {
                    target.Standing.ApplyTo(a); a.SquadProtectTargetId = target.ProtectTarget; a.SquadRegistryOwnerId = owner.PlayerId;
                    // A unit on Hold takes its current position as its home.
                    if (a.SquadPositionMode == SquadPositionMode.Hold) { a.SquadHomeX = a.X; a.SquadHomeZ = a.Z; }
                }
            }
        }
        _empty.Clear();
        foreach (var pair in _groups)
        {
            int active = 0; float radius = 0.5f;
            foreach (var a in _members) if (a.PlayerSquadId == pair.Key) radius = MathF.Max(radius, a.Radius);
            var occupied = _occupied; occupied.Clear();
            // Duplicate slots within a group are cleared, so the lowest-ordered unit keeps the
            // slot and later ones are reassigned.
            foreach (var a in _members) if (a.PlayerSquadId == pair.Key && a.SquadFormationSlot >= 0 && !occupied.Add(a.SquadFormationSlot)) a.SquadFormationSlot = -1;
            // Free slots are filled lowest first. Spacing is twice the largest member radius, with
            // a floor of 0.5, plus 0.4; radii of 0.3 and 0.8 give 2.0.
            foreach (var a in _members) if (a.PlayerSquadId == pair.Key) { if (a.SquadFormationSlot < 0) { int i = 0; while (occupied.Contains(i)) i++; a.SquadFormationSlot = i; occupied.Add(i); } active++; a.SquadFormationSpacing = radius * 2f + 0.4f; }
            if (active == 0) _empty.Add(pair.Key);
            MaintainCommander(pair.Value, sim);
        }
        foreach (int empty in _empty) _groups.Remove(empty);
    }
    /// <summary>
    /// Without append, or when the slot has no group yet, a new manual squad replaces whatever used
    /// that slot. It takes its family and role from the first selected unit's squad, and previous
    /// members are released to squad 0. Throws if selected is empty.
    /// </summary>
    public void Register(int slot, IReadOnlyList<AIAgentState> selected, bool append = false)
    {
        var first = selected[0];
        var inherited = _groups.GetValueOrDefault(first.PlayerSquadId);
        if (!append || !_groups.TryGetValue(slot, out var group))
        {
            group = new Group(new SquadGroupView(slot, true, inherited?.View.Family ?? CreatureClass.Humanoid, inherited?.View.Role ?? SquadCombatRole.Frontline));
            // 新たな手動隊は元の自動運用中隊の値を基礎とし、選択者の値はその新隊だけへ与える。
            CopyAgentStanding(first, group.Standing); group.ProtectTarget = first.SquadProtectTargetId;
            foreach (var a in _members) if (a.PlayerSquadId == slot) { a.PlayerSquadId = 0; a.SquadFormationSlot = -1; }
            _groups[slot] = group;
        }
        // Units joining from another squad lose their formation slot so Maintain assigns a fresh
        // one.
        foreach (var a in selected) { if (a.PlayerSquadId != slot) a.SquadFormationSlot = -1; a.PlayerSquadId = slot; }
    }
    public void Release(IReadOnlyList<AIAgentState> selected)
    {
        // Squad 0 makes the next Maintain reassign these units to an automatic squad.
        foreach (var a in selected) a.PlayerSquadId = 0;
    }
    /// <summary>
    /// For each squad containing a selected unit, each kind of order is stored only if every member
    /// agrees on it. A squad with mixed stances keeps its stored stance but can still update
    /// position or temporary stance.
    /// </summary>
    public void RememberStanding(IReadOnlyList<AIAgentState> selected)
    {
        foreach (var pair in _groups)
        {
            AIAgentState? first = null; bool touched = false;
            bool stance = true, position = true, temp = true;
            foreach (var a in _members)
                if (a.PlayerSquadId == pair.Key)
                {
                    touched |= selected.Contains(a); first ??= a;
                    stance &= a.SquadStance == first.SquadStance;
                    position &= a.SquadPositionMode == first.SquadPositionMode && a.SquadProtectTargetId == first.SquadProtectTargetId &&
                        (a.SquadPositionMode != SquadPositionMode.Protect || a.SquadHomeX == first.SquadHomeX && a.SquadHomeZ == first.SquadHomeZ);
                    temp &= a.TempSquadStance == first.TempSquadStance && a.TempSquadStanceExpiryTick == first.TempSquadStanceExpiryTick;
                }
            if (!touched || first == null) continue;
            var store = pair.Value.Standing;
            if (stance) store.Stance = first.SquadStance;
            if (position) { store.PositionMode = first.SquadPositionMode; store.HomeX = first.SquadHomeX; store.HomeZ = first.SquadHomeZ; pair.Value.ProtectTarget = first.SquadProtectTargetId; }
            if (temp) { store.TempStance = first.TempSquadStance; store.TempStanceExpiryTick = first.TempSquadStanceExpiryTick; }
        }
    }
    private static void CopyStanding(SquadCommandState from, SquadCommandState to)
    {
        to.Stance = from.Stance; to.PositionMode = from.PositionMode; to.HomeX = from.HomeX; to.HomeZ = from.HomeZ; to.TempStance = from.TempStance; to.TempStanceExpiryTick = from.TempStanceExpiryTick;
    }
    private static void CopyAgentStanding(AIAgentState a, SquadCommandState to)
    {
        to.Stance = a.SquadStance; to.PositionMode = a.SquadPositionMode; to.HomeX = a.SquadHomeX; to.HomeZ = a.SquadHomeZ; to.TempStance = a.TempSquadStance; to.TempStanceExpiryTick = a.TempSquadStanceExpiryTick;
    }
    public void WriteState(BinaryWriter writer)
    {
        // The layout is a header, then one fixed record per group, then an optional tagged
        // commander block per automated group, all in ascending id order.
        writer.Write(Revision); writer.Write(_nextAuto); writer.Write(_groups.Count);
        foreach (var pair in _groups)
        {
            var g = pair.Value;
            writer.Write(pair.Key); writer.Write(g.View.Manual); writer.Write((byte)g.View.Family); writer.Write((byte)g.View.Role);
            writer.Write(g.Arena); writer.Write(g.Battle); writer.Write((byte)g.Standing.Stance); writer.Write((byte)g.Standing.PositionMode);
            writer.Write(g.Standing.HomeX); writer.Write(g.Standing.HomeZ); writer.Write((byte)g.Standing.TempStance); writer.Write(g.Standing.TempStanceExpiryTick); writer.Write(g.ProtectTarget);
        }
        foreach (var pair in _groups)
            if (pair.Value.View.Automation is { } o)
            {
                writer.Write("squad-commander-v1"); writer.Write(pair.Key); writer.Write(o.CommanderId); writer.Write(o.Epoch);
                writer.Write(o.Automatic); writer.Write(o.PauseUntilTick); writer.Write(o.ArenaIndex); writer.Write(o.CenterX); writer.Write(o.CenterZ);
                writer.Write(o.CenterPinned); writer.Write(o.PlayerOrderPending); writer.Write((byte)o.Activity); writer.Write(o.LastDecisionTick);
                writer.Write(pair.Value.ManualUntilTick);
            }
    }
    /// <summary>
    /// Lists only live, spawned units owned by ownerId whose squad still exists. The role is
    /// recomputed for each unit. A unit with no tactical order is reported as Running when it has a
    /// target, and otherwise with its standing-order status.
    /// </summary>
    public PlayerSquadView Capture(BrileTec.Simulation.Core.SimulationContext sim, int ownerId, int tick)
    {
        var units = new List<SquadUnitView>();
        foreach (var a in _members) if (a.IsAlive && a.IsSpawned && a.OwnerPlayerId == ownerId && _groups.TryGetValue(a.PlayerSquadId, out _))
        { sim.GameData.Creatures.TryGetValue(a.CreatureTemplateId, out var d); var role = SquadRoleClassifier.Classify(d, sim.GameData.Skills, a.EquippedWeaponType); units.Add(new(a.EntityId, a.PlayerSquadId, a.BattleId, d?.Class ?? CreatureClass.Humanoid, role, a.X, a.Z, a.Radius, a.Vitals.Health, a.Vitals.MaxHealth, a.SquadStance, a.SquadPositionMode, a.TempSquadStance, a.TempSquadStanceExpiryTick, a.SquadRegroupExpiryTick, a.TacticalOrderRevision, a.SquadProtectTargetId, a.TacticalOrder?.Order.Kind, a.TacticalOrder is { } o ? o.Status : a.State.TargetEntityId > 0 ? TacticalOrderStatus.Running : a.StandingOrderStatus, a.SquadHomeX, a.SquadHomeZ)); }
        return new PlayerSquadView(ownerId, tick, Revision, Array.AsReadOnly(_groups.Values.Select(g => g.View).ToArray()), units.AsReadOnly(), Array.AsReadOnly(_receipts.ToArray()));
    }
}
