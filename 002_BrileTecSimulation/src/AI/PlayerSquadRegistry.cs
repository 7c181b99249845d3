/*
 * Groups a player's living summoned, companion and battle units into squads and runs each squad's
 * commander automation. Maintain must run first: it rebuilds the member list that every later call
 * reads, files units into automatic groups, gives out formation slots, and updates each group's
 * organization record, its commander and the army commander. Player commands and queued AI
 * decisions check the automation epoch and revision numbers they carry against this state, and
 * nearly every change raises those counters so that older input is refused. Permanent groups and
 * their organization data can be captured as a snapshot, restored, and written to a binary stream.
 */
using System.Numerics;
using System.IO;
using BrileTec.Shared.AI;
using BrileTec.Shared.Commands;
using BrileTec.Simulation.Core;

namespace BrileTec.Simulation.AI;

/// <summary>
/// Groups are keyed by id in a sorted dictionary, so every walk over them runs in ascending id
/// order. Serialization, automatic reuse and the army tie-breaks all depend on that order. _members
/// is rebuilt by each Maintain call and kept sorted by EntityId.
/// </summary>
public sealed class PlayerSquadRegistry { private readonly SortedDictionary<int, Group> _groups = new();
 /// <summary>
 /// _empty collects the ids of groups to drop, because a group cannot be removed while _groups is
 /// being enumerated. _occupied is one scratch set, cleared and reused for each group's slot
 /// assignment.
 /// </summary>
 private readonly List<AIAgentState> _members = new(); private readonly List<int> _empty = new(); private readonly HashSet<int> _occupied = new();
 /// <summary>
 /// _receipts holds at most 128 command receipts. Automatic group ids count up from 10, and
 /// RestoreOrganization moves the counter past every restored id. _nextOrganization numbers the
 /// "group:N" organization keys.
 /// </summary>
 private readonly Queue<SquadCommandReceipt> _receipts = new(); private int _nextAuto = 10; private ArmyOrganization _army = new(1, 1, "", 0, false); private int _nextOrganization = 1;
 /// <summary>
 /// _previousMembers records each unit's group and member key as of the last Maintain, so units
 /// that have since died can be counted as casualties. _armyLeaderId is the entity that last led
 /// the army, and a change to it raises the army epoch. _inspectedGroup chooses which group Capture
 /// reports in full.
 /// </summary>
 private readonly Dictionary<int, (int Group, string Key)> _previousMembers = new(); private int _armyLeaderId; private int _inspectedGroup;
 /// <summary>
 /// Per-group state. View is an immutable record and is replaced with `with` on every change.
 /// Standing holds the default orders a newly joined unit receives. Arena and Battle give the
 /// context that automatic grouping matches against.
 /// </summary>
 private sealed class Group { public SquadGroupView View; public SquadCommandState Standing = new(); public int ProtectTarget; public int Arena, Battle;
public SquadOrganization Organization = new(); public readonly List<AIAgentState> Members = new();
public int[] Roster = []; public string[] RosterIdentities = [];
/// <summary>
/// Roster and RosterIdentities store the member ids and keys from the last organization rewrite.
/// ManualUntilTick is 0 when no player order is being timed, -1 to wait until members reach their
/// order, or the tick at which automation takes over again. A SavedRevision of -1 means no save has
/// been confirmed. Decisions keeps at most 32 receipts.
/// </summary>
public int ManualUntilTick; public int MemoryPage; public int SavedRevision = -1; public long SavedMemoryRevision = -1; public bool SaveFailed; public readonly Queue<CommanderDecisionReceipt> Decisions = new();
/// <summary>
/// OrganizationBytes caches the JSON for the Organization instance held in SerializedOrganization.
/// A different instance means the cache is stale.
/// </summary>
public byte[]? OrganizationBytes; public SquadOrganization? SerializedOrganization; public Group(SquadGroupView view) => View = view; }
/// <summary>
/// Raising the epoch makes every decision computed under the old model configuration fail its epoch
/// check. Resetting LastDecisionTick lets the next decision without an id through at any source
/// tick. Groups without automation are skipped.
/// </summary>
public void InvalidateModelConfiguration() { foreach (var group in _groups.Values) if (group.View.Automation is { } state) { group.View = group.View with { Automation = state with { Epoch = checked(state.Epoch + 1), LastDecisionTick = 0 } }; group.Organization = group.Organization with { ModelStatus = "configuration_changed" }; } }
/// <summary>
/// This relies on enum order: any action whose value is at or above AssignCommander counts as a
/// commander action.
/// </summary>
public static bool IsCommanderAction(PlayerSquadAction action) => action >= PlayerSquadAction.AssignCommander;
/// <summary>
/// MemoryPage is handled before the member checks so it also works on groups that are empty. A
/// group with no members is Stale, unless it is permanent and the action only edits organization
/// data. If any member is dead, unspawned, owned by someone else, in another arena or in another
/// battle, the result is also Stale.
/// </summary>
public SquadCommandResult ControlCommander(SimulationContext sim, PlayerState owner, PlayerSquadCommand command)
{ if (!_groups.TryGetValue(command.GroupId, out var group)) return SquadCommandResult.InvalidSelection; if (command.Action == PlayerSquadAction.MemoryPage) { if (command.TargetId is < 0 or > 255) return SquadCommandResult.InvalidSelection; group.MemoryPage = command.TargetId; _inspectedGroup = command.GroupId; return SquadCommandResult.Accepted; } var members = _members.Where(a => a.PlayerSquadId == command.GroupId).ToArray(); bool temporary = members.Length == 0 && !(group.Organization.Permanent && command.Action is PlayerSquadAction.Permanent or PlayerSquadAction.EmpowerCommander or PlayerSquadAction.AttachToArmy or PlayerSquadAction.EmpowerArmy or PlayerSquadAction.Memory or PlayerSquadAction.MemoryPage); if (temporary || members.Any(a => !a.IsAlive || !a.IsSpawned || a.OwnerPlayerId != owner.PlayerId || a.ArenaIndex != owner.ArenaIndex || a.BattleId != command.BattleId)) return SquadCommandResult.Stale;
 // The result is Possessed when any member is under an unexpired control override held by a
 // session other than the owner's "player:" session.
 if (members.Any(a => a.ControlOverride is { ExpiresAtTick: var t } && t > sim.CurrentTick && a.ControlOverride.Value.OwnerSessionId != "player:" + owner.PlayerId)) return SquadCommandResult.Possessed;
 // leader is the member whose id matches TargetId, or null. When the group has no automation yet,
 // the default state has commander 0 and epoch 0 and is centred on the first member, or on the
 // owner when there are no members. owner.Y is used as the Z coordinate.
 var leader = members.FirstOrDefault(a => a.EntityId == command.TargetId); var state = group.View.Automation ?? new SquadAutomationView(0, 0, false, 0, owner.ArenaIndex, members.FirstOrDefault()?.X ?? owner.X, members.FirstOrDefault()?.Z ?? owner.Y, false, false, CommanderActivity.Defend, 0);
 // The client sends back the epoch it was shown, so any command issued before a later change is
 // refused. Every listed unit must belong to the group. The duration is clamped to 250–6000 ticks:
 // at tick 1000 a request for 100 gives until = 1250.
 if (command.CommanderEpoch != state.Epoch) return SquadCommandResult.Stale; if (command.UnitIds.Any(id => !members.Any(a => a.EntityId == id))) return SquadCommandResult.InvalidSelection; int until = sim.CurrentTick + Math.Clamp(command.DurationTicks, 250, 6_000);
 switch (command.Action)
 {
  // TargetId must name a member, and that member must be the only selected unit. Automatic orders
  // are cleared, automation restarts centred on the new commander, and the previous leader key is
  // kept as the succession history.
  case PlayerSquadAction.AssignCommander: if (leader is null || command.UnitIds.Length != 1 || command.UnitIds[0] != leader.EntityId) return SquadCommandResult.InvalidSelection; state = state with { CommanderId = leader.EntityId, Automatic = true, PauseUntilTick = 0, ArenaIndex = leader.ArenaIndex, CenterX = leader.X, CenterZ = leader.Z, CenterPinned = false, PlayerOrderPending = false }; ReleaseAutomaticOrders(members); group.Organization = group.Organization with { PreviousLeaderKey = group.Organization.LeaderKey, LeaderKey = MemberKey(leader), SuccessionReason = "owner_appointment", Revision = group.Organization.Revision + 1 }; break;
  // Pending player orders stay in place. Otherwise the members are freed. Turning AiEnabled off
  // records the removal in the organization.
  case PlayerSquadAction.RemoveCommander: if (!state.PlayerOrderPending) ReleaseAutomaticOrders(members); state = state with { CommanderId = 0, Automatic = false, PauseUntilTick = 0 }; group.Organization = group.Organization with { AiEnabled = false }; break;
  case PlayerSquadAction.AssignDeputy: if (leader is null) return SquadCommandResult.InvalidSelection; group.Organization = group.Organization with { DeputyKey = MemberKey(leader), Revision = group.Organization.Revision + 1 }; break;
  // Param must be 0 or 1. Making a group permanent fails once 32 groups are already permanent.
  // Groups that are already permanent, and requests to clear the flag, are not limited.
  case PlayerSquadAction.Permanent: if (command.Param > 1 || command.Param == 1 && !group.Organization.Permanent && _groups.Values.Count(g => g.Organization.Permanent) >= 32) return SquadCommandResult.InvalidSelection; group.Organization = group.Organization with { Permanent = command.Param == 1, Revision = group.Organization.Revision + 1 }; break;
  case PlayerSquadAction.EmpowerCommander: if (command.Param > 1) return SquadCommandResult.InvalidSelection; group.Organization = group.Organization with { AiEnabled = command.Param == 1, Revision = group.Organization.Revision + 1 }; break;
  // Only a group that has a commander and is attached to the army can be named army deputy. Every
  // army change raises the army epoch, so decisions carrying the old ArmyEpoch are refused.
  case PlayerSquadAction.AssignArmyDeputy: if (state.CommanderId == 0 || !group.Organization.Attached) return SquadCommandResult.Unavailable; _army = _army with { DeputyGroupKey = group.Organization.Key, Epoch = checked(_army.Epoch + 1) }; break;
  // Naming the army commander also attaches the group. MaintainArmy keeps this choice for as long
  // as the group stays attached and has a commander.
  case PlayerSquadAction.AssignArmyCommander: if (state.CommanderId == 0) return SquadCommandResult.Unavailable; group.Organization = group.Organization with { Attached = true }; _army = _army with { CommanderGroupKey = group.Organization.Key, Epoch = checked(_army.Epoch + 1) }; break;
  case PlayerSquadAction.AttachToArmy: if (command.Param > 1) return SquadCommandResult.InvalidSelection; group.Organization = group.Organization with { Attached = command.Param == 1, Revision = group.Organization.Revision + 1 }; _army = _army with { Epoch = checked(_army.Epoch + 1) }; break;
  case PlayerSquadAction.EmpowerArmy: if (command.Param > 1) return SquadCommandResult.InvalidSelection; _army = _army with { AiEnabled = command.Param == 1, Epoch = checked(_army.Epoch + 1) }; break;
  case PlayerSquadAction.MemoryPage: if (command.TargetId is < 0 or > 255) return SquadCommandResult.InvalidSelection; group.MemoryPage = command.TargetId; return SquadCommandResult.Accepted;
  case PlayerSquadAction.Memory:
      if (command.MemoryRequest is not { } request) return SquadCommandResult.InvalidSelection;
      // The fingerprint is the SHA-256 of the JSON request plus the target id. Resending an
      // operation id with the same content returns Accepted and does not apply it again. The same
      // id with different content is refused.
      string fingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(request) + "|" + command.TargetId)));
      var existing = group.Organization.MemoryOperations.FirstOrDefault(o => o.Id == request.OperationId);
      if (existing is not null) return existing.Fingerprint == fingerprint ? SquadCommandResult.Accepted : SquadCommandResult.InvalidSelection;
      // When the request is a Transfer and TargetId names a group, notes move between the two
      // groups' documents. Any other request edits this group's notes. A fixed UnixEpoch timestamp
      // keeps the result independent of wall-clock time.
      var applied = request.Operation == GameAgent.Abstractions.AgentMemoryOperation.Transfer && _groups.TryGetValue(command.TargetId, out var source)
          ? GameAgent.Abstractions.AgentMemoryTransfer.Apply(group.Organization.Notes, source.Organization.Notes, group.Organization.Key, request, DateTimeOffset.UnixEpoch)
          : GameAgent.Abstractions.AgentMemoryOperations.Apply(group.Organization.Notes, request, group.Organization.Key, DateTimeOffset.UnixEpoch, true);
      // A "stale_revision" receipt becomes Stale so the client knows to refresh. Every other
      // refusal is InvalidSelection.
      if (!applied.Receipt.Accepted) return applied.Receipt.Status == "stale_revision" ? SquadCommandResult.Stale : SquadCommandResult.InvalidSelection;
      // For a transfer, the resulting document is written to the group named by TargetId, not to
      // the group that issued the command.
      var target = request.Operation == GameAgent.Abstractions.AgentMemoryOperation.Transfer ? _groups[command.TargetId] : group;
      target.Organization = target.Organization with { Notes = applied.Document, Revision = target.Organization.Revision + 1 };
      // Only the newest 64 operation ids are kept for duplicate checks. An id resent after 64
      // newer operations is applied again.
      group.Organization = group.Organization with { MemoryOperations = group.Organization.MemoryOperations.Append(new(request.OperationId, fingerprint)).TakeLast(64).ToArray(), Revision = group.Organization.Revision + 1 };
      RecordDecision(group, new("memory:" + request.OperationId, "applied", sim.CurrentTick, state.Epoch, applied.Receipt.Status));
      break;
  // Turning automation on always clears member orders. Turning it off clears them only if no
  // player order is pending, and in that case the pending flag is kept. For example, Param 0 with
  // a pending order leaves the units on the player's order.
  case PlayerSquadAction.Automatic: if (command.Param > 1) return SquadCommandResult.InvalidSelection; if (command.Param == 1 || !state.PlayerOrderPending) ReleaseAutomaticOrders(members); state = state with { Automatic = command.Param == 1, PauseUntilTick = 0, PlayerOrderPending = command.Param == 0 && state.PlayerOrderPending }; break;
  case PlayerSquadAction.PauseCommander:
      if (!state.Automatic) return SquadCommandResult.Unavailable;
      // A second pause extends the current one but never past 6000 ticks from now. At tick 1000,
      // with a pause until 5000 and a request for 3000, until = min(7000, 8000) = 7000.
      if (state.PauseUntilTick > sim.CurrentTick) until = Math.Min(sim.CurrentTick + 6_000, state.PauseUntilTick + Math.Clamp(command.DurationTicks, 250, 6_000));
      // The current order is saved only if the unit is not already in a regroup window, so a
      // repeated pause does not overwrite it with the hold order. Each unit is then ordered to
      // move to its own position and turns defensive until the pause ends.
      foreach (var member in members) { if (member.SquadRegroupExpiryTick <= sim.CurrentTick) member.SuspendedSquadOrder = member.TacticalOrder; member.SquadRegroupExpiryTick = until; member.TacticalOrder = new(new(member.BattleId, command.Revision, TacticalOrderKind.Move, member.X, member.Z, 0, ArmyStrategy.Balanced), owner.PlayerId, new(member.X, member.Z)); member.TempSquadStance = SquadStance.Defensive; member.TempSquadStanceExpiryTick = until; }
      state = state with { PauseUntilTick = until }; break;
  case PlayerSquadAction.ResumeCommander: state = state with { Automatic = true, PauseUntilTick = 0, PlayerOrderPending = false }; ReleaseAutomaticOrders(members); break;
  // A center outside the arena or on unwalkable ground returns Destination. Param 1 pins the
  // center, and TryApplyCommanderDecision then ignores the position a decision proposes.
  case PlayerSquadAction.CommanderCenter: if (command.Param > 1 || !ValidCenter(sim, state.ArenaIndex, command.X, command.Z)) return SquadCommandResult.Destination; state = state with { CenterX = command.X, CenterZ = command.Z, CenterPinned = command.Param == 1 }; break;
  default: return SquadCommandResult.InvalidSelection;
 }
 // Every action that gets here raises the organization revision and the automation epoch and
 // clears LastDecisionTick. Any decision still in flight from the old epoch will be refused.
 group.Organization = group.Organization with { Revision = checked(group.Organization.Revision + 1) }; group.View = group.View with { Automation = state with { Epoch = checked(state.Epoch + 1), LastDecisionTick = 0 } }; return SquadCommandResult.Accepted;
}
/// <summary>
/// Clears every order, saved order, regroup and stance timer and control override, and sets the
/// units back to following the owner.
/// </summary>
private static void ReleaseAutomaticOrders(IEnumerable<AIAgentState> members)
 { foreach (var member in members) { member.TacticalOrder = null; member.SuspendedSquadOrder = null; member.SquadRegroupExpiryTick = 0; member.TempSquadStanceExpiryTick = 0; member.ControlOverride = null; member.SquadPositionMode = SquadPositionMode.FollowOwner; } }
