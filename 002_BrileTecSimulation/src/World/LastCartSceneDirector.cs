/*
 * Runs a scripted convoy escort scene for one player. Each tick, Update reads the durable
 * checkpoint (a bit mask, a push counter and a save-complete flag) and maps it to a stop with
 * Step. When the stop changes, it clears enemies, defense state and props, and after a death or
 * the first bind it also rebuilds the cart position and the two escort agents. Within a stop, the
 * cart rolls along the road only while the player stays close and the escorts have regrouped. Once
 * the cart arrives, the stop's beat starts, enemies spawn from the encounter plan, and a per-stop
 * completion test stages and saves the checkpoint. Event handlers for interactions and deaths, and
 * AI hooks for escorts and encounter enemies, share the same flags. Capture turns all of this into
 * a snapshot holding a marker point and a wait reason.
 */
using System.Numerics;
using CombatCore.Attacks;
using CombatCore.Status;
using BrileTec.Shared.Events;
using BrileTec.Shared.Navigation;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.AI.Behaviors;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Input;
using BrileTec.Simulation.Npcs;
using BrileTec.Simulation.Skills;
using StrideVector3 = Stride.Core.Mathematics.Vector3;

namespace BrileTec.Simulation.World;

internal sealed partial class LastCartSceneDirector : IDisposable
{
    /// <summary>
    /// Fixed entity ids. PellId is the NPC carried at the cart, spoken to at Departure and to start
    /// the link defense. NimId and ElbaId are the two escort roles, used both as keys into
    /// LastCartRoute.ActorOffset and as the snapshot's escort lookup.
    /// </summary>
    internal const int PellId = 990001, NimId = 990002, ElbaId = 990003;
    /// <summary>
    /// Interaction prop ids. The wheel stop (Wedge) and its bracket (Storage) belong to ExtraArms,
    /// Quiver belongs to FieldSupplies, and GateId is the NPC whose line gates completion.
    /// </summary>
    internal const int WedgeId = 990004, QuiverId = 990005, GateId = 990006, StorageId = 990007;
    private readonly SimulationContext _context;
    /// <summary>
    /// _actorId is the single player this scene serves; every input, event and snapshot check
    /// compares against it. _ticksPerSecond converts authored seconds to ticks, so a 2 s delay is 2
    /// * _ticksPerSecond.
    /// </summary>
    private readonly int _actorId, _ticksPerSecond;
    private readonly SkillSystem _skills;
    /// <summary>
    /// Returns (mask, push, complete). While complete is false a save is still pending: Update
    /// halts the cart, and interactions and prop checks are refused.
    /// </summary>
    private readonly Func<(int, int, bool)> _checkpoint;
    /// <summary>
    /// Asks to stage completion of the given stop. Only when it returns true does the scene call
    /// _save, so a rejected stage leaves the stop running.
    /// </summary>
    private readonly Func<int, bool> _stage;
    /// <summary>
    /// Grants the cart supplies to the player. The quiver handler rolls the inventory back if
    /// staging then fails.
    /// </summary>
    private readonly Func<PlayerState, bool> _collectQuiver;
    private readonly Action _save;
    /// <summary>
    /// _enemies holds the encounter agents spawned for the current stop, _defeated the ones whose
    /// death was seen, and _spawnedSlots the encounter-plan slot indexes already spawned.
    /// ClearEnemies empties all three together.
    /// </summary>
    private readonly HashSet<int> _enemies = [], _defeated = [], _spawnedSlots = [];
    /// <summary>
    /// Maps a spawned enemy's entity id to its plan slot, so a death can find the slot's Elite flag
    /// and a per-slot drop stream.
    /// </summary>
    private readonly Dictionary<int, int> _enemySlots = [];
    /// <summary>
    /// -1 in _activeStep means no stop is bound yet, which forces a full rebind on the next Update.
    /// _initialArrivalTick stays -1 until slot 0 spawns, and delayed slots count from it.
    /// </summary>
    private int _activeStep = -1, _startedTick, _nextSpawnTick, _initialArrivalTick = -1;
    private bool _wedgeHeld, _quiverTaken, _gateSpoken, _wasDead, _spawnFailed, _disposed;
    /// <summary>
    /// Set when a stop is rebound right after a death. It holds the cart and the encounter until
    /// the player gives any movement input.
    /// </summary>
    private bool _awaitingRecoveryMovement;
    private bool _wedgeStowed;
    /// <summary>
    /// Optional callbacks, invoked with ?. so either may be null. The first restores whether the
    /// wheel stop was already retrieved, and the second commits a pickup and can veto it by
    /// returning false.
    /// </summary>
    private readonly Func<bool> _readWheelStopHeld, _commitWheelStopPickup;
    /// <summary>
    /// Cart position on the ground plane, stored as (x, z). Its y component is compared against
    /// PlayerState.Y, which this code uses as the ground-plane depth axis.
    /// </summary>
    private Vector2 _cartPosition;
    private float _cartYaw;
    /// <summary>
    /// Distance travelled along the road. It advances toward LastCartRoadGeometry.StopDistance of
    /// the active stop and is turned into position and yaw by Sample.
    /// </summary>
    private float _travelDistance;
    /// <summary>
    /// _routeIndex reaches the stop's route index only once the cart has actually arrived.
    /// _lastConvoyTick is the previous AdvanceConvoy tick, used to meter movement.
    /// </summary>
    private int _routeIndex, _lastConvoyTick;
    /// <summary>
    /// _beatStarted turns true when the cart has arrived and the stop's announcement and spawns
    /// begin. _travelReleased latches once both escorts are in formation, so that an escort merely
    /// Returning does not stall the cart afterwards.
    /// </summary>
    private bool _convoyMoving, _beatStarted, _travelReleased;
    private LastCartWaitReason _waitReason = LastCartWaitReason.None;
    private LastCartDefensePhase _defensePhase = LastCartDefensePhase.None;
    /// <summary>
    /// The two link-defense endpoints. _endpointsPlaced counts 0..2 plantings; A is planted first,
    /// then B.
    /// </summary>
    private Vector2 _endpointA, _endpointB;
    private byte _endpointsPlaced;
    /// <summary>
    /// Per-slot spawn entry and fight goal planned for the link defense, index-aligned with
    /// LastCartEncounterPlan.Slots. Null means no plan is active.
    /// </summary>
    private Vector3[]? _defenseEntries = [], _defenseGoals = [];
    private readonly List<Escort> _escorts = [];
    /// <summary>
    /// Agent id mapped to the tick until which that agent keeps its current target, so targets do
    /// not flip every tick.
    /// </summary>
    private readonly Dictionary<int, int> _targetLease = [];
    /// <summary>
    /// Pairs an escort role id with its agent and its current formation phase.
    /// </summary>
    private sealed class Escort(int role, AIAgentState actor)
    {
        internal int Role { get; } = role; internal AIAgentState Actor { get; } = actor;
        internal LastCartEscortPhase Phase { get; set; }
    }
    /// <summary>
    /// Snaps the cart to the exact point of a stop, with no travel in between. It places Pell and
    /// the cart collider, then refreshes navigation, because the collider has moved.
    /// </summary>
    private void ResetConvoy(int step)
    {
        _routeIndex = LastCartRoute.StopIndex(step);
        _travelDistance = LastCartRoadGeometry.StopDistance(step);
        _cartPosition = LastCartRoadGeometry.Sample(_travelDistance, out _cartYaw);
        PlaceConvoy(); _context.RefreshLastCartNavigation();
    }
    /// <summary>
    /// Moves the cart toward the stop's road distance and returns true once it has arrived. Elapsed
    /// is clamped to 0..1 ticks, so a call after a long gap still moves at most one tick's worth.
    /// For example, at 20 ticks per second each tick adds 2.08 / 20 = 0.104 m. The player must be
    /// within 18 m to start the cart but may fall back to 24 m while it moves, which keeps it from
    /// stuttering at the edge.
    /// </summary>
    private bool AdvanceConvoy(PlayerState player, int step, int tick)
    {
        int targetRoute = LastCartRoute.StopIndex(step);
        int elapsed = _lastConvoyTick < 0 ? 0 : Math.Clamp(tick - _lastConvoyTick, 0, 1);
        _lastConvoyTick = tick;
        float targetDistance = LastCartRoadGeometry.StopDistance(step);
        float distance = Vector2.Distance(new(player.X, player.Y), _cartPosition);
        const float cartSpeed = 2.08f;
        bool withinStopReach = distance <= (_convoyMoving ? 24f : 18f);
        // Once both escorts have first been in formation, travel stays released for the rest of
        // the stop.
        if (EscortsReady) _travelReleased = true;
        bool escortsClear = _travelReleased && _escorts.TrueForAll(e => e.Phase is LastCartEscortPhase.Escorting or LastCartEscortPhase.Returning);
        _convoyMoving = escortsClear && _travelDistance < targetDistance && withinStopReach;
        if (_convoyMoving)
        {
            _travelDistance = MathF.Min(targetDistance, _travelDistance + cartSpeed * elapsed / _ticksPerSecond);
            _cartPosition = LastCartRoadGeometry.Sample(_travelDistance, out _cartYaw);
        }
        // A tolerance of 0.0001 absorbs float error from the MathF.Min clamp before the arrival is
        // marked.
        if (_travelDistance >= targetDistance - 0.0001f) _routeIndex = targetRoute;
        if (_routeIndex >= targetRoute) _convoyMoving = false;
        // Wait reasons are checked in priority order: escorts regrouping first, then a player out
        // of reach while distance remains, then the objective itself.
        _waitReason = _convoyMoving ? LastCartWaitReason.None : !escortsClear ? LastCartWaitReason.Regrouping : _travelDistance < targetDistance && !withinStopReach ? LastCartWaitReason.Player : LastCartWaitReason.Objective;
        PlaceConvoy();
        return _routeIndex >= targetRoute;
    }
    /// <summary>
    /// Of the actors, only Pell is carried with the cart, at its role offset rotated by the cart
    /// yaw. The collider's flag turns on for stops past ExtraArms.
    /// </summary>
    private void PlaceConvoy()
    {
        foreach (int id in new[] { PellId })
        {
            NpcState? npc = _context.GetNpcIfExists(id); if (npc is null) continue;
            Vector2 p = _cartPosition + LastCartRoute.Rotate(LastCartRoute.ActorOffset(id), _cartYaw); npc.X = p.X; npc.Z = p.Y;
        }
        _context.PlaceLastCartCollider(_cartPosition, _cartYaw, _activeStep > (int)LastCartStop.ExtraArms);
    }
    /// <summary>
    /// Builds the presentation snapshot without changing scene state. It picks a target kind from
    /// recovery, defense and stop state, resolves that kind to a marker point (live NPC or enemy
    /// positions win over layout points), and derives the cargo, escort, defense and wait fields.
    /// </summary>
    internal LastCartSceneSnapshot Capture()
    {
            (int mask, int push, bool complete) = _checkpoint();
            // Clamped so that the unbound -1 reads as Departure and no value exceeds Complete.
            int step = Math.Clamp(_activeStep, 0, (int)LastCartStop.Complete);
            // Earlier conditions win. Recovery beats defense preparation, which beats following
            // the cart while a later stop's beat has not started, which beats the per-stop
            // objective.
            LastCartTargetKind kind = _awaitingRecoveryMovement ? LastCartTargetKind.Recover
                : _defensePhase == LastCartDefensePhase.Preparing ? LastCartTargetKind.PrepareDefense
                : !_beatStarted && step > (int)LastCartStop.ExtraArms ? LastCartTargetKind.FollowCart
                : step switch
                {
                    (int)LastCartStop.Departure => LastCartTargetKind.Look,
                    (int)LastCartStop.ExtraArms => _wedgeHeld ? LastCartTargetKind.ReturnWedge : LastCartTargetKind.FetchWedge,
                    (int)LastCartStop.RoadWrecks => LastCartTargetKind.Archer,
                    (int)LastCartStop.FieldSupplies => LastCartTargetKind.Quiver,
                    (int)LastCartStop.HillTraps => LastCartTargetKind.Cross,
                    (int)LastCartStop.LooseCrates => LastCartTargetKind.Technique,
                    (int)LastCartStop.FrayTrap => LastCartTargetKind.Threads,
                    > (int)LastCartStop.FrayTrap and <= (int)LastCartStop.LinkHead => LastCartTargetKind.Junction,
                    _ => _gateSpoken ? LastCartTargetKind.Complete : LastCartTargetKind.Gate,
                };
            // Each kind maps to a fixed layout point or a cart-relative offset. Cross aims 9 units
            // past the Bend along x, and any other kind falls back to the cart's layout point.
            Vector2 targetPoint = kind switch
            {
                LastCartTargetKind.FollowCart => _cartPosition,
                LastCartTargetKind.PrepareDefense => _cartPosition + LastCartRoute.Rotate(LastCartRoute.ActorOffset(PellId), _cartYaw),
                LastCartTargetKind.Recover => _cartPosition,
                LastCartTargetKind.FetchWedge => new(LastCartSceneLayout.Wedge.X, LastCartSceneLayout.Wedge.Z),
                LastCartTargetKind.ReturnWedge => _cartPosition + LastCartRoute.Rotate(LastCartRoute.StorageOffset, _cartYaw),
                LastCartTargetKind.Quiver => _cartPosition + LastCartRoute.Rotate(LastCartRoute.SupplyOffset, _cartYaw),
                LastCartTargetKind.Archer => new(LastCartSceneLayout.Ridge.X, LastCartSceneLayout.Ridge.Z),
                LastCartTargetKind.Cross => new(LastCartSceneLayout.Bend.X + 9, LastCartSceneLayout.Bend.Z),
                LastCartTargetKind.Technique or LastCartTargetKind.Threads => new(LastCartSceneLayout.CrateApproach.X, LastCartSceneLayout.CrateApproach.Z),
                LastCartTargetKind.Junction => new(LastCartSceneLayout.Junction.X, LastCartSceneLayout.Junction.Z),
                LastCartTargetKind.Gate or LastCartTargetKind.Complete => new(LastCartSceneLayout.Gate.X, LastCartSceneLayout.Gate.Z),
                _ => new(LastCartSceneLayout.Cart.X, LastCartSceneLayout.Cart.Z),
            };
            // The gate marker follows the gate NPC's live position when it exists.
            if (kind is LastCartTargetKind.Gate or LastCartTargetKind.Complete && _context.GetNpcIfExists(GateId) is { } gateNpc) targetPoint = new(gateNpc.X, gateNpc.Z);
            // Quiver is a physical cart prop, not a persistent map marker.
            if (kind == LastCartTargetKind.Quiver && _context.GetNpcIfExists(QuiverId) is { } supply) targetPoint = new(supply.X, supply.Z);
            // At Departure the marker points at Pell wherever the convoy has carried him.
            if (kind == LastCartTargetKind.Look && _context.GetNpcIfExists(PellId) is { } pellStage) targetPoint = new(pellStage.X, pellStage.Z);
            // An active encounter belongs on its enemies, not on an unlock prop.
            if (_beatStarted && _defensePhase != LastCartDefensePhase.Preparing && LastCartEncounterPlan.Slots(step).Count > 0)
            {
                // During a fight the marker goes to the living enemy nearest the cart, not the one
                // nearest the player. If none is alive, it stays on the cart.
                targetPoint = _cartPosition;
                AIAgentState? nearestEnemy = null;
                float nearestDistance = float.MaxValue;
                foreach (int id in _enemies)
                {
                    AIAgentState? enemy = _context.GetAgentIfExists(id);
                    if (enemy is null || !enemy.IsAlive) continue;
                    // Squared distances are enough here, because they are only compared with each
                    // other.
                    float distance = Vector2.DistanceSquared(_cartPosition, new Vector2(enemy.X, enemy.Z));
                    if (distance < nearestDistance) { nearestEnemy = enemy; nearestDistance = distance; }
                }
                if (nearestEnemy is not null) targetPoint = new(nearestEnemy.X, nearestEnemy.Z);
            }
            // The completed flag needs all of the following: a finished save, mask 511 (nine bits
            // set), step Complete, a started beat and a spoken gate. Mask 255 also maps to step
            // 10, but it never reports completed.
            return new(step, mask, push, _cartPosition, _cartYaw,
                _travelDistance, _convoyMoving, targetPoint,
                kind, complete && mask == 511 && step == (int)LastCartStop.Complete && _beatStarted && _gateSpoken)
            {
                NimEntityId = _escorts.Find(e => e.Role == NimId)?.Actor.EntityId ?? 0,
                ElbaEntityId = _escorts.Find(e => e.Role == ElbaId)?.Actor.EntityId ?? 0,
                NimPhase = _escorts.Find(e => e.Role == NimId)?.Phase ?? LastCartEscortPhase.Escorting,
                ElbaPhase = _escorts.Find(e => e.Role == ElbaId)?.Phase ?? LastCartEscortPhase.Escorting,
                CargoPhase = step > (int)LastCartStop.FieldSupplies || _quiverTaken ? LastCartCargoPhase.Issued
                    : step == (int)LastCartStop.FieldSupplies ? LastCartCargoPhase.Open : LastCartCargoPhase.Closed,
                DefensePhase = _defensePhase, EndpointA = _endpointA, EndpointB = _endpointB, EndpointsPlaced = _endpointsPlaced,
                WaitReason = _wasDead || _awaitingRecoveryMovement ? LastCartWaitReason.Recovery
                    : !complete ? LastCartWaitReason.Saving
                    : _convoyMoving ? LastCartWaitReason.None
                    : _defensePhase == LastCartDefensePhase.Preparing ? LastCartWaitReason.Preparation
                    : _beatStarted && LastCartEncounterPlan.Slots(step).Count > 0 ? AllDefeated() ? LastCartWaitReason.Regrouping : LastCartWaitReason.Combat
                    : _waitReason,
            };
    }
    /// <summary>
    /// Angle measured from +Y toward +X. For example, from (0,0) to (1,0) gives π/2, which matches
    /// the Sin/Cos facing the escorts use.
    /// </summary>
    private static float Heading(Vector2 from, Vector2 to) => MathF.Atan2(to.X - from.X, to.Y - from.Y);
    /// <summary>
    /// Upserts an NPC, so adding an id that already exists replaces it. The point's Y is ignored,
    /// the arena is 0, and the interaction radius comes from the route table by id.
    /// </summary>
    private void AddNpc(int id, string name, StrideVector3 point) => _context.UpsertNpc(new(id) { Name = name, X = point.X, Z = point.Z, ArenaIndex = 0, InteractionRadius = LastCartRoute.InteractionRadiusFor(id) });
    /// <summary>
    /// A link head can be planted only by the live, spawned owner in arena 0, at LinkHead with the
    /// defense begun, with fewer than two endpoints placed and the checkpoint saved.
    /// </summary>
    internal bool CanPlantLinkHead(PlayerState player)
        => !_disposed && player.PlayerId == _actorId && !_awaitingRecoveryMovement && player.IsAlive && player.IsSpawned && player.ArenaIndex == 0
            && _activeStep == (int)LastCartStop.LinkHead && _defensePhase != LastCartDefensePhase.None
            && _endpointsPlaced < 2 && _checkpoint().Item3;
    /// <summary>
    /// Props are only interactable at their own stop and state. The wedge can be taken until it is
    /// held, the quiver until it is taken, and the bracket once the wedge is held but not yet
    /// stowed.
    /// </summary>
    internal bool CanInteractProp(int playerId, int targetId)
        => !_disposed && playerId == _actorId && !_awaitingRecoveryMovement && _checkpoint().Item3
            && ((targetId == WedgeId && _activeStep == (int)LastCartStop.ExtraArms && !_wedgeHeld)
            || (targetId == QuiverId && _activeStep == (int)LastCartStop.FieldSupplies && !_quiverTaken)
            || (targetId == StorageId && _activeStep == (int)LastCartStop.ExtraArms && _wedgeHeld && !_wedgeStowed));
    /// <summary>
    /// False for any player other than the owner, or a dead one, a missing target or a missing
    /// layout. Otherwise it asks LastCartInteractionReachability whether the straight approach from
    /// player to target is clear.
    /// </summary>
    internal bool HasClearInteractionApproach(int playerId, int targetId)
    {
        if (playerId != _actorId || _context.GetPlayerIfExists(playerId) is not { IsAlive: true } player
            || _context.GetNpcIfExists(targetId) is not { } target || _context.ArenaLayout is not { } layout) return false;
        return LastCartInteractionReachability.IsClear(layout, new(player.X, 0, player.Y), new(target.X, 0, target.Z));
    }
    /// <summary>
    /// The only command types the scene accepts from the player: movement, combat, skills, respawn,
    /// inventory and equipment, and NPC interaction.
    /// </summary>
    internal static bool AllowsCommand(ICommand command) => command is MoveCommand or MeleeAttackCommand
        or RangedReleaseCommand or MeleeAttackModifierCommand or CastSkillInputCommand or RespawnCommand
        or EquipItemInputCommand or UnequipItemInputCommand or SwitchWeaponInputCommand
        or UseInventoryItemInputCommand or InventorySwapSlotsInputCommand or NpcInteractInputCommand;
    /// <summary>
    /// Per-tick driver, in this order: recovery and save gating, rebinding on a stop change, the
    /// recovery movement hold, escort phases, convoy travel, the beat start, spawning, then the
    /// completion test.
    /// </summary>
    internal void Update(int tick)
    {
        // An unspawned player pauses the scene entirely.
        if (_disposed || _context.GetPlayerIfExists(_actorId) is not { IsSpawned: true } player) return;
        // While dead, this runs every tick. BeginRecovery does its work only once, because it is
        // guarded by _wasDead.
        if (!player.IsAlive) { BeginRecovery(player); return; }
        (int mask, int push, bool complete) = _checkpoint();
        // With a save pending, the cart stops and nothing advances until the checkpoint reports
        // complete.
        if (!complete) { _convoyMoving = false; return; }
        // A mask that Step does not recognise yields -1, and the tick is skipped.
        int step = Step(mask, push); if (step < 0) return;
        if (_activeStep != step || _wasDead)
        {
            // recoveryStop is captured before _wasDead is cleared further down. The first bind
            // (-1) is treated like a recovery, so the convoy and escorts are built then.
            bool recoveryStop = _wasDead, rebindDuringRecovery = _wasDead || _activeStep == -1;
            ClearEnemies();
            // Endpoint progress survives only a normal advance into Complete. Any rebind after
            // death or at first bind resets it.
            ResetDefense(step == (int)LastCartStop.Complete && !rebindDuringRecovery);
            _activeStep = step; _startedTick = tick; _initialArrivalTick = -1;
            _spawnFailed = false;
            // Leftover links from the previous stop are removed whenever the stop is rebound.
            _context.ClearLastCartLinks?.Invoke(_actorId);
            if (step == (int)LastCartStop.ExtraArms)
            {
                // The retrieve choice was committed before Continue could start this stop.
                _wedgeHeld = _readWheelStopHeld?.Invoke() ?? false;
                // A fresh ExtraArms always starts with the wheel stop unstowed, even when it is
                // already held.
                _wedgeStowed = false;
            }
            _wasDead = false; _gateSpoken = false; _beatStarted = false; _travelReleased = false;
            // A normal advance keeps the cart where travel left it. Only recovery and the first
            // bind snap the cart to the stop point and recreate the escorts.
            if (rebindDuringRecovery) { ResetConvoy(step); ResetEscorts(); }
            // Props are kept in step with the stop: the wedge exists only at ExtraArms, the quiver
            // only at FieldSupplies, and the bracket only at ExtraArms.
            if (step > (int)LastCartStop.ExtraArms) _context.RemoveLastCartInteractionProp(WedgeId);
            else if (step == (int)LastCartStop.ExtraArms && _context.GetNpcIfExists(WedgeId) == null)
                AddNpc(WedgeId, "Wooden wheel stop", LastCartSceneLayout.Wedge);
            if (step != (int)LastCartStop.FieldSupplies) _context.RemoveLastCartInteractionProp(QuiverId);
            else if (_context.GetNpcIfExists(QuiverId) == null) AddNpc(QuiverId, "Cart supplies", CartInteractionPoint(LastCartRoute.SupplyOffset));
            if (step != (int)LastCartStop.ExtraArms) _context.RemoveLastCartInteractionProp(StorageId);
            // A wheel stop already held on entry skips straight to the bracket, so the wedge prop
            // is removed and the bracket is placed beside the cart.
            if (step == (int)LastCartStop.ExtraArms && _wedgeHeld)
            {
                _context.RemoveLastCartInteractionProp(WedgeId);
                if (_context.GetNpcIfExists(StorageId) == null)
                    AddNpc(StorageId, "Wheel-stop bracket", CartInteractionPoint(LastCartRoute.StorageOffset));
            }
            // Past FieldSupplies the quiver counts as taken. At the stop itself it starts false
            // until the handler stages it.
            _quiverTaken = step > (int)LastCartStop.FieldSupplies; // trust the durable checkpoint
            // Entering Complete breaks the scene prop with id 990104.
            if (step == (int)LastCartStop.Complete) _context.BreakLastCartProp(990104);
            // Death may put the live player far from the replayed stop. Every
            // respawn opens from the current convoy point.
            if (rebindDuringRecovery && TryResolveSafeConvoyPoint(out StrideVector3 repaired)) Reposition(player, repaired);
            // A stop advanced while dead must not release movement before the
            // applied respawn request reaches the simulation.
            _awaitingRecoveryMovement = recoveryStop;
        }
        // Until the respawned player moves, the cart stays put and the rest of the tick is
        // skipped.
        if (_awaitingRecoveryMovement)
        {
            _convoyMoving = false;
            // Any nonzero input on either axis ends the hold.
            if (player.InputX == 0 && player.InputY == 0) return;
            _awaitingRecoveryMovement = false;
        }
        // Escort phases are refreshed before travel, because AdvanceConvoy reads them to decide
        // whether the cart may move.
        UpdateEscortPhases();
        // Until the cart reaches the stop, nothing else in the stop runs.
        if (!AdvanceConvoy(player, step, tick)) return;
        // Stops with enemies also need the player within 8 m of the cart before the beat starts.
        if (!_beatStarted && LastCartEncounterPlan.Slots(step).Count > 0
            && Vector2.Distance(new(player.X, player.Y), new(_cartPosition.X, _cartPosition.Y)) > 8f)
        { _waitReason = LastCartWaitReason.Player; return; }
        // Starting the beat refreshes navigation, restarts the stop clock, schedules the first
        // spawn 2 s out and publishes the stop's message.
        if (!_beatStarted) { _context.RefreshLastCartNavigation(); _beatStarted = true; _startedTick = tick; _nextSpawnTick = tick + 2 * _ticksPerSecond; Announce(step, tick); }
        // The link defense neither spawns nor completes while it is still Preparing. It waits for
        // the Pell interaction that switches it to Fighting.
        if (step == (int)LastCartStop.LinkHead) { if (!PrepareDefense() || _defensePhase == LastCartDefensePhase.Preparing) return; }
        // After a failed spawn, spawning and the completion test stay off until the next rebind
        // clears the flag.
        if (_spawnFailed) return;
        if (LastCartEncounterPlan.Slots(step).Count > _spawnedSlots.Count && tick >= _nextSpawnTick) SpawnForStep(step, tick);
        // Completion rules per stop. Departure ends after 9 s, or sooner when the player moves
        // within 6 m of the cart. The stops from FrayTrap up to LinkHead finish on arrival.
        // Complete needs the gate line spoken and the player within 2.4 of the gate NPC.
        bool encounterDone = step switch
        {
            (int)LastCartStop.Departure => tick - _startedTick >= 9 * _ticksPerSecond || (Near(player, LastCartSceneLayout.Cart, 6f) && (player.InputX != 0 || player.InputY != 0)),
            (int)LastCartStop.ExtraArms => _wedgeStowed,
            (int)LastCartStop.RoadWrecks => AllDefeated() && EscortsReady,
            (int)LastCartStop.FieldSupplies => _quiverTaken,
            (int)LastCartStop.HillTraps or (int)LastCartStop.LooseCrates => AllDefeated() && EscortsReady,
            (int)LastCartStop.LinkHead => AllDefeated() && EscortsReady,
            >= (int)LastCartStop.FrayTrap and < (int)LastCartStop.LinkHead => true,
            (int)LastCartStop.Complete => (_gateSpoken && _context.GetNpcIfExists(GateId) is { } g && Near(player, new(g.X, 0, g.Z), 2.4f)),
            _ => false,
        };
        // When staging is rejected, nothing is saved and the test runs again on later ticks.
        if (encounterDone && _stage(step)) _save();
    }
    /// <summary>
    /// Maps the checkpoint to a stop index. Masks must be contiguous low bits, so 31 gives 5. Mask
    /// 127 splits into stops 7..9 by push: push 1 gives 8, and push 3 gives -1. Both 255 and 511
    /// give 10. A mask with a gap, such as 5, gives -1.
    /// </summary>
    internal static int Step(int mask, int push) => mask switch
    {
        0 => 0, 1 => 1, 3 => 2, 7 => 3, 15 => 4, 31 => 5, 63 => 6,
        127 when push is >= 0 and <= 2 => 7 + push,
        255 or 511 => 10, _ => -1,
    };
    /// <summary>
    /// Handles NPC and prop interactions from the owner. It runs only when the owner is alive and
    /// spawned, no recovery hold is active and the checkpoint is saved.
    /// </summary>
    private void OnInteraction(NpcInteractionEvent interaction)
    {
        if (_disposed || _awaitingRecoveryMovement || interaction.PlayerId != _actorId || !_checkpoint().Item3
            || _context.GetPlayerIfExists(_actorId) is not { IsAlive: true, IsSpawned: true } player) return;
        // Talking to Pell at Departure stages the stop at once, without waiting for the timer.
        if (_activeStep == (int)LastCartStop.Departure && interaction.NpcId == PellId)
        {
            if (_stage((int)LastCartStop.Departure)) _save();
            return;
        }
        if (_activeStep == (int)LastCartStop.LinkHead && _defensePhase == LastCartDefensePhase.Preparing && interaction.NpcId == PellId)
        {
            // Talking to Pell during preparation starts the fight, and the first spawn falls due 2
            // s later.
            _defensePhase = LastCartDefensePhase.Fighting; _startedTick = interaction.Tick; _nextSpawnTick = _startedTick + 2 * _ticksPerSecond; return;
        }
        // The endpoint prop being answered must be the next one due: 990008 while none are placed,
        // then 990009. The planting callback is given a predicate that always accepts.
        if (_activeStep == (int)LastCartStop.LinkHead && interaction.NpcId == (_endpointsPlaced == 0 ? 990008 : 990009)
            && TryGetDefenseEndpoint(player, out _))
        { _context.PlantLastCartLinkHead?.Invoke(player, interaction.Tick, () => true); return; }
        if (_activeStep == (int)LastCartStop.ExtraArms && interaction.NpcId == WedgeId && !_wedgeHeld)
        {
            // A commit callback returning false vetoes the pickup. A null callback lets it
            // proceed.
            if (_commitWheelStopPickup?.Invoke() == false) return;
            _wedgeHeld = true;
            _context.RemoveLastCartInteractionProp(WedgeId);
            AddNpc(StorageId, "Wheel-stop bracket", CartInteractionPoint(LastCartRoute.StorageOffset));
            // With a commit callback, the pickup is saved at once. Without one, only the in-memory
            // flags change.
            if (_commitWheelStopPickup is not null) { _save(); return; }
        }
        else if (_activeStep == (int)LastCartStop.ExtraArms && interaction.NpcId == StorageId && _wedgeHeld && !_wedgeStowed)
        {
            // Stowing sets the flag that ends ExtraArms in the next Update.
            _wedgeStowed = true;
            _context.RemoveLastCartInteractionProp(StorageId);
            return;
        }
        else if (_activeStep == (int)LastCartStop.FieldSupplies && interaction.NpcId == QuiverId && !_quiverTaken)
        {
            // Snapshot inventory and equipment so a rejected checkpoint can be rolled back.
            var invSnap = player.InventoryState;
            invSnap.Slots = (ItemInstance[])invSnap.Slots.Clone();
            var eqSnap = player.EquipmentState;
            eqSnap.Slots = (ItemInstance[])eqSnap.Slots.Clone();
            // When staging fails after the items were granted, the snapshot, cargo release and UI
            // projections are restored, and the quiver can be taken again.
            if (_collectQuiver(player))
            {
                if (_stage((int)LastCartStop.FieldSupplies)) { _quiverTaken = true; _save(); return; }
                // Checkpoint rejected: restore the snapshot exactly.
                player.InventoryState = invSnap; player.EquipmentState = eqSnap;
                _context.LastCartCargo?.ResetRelease();
                player.ProjectInventoryToUiSlots(); player.ProjectEquipmentToUiSlots();
            }
        }
        else if (_activeStep == (int)LastCartStop.Complete && _beatStarted && interaction.NpcId == GateId)
        {
            // The gate line only sets _gateSpoken; completion still waits for the proximity check
            // in Update.
            _context.EventBus.Publish(GameMessageEvent.Info("story.lastCart.gate.maren", 3, interaction.Tick));
            _gateSpoken = true;
        }
    }
    /// <summary>
    /// A player death starts recovery. An encounter enemy's first death may drop a health orb.
    /// </summary>
    private void OnDeath(EntityDiedEvent death)
    {
        if (_disposed) return;
        // Handled only when the owner's player state still exists.
        if (death.EntityId == _actorId && _context.GetPlayerIfExists(_actorId) is { } player) BeginRecovery(player);
        else if (_enemies.Contains(death.EntityId) && _defeated.Add(death.EntityId) && _context.GetAgentIfExists(death.EntityId) is { } enemy)
        {
            // _defeated.Add returns false for a repeat event, so each enemy rolls at most once.
            if (_context.GetPlayerIfExists(_actorId) is { } killer && _enemySlots.TryGetValue(death.EntityId, out int slot))
            {
                // The roll comes from a deterministic scoped stream keyed by actor and by step *
                // 32 + slot. For example, stop 4, slot 1 gives 129, so a replay of the same stop
                // rolls the same drop.
                uint dropRoll = (uint)(_context.AuthoritativeRng.CreateScopedStream(0x484F5242u, 0, 0, _actorId, _activeStep * 32 + slot).NextFloat() * int.MaxValue);
                var slots = LastCartEncounterPlan.Slots(_activeStep);
                // The slot's Elite flag and the enemy's death position are handed to the orb drop.
                _context.HealthOrbs?.TryDrop(killer, death.EntityId, dropRoll, slots[slot].Elite,
                    new(enemy.X, 0, enemy.Z));
            }
        }
    }
    /// <summary>
    /// True only for the owner, and only while the scene is not disposed.
    /// </summary>
    internal bool OwnsPlayer(int playerId) => !_disposed && playerId == _actorId;
    /// <summary>
    /// Enters death recovery once. It stops the cart, resets the orb attempt, and removes enemies,
    /// transient skill state, projectiles, links and pending input. The stop itself is rebound by
    /// the next Update that finds the player alive.
    /// </summary>
    private void BeginRecovery(PlayerState player)
    {
        _convoyMoving = false;
        // Repeat calls while still dead only keep the cart stopped.
        if (_wasDead) return;
        _wasDead = true;
        _context.HealthOrbs?.ResetAttempt();
        ClearEnemies(); _skills.ClearTransientState(player); _skills.ClearTransientState();
        _context.ClearLastCartProjectiles?.Invoke();
        _context.ClearLastCartLinks?.Invoke(_actorId);
        player.InputX = player.InputY = 0;
    }
    /// <summary>
    /// Gives the owner's respawn point. It snaps the convoy back to the checkpoint stop first, so
    /// the player and the cart reappear together.
    /// </summary>
    internal bool TryResolveRespawnPoint(int playerId, out StrideVector3 point)
    {
        point = default;
        if (!OwnsPlayer(playerId)) return false;
        var (mask, push, complete) = _checkpoint();
        int step = Step(mask, push);
        if (step < 0) return false;
        // Both the player and the convoy return to the stop's road position.
        ResetConvoy(step);
        return TryResolveSafeConvoyPoint(out point);
    }
    /// <summary>
    /// The intended point is 3.8 units left of the cart and 0.6 behind, rotated by the yaw. An
    /// invalid cell falls back to the nearest valid cell within 12. Without a grid it returns
    /// false, with point still set to the intended spot.
    /// </summary>
    private bool TryResolveSafeConvoyPoint(out StrideVector3 point)
    {
        // Revive on the convoy's road wing, beside the cart.
        Vector2 intended = _cartPosition + LastCartRoute.Rotate(new(-3.8f, -0.6f), _cartYaw);
        point = new(intended.X, 0, intended.Y);
        NavigationGrid? grid = _context.NavigationGrid;
        if (grid is null) return false;
        if (grid.IsValidSpawnPosition(intended.X, intended.Y)) return true;
        var nearest = grid.FindNearestValidCell(intended.X, intended.Y, 12);
        if (nearest is null) return false;
        point = new(nearest.Value.X, 0, nearest.Value.Z);
        return grid.IsValidSpawnPosition(point.X, point.Z);
    }
    /// <summary>
    /// Spawns every slot that is due and not yet spawned, anchored at the player's position. Any
    /// failure to find a valid anchor, defense plan or entry pair pushes the next attempt one
    /// second later.
    /// </summary>
    private void SpawnForStep(int step, int tick)
    {
        if (_context.GetPlayerIfExists(_actorId) is not { IsAlive: true } player) return;
        IReadOnlyList<IntroEnemySlot> slots = LastCartEncounterPlan.Slots(step);
        Vector3 anchor = new(player.X, 0, player.Y);
        // An invalid anchor may move to the nearest valid cell within search radius 4, but only if
        // that cell is within 4 m (16 squared) and in line of sight.
        if (_context.NavigationGrid is { } grid && !grid.IsValidSpawnPosition(anchor.X, anchor.Z))
        {
            // The cart was allowed to stop for the player; resolve that exact
            // point to a valid nearby cell in sight of it, or retry later.
            var nearest = grid.FindNearestValidCell(anchor.X, anchor.Z, 4);
            if (nearest is null) { _nextSpawnTick = tick + _ticksPerSecond; return; }
            Vector3 resolved = new(nearest.Value.X, 0, nearest.Value.Z);
            if (Vector3.DistanceSquared(anchor, resolved) > 16f
                || _context.ArenaLayout is not { } lineLayout
                || !WallCollisionHelper.HasLineOfSight(lineLayout, anchor.X, anchor.Z, resolved.X, resolved.Z))
            { _nextSpawnTick = tick + _ticksPerSecond; return; }
            anchor = resolved;
        }
        // The link defense spawns its waves from the planned entries toward the link.
        if (_activeStep == (int)LastCartStop.LinkHead && !RefreshDefenseApproach(player))
        { _nextSpawnTick = tick + _ticksPerSecond; return; }
        Vector3? firstEntry = null, secondEntry = null;
        // The opening wave of a multi-slot encounter resolves its first two entries as a pair.
        // This is skipped at LinkHead whenever planned defense entries exist.
        if (_spawnedSlots.Count == 0 && slots.Count > 1
            && (_activeStep != (int)LastCartStop.LinkHead || _defenseEntries is null)
            && !LastCartEncounterPlan.TryResolvePair(_context, player, anchor, anchor,
                out firstEntry, out secondEntry))
        { _nextSpawnTick = tick + _ticksPerSecond; return; }
        for (int slot = 0; slot < slots.Count; slot++)
        {
            IntroEnemySlot data = slots[slot];
            // Slots without delay fall due 2 s after the beat starts. Delayed slots count from
            // slot 0's arrival: with slot 0 at tick 100, a 5 s delay and 20 ticks per second, the
            // slot falls due at 200. Until slot 0 spawns they never fall due.
            int due = data.DelaySeconds == 0 ? _startedTick + 2 * _ticksPerSecond
                : _initialArrivalTick < 0 ? int.MaxValue : _initialArrivalTick + data.DelaySeconds * _ticksPerSecond;
            if (_spawnedSlots.Contains(slot) || tick < due) continue;
            Vector3 fightPosition = anchor, entry;
            bool hasDefenseGoal = _activeStep == (int)LastCartStop.LinkHead
                && _defenseEntries is not null && _defenseGoals is not null;
            // At LinkHead every slot uses its planned entry and goal. Otherwise the pair entries
            // are used, then a per-slot resolve, and a slot that fails is left for a later
            // attempt.
            if (hasDefenseGoal) { entry = _defenseEntries![slot]; fightPosition = _defenseGoals![slot]; }
            else if (slot == 0 && firstEntry is not null) entry = firstEntry.Value;
            else if (slot == 1 && secondEntry is not null) entry = secondEntry.Value;
            else if (!LastCartEncounterPlan.TryResolveEntry(_context, player, fightPosition, slot, out entry)) continue;
            // Template 72 does not fight at the anchor. Its fight position moves 6 m from the
            // anchor toward its entry, snapped to a valid cell within 4.
            if (!hasDefenseGoal && data.TemplateId == 72)
            {
                Vector3 delta = entry - fightPosition;
                if (delta.LengthSquared() > 0.001f) fightPosition += Vector3.Normalize(delta) * 6f;
                if (_context.NavigationGrid is not { } archerGrid) continue;
                if (!archerGrid.IsValidSpawnPosition(fightPosition.X, fightPosition.Z))
                {
                    var resolved = archerGrid.FindNearestValidCell(fightPosition.X, fightPosition.Z, 4);
                    if (resolved is null) continue;
                    fightPosition = new(resolved.Value.X, 0, resolved.Value.Z);
                }
                // A player who is already behind or level with the entry would
                // force a retreat instead of a skirmish position.
                if (delta.LengthSquared() > 0.001f
                    && Vector3.Dot(fightPosition - anchor, Vector3.Normalize(delta))
                        < 3f) continue;
                // The slot is skipped if no path links its entry to its fight position.
                if (archerGrid.FindPath(entry, fightPosition, 2500).Count == 0) continue;
            }
            AIAgentState? agent = Spawn(data.TemplateId, new(entry.X, 0, entry.Z), tick);
            // A refused spawn stops the whole pass. Spawn has already set _spawnFailed, which
            // halts further spawning in this stop.
            if (agent is null) return;
            // The authored approach gives the agent its destination, the player to face and its
            // starting health, and the guard position keeps it on the fight point.
            agent.AuthoredApproachTarget = fightPosition;
            agent.AuthoredApproachPlayerId = _actorId;
            agent.AuthoredApproachHealth = agent.Vitals.Health;
            var state = agent.State; state.GuardPosition = fightPosition; agent.State = state;
            _spawnedSlots.Add(slot); if (slot == 0) _initialArrivalTick = tick;
            _enemySlots[agent.EntityId] = slot;
        }
        // Retry in one second, or sooner if an unspawned slot falls due before then.
        _nextSpawnTick = tick + _ticksPerSecond;
        for (int slot = 0; slot < slots.Count; slot++)
        {
            if (_spawnedSlots.Contains(slot)) continue;
            int due = slots[slot].DelaySeconds == 0 ? _startedTick + 2 * _ticksPerSecond
                : _initialArrivalTick < 0 ? int.MaxValue : _initialArrivalTick + slots[slot].DelaySeconds * _ticksPerSecond;
            if (due > tick) _nextSpawnTick = Math.Min(_nextSpawnTick, due);
        }
    }
    /// <summary>
    /// Refuses the spawn when four or more encounter enemies are alive, or when the spawner returns
    /// null. Either case sets _spawnFailed.
    /// </summary>
    private AIAgentState? Spawn(int template, StrideVector3 point, int tick)
    {
        if (_enemies.Count(id => _context.GetAgentIfExists(id) is { IsAlive: true }) >= 4)
        { _spawnFailed = true; return null; }
        AIAgentState? agent = AuthoredCreatureSpawner.Spawn(new(tick, 0, template, 1, point.X, point.Z, 0, 0), _context);
        if (agent is null) { _spawnFailed = true; return null; }
        agent.IsWorldAnchored = true;
        _enemies.Add(agent.EntityId);
        return agent;
    }
    /// <summary>
    /// Removes every tracked enemy agent, dead or alive, and forgets all slot bookkeeping.
    /// </summary>
    private void ClearEnemies()
    {
        foreach (int id in _enemies) _context.RemoveAgent(id);
        _enemies.Clear(); _defeated.Clear(); _spawnedSlots.Clear(); _enemySlots.Clear();
    }
    /// <summary>
    /// Squared-distance test in arena 0, comparing player X/Y against the anchor's X/Z.
    /// </summary>
    private static bool Near(PlayerState player, StrideVector3 anchor, float radius)
        => player.ArenaIndex == 0 && (player.X - anchor.X) * (player.X - anchor.X)
            + (player.Y - anchor.Z) * (player.Y - anchor.Z) <= radius * radius;
    /// <summary>
    /// Maps a stop to its layout anchor. Stops between FrayTrap and LinkHead share the Junction,
    /// and unlisted stops use the Cart.
    /// </summary>
    private static StrideVector3 Anchor(int step) => step switch
    {
        (int)LastCartStop.RoadWrecks or (int)LastCartStop.FieldSupplies => LastCartSceneLayout.Cart,
        (int)LastCartStop.HillTraps => LastCartSceneLayout.Bend,
        (int)LastCartStop.LooseCrates or (int)LastCartStop.FrayTrap => LastCartSceneLayout.Crate,
        > (int)LastCartStop.FrayTrap and <= (int)LastCartStop.LinkHead => LastCartSceneLayout.Junction,
        (int)LastCartStop.Complete => LastCartSceneLayout.Gate,
        _ => LastCartSceneLayout.Cart,
    };
    /// <summary>
    /// Teleports the player with velocity, knockback, input and jump state zeroed, then invalidates
    /// spatial grids so lookups see the new position.
    /// </summary>
    private void Reposition(PlayerState player, StrideVector3 point)
    {
        player.X = point.X; player.Y = point.Z; player.VelocityX = player.VelocityY = 0; player.InputX = player.InputY = 0;
        player.KnockbackVelX = player.KnockbackVelY = 0;
        player.ResetJump();
        player.ClearInteractionContext(); // a mid-acquisition interaction cannot resume at the safe point
        _context.InvalidateSpatialGrids();
    }
    /// <summary>
    /// Publishes a key built from the stop index; stop 3, for example, gives story.lastCart.step.3.
    /// Stops 6 to 8 publish nothing.
    /// </summary>
    private void Announce(int step, int tick)
    {
        if (step is >= 6 and <= 8) return; // route-contained encounter, avoid popup spam
        string key = $"story.lastCart.step.{step}";
        _context.EventBus.Publish(GameMessageEvent.Info(key, 4, tick));
    }
    /// <summary>
    /// Idempotent teardown. It resets the orb attempt, clears dynamic object placements and bumps
    /// their revision, unsubscribes both handlers, drops defense props and links, and removes
    /// enemies and escorts.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return; _disposed = true;
        _context.HealthOrbs?.ResetAttempt();
        if (_context.ArenaLayout is { } s17Layout) { s17Layout.DynamicObjectPlacements.Clear(); s17Layout.DynamicObjectRevision++; }
        _context.EventBus.Unsubscribe<NpcInteractionEvent>(OnInteraction); _context.EventBus.Unsubscribe<EntityDiedEvent>(OnDeath);
        ResetDefense();
        _context.ClearLastCartLinks?.Invoke(_actorId);
        // The context reference is only cleared if it still points at this instance.
        if (ReferenceEquals(_context.LastCartScene, this)) _context.LastCartScene = null;
        ClearEnemies();
        foreach (Escort escort in _escorts) _context.RemoveAgent(escort.Actor.EntityId);
        _escorts.Clear();
    }
    /// <summary>
    /// Converts a cart-relative offset to a world point, rotated by the current yaw, at height 0.
    /// </summary>
    private StrideVector3 CartInteractionPoint(Vector2 offset)
    {
        Vector2 p = _cartPosition + LastCartRoute.Rotate(offset, _cartYaw);
        return new(p.X, 0, p.Y);
    }

    /// <summary>
    /// Returns the defense to None, clears endpoints and plans, and removes both endpoint props.
    /// keepResult preserves only the count of placed endpoints.
    /// </summary>
    private void ResetDefense(bool keepResult = false)
    {
        _defensePhase = LastCartDefensePhase.None;
        if (!keepResult) _endpointsPlaced = 0;
        _endpointA = _endpointB = default;
        _defenseEntries = _defenseGoals = null;
        _context.RemoveLastCartInteractionProp(990008); _context.RemoveLastCartInteractionProp(990009);
    }
    /// <summary>
    /// Chooses the two link endpoints once, then reports true for the rest of the stop. It returns
    /// false only when there is no grid.
    /// </summary>
    private bool PrepareDefense()
    {
        if (_defensePhase != LastCartDefensePhase.None) return true;
        if (_context.NavigationGrid is not { } grid) return false;
        // Reachability is measured from a point 3.8 units to the cart's left side.
        Vector3 from = new Vector3(_cartPosition.X, 0, _cartPosition.Y)
            + new Vector3(LastCartRoute.Rotate(new(-3.8f, 0), _cartYaw).X, 0, LastCartRoute.Rotate(new(-3.8f, 0), _cartYaw).Y);
        // A point passes if it is a valid spawn cell and a path to it ends within 1 unit.
        bool Reachable(Vector2 point)
        {
            if (!grid.IsValidSpawnPosition(point.X, point.Y)) return false;
            var g = new Vector3(point.X, 0, point.Y);
            var path = grid.FindPath(from, g, 2500);
            return path.Count > 0 && Vector3.DistanceSquared(path[^1], g) <= 1f;
        }
        // Tiny adversarial arenas may reject a side. Rotate and push outward until
        // both endpoints are reachable while keeping their 6 m separation.
        for (int forward = 8; forward <= 12; forward += 2)
            for (int turn = 0; turn < 8; turn++)
            {
                // The search tries forward distances 8, 10 and 12, each at eight yaw turns of 45°.
                // Endpoints sit 3 units either side of the centre line, 6 apart. The first pair
                // that passes reachability and approach planning is used.
                float rotation = _cartYaw + turn * MathF.Tau / 8f;
                Vector2 a = _cartPosition + LastCartRoute.Rotate(new(-3f, forward), rotation), b = _cartPosition + LastCartRoute.Rotate(new(3f, forward), rotation);
                if (!Reachable(a) || !Reachable(b) || !TryPlanDefenseApproach(a, b)) continue;
                _endpointA = a; _endpointB = b;
                AddNpc(990008, "Electric endpoint", new(a.X, 0, a.Y));
                AddNpc(990009, "Electric endpoint", new(b.X, 0, b.Y));
                _defensePhase = LastCartDefensePhase.Preparing;
                return true;
            }
        // If no pair passes, the phase still becomes Preparing, with no endpoint props and both
        // endpoints left at their reset value.
        _defensePhase = LastCartDefensePhase.Preparing;
        return true;
    }
    /// <summary>
    /// Plans one entry and one goal per LinkHead slot, and commits both arrays only if every slot
    /// succeeds and the link line is walkable. Forward runs from the cart to the midpoint of the
    /// endpoints, and lateral is perpendicular to it.
    /// </summary>
    private bool TryPlanDefenseApproach(Vector2 a, Vector2 b, PlayerState? player = null)
    {
        if (_context.NavigationGrid is not { } grid) return false;
        Vector2 forward = Vector2.Normalize(((a + b) * .5f) - _cartPosition);
        Vector2 lateral = new(-forward.Y, forward.X);
        var slots = LastCartEncounterPlan.Slots(9);
        var entries = new Vector3[slots.Count];
        var goals = new Vector3[slots.Count];
        for (int i = 0; i < slots.Count; i++)
        {
            // The archer holds a 6 m standoff; melee roles close to 4 m.
            Vector2 target = _cartPosition + forward * (slots[i].TemplateId == 72
                ? 6f : 4f);
            // Goals are placed straight ahead of the cart, at 6 for template 72 and at 4 for other
            // templates.
            goals[i] = new(target.X, 0, target.Y);
            if (!grid.IsValidSpawnPosition(target.X, target.Y)) return false;
            bool found = false;
            // Use the exact accepted fight-line path. A nearest-cell search is
            // not a safety check for the whole route.
            for (int attempt = 0; attempt < 16; attempt++)
            {
                // Approach outside the live fight radius; do not walk the player away.
                Vector2 probe = _cartPosition + forward * (28 + (attempt % 3) * 2)
                    + lateral * ((i - 1) * 1.5f + (attempt / 3 - 2) * .5f);
                // When a player is given, the probe must also lie 25–40 m from them.
                if (player is not null && !DefenseArrivalInRange(player, probe)) continue;
                if (!grid.IsValidSpawnPosition(probe.X, probe.Y)) continue;
                var candidate = new Vector3(probe.X, 0, probe.Y);
                var path = grid.FindPath(candidate, goals[i], 2500);
                // The path must actually reach the goal, ending within 1 unit of it.
                if (path.Count == 0 || Vector3.DistanceSquared(path[^1], goals[i]) > 1f) continue;
                // Validate that the actual entry route crosses the link line.
                bool crossesLine = false;
                Vector3 previous = candidate;
                foreach (Vector3 step in path)
                {
                    if (LinkCorridorMath.Crosses(new(previous.X, previous.Z), new(step.X, step.Z), a, b, 0.5f))
                        crossesLine = true;
                    previous = step;
                }
                // Only an entry whose path crosses the segment between the endpoints (within 0.5)
                // is accepted.
                if (!crossesLine) continue;
                entries[i] = candidate;
                found = true;
                break;
            }
            if (!found) return false;
        }
        // Every point along the link line must be walkable.
        for (int step = 0; step <= 12; step++)
        {
            Vector2 p = Vector2.Lerp(a, b, step / 12f);
            if (!grid.IsValidSpawnPosition(p.X, p.Y)) return false;
        }
        _defenseEntries = entries; _defenseGoals = goals; return true;
    }
    private static bool DefenseArrivalInRange(PlayerState player, Vector2 point)
    {
        // Between 25 m and 40 m from the player.
        float squared = Vector2.DistanceSquared(new(player.X, player.Y), point);
        // 625 and 1600 are 25² and 40².
        return squared >= 625f && squared <= 1600f;
    }
    /// <summary>
    /// Replans the whole defense approach as soon as any unspawned slot's entry is no longer 25–40
    /// m from the player. It returns false when replanning fails, which delays spawning.
    /// </summary>
    private bool RefreshDefenseApproach(PlayerState player)
    {
        if (_defenseEntries is null) return true;
        // Spawned creatures keep their entry; only unspawned slots are replanned.
        for (int i = 0; i < _defenseEntries.Length; i++)
            if (!_spawnedSlots.Contains(i)
                && !DefenseArrivalInRange(player, new(_defenseEntries[i].X, _defenseEntries[i].Z)))
                return TryPlanDefenseApproach(_endpointA, _endpointB, player);
        return true;
    }
    internal bool TryGetDefenseEndpoint(PlayerState player, out Vector2 point)
    {
        // A is due while none are placed, B after that.
        point = _endpointsPlaced == 0 ? _endpointA : _endpointB;
        // Endpoints that are still equal mean none were found. The player must also satisfy
        // CanPlantLinkHead, stand within 2 units and have a clear approach to the matching prop.
        return _endpointA != _endpointB && CanPlantLinkHead(player)
            && Vector2.DistanceSquared(new(player.X, player.Y), point) <= 4f
            && HasClearInteractionApproach(player.PlayerId, _endpointsPlaced == 0 ? 990008 : 990009);
    }
    /// <summary>
    /// Counts one planted endpoint. CanPlantLinkHead stops accepting plantings at two.
    /// </summary>
    internal void RecordDefenseEndpoint() => _endpointsPlaced++;
    /// <summary>
    /// True while the owner is alive at LinkHead with the defense begun. Fighting additionally
    /// requires the Fighting phase.
    /// </summary>
    internal bool DefenseLinkAlive => !_disposed && !_wasDead && _activeStep == (int)LastCartStop.LinkHead
        && _defensePhase != LastCartDefensePhase.None;
    internal bool DefenseIsFighting => DefenseLinkAlive && _defensePhase == LastCartDefensePhase.Fighting;
    /// <summary>
    /// Removes any existing escorts and target leases, then creates Nim and Elba at their formation
    /// points. Both are on team 0 with 80 health, a sword, neutral stats, 360° vision and a 1.5 s
    /// attack cooldown.
    /// </summary>
    private void ResetEscorts()
    {
        foreach (Escort escort in _escorts) _context.RemoveAgent(escort.Actor.EntityId);
        _escorts.Clear(); _targetLease.Clear();
        foreach (int role in new[] { NimId, ElbaId })
        {
            Vector2 at = FormationPoint(role);
            AIAgentComponent ai = AIAgentComponent.CreateWaveEnemy(1.35f, 2f, 3.4f) with { TeamId = 0, AggroRange = 10, VisionRange = 12, VisionAngleDegrees = 360, AttackCooldownTicks = (int)(1.5f * _ticksPerSecond) };
            AIAgentState actor = _context.CreateAgent(new(at.X, 0, at.Y), ai, role == NimId ? "Nim" : "Elba", 0, 0, 1, 80);
            actor.IsWorldAnchored = true; actor.TeamId = 0; actor.EquippedWeaponType = WeaponType.Sword;
            actor.CombatStats = CombatStatsComponent.Neutral;
            _escorts.Add(new(role, actor));
        }
    }
    /// <summary>
    /// Escort role offset beside the cart. A blocked spot moves to the nearest valid cell within 6,
    /// but only if that cell is within 3 units (9 squared).
    /// </summary>
    private Vector2 FormationPoint(int role)
    {
        Vector2 point = _cartPosition + LastCartRoute.Rotate(LastCartRoute.ActorOffset(role), _cartYaw);
        // A blocked edge can make the cart-side spot unreachable; use a nearby valid cell.
        if (_context.NavigationGrid is { } grid && !grid.IsValidSpawnPosition(point.X, point.Y)
            && grid.FindNearestValidCell(point.X, point.Y, 6) is { } nearest)
        {
            Vector2 candidate = new(nearest.Item1, nearest.Item2);
            if (Vector2.DistanceSquared(candidate, point) <= 9f) point = candidate;
        }
        return point;
    }
    /// <summary>
    /// Escorts fight while the beat is running with enemies still undefeated; at LinkHead this also
    /// needs the Fighting phase. After the fight, downed escorts are revived, defenders drop their
    /// target, and each escort is Escorting within 1 unit of its formation point, Returning
    /// otherwise.
    /// </summary>
    private void UpdateEscortPhases()
    {
        // Escorts are created lazily if none exist yet.
        if (_escorts.Count == 0) ResetEscorts();
        bool fighting = _beatStarted && (_activeStep != (int)LastCartStop.LinkHead || DefenseIsFighting)
            && LastCartEncounterPlan.Slots(_activeStep).Count > 0 && !AllDefeated();
        foreach (Escort escort in _escorts)
        {
            // A downed escort stays downed until the fight ends.
            if (fighting) { if (escort.Phase != LastCartEscortPhase.Downed) escort.Phase = LastCartEscortPhase.Defending; continue; }
            if (escort.Phase == LastCartEscortPhase.Downed)
            {
                // Revival restores 80 health, fresh status, attack and AI state, and zero
                // knockback. Spatial grids are refreshed because the agent comes back to life.
                escort.Actor.Vitals = VitalsComponent.Create(80f);
                escort.Actor.IsAlive = escort.Actor.IsSpawned = true;
                escort.Actor.StatusEffects = StatusEffectComponent.Create();
                escort.Actor.AttackPhase = AttackStateComponent.Default;
                escort.Actor.State = AIStateComponent.Default;
                escort.Actor.KnockbackVelX = escort.Actor.KnockbackVelZ = 0;
                escort.Actor.LastDamageSourceId = 0;
                _context.InvalidateSpatialGrids();
            }
            if (escort.Phase == LastCartEscortPhase.Defending)
            {
                // Drop the fight and its target so the escort returns to formation.
                escort.Actor.AttackPhase = AttackStateComponent.Default;
                AIStateComponent formationState = escort.Actor.State; formationState.TargetEntityId = 0; escort.Actor.State = formationState; escort.Actor.VelocityX = escort.Actor.VelocityZ = 0;
            }
            Vector2 point = FormationPoint(escort.Role);
            escort.Phase = Vector2.DistanceSquared(new(escort.Actor.X, escort.Actor.Z), point) <= 1f ? LastCartEscortPhase.Escorting : LastCartEscortPhase.Returning;
        }
    }
    /// <summary>
    /// True only when every escort stands at its formation point.
    /// </summary>
    private bool EscortsReady => _escorts.TrueForAll(e => e.Phase == LastCartEscortPhase.Escorting);
    /// <summary>
    /// Marks an escort downed rather than dead, stops its motion and attack, and drops its target
    /// lease. It returns false for any agent that is not an escort.
    /// </summary>
    internal bool TryDownEscort(AIAgentState agent)
    {
        Escort? escort = _escorts.Find(e => ReferenceEquals(e.Actor, agent));
        if (escort is null) return false;
        escort.Phase = LastCartEscortPhase.Downed; agent.IsAlive = false;
        agent.VelocityX = agent.VelocityZ = agent.KnockbackVelX = agent.KnockbackVelZ = 0;
        agent.AttackPhase = AttackStateComponent.Default;
        _targetLease.Remove(agent.EntityId);
        return true;
    }
    /// <summary>
    /// AI hook that returns true when this scene has steered the agent this tick. Non-escort agents
    /// may be retargeted and then get the archer handling. Escorts return false, leaving normal AI
    /// in charge, while defending within 10 of the cart or mid-attack; otherwise they walk back to
    /// formation.
    /// </summary>
    internal bool TryUpdateEscort(AIAgentState agent, AIBehaviorContext context, int tick)
    {
        Escort? escort = _escorts.Find(e => ReferenceEquals(e.Actor, agent));
        if (escort is null)
        {
            // Retarget only when no authored approach, attack or pending cast is in progress.
            if (!agent.AuthoredApproachTarget.HasValue && !agent.AttackPhase.IsAttacking && agent.EnemySkills?.Pending is null
                && TrySelectEncounterTarget(agent, out int next) && next != agent.State.TargetEntityId)
            {
                var state = agent.State; state.TargetEntityId = next; agent.State = state;
                context.CachedPaths.Remove(agent.EntityId);
                if (_context.TryGetLiveEntityPosition(next, out Vector3 nextPosition, agent.ArenaIndex)) context.UpdateFacingDirection(agent, nextPosition);
            }
            return TryKeepArcherBehindLeader(agent, context, tick);
        }
        bool retreat = escort.Phase == LastCartEscortPhase.Defending && Vector2.DistanceSquared(new(agent.X, agent.Z), _cartPosition) <= 100f;
        if (retreat) return false;
        if (agent.AttackPhase.IsAttacking && escort.Phase == LastCartEscortPhase.Defending) return false;
        // Outside a fight, an escort holds no target.
        var escortState = agent.State; escortState.TargetEntityId = 0; agent.State = escortState;
        Vector2 point = FormationPoint(escort.Role);
        // Beyond 0.5 units from the formation point it walks back; closer, it stops and faces
        // along the cart yaw.
        if (Vector2.DistanceSquared(new(agent.X, agent.Z), point) > .25f) context.MoveAlongPath(agent, new(point.X, 0, point.Y), tick, 1);
        else { context.ClearMovement(agent); context.UpdateFacingDirection(agent, new(agent.X + MathF.Sin(_cartYaw), 0, agent.Z + MathF.Cos(_cartYaw))); }
        return true;
    }
    /// <summary>
    /// Places an encounter archer 6 units beyond the leader (template 73), on the line from the
    /// player through the leader. It returns false whenever normal AI should act instead.
    /// </summary>
    private bool TryKeepArcherBehindLeader(AIAgentState agent, AIBehaviorContext context, int tick)
    {
        const float separation = 6f;
        // Only an encounter archer without an authored approach, attack or
        // pending cast is placed behind its leader.
        if (!_enemies.Contains(agent.EntityId) || agent.CreatureTemplateId != 72
            || agent.AuthoredApproachTarget is not null || agent.AttackPhase.IsAttacking
            || agent.EnemySkills?.Pending is not null || _context.GetPlayerIfExists(_actorId) is not { IsAlive: true } player) return false;
        // Once its target is in range and sight, the archer owns its shot.
        if (agent.State.TargetEntityId != 0
            && _context.TryGetLiveEntityPosition(agent.State.TargetEntityId, out Vector3 chosenTarget, agent.ArenaIndex)
            && Vector2.DistanceSquared(new(agent.X, agent.Z), new(chosenTarget.X, chosenTarget.Z))
                <= agent.Agent.AttackRange * agent.Agent.AttackRange
            && _context.ArenaLayout is { } shootingLayout
            && WallCollisionHelper.HasLineOfSight(shootingLayout, agent.X, agent.Z, chosenTarget.X, chosenTarget.Z))
        {
            // With a clear lane the archer keeps its normal attack. With a blocked lane it looks
            // for a better spot.
            if (ClearArcherShot(agent, new(agent.X, agent.Z), chosenTarget)) return false;
            // An obstacle blocks the projectile lane; step aside to find a clear shot.
            return TryRepositionArcherShot(agent, context, tick, chosenTarget);
        }
        AIAgentState? leader = null;
        foreach (int id in _enemies)
        {
            AIAgentState? candidate = _context.GetAgentIfExists(id);
            if (candidate is { IsAlive: true, CreatureTemplateId: 73 }) { leader = candidate; break; }
        }
        if (leader is null) return false;
        // The player and leader must be at least 0.5 apart, otherwise there is no direction.
        Vector2 outward = new(leader.X - player.X, leader.Z - player.Y);
        if (outward.LengthSquared() < .25f) return false;
        Vector2 destination = new Vector2(leader.X, leader.Z) + Vector2.Normalize(outward) * separation;
        // Within 2 units of the destination, the archer is left alone.
        if (Vector2.DistanceSquared(new(agent.X, agent.Z), destination) <= 4f) return false;
        // The nominal bearing may be invalid; a grid-safe nearby cell will do.
        if (_context.NavigationGrid is not { } grid) return false;
        if (!grid.IsValidSpawnPosition(destination.X, destination.Y))
        {
            var resolved = grid.FindNearestValidCell(destination.X, destination.Y, 4);
            if (resolved is null) return false; destination = new(resolved.Value.X, resolved.Value.Z);
        }
        // Keep a line of sight to the player.
        if (_context.ArenaLayout is not { } layout
            || !WallCollisionHelper.HasLineOfSight(layout, destination.X, destination.Y, player.X, player.Y))
            return false;
        var point = new Vector3(destination.X, 0, destination.Y);
        var path = grid.FindPath(agent.Position, point, 2500);
        if (path.Count == 0 || Vector3.DistanceSquared(path[^1], point) > 1f) return false;
        // Drop a cached path that ends elsewhere so the current rear
        // destination is always installed.
        if (context.CachedPaths.TryGetValue(agent.EntityId, out List<Vector3>? cached)
            && (cached.Count == 0 || Vector3.DistanceSquared(cached[^1], point) > 1f))
            context.CachedPaths.Remove(agent.EntityId);
        // The rear move uses speed factor 0.7.
        context.MoveAlongPath(agent, point, tick, 0.7f);
        return true;
    }
    /// <summary>Whether the authored archer has a wall-safe projectile lane.</summary>
    private bool ClearArcherShot(AIAgentState agent, Vector2 from, Vector3 target)
    {
        // The lane is tested between points 1.15 above sampled ground at each end, with radius
        // 0.12.
        float Ground(float x, float z) => WorldObjectGround.Sample(_context.MultiArena, agent.ArenaIndex, x, z);
        if (_context.ArenaLayout is not { } layout) return false;
        const float ProjectileHeight = 1.15f;
        return !WallCollisionHelper.TryIntersectProjectileObstacle(layout,
            new(from.X, Ground(from.X, from.Y) + ProjectileHeight, from.Y),
            new(target.X, Ground(target.X, target.Z) + ProjectileHeight, target.Z),
            0.12f, out _);
    }
    /// <summary>
    /// Tries points 2, 4 and 6 units away at 45° steps. It takes the first valid cell within attack
    /// range that has a clear lane and a path, and installs that path directly. If none is found,
    /// movement is cleared and it still returns true, so the archer holds position.
    /// </summary>
    private bool TryRepositionArcherShot(AIAgentState agent, AIBehaviorContext context, int tick, Vector3 target)
    {
        if (_context.NavigationGrid is not { } grid) return false;
        // Search nearby rings for a reachable spot in range with a clear shot.
        for (int distance = 1; distance <= 3; distance++)
            for (int arc = 0; arc < 8; arc++)
            {
                float angle = arc * MathF.Tau / 8f;
                var candidate = new Vector2(agent.X + MathF.Cos(angle) * distance * 2f,
                    agent.Z + MathF.Sin(angle) * distance * 2f);
                if (!grid.IsValidSpawnPosition(candidate.X, candidate.Y)
                    || Vector2.DistanceSquared(candidate, new(target.X, target.Z))
                        > agent.Agent.AttackRange * agent.Agent.AttackRange
                    || !ClearArcherShot(agent, candidate, target)) continue;
                var point = new Vector3(candidate.X, 0, candidate.Y);
                var path = grid.FindPath(agent.Position, point, 2500);
                if (path.Count > 0 && Vector3.DistanceSquared(path[^1], point) <= 1f)
                {
                    context.CachedPaths[agent.EntityId] = path;
                    context.PathUpdateTick[agent.EntityId] = tick;
                    context.MoveAlongPath(agent, point, tick, 1);
                    return true;
                }
            }
        context.ClearMovement(agent);
        return true;
    }
    /// <summary>
    /// Chooses a target for an escort or encounter enemy, returning false for any other agent. A
    /// leased target that is still known is kept. Otherwise an enemy retaliates against an escort
    /// that hit it from within 3, or else goes for the player. An escort picks the nearest known
    /// enemy, breaking ties by lower id.
    /// </summary>
    internal bool TrySelectEncounterTarget(AIAgentState agent, out int target)
    {
        target = 0;
        bool escort = _escorts.Exists(e => ReferenceEquals(e.Actor, agent)); if (!escort && !_enemies.Contains(agent.EntityId)) return false;
        int now = _context.CurrentTick, current = agent.State.TargetEntityId;
        // Known means alive, within vision range (12 when unset) and in line of sight. For escorts
        // it must also be an encounter enemy within 10 of the cart.
        bool Known(int id)
        {
            if (!_context.TryGetLiveEntityPosition(id, out Vector3 p, agent.ArenaIndex)) return false;
            if (escort && (!_enemies.Contains(id) || Vector2.DistanceSquared(new(p.X, p.Z), _cartPosition) > 100f)) return false;
            float range = agent.Agent.VisionRange > 0 ? agent.Agent.VisionRange : 12f;
            return Vector3.DistanceSquared(agent.Position, p) <= range * range
                && _context.ArenaLayout is { } layout && WallCollisionHelper.HasLineOfSight(layout, agent.X, agent.Z, p.X, p.Z);
        }
        if (current != 0 && _targetLease.GetValueOrDefault(agent.EntityId) > now && Known(current)) { target = current; return true; }
        if (!escort && _escorts.Exists(e => e.Actor.EntityId == agent.LastDamageSourceId) && Known(agent.LastDamageSourceId)
            && _context.GetAgentIfExists(agent.LastDamageSourceId) is { } retaliation
            && Vector2.DistanceSquared(new(agent.X, agent.Z), new(retaliation.X, retaliation.Z)) <= 9f)
            target = agent.LastDamageSourceId;
        else if (!escort && Known(_actorId)) target = _actorId;
        else if (escort)
        {
            float nearest = float.MaxValue;
            foreach (int id in _enemies) if (Known(id) && _context.GetAgentIfExists(id) is { } enemy)
                { float d = Vector2.DistanceSquared(new(agent.X, agent.Z), new(enemy.X, enemy.Z)); if (d < nearest || (d == nearest && id < target)) { target = id; nearest = d; } }
        }
        else if (Known(current)) target = current;
        // A new target must be reachable by path, or it resets to 0. An accepted target is leased
        // for 1.5 s.
        if (target != 0 && target != current)
        {
            NavigationGrid? grid = _context.NavigationGrid;
            Vector3 point;
            if (grid is null || !_context.TryGetLiveEntityPosition(target, out point, agent.ArenaIndex)
                || grid.FindPath(agent.Position, point, 2500).Count == 0) target = 0;
            else _targetLease[agent.EntityId] = now + (int)(1.5f * _ticksPerSecond);
        }
        return true;
    }
}