/// <summary>
/// Marks each affected group as having a pending player order and raises its epoch so AI decisions
/// are refused. If a pending order has no deadline (0) and a new timed order comes in, the group
/// keeps having no deadline. In every other case ManualUntilTick takes the new value. Groups
/// without automation are not changed.
/// </summary>
public void NotePlayerOrder(IEnumerable<AIAgentState> selected, int untilTick = 0)
{ foreach (int id in selected.Select(a => a.PlayerSquadId).Distinct()) if (_groups.TryGetValue(id, out var group) && group.View.Automation is { } state) { if (!state.PlayerOrderPending || group.ManualUntilTick != 0 || untilTick <= 0) group.ManualUntilTick = untilTick; group.View = group.View with { Automation = state with { Epoch = checked(state.Epoch + 1), PlayerOrderPending = true, PauseUntilTick = 0 } }; } }
/// <summary>
/// A pause that has expired is cleared. With a positive deadline, automation comes back only after
/// the deadline and after every member's stance and regroup timers have run out. With -1, it comes
/// back once every member has no order or is holding with a reason, and those orders are then
/// cleared. The epoch rises in either case.
/// </summary>
private void MaintainCommander(Group group, SimulationContext sim)
{ if (group.View.Automation is not { } state) return; if (state.PauseUntilTick > 0 && state.PauseUntilTick <= sim.CurrentTick) state = state with { PauseUntilTick = 0 }; var members = _members.Where(a => a.PlayerSquadId == group.View.Id).ToArray(); bool returnDue = group.ManualUntilTick > 0 && group.ManualUntilTick <= sim.CurrentTick && members.All(a => a.TempSquadStanceExpiryTick <= sim.CurrentTick && a.SquadRegroupExpiryTick <= sim.CurrentTick); bool successorReached = group.ManualUntilTick == -1 && members.All(a => a.TacticalOrder is null or { Status: TacticalOrderStatus.Holding, Reason.Length: > 0 }); if (state.PlayerOrderPending && (returnDue || successorReached)) { if (successorReached) foreach (var member in members) member.TacticalOrder = null; state = state with { PlayerOrderPending = false, Epoch = checked(state.Epoch + 1) }; } group.View = group.View with { Automation = state }; }
/// <summary>
/// Records a "queued" receipt only if the id is 1–128 characters long and the commander and epoch
/// still match the current automation.
/// </summary>
public void QueueDecision(Simulation.Input.CommanderDecisionInputCommand command) { if (_groups.TryGetValue(command.GroupId, out var group) && command.DecisionId is { Length: > 0 and <= 128 } && group.View.Automation is { } state && state.CommanderId == command.CommanderId && state.Epoch == command.Epoch) RecordDecision(group, new(command.DecisionId, "queued", command.Tick, command.Epoch, "")); }
/// <summary>
/// A non-empty id whose receipt already has a final status is refused as a duplicate. Empty ids are
/// not checked for duplicates and get no receipt. A failed decision is marked "expired" if its
/// source tick is more than 1500 ticks old, and "rejected" otherwise.
/// </summary>
public bool ApplyCommanderDecision(SimulationContext sim, Simulation.Input.CommanderDecisionInputCommand command)
{ if (!_groups.TryGetValue(command.GroupId, out var group) || command.DecisionId is null or { Length: > 128 }) return false; if (command.DecisionId.Length > 0 && group.Decisions.Any(r => r.Id == command.DecisionId && r.Status != "queued")) return false; bool applied = TryApplyCommanderDecision(sim, command); if (command.DecisionId.Length > 0) RecordDecision(group, new(command.DecisionId, applied ? "applied" : sim.CurrentTick - command.SourceTick > 1500 ? "expired" : "rejected", sim.CurrentTick, command.Epoch, applied ? "" : "authority_or_context_changed")); return applied; }
/// <summary>
/// Every guard must pass. Automation must be on, with no pending player order and no active pause.
/// Commander and epoch must match and the commander must be nonzero. A decision without an id must
/// be newer than the last one. The source tick must be no later than now and at most 1500 ticks
/// old. Revisions sent as 0 or more must match. Aggression must be in 0–1 and RetreatHealthRatio in
/// 0.15–0.7. The leader must be alive and eligible, with matching owner, group, arena, agent key
/// and conversation generation.
/// </summary>
private bool TryApplyCommanderDecision(SimulationContext sim, Simulation.Input.CommanderDecisionInputCommand command)
{ SquadAutomationView? state = default; if (!_groups.TryGetValue(command.GroupId, out var group) || (state = group.View.Automation) is not { Automatic: true, PlayerOrderPending: false } || state.PauseUntilTick > sim.CurrentTick || state.CommanderId != command.CommanderId || state.CommanderId == 0 || state.Epoch != command.Epoch || command.DecisionId.Length == 0 && command.SourceTick <= state.LastDecisionTick || command.SourceTick > sim.CurrentTick || sim.CurrentTick - command.SourceTick > 1_500 || !Enum.IsDefined(command.Activity) || command.OrganizationRevision >= 0 && command.OrganizationRevision != group.Organization.Revision || command.MemoryGeneration >= 0 && command.MemoryGeneration != group.Organization.Notes.Generation || command.ArmyEpoch >= 0 && command.ArmyEpoch != _army.Epoch || command.Reason.Length > 200 || command.ModelStatus.Length > 64 || !float.IsFinite(command.Aggression) || command.Aggression is < 0 or > 1 || !float.IsFinite(command.RetreatHealthRatio) || command.RetreatHealthRatio is < 0.15f or > 0.7f || sim.GetAgentIfExists(state.CommanderId) is not { IsAlive: true, IsSpawned: true } leader || leader.OwnerPlayerId != command.OwnerId || leader.PlayerSquadId != command.GroupId || !Eligible(leader, sim.CurrentTick) || leader.ArenaIndex != state.ArenaIndex || leader.AgentKey != command.AgentKey || leader.ConversationGeneration != command.Generation) return false; float x = state.CenterPinned ? state.CenterX : command.X; float z = state.CenterPinned ? state.CenterZ : command.Z; if (!ValidCenter(sim, state.ArenaIndex, x, z)) return false; bool instructed = false; foreach (var member in _members.Where(a => a.PlayerSquadId == command.GroupId && a.ArenaIndex == state.ArenaIndex && a.OwnerPlayerId == command.OwnerId && a.IsAlive && a.IsSpawned && a.BattleId == leader.BattleId))
 { if (member.TacticalOrder is not null || member.ControlOverride is { ExpiresAtTick: var unavailable } && unavailable > sim.CurrentTick) continue; member.SquadHomeX = x; member.SquadHomeZ = z; member.SquadPositionMode = SquadPositionMode.GuardHome; member.TempSquadStance = command.Activity is CommanderActivity.Retreat or CommanderActivity.Regroup ? SquadStance.Defensive : command.Aggression < .35f ? SquadStance.Defensive : command.Aggression > .65f ? SquadStance.Aggressive : SquadStance.Balanced; member.TempSquadStanceExpiryTick = sim.CurrentTick + 150; instructed = true; }
 // The loop above skips units that have an order or an unexpired override. Retreat and Regroup
 // make units defensive; otherwise aggression below 0.35 makes them defensive, above 0.65
 // aggressive, and anything else balanced, for 150 ticks. If no unit got an instruction, nothing
 // changes. The revision rises only for a decision with a reason, or for a non-routine model
 // status that changes something, so repeated identical decisions leave OrganizationRevision
 // checks valid.
 if (!instructed) return false; bool revised = command.Reason.Length > 0 || command.ModelStatus is not ("deterministic" or "not_enabled" or "not_requested") && (group.Organization.ModelStatus != command.ModelStatus || state.Activity != command.Activity || group.Organization.Strategy.Aggression != command.Aggression || group.Organization.Strategy.RetreatHealthRatio != command.RetreatHealthRatio); group.Organization = group.Organization with { Revision = revised ? checked(group.Organization.Revision + 1) : group.Organization.Revision, ModelStatus = command.ModelStatus, Strategy = group.Organization.Strategy with { Aggression = command.Aggression, RetreatHealthRatio = command.RetreatHealthRatio } };
 if (command.Reason.Length > 0)
 {
  // The reason is saved as the "latest-decision" note and carries the current notes revision as
  // the expected revision. If the memory layer refuses it, the notes stay as they were but the
  // decision still applies.
  var proposed = GameAgent.Abstractions.AgentMemoryOperations.Apply(group.Organization.Notes, new(command.DecisionId, GameAgent.Abstractions.AgentMemoryOperation.Remember, group.Organization.Notes.Revision, GameAgent.Abstractions.AgentMemoryCategory.Decision, "latest-decision", command.Reason), group.Organization.Key, DateTimeOffset.UnixEpoch, false);
  if (proposed.Receipt.Accepted) group.Organization = group.Organization with { Notes = proposed.Document };
 }
 // Storing SourceTick as LastDecisionTick means a later decision without an id is refused unless
 // its source tick is newer.
 group.View = group.View with { Automation = state with { CenterX = x, CenterZ = z, Activity = command.Activity, LastDecisionTick = command.SourceTick } }; return true;
}
/// <summary>
/// A center is valid only if both coordinates are finite, it lies in the given arena when arenas
/// are split, and the arena's grid marks it walkable. With no grid the result is false.
/// </summary>
internal static bool ValidCenter(SimulationContext sim, int arena, float x, float z) => float.IsFinite(x) && float.IsFinite(z) && (sim.MultiArena is null || sim.MultiArena.GetArenaIndex(x, z) == arena) && (sim.MultiArena is null ? sim.NavigationGrid : sim.GetGridForArena(arena))?.IsWalkable(x, z) == true;
public int Revision { get; private set; }
/// <summary>
/// Revision only ever increases. The receipt queue drops its oldest entries to stay at 128.
/// </summary>
public void Receipt(int revision, SquadCommandResult result, int count)
{ Revision = Math.Max(Revision, revision); _receipts.Enqueue(new(revision, result, count)); while (_receipts.Count > 128) _receipts.Dequeue(); }
/// <summary>
/// Runs once per update for one owner. It rebuilds the members, assigns groups, gives out slots and
/// spacing, maintains each group's organization and commander, removes groups left empty, and
/// finally updates the army.
/// </summary>
public void Maintain(SimulationContext sim, PlayerState owner, IReadOnlyList<AIAgentState> agents)
{ _members.Clear();
 // Only living, spawned units owned by this player that are summoned, companions or battle units
 // are counted. Sorting by EntityId keeps slot assignment and roster comparison stable between
 // calls.
 foreach (var a in agents) if (a.OwnerPlayerId == owner.PlayerId && a.IsAlive && a.IsSpawned && (a.IsSummonedUnit || a.IsCompanion || a.IsBattleUnit)) _members.Add(a); _members.Sort((a, b) => a.EntityId.CompareTo(b.EntityId));
 // Once an owner identity is bound, a companion that is not summoned and whose key is missing or
 // starts with "commander:" is given a key built from that identity. A unit with no creature
 // definition is treated as the Beast class.
 foreach (var a in _members) { if (a.IsCompanion && !a.IsSummonedUnit && _army.OwnerIdentity.Length > 0 && (a.AgentKey is null || a.AgentKey.StartsWith("commander:", StringComparison.Ordinal))) a.AgentKey = "companion:" + _army.OwnerIdentity; var definition = sim.GameData.Creatures.GetValueOrDefault(a.CreatureTemplateId); var family = definition?.Class ?? Shared.GameData.CreatureClass.Beast; var role = SquadRoleClassifier.Classify(definition, sim.GameData.Skills, a.EquippedWeaponType);
  // A unit is regrouped when this owner has never registered it, when it has no group or its group
  // is gone, or when its automatic group no longer matches its arena, battle, role or family.
  // Manual groups keep their units whatever changes. Reuse first tries a permanent group in the
  // same arena and battle that lists the unit's stable key, then the lowest-id automatic
  // non-permanent group that matches.
  if (a.SquadRegistryOwnerId != owner.PlayerId || a.PlayerSquadId == 0 || !_groups.TryGetValue(a.PlayerSquadId, out var current) ||
      (!current.View.Manual && (current.Arena != a.ArenaIndex || current.Battle != a.BattleId || current.View.Role != role || current.View.Family != family))) { Group? reused = null; if (!a.IsSummonedUnit && a.AgentKey is { Length: > 0 } stableKey) reused = _groups.Values.FirstOrDefault(g => g.Organization.Permanent && g.Organization.Members.Contains(stableKey, StringComparer.Ordinal) && g.Arena == a.ArenaIndex && g.Battle == a.BattleId); foreach (var group in _groups.Values) if (reused is null && !group.View.Manual && !group.Organization.Permanent && group.View.Family == family && group.View.Role == role && group.Arena == a.ArenaIndex && group.Battle == a.BattleId) { reused = group; break; }
   // A new automatic group takes the next id and copies the owner's squad-wide standing orders.
   if (reused is null) { reused = new(new(_nextAuto++, false, family, role)) { Arena = a.ArenaIndex, Battle = a.BattleId }; CopyStanding(owner.SquadOrders, reused.Standing); _groups.Add(reused.View.Id, reused); }
   // Slot -1 makes the slot loop below assign the unit a free slot.
   a.PlayerSquadId = reused.View.Id; a.SquadFormationSlot = -1;
   // The group's standing orders are applied only the first time this owner registers the unit. In
   // Hold mode the unit's home is set to where it stands.
   if (a.SquadRegistryOwnerId != owner.PlayerId) { reused.Standing.ApplyTo(a); a.SquadProtectTargetId = reused.ProtectTarget; a.SquadRegistryOwnerId = owner.PlayerId; if (a.SquadPositionMode == SquadPositionMode.Hold) { a.SquadHomeX = a.X; a.SquadHomeZ = a.Z; } }
  } }
 // Member lists are rebuilt from the sorted _members, so each group's members stay in EntityId
 // order.
 foreach (var g in _groups.Values) g.Members.Clear(); foreach (var a in _members) _groups[a.PlayerSquadId].Members.Add(a); _empty.Clear();
 // traffic is the largest member radius, and never less than 0.5. Spacing is twice that plus 0.4:
 // a largest radius of 0.8 gives a spacing of 2.0.
 foreach (var kv in _groups) { int count = 0; float traffic = .5f; foreach (var a in _members) if (a.PlayerSquadId == kv.Key) traffic = MathF.Max(traffic, a.Radius); var occupied = _occupied; occupied.Clear();
  // Units keep the slots they already hold. When two units claim the same slot, the one later in
  // EntityId order loses it.
  foreach (var a in _members) if (a.PlayerSquadId == kv.Key && a.SquadFormationSlot >= 0 && !occupied.Add(a.SquadFormationSlot)) a.SquadFormationSlot = -1;
  // Units without a slot take the lowest free number. With slots {0, 2} already taken, the next
  // unit gets 1.
  foreach (var a in _members) if (a.PlayerSquadId == kv.Key) { if (a.SquadFormationSlot < 0) { int slot = 0; while (occupied.Contains(slot)) slot++; a.SquadFormationSlot = slot; occupied.Add(slot); } count++; a.SquadFormationSpacing = traffic * 2 + 0.4f; }
  // An empty group is removed unless it is permanent. Permanent groups stay with no members so
  // their organization data can be used again.
  if (count == 0 && !kv.Value.Organization.Permanent) _empty.Add(kv.Key);
  // Organization runs first because succession there may change the commander that
  // MaintainCommander then works with.
  MaintainOrganization(kv.Value, sim); MaintainCommander(kv.Value, sim);
 }
 // Groups are removed only after the loop, because the loop enumerates _groups.
 foreach (int id in _empty) _groups.Remove(id);
 // The army is updated last, so casualty counts and the choice of commander use this update's
 // groups.
 MaintainArmy(sim);
}
/// <summary>
/// Puts the selected units into the manual group at slot. selected must not be empty. Unless
/// appending to an existing group, the group at slot is replaced. Family and role come from the
/// first unit's old group, and the previous organization is kept but with its member list cleared.
/// The automation epoch rises, standing orders are copied from the first unit, and all current
/// members are unassigned.
/// </summary>
public void Register(int slot, IReadOnlyList<AIAgentState> selected, bool append = false)
{ var s = selected[0]; var old = _groups.GetValueOrDefault(s.PlayerSquadId);
 // Appending preserves the durable identity and per-agent standing of the
 // existing selected units. Only newly added units inherit their new group.
 if (!append || !_groups.TryGetValue(slot, out var existing)) { var previous = _groups.GetValueOrDefault(slot); Group reset = new(new(slot, true, old?.View.Family ?? Shared.GameData.CreatureClass.Beast, old?.View.Role ?? SquadCombatRole.Ranged)) { Arena = s.ArenaIndex, Battle = s.BattleId, Organization = previous is null ? new() : previous.Organization with { Members = Array.Empty<string>(), Revision = previous.Organization.Revision + 1 } }; existing = reset; if (previous?.View.Automation is { } priorAutomation) existing.View = existing.View with { Automation = priorAutomation with { Epoch = priorAutomation.Epoch + 1, LastDecisionTick = 0 } }; CopyAgentStanding(s, existing.Standing); existing.ProtectTarget = s.SquadProtectTargetId; foreach (var a in _members) if (a.PlayerSquadId == slot) { a.PlayerSquadId = 0; a.SquadFormationSlot = -1; } _groups[slot] = existing; }
 // Units moving in from another group are removed from the old group's organization and lose their
 // slot. Units already in the group keep their slot.
 foreach (var a in selected) { if (a.PlayerSquadId != slot) { ForgetMember(a); a.SquadFormationSlot = -1; } a.PlayerSquadId = slot; } }
/// <summary>
/// Units set to group 0 are put back into an automatic group on the next Maintain.
/// </summary>
public void Release(IReadOnlyList<AIAgentState> selected)
 { foreach (var a in selected) { ForgetMember(a); a.PlayerSquadId = 0; } }
/// <summary>
/// Removes the unit's member key from its group and clears the deputy if the unit was the deputy.
/// The leader key is left unchanged.
/// </summary>
private void ForgetMember(AIAgentState actor)
 { if (_groups.TryGetValue(actor.PlayerSquadId, out var group))
  group.Organization = group.Organization with { Members = group.Organization.Members.Where(k => k != MemberKey(actor)).ToArray(), DeputyKey = group.Organization.DeputyKey == MemberKey(actor) ? "" : group.Organization.DeputyKey, Revision = group.Organization.Revision + 1 }; }
 /// <summary>
 /// For each group that has at least one selected member, copies each standing field into the group
 /// only when every member agrees on it. If two members' stances differ, the group's stance is left
 /// as it was, but the position fields can still be updated.
 /// </summary>
 public void RememberStanding(IReadOnlyList<AIAgentState> selected)
 { foreach (var entry in _groups)
  { AIAgentState? reference = null; bool selectedAny = false; bool stanceShared = true, positionShared = true, tempShared = true;
    foreach (var a in _members) if (a.PlayerSquadId == entry.Key)
    { selectedAny |= selected.Contains(a); reference ??= a; stanceShared &= a.SquadStance == reference.SquadStance;
      // Home coordinates have to match only in GuardHome mode. In other modes the home position is
      // ignored.
      positionShared &= a.SquadPositionMode == reference.SquadPositionMode && a.SquadProtectTargetId == reference.SquadProtectTargetId && (a.SquadPositionMode != SquadPositionMode.GuardHome || (a.SquadHomeX == reference.SquadHomeX && a.SquadHomeZ == reference.SquadHomeZ));
      tempShared &= a.TempSquadStance == reference.TempSquadStance && a.TempSquadStanceExpiryTick == reference.TempSquadStanceExpiryTick; }
    // Groups with no selected members, or with no members, keep their standing orders unchanged.
    if (!selectedAny || reference is null) continue;
    var standing = entry.Value.Standing;
    if (stanceShared) standing.Stance = reference.SquadStance;
    if (positionShared) { standing.PositionMode = reference.SquadPositionMode; standing.HomeX = reference.SquadHomeX; standing.HomeZ = reference.SquadHomeZ; entry.Value.ProtectTarget = reference.SquadProtectTargetId; }
    if (tempShared) { standing.TempStance = reference.TempSquadStance; standing.TempStanceExpiryTick = reference.TempSquadStanceExpiryTick; }
  }
 }
private static void CopyStanding(SquadCommandState from, SquadCommandState to) { to.Stance = from.Stance; to.PositionMode = from.PositionMode; to.HomeX = from.HomeX; to.HomeZ = from.HomeZ; to.TempStance = from.TempStance; to.TempStanceExpiryTick = from.TempStanceExpiryTick; }
/// <summary>
/// Does not copy the protect target. Register sets ProtectTarget separately.
/// </summary>
private static void CopyAgentStanding(AIAgentState a, SquadCommandState to) { to.Stance = a.SquadStance; to.PositionMode = a.SquadPositionMode; to.HomeX = a.SquadHomeX; to.HomeZ = a.SquadHomeZ; to.TempStance = a.TempSquadStance; to.TempStanceExpiryTick = a.TempSquadStanceExpiryTick; }
 /// <summary>
 /// Fields are written in a fixed order that a reader has to follow exactly. Groups come out in
 /// ascending id order. No count is written before the commander blocks; each one starts with its
 /// own literal tag.
 /// </summary>
 public void WriteState(BinaryWriter writer)
 { writer.Write(Revision); writer.Write(_nextAuto); writer.Write(_groups.Count); foreach (var pair in _groups) { var g = pair.Value; writer.Write(pair.Key); writer.Write(g.View.Manual); writer.Write((byte)g.View.Family); writer.Write((byte)g.View.Role); writer.Write(g.Arena); writer.Write(g.Battle); writer.Write((byte)g.Standing.Stance); writer.Write((byte)g.Standing.PositionMode); writer.Write(g.Standing.HomeX); writer.Write(g.Standing.HomeZ); writer.Write((byte)g.Standing.TempStance); writer.Write(g.Standing.TempStanceExpiryTick); writer.Write(g.ProtectTarget); }
  writer.Write("army-organization-v1"); writer.Write(_nextOrganization); writer.Write(_army.DeputyGroupKey); writer.Write(_army.OwnerIdentity); writer.Write(_army.CommanderGroupKey); writer.Write(_army.Epoch); writer.Write(_army.AiEnabled);
  // The JSON is rebuilt only when Organization is a new instance. Every change in this class
  // replaces the record with `with`, so an unchanged reference means the cached bytes are still
  // current. Each block is written with its length first.
  foreach (var group in _groups.Values) { if (!ReferenceEquals(group.SerializedOrganization, group.Organization)) { group.OrganizationBytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(group.Organization); group.SerializedOrganization = group.Organization; } writer.Write(group.OrganizationBytes!.Length); writer.Write(group.OrganizationBytes); }
  foreach (var group in _groups.Values) if (group.View.Automation is { } commander) { writer.Write("squad-commander-v1"); writer.Write(group.View.Id); writer.Write(commander.CommanderId); writer.Write(commander.Epoch); writer.Write(commander.Automatic); writer.Write(commander.PauseUntilTick); writer.Write(commander.ArenaIndex); writer.Write(commander.CenterX); writer.Write(commander.CenterZ); writer.Write(commander.CenterPinned); writer.Write(commander.PlayerOrderPending); writer.Write((byte)commander.Activity); writer.Write(commander.LastDecisionTick); writer.Write(group.ManualUntilTick); } }
 /// <summary>
 /// Status falls back to Engaging when the unit has a target and no tactical order, and to its
 /// standing status otherwise. A unit that is defending and still approaching is shown in the
 /// Surround formation.
 /// </summary>
 public PlayerSquadView Capture(SimulationContext sim, int ownerId, int tick)
 { var units = new List<SquadUnitView>(); foreach (var a in _members) if (a.IsAlive && a.IsSpawned && a.OwnerPlayerId == ownerId && _groups.TryGetValue(a.PlayerSquadId, out var g)) { var definition = sim.GameData.Creatures.GetValueOrDefault(a.CreatureTemplateId); var role = SquadRoleClassifier.Classify(definition, sim.GameData.Skills, a.EquippedWeaponType); units.Add(new(a.EntityId, a.PlayerSquadId, a.BattleId, definition?.Class ?? Shared.GameData.CreatureClass.Beast, role, a.X, a.Z, a.Radius, a.Vitals.Health, a.Vitals.MaxHealth, a.SquadStance, a.SquadPositionMode, a.TempSquadStance, a.TempSquadStanceExpiryTick, a.SquadRegroupExpiryTick, a.TacticalOrderRevision, a.SquadProtectTargetId, a.TacticalOrder?.Order.Kind, a.TacticalOrder?.Status ?? (a.State.TargetEntityId > 0 ? TacticalOrderStatus.Engaging : a.StandingOrderStatus), a.SquadHomeX, a.SquadHomeZ) { Activity = Behaviors.AIBehaviorContext.ObservedActivity(a, tick), Formation = a.Positioning.Activity == SquadActivity.Defending && tick < a.Positioning.ApproachUntilTick ? SquadFormation.Surround : a.Positioning.Formation }); }
  // Only the inspected group is shown in full. If that group no longer exists, the group with the
  // lowest id is used.
  int inspected = _groups.ContainsKey(_inspectedGroup) ? _inspectedGroup : _groups.Keys.FirstOrDefault();
  return new(ownerId, tick, Revision, Array.AsReadOnly(_groups.Values.Select(g => CaptureGroup(g, g.View.Id == inspected)).ToArray()), units.AsReadOnly(), Array.AsReadOnly(_receipts.ToArray())) { Army = CaptureArmy() };
 }
/// <summary>
/// The identity is "character:" followed by the hex SHA-256 of the persistence key. Blank keys are
/// ignored. Binding the same identity again has no effect, and a different identity throws.
/// </summary>
public void BindOwnerIdentity(string? persistenceKey)
{ if (string.IsNullOrWhiteSpace(persistenceKey)) return; string identity = "character:" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(persistenceKey))); if (_army.OwnerIdentity.Length > 0 && _army.OwnerIdentity != identity) throw new InvalidDataException("Army belongs to a different durable owner."); _army = _army with { OwnerIdentity = identity }; }
/// <summary>
/// Non-summoned units with a key of 1–256 characters that does not start with "commander:" keep
/// that key. All other units get a "temporary:" key, which the persisted snapshot removes.
/// </summary>
private static string MemberKey(AIAgentState actor) => !actor.IsSummonedUnit && actor.AgentKey is { Length:>0 and <=256 } k && !k.StartsWith("commander:", StringComparison.Ordinal) ? k : "temporary:" + actor.EntityId;
/// <summary>
/// A unit is eligible only when it is alive, spawned, and not under an unexpired override from a
/// session other than its owner's.
/// </summary>
private static bool Eligible(AIAgentState actor, int tick) => actor.IsAlive && actor.IsSpawned && (actor.ControlOverride is not { ExpiresAtTick: var expires } || expires <= tick || actor.ControlOverride.Value.OwnerSessionId == "player:" + actor.OwnerPlayerId);
/// <summary>
/// A member with no score counts as 0.5 reliable.
/// </summary>
private static double Reliability(Group group, AIAgentState actor) => group.Organization.Scores.FirstOrDefault(s => s.Key == MemberKey(actor))?.Reliability ?? .5;
/// <summary>
/// Readiness is current health divided by max health, clamped to 0–1: 30/120 gives 0.25. Units with
/// no max health count as 0.
/// </summary>
private static float Readiness(AIAgentState actor) => actor.Vitals.MaxHealth > 0 ? Math.Clamp(actor.Vitals.Health / actor.Vitals.MaxHealth, 0, 1) : 0;
/// <summary>
/// A group without a key gets a brand-new organization with key "group:N", and the counter goes up.
/// </summary>
private void MaintainOrganization(Group group, SimulationContext sim)
{ if (group.Organization.Key.Length == 0) group.Organization = new() { Key = "group:" + _nextOrganization++ }; var members = group.Members; var o = group.Organization; List<SquadMemberScore>? scores = null; bool changed = false;
  // The check is order-sensitive, but members are sorted by EntityId, so only a real change in ids
  // or agent keys marks the membership as changed.
  bool membershipChanged = group.Roster.Length != members.Count; if (!membershipChanged) for (int memberIndex = 0; memberIndex < members.Count; memberIndex++) if (group.Roster[memberIndex] != members[memberIndex].EntityId || group.RosterIdentities[memberIndex] != members[memberIndex].AgentKey) { membershipChanged = true; break; }
 // Each order revision scores a unit once: "arrived" while Holding adds a success, and Blocked
 // adds a failure. Only the last 32 outcomes are kept.
 foreach (var a in members) if (a.TacticalOrder is { Status: TacticalOrderStatus.Holding or TacticalOrderStatus.Blocked } order) { string key = MemberKey(a); var s = o.Scores.FirstOrDefault(s => s.Key == key) ?? new(key, Array.Empty<bool>(), 0, 0, 0); if (order.Order.Revision > s.LastOrderRevision && (order.Status == TacticalOrderStatus.Blocked || (order.Status == TacticalOrderStatus.Holding && order.Reason == "arrived"))) { scores ??= o.Scores.ToList(); scores.RemoveAll(x => x.Key == key); scores.Add(s with { LastOrderRevision = order.Order.Revision, Outcomes = s.Outcomes.Append(order.Status != TacticalOrderStatus.Blocked).TakeLast(32).ToArray() }); changed = true; } }
 // The organization is rewritten when scores or membership change, or every 1500 ticks. Permanent
 // groups gather member keys over time: at most 256 distinct keys, with older ones first, then
 // sorted. Other groups list only their current members. At most 256 scores are kept.
 if (changed || membershipChanged || sim.CurrentTick - o.ScoreTick >= 1_500) { group.Organization = o with { Members = o.Permanent ? o.Members.Concat(members.Select(MemberKey)).Distinct(StringComparer.Ordinal).Take(256).OrderBy(k => k, StringComparer.Ordinal).ToArray() : members.Select(MemberKey).OrderBy(k => k, StringComparer.Ordinal).ToArray(), Scores = scores?.TakeLast(256).ToArray() ?? o.Scores, ScoreTick = sim.CurrentTick, Revision = checked(o.Revision + 1) };
   group.Roster = members.Select(m => m.EntityId).ToArray(); group.RosterIdentities = members.Select(m => m.AgentKey).ToArray(); }
  // The current commander stays leader only while it is eligible and in the automation arena.
  var state = group.View.Automation ?? new SquadAutomationView(0,0,false,0,group.Arena,members.FirstOrDefault()?.X ?? group.Standing.HomeX,members.FirstOrDefault()?.Z ?? group.Standing.HomeZ,false,false,CommanderActivity.Defend,0); var leader = members.FirstOrDefault(a => a.EntityId == state.CommanderId && Eligible(a, sim.CurrentTick) && a.ArenaIndex == state.ArenaIndex);
   // If the commander stays but its member key has changed, the leader key is updated and the
   // epoch rises so pending decisions are refused.
   if (leader is not null && group.Organization.LeaderKey != MemberKey(leader)) { group.Organization = group.Organization with { LeaderKey = MemberKey(leader), Revision = group.Organization.Revision + 1 }; state = state with { Epoch = checked(state.Epoch + 1), LastDecisionTick = 0 }; }
   // The successor must be eligible and in the group's arena and battle. Candidates are ranked as
   // follows. First, when no commander is set, the unit holding the stored leader key, which is
   // how a restored leader comes back. Then the deputy, then reliability, then readiness, and
   // finally the key in ordinal order.
   if (leader is null)
    { var successor = members.Where(a => Eligible(a, sim.CurrentTick) && a.ArenaIndex == group.Arena && a.BattleId == group.Battle).OrderByDescending(a => state.CommanderId == 0 && group.Organization.LeaderKey.Length > 0 && MemberKey(a) == group.Organization.LeaderKey).ThenByDescending(a => MemberKey(a) == group.Organization.DeputyKey).ThenByDescending(a => Reliability(group,a)).ThenByDescending(Readiness).ThenBy(MemberKey,StringComparer.Ordinal).FirstOrDefault();
      // Reason is "formed" when there was no leader, "leader_unavailable" when a leader is
      // replaced, and "no_successor" when nobody qualifies. Each change raises the epoch and adds
      // a succession receipt keyed by that epoch.
      int id = successor?.EntityId ?? 0; if (state.CommanderId != id || group.Organization.LeaderKey.Length > 0 && id == 0) { string previous = group.Organization.LeaderKey; string next = successor is null ? "" : MemberKey(successor); string reason = id == 0 ? "no_successor" : previous.Length == 0 ? "formed" : "leader_unavailable"; group.Organization = group.Organization with { PreviousLeaderKey = previous, LeaderKey = next, SuccessionReason = reason, Revision = checked(group.Organization.Revision + 1) }; state = state with { CommanderId = id, Epoch = checked(state.Epoch + 1), LastDecisionTick = 0 }; RecordDecision(group, new($"succession:{state.Epoch}", "applied", sim.CurrentTick, state.Epoch, reason)); } }
   group.View = group.View with { Automation = state };
 }
/// <summary>
/// A unit that was a member last time and is now dead counts as one casualty for its old group.
/// Units no longer known to the simulation are not counted.
/// </summary>
private void MaintainArmy(SimulationContext sim)
{ foreach (var previous in _previousMembers) if (!_members.Any(a => a.EntityId == previous.Key))
   { var actor = sim.GetAgentIfExists(previous.Key); if (actor is { IsAlive: false } && _groups.TryGetValue(previous.Value.Group, out var group)) group.Organization = group.Organization with { Casualties = group.Organization.Casualties + 1, Revision = group.Organization.Revision + 1 }; }
  _previousMembers.Clear(); foreach (var actor in _members) _previousMembers[actor.EntityId] = (actor.PlayerSquadId, MemberKey(actor));
 // The named army commander group is kept while it is attached and has a commander. Only a change
 // of commanding entity raises the army epoch.
 var commander = _groups.Values.FirstOrDefault(g => g.Organization.Key == _army.CommanderGroupKey && g.Organization.Attached && g.View.Automation?.CommanderId > 0);
 if (commander is not null) { int id = commander.View.Automation!.CommanderId; if (_armyLeaderId != id) { _army = _army with { Epoch = checked(_army.Epoch + 1) }; _armyLeaderId = id; } return; }
 // If not, the new army commander is chosen from attached groups that have commanders. The deputy
 // group comes first, then its leader's reliability, then that leader's readiness, then the leader
 // key.
 var successor = _groups.Values.Where(g => g.Organization.Attached && g.View.Automation?.CommanderId > 0).OrderByDescending(g => g.Organization.Key == _army.DeputyGroupKey).ThenByDescending(g => g.Organization.Scores.FirstOrDefault(s => s.Key == g.Organization.LeaderKey)?.Reliability ?? .5).ThenByDescending(g => { var actor = sim.GetAgentIfExists(g.View.Automation!.CommanderId); return actor is null ? 0 : Readiness(actor); }).ThenBy(g => g.Organization.LeaderKey, StringComparer.Ordinal).FirstOrDefault();
 // When no group qualifies the key becomes empty. The army epoch rises only when the commanding
 // group's key changes.
 string key = successor?.Organization.Key ?? ""; _armyLeaderId = successor?.View.Automation?.CommanderId ?? 0; if (key != _army.CommanderGroupKey) _army = _army with { CommanderGroupKey = key, Epoch = checked(_army.Epoch + 1) };
}
/// <summary>
/// Ignores units that are not current members and any non-finite or negative amounts. Totals that
/// overflow stay at float.MaxValue. The updated score moves to the end of the list, so the
/// 256-entry limit drops the scores updated longest ago.
/// </summary>
public void RecordContribution(AIAgentState actor, float damage, float healing = 0)
{ if (!_groups.TryGetValue(actor.PlayerSquadId, out var group) || !_members.Contains(actor) || !float.IsFinite(damage) || damage < 0 || !float.IsFinite(healing) || healing < 0) return; string key = MemberKey(actor); var score = group.Organization.Scores.FirstOrDefault(s => s.Key == key) ?? new(key, Array.Empty<bool>(), 0, 0, 0); var updated = score with { Damage = Math.Min(float.MaxValue, score.Damage + damage), Healing = Math.Min(float.MaxValue, score.Healing + healing) }; group.Organization = group.Organization with { Revision = group.Organization.Revision + 1, Scores = group.Organization.Scores.Where(s => s.Key != key).Append(updated).TakeLast(256).ToArray() }; }
/// <summary>
/// The army counts as "active" only when the commanding group has a nonzero commander.
/// </summary>
public ArmyCommandView CaptureArmy() { var group = _groups.Values.FirstOrDefault(g => g.Organization.Key == _army.CommanderGroupKey); int commander = group?.View.Automation?.CommanderId ?? 0; var deputy = _groups.Values.FirstOrDefault(g => g.Organization.Key == _army.DeputyGroupKey); int deputyGroup = deputy is null ? 0 : deputy.View.Id; return new(commander, group is null ? 0 : group.View.Id, _army.Epoch, _army.AiEnabled, commander > 0 ? "active" : "inactive", deputyGroup == 0 ? 0 : deputyGroup); }

/// <summary>
/// Only permanent groups are captured. Temporary keys are removed from members, scores, leader and
/// deputy. Order revisions and the score tick are reset. A pinned center replaces the home
/// position. Arrays are copied, so the snapshot shares none with live data.
/// </summary>
public ArmyOrganization CaptureOrganization() => _army with { NextIdentity = _nextOrganization, Groups = _groups.Values.Where(g => g.Organization.Permanent).Select(g => { int id = g.View.Id; bool manual = g.View.Manual; var family = g.View.Family; var role = g.View.Role; int arena = g.Arena; int battle = g.Battle; var stance = g.Standing.Stance; var position = g.Standing.PositionMode; float x = g.View.Automation?.CenterPinned == true ? g.View.Automation.CenterX : g.Standing.HomeX; float z = g.View.Automation?.CenterPinned == true ? g.View.Automation.CenterZ : g.Standing.HomeZ; return new PersistedSquadGroup(id, manual, family, role, arena, battle, stance, position, x, z, g.Organization with { Members = g.Organization.Members.Where(k => !k.StartsWith("temporary:", StringComparison.Ordinal)).ToArray(), Scores = g.Organization.Scores.Where(s => !s.Key.StartsWith("temporary:", StringComparison.Ordinal)).Select(s => s with { Outcomes = s.Outcomes.ToArray(), LastOrderRevision = 0 }).ToArray(), LeaderKey = g.Organization.LeaderKey.StartsWith("temporary:", StringComparison.Ordinal) ? "" : g.Organization.LeaderKey, DeputyKey = g.Organization.DeputyKey.StartsWith("temporary:", StringComparison.Ordinal) ? "" : g.Organization.DeputyKey, Notes = CloneNotes(g.Organization.Notes), ScoreTick = 0 }, g.View.Automation?.Automatic ?? false, g.View.Automation?.CenterPinned ?? false) { Decisions = g.Decisions.ToArray(), LeadershipEpoch = g.View.Automation?.Epoch ?? 0, Activity = g.View.Automation?.Activity ?? CommanderActivity.Defend }; }).ToArray() };

/// <summary>
/// Invalid data throws before any state is changed. After validation, every group and member is
/// replaced.
/// </summary>
public void RestoreOrganization(ArmyOrganization army)
{
    if (army is null) return;
    if (!ArmyOrganizationValidation.Valid(army)) throw new InvalidDataException("Invalid army organization.");
    // The army epoch rises so that any decision carrying the ArmyEpoch from before the restore is
    // refused.
    _groups.Clear(); _members.Clear(); _previousMembers.Clear(); _army = army with { Groups = Array.Empty<PersistedSquadGroup>(), Epoch = checked(army.Epoch + 1) }; _nextOrganization = army.NextIdentity;
    foreach (var checkpoint in army.Groups)
    {
        var g = new Group(new SquadGroupView(checkpoint.Id, checkpoint.Manual, checkpoint.Family, checkpoint.Role)) { Arena = checkpoint.Arena, Battle = checkpoint.Battle, Organization = checkpoint.Organization with { Notes = CloneNotes(checkpoint.Organization.Notes), Members = checkpoint.Organization.Members.ToArray(), Scores = checkpoint.Organization.Scores.Select(s => s with { Outcomes = s.Outcomes.ToArray() }).ToArray() } };
        g.Standing.Stance = checkpoint.Stance; g.Standing.PositionMode = checkpoint.Position; g.Standing.HomeX = checkpoint.HomeX; g.Standing.HomeZ = checkpoint.HomeZ;
        // Restored automation has commander 0, so the next Maintain picks a successor and prefers
        // the stored leader key. The epoch is set above both the saved epoch and the army epoch.
        g.View = g.View with { Automation = new SquadAutomationView(0, checked(Math.Max(checkpoint.LeadershipEpoch, _army.Epoch) + 1), checkpoint.Automatic, 0, checkpoint.Arena, checkpoint.HomeX, checkpoint.HomeZ, checkpoint.CenterPinned, false, checkpoint.Activity, 0) };
        // Decisions that were already applied came from a save, so they are marked durably
        // recorded.
        foreach (var decision in checkpoint.Decisions) g.Decisions.Enqueue(decision.Status == "applied" ? decision with { Status = "durably_recorded" } : decision);
        // Setting the saved revisions makes the group show "saved" until it is next changed.
        g.SavedRevision = checkpoint.Organization.Revision; g.SavedMemoryRevision = checkpoint.Organization.Notes.Revision;
        // Later automatic ids cannot collide with restored ones.
        _groups.Add(checkpoint.Id, g); _nextAuto = Math.Max(_nextAuto, checkpoint.Id + 1);
    }
}
/// <summary>
/// Returns a copy of the last 8 notes, or an empty document for an unknown group.
/// </summary>
public GameAgent.Abstractions.AgentMemoryDocument CaptureCommandMemory(int groupId)
    => _groups.TryGetValue(groupId, out var group) ? CloneNotes(group.Organization.Notes with { Entries = group.Organization.Notes.Entries.TakeLast(8).ToArray() }) : new(0, 0);
/// <summary>
/// Checkpoints are matched to groups by organization key. Saved revisions only ever increase, so an
/// older save finishing late cannot move the status back.
/// </summary>
public void NoteOrganizationSaved(ArmyOrganization saved)
{
    foreach (var checkpoint in saved.Groups)
    {
        var group = _groups.Values.FirstOrDefault(g => g.Organization.Key == checkpoint.Organization.Key); if (group is null) continue;
        group.SaveFailed = false;
        foreach (var receipt in checkpoint.Decisions.Where(r => r.Status == "applied"))
        {
            // A Queue cannot be edited in place, so it is rebuilt in the same order with the
            // matching receipt marked durable.
            var updated = group.Decisions.Select(r => r.Id == receipt.Id && r.Status == "applied" ? r with { Status = "durably_recorded" } : r).ToArray();
            group.Decisions.Clear(); foreach (var item in updated) group.Decisions.Enqueue(item);
        }
        group.SavedRevision = Math.Max(group.SavedRevision, checkpoint.Organization.Revision);
        group.SavedMemoryRevision = Math.Max(group.SavedMemoryRevision, checkpoint.Organization.Notes.Revision);
    }
}
/// <summary>
/// The status shows "failed" until NoteOrganizationSaved clears the flag.
/// </summary>
public void NoteOrganizationSaveFailed(ArmyOrganization saved)
{
    foreach (var checkpoint in saved.Groups)
    {
        var group = _groups.Values.FirstOrDefault(g => g.Organization.Key == checkpoint.Organization.Key);
        if (group is not null) group.SaveFailed = true;
    }
}
/// <summary>
/// Copies the entry array and each entry's evidence ids, so the copy shares no arrays with the
/// source.
/// </summary>
private static GameAgent.Abstractions.AgentMemoryDocument CloneNotes(GameAgent.Abstractions.AgentMemoryDocument notes)
    => notes with { Entries = notes.Entries.Select(e => e with { EvidenceIds = e.EvidenceIds?.ToArray() }).ToArray() };
/// <summary>
/// Gives full details but only the last 8 notes, the same set CaptureCommandMemory returns.
/// </summary>
public SquadOrganization? CaptureReasoningOrganization(int groupId)
    => _groups.TryGetValue(groupId, out var group) ? CaptureGroup(group).Organization with { Notes = CaptureCommandMemory(groupId) } : null;
/// <summary>
/// The page is clamped to the note range: with 5 notes, page 9 becomes 4.
/// </summary>
private static SquadGroupView CaptureGroup(Group group, bool details = true)
{ var o = group.Organization; int page = Math.Clamp(group.MemoryPage, 0, Math.Max(0, o.Notes.Entries.Length - 1));
    // Status is "temporary" for groups that are not permanent, "failed" after a failed save, and
    // "saved" when both saved revisions have caught up; otherwise it is "pending". Notes are
    // reversed so page 0 is the newest, and one note is shown per page. A group that is not
    // inspected shows no members, scores, notes or decisions.
    var organization = o with { MemoryOperations = Array.Empty<SquadMemoryOperation>(), DetailsIncluded = details, PersistenceStatus = !o.Permanent ? "temporary" : group.SaveFailed ? "failed" : group.SavedRevision >= o.Revision && group.SavedMemoryRevision >= o.Notes.Revision ? "saved" : "pending", MemoryPage = page, NoteCount = o.Notes.Entries.Length, ScoreCount = o.Scores.Length, MemberCount = o.Members.Length, Members = details ? o.Members.Take(32).ToArray() : Array.Empty<string>(), Scores = o.Scores.OrderByDescending(s => s.Key == o.DeputyKey).ThenByDescending(s => s.Reliability).ThenBy(s => s.Key, StringComparer.Ordinal).Take(details ? 16 : 0).Select(s => s with { Outcomes = s.Outcomes.ToArray() }).ToArray(), Notes = CloneNotes(o.Notes with { Entries = o.Notes.Entries.Reverse().Skip(page).Take(details ? 1 : 0).ToArray() }), Strategy = o.Strategy with { PreferredSkills = o.Strategy.PreferredSkills.ToArray() } };
    return group.View with { Organization = organization, Decisions = details ? group.Decisions.TakeLast(8).ToArray() : Array.Empty<CommanderDecisionReceipt>() };
}
/// <summary>
/// A final receipt replaces a queued receipt with the same id and moves to the end. Receipts that
/// are already final, and repeats of "queued", are ignored. The oldest receipts are dropped past
/// 32.
/// </summary>
private static void RecordDecision(Group group, CommanderDecisionReceipt receipt)
{ var existing = group.Decisions.FirstOrDefault(r => r.Id == receipt.Id); if (existing is not null) { if (existing.Status != "queued" || receipt.Status == "queued") return; var pending = group.Decisions.Where(r => r.Id != receipt.Id).ToArray(); group.Decisions.Clear(); foreach (var value in pending) group.Decisions.Enqueue(value); } group.Decisions.Enqueue(receipt); while (group.Decisions.Count > 32) group.Decisions.Dequeue(); }
}
