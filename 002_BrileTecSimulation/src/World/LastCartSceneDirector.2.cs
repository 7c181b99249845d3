/*
 * Runs a single-player scripted scene in which the player escorts a cart along a road through a
 * series of steps read from a checkpoint mask. Each call to Update turns the checkpoint into a
 * step, resets enemies, props and the convoy when the step changes or after a death, moves the
 * cart along the road, starts the step's beat, spawns its enemies and tests whether the step is
 * done. When a step is done it is committed through the stage callback and then saved. Event
 * handlers for interactions and deaths change the same flags that Update reads. AI hooks let the
 * two escorts and the scene's enemies pick targets and move by the scene's own rules. Capture
 * packs this shared state into a snapshot that tells the client where to point the player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CombatCore.Attacks;
using CombatCore.Determinism;
using CombatCore.Status;
using BrileTec.Shared.Data;
using BrileTec.Shared.Events;
using BrileTec.Shared.Navigation;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.AI.Behaviors;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Input;
using BrileTec.Simulation.Npcs;
using BrileTec.Simulation.Skills;
using Stride.Core.Mathematics;
using SysVector2 = System.Numerics.Vector2;
using SysVector3 = System.Numerics.Vector3;

namespace BrileTec.Simulation.World;

/// <summary>
/// Single-player authored scene over the Last Cart route.
/// </summary>
internal sealed partial class LastCartSceneDirector : IDisposable
{
    /// <summary>
    /// Cart position on the ground plane. Its Y component is the world Z axis, as PlaceConvoy shows
    /// when it writes point.Y into actor.Z.
    /// </summary>
    private SysVector2 _cartPosition;
    private float _cartYaw;
    /// <summary>
    /// Distance travelled along the road geometry. AdvanceConvoy moves it toward the current step's
    /// stop distance and never past it.
    /// </summary>
    private float _travelDistance;
    private int _routeIndex;
    /// <summary>
    /// Last tick seen by AdvanceConvoy. While it is negative, the next advance uses a time step of
    /// zero.
    /// </summary>
    private int _lastConvoyTick;
    private bool _convoyMoving;
    private bool _beatStarted;

    /// <summary>
    /// Entity ids for the scene's named NPCs and interaction props. Interaction events and death
    /// events are matched against these ids.
    /// </summary>
    internal const int PellId = 990001;
    internal const int NimId = 990002;
    internal const int ElbaId = 990003;
    internal const int WedgeId = 990004;
    internal const int QuiverId = 990005;
    internal const int GateId = 990006;
    internal const int StorageId = 990007;

    private readonly SimulationContext _context;
    private readonly int _actorId;
    private readonly int _ticksPerSecond;
    private readonly SkillSystem _skills;
    /// <summary>
    /// Returns the checkpoint progress bitmask, the push counter used in steps 7 to 9, and whether
    /// the checkpoint is usable. Most entry points do nothing while valid is false.
    /// </summary>
    private readonly Func<(int mask, int push, bool valid)> _checkpoint;
    /// <summary>
    /// Tries to commit the given step as done. Callers save only when it returns true.
    /// </summary>
    private readonly Func<int, bool> _stage;
    private readonly Func<PlayerState, bool> _collectQuiver;
    private readonly Action _save;
    private readonly HashSet<int> _enemies;
    private readonly HashSet<int> _defeated;
    /// <summary>
    /// Indices of encounter-plan slots already spawned in the current step. Comparing its count
    /// with the plan's slot count tells Update whether spawning is still pending.
    /// </summary>
    private readonly HashSet<int> _spawnedSlots;
    /// <summary>
    /// Maps an enemy's entity id to its encounter slot, so a death can look up that slot's elite
    /// flag and seed its health-orb drop.
    /// </summary>
    private readonly Dictionary<int, int> _enemySlots;
    private int _activeStep;
    /// <summary>
    /// Tick when the current step began. When the beat starts it is set again, and that later value
    /// is the base for step 0's timeout and for slots with no delay.
    /// </summary>
    private int _startedTick;
    private int _nextSpawnTick;
    /// <summary>
    /// Tick at which slot 0 spawned, or -1 before that. Delayed slots count their delay from this
    /// tick.
    /// </summary>
    private int _initialArrivalTick;
    private bool _wedgeHeld;
    private bool _quiverTaken;
    private bool _gateSpoken;
    private bool _wasDead;
    private bool _spawnFailed;
    private bool _disposed;
    /// <summary>
    /// Set after the player respawns. It freezes the convoy and the step logic until the player
    /// gives movement input, and it blocks interactions and link planting.
    /// </summary>
    private bool _awaitingRecoveryMovement;
    private bool _wedgeStowed;
    private readonly Func<bool>? _readWheelStopHeld;
    private readonly Func<bool>? _commitWheelStopPickup;
    private readonly List<Escort> _escorts;
    /// <summary>
    /// Maps an agent's entity id to the tick until which it keeps its current target without
    /// re-selecting.
    /// </summary>
    private readonly Dictionary<int, int> _targetLease;

    private void ResetConvoy(int step)
    {
        // Puts the cart exactly at the step's stop with no travel left, so a reset never leaves
        // the cart between stops.
        _routeIndex = LastCartRoute.StopIndex(step);
        _travelDistance = LastCartRoadGeometry.StopDistance(step);
        _cartPosition = LastCartRoadGeometry.Sample(_travelDistance, out _cartYaw);
        PlaceConvoy();
        // The cart's position and yaw have changed, so the navigation data that depends on the
        // cart is rebuilt.
        _context.RefreshLastCartNavigation();
    }

    /// <summary>
    /// Moves the cart toward the stop for this step and reports whether it has arrived. The escort
    /// phases must be updated first, because the cart moves only while every escort is Ready or
    /// Returning.
    /// </summary>
    private bool AdvanceConvoy(PlayerState player, int step, int tick)
    {
        var target = LastCartRoute.StopIndex(step);
        // The time step is clamped to 0 or 1 ticks, so a long gap between updates cannot make the
        // cart jump. The first call after a reset gives 0.
        var dt = _lastConvoyTick < 0 ? 0 : Math.Clamp(tick - _lastConvoyTick, 0, 1);
        _lastConvoyTick = tick;
        float destination = LastCartRoadGeometry.StopDistance(step);
        float mileage = SysVector2.Distance(new SysVector2(player.X, player.Y), _cartPosition);
        // The leash is longer while the cart is already moving (12 against 9). A player standing
        // 10 units away keeps a moving cart rolling but does not start a stopped one.
        float leash = _convoyMoving ? 12f : 9f;
        bool escortReady = _escorts.TrueForAll(e => e.Phase is LastCartEscortPhase.Ready or LastCartEscortPhase.Returning);
        _convoyMoving = escortReady && _travelDistance < destination && mileage <= leash;
        if (_convoyMoving)
        {
            // The cart moves at 1.6 units per second. At 30 ticks per second each tick adds about
            // 0.053 units, and the total is capped at the destination.
            _travelDistance = MathF.Min(destination, _travelDistance + 1.6f * dt / _ticksPerSecond);
            _cartPosition = LastCartRoadGeometry.Sample(_travelDistance, out _cartYaw);
        }
        // A small tolerance absorbs float error, so arriving at the stop distance counts as
        // reaching the target route index.
        if (_travelDistance >= destination - 0.0001f)
            _routeIndex = target;
        if (_routeIndex >= target)
            _convoyMoving = false;
        PlaceConvoy();
        return _routeIndex >= target;
    }

    private void PlaceConvoy()
    {
        // Pell rides with the cart. Its fixed offset is rotated by the cart's yaw and added to the
        // cart position.
        foreach (int id in new[] { PellId })
        {
            var actor = _context.GetNpcIfExists(id);
            if (actor == null) continue;
            var point = _cartPosition + LastCartRoute.Rotate(LastCartRoute.ActorOffset(id), _cartYaw);
            actor.X = point.X;
            actor.Z = point.Y;
        }
        // The cart collider follows the cart every call. The last argument is true only once the
        // active step is past 1.
        _context.PlaceLastCartCollider(_cartPosition, _cartYaw, _activeStep > 1);
    }

    /// <summary>
    /// Builds the snapshot the presentation side reads. It picks a target kind for the current
    /// step, chooses an anchor point for that target and reports whether the whole scene is
    /// complete.
    /// </summary>
    internal LastCartSceneSnapshot Capture()
    {
        var ledger = _checkpoint();
        // The step is clamped to 0..10, so the -1 used before any step is active reads as step 0.
        int step = Math.Clamp(_activeStep, 0, 10);
        // The order of checks sets precedence. Recovery comes first, then Convoy while the cart is
        // still heading to a stop past step 1, then the step's own objective. Step 1 splits on
        // whether the wheel stop is already held.
        var target = _awaitingRecoveryMovement ? LastCartTargetKind.Recovery
                   : !_beatStarted && step > 1 ? LastCartTargetKind.Convoy
                   : step == 0 ? LastCartTargetKind.Pell
                   : step == 1 ? (_wedgeHeld ? LastCartTargetKind.StowWedge : LastCartTargetKind.LockWheel)
                   : step == 2 ? LastCartTargetKind.RelightRidge
                   : step == 3 ? LastCartTargetKind.RetrieveQuiver
                   : step == 4 ? LastCartTargetKind.ClearBend
                   : step == 5 ? LastCartTargetKind.ClaimRockfall
                   : step == 6 ? LastCartTargetKind.ContinueClaim
                   : step >= 7 && step <= 9 ? LastCartTargetKind.DepartJunction
                   : (_gateSpoken ? LastCartTargetKind.Departure : LastCartTargetKind.Gate);
        // Cart-relative targets use the current cart pose. Fixed targets use layout points;
        // ClearBend sits 9 units along X from the bend.
        var anchor = target is LastCartTargetKind.Convoy or LastCartTargetKind.Recovery ? _cartPosition : target switch
        {
            LastCartTargetKind.StowWedge => _cartPosition + LastCartRoute.Rotate(LastCartRoute.StorageOffset, _cartYaw),
            LastCartTargetKind.RetrieveQuiver => _cartPosition + LastCartRoute.Rotate(LastCartRoute.SupplyOffset, _cartYaw),
            LastCartTargetKind.LockWheel => new SysVector2(LastCartSceneLayout.Wedge.X, LastCartSceneLayout.Wedge.Z),
            LastCartTargetKind.RelightRidge => new SysVector2(LastCartSceneLayout.Ridge.X, LastCartSceneLayout.Ridge.Z),
            LastCartTargetKind.ClearBend => new SysVector2(LastCartSceneLayout.Bend.X + 9f, LastCartSceneLayout.Bend.Z),
            LastCartTargetKind.ClaimRockfall or LastCartTargetKind.ContinueClaim => new SysVector2(LastCartSceneLayout.CrateApproach.X, LastCartSceneLayout.CrateApproach.Z),
            LastCartTargetKind.DepartJunction => new SysVector2(LastCartSceneLayout.Junction.X, LastCartSceneLayout.Junction.Z),
            LastCartTargetKind.Departure or LastCartTargetKind.Gate => new SysVector2(LastCartSceneLayout.Gate.X, LastCartSceneLayout.Gate.Z),
            _ => new SysVector2(LastCartSceneLayout.Cart.X, LastCartSceneLayout.Cart.Z),
        };
        // Live NPC positions take priority over the layout fallback for the gate, the supplies and
        // Pell.
        if (target is LastCartTargetKind.Departure or LastCartTargetKind.Gate)
        {
            var gate = _context.GetNpcIfExists(GateId);
            if (gate != null)
                anchor = new SysVector2(gate.X, gate.Z);
        }
        if (target == LastCartTargetKind.RetrieveQuiver)
        {
            var quiver = _context.GetNpcIfExists(QuiverId);
            if (quiver != null) anchor = new SysVector2(quiver.X, quiver.Z);
        }
        if (target == LastCartTargetKind.Pell)
        {
            var pell = _context.GetNpcIfExists(PellId);
            if (pell != null) anchor = new SysVector2(pell.X, pell.Z);
        }

        // During a step with encounter slots, the anchor switches to the cart. If any enemy is
        // alive, it then switches to the living enemy nearest the cart, found by squared distance.
        var activeSlots = LastCartEncounterPlan.Slots(step);
        if (activeSlots.Count > 0)
        {
            anchor = _cartPosition;
            AIAgentState? nearest = null;
            float nearestDistance = float.MaxValue;
            foreach (int id in _enemies)
            {
                var candidate = _context.GetAgentIfExists(id);
                if (candidate == null || !candidate.IsAlive) continue;
                float distance = SysVector2.DistanceSquared(_cartPosition, new SysVector2(candidate.X, candidate.Z));
                if (distance < nearestDistance) { nearest = candidate; nearestDistance = distance; }
            }
            if (nearest != null) anchor = new SysVector2(nearest.X, nearest.Z);
        }
        // The complete flag needs all nine mask bits (511), step 10, a started beat, a spoken gate
        // and a valid checkpoint. A mask of 255 reaches step 10 but does not count as complete.
        return new LastCartSceneSnapshot(step, ledger.mask, ledger.push, _cartPosition, _cartYaw, _travelDistance, _convoyMoving, anchor, target, ledger.valid && ledger.mask == 511 && step == 10 && _beatStarted && _gateSpoken)
        {
            NimEntityId = _escorts.Find(e => e.Role == NimId)?.Actor.EntityId ?? 0,
            ElbaEntityId = _escorts.Find(e => e.Role == ElbaId)?.Actor.EntityId ?? 0,
            NimPhase = _escorts.Find(e => e.Role == NimId)?.Phase ?? LastCartEscortPhase.Ready,
            ElbaPhase = _escorts.Find(e => e.Role == ElbaId)?.Phase ?? LastCartEscortPhase.Ready,
            CargoPhase = step > 3 || _quiverTaken ? LastCartCargoPhase.Released : step == 3 ? LastCartCargoPhase.Following : LastCartCargoPhase.Ready,
        };
    }

    /// <summary>
    /// Yaw measured from the +Y axis toward +X. A target directly along +X gives π/2, and one along
    /// +Y gives 0.
    /// </summary>
    private static float Heading(SysVector2 from, SysVector2 to)
        => MathF.Atan2(to.X - from.X, to.Y - from.Y);

    private void AddNpc(int id, string name, Vector3 point)
        => _context.UpsertNpc(new NpcState(id) { Name = name, X = point.X, Z = point.Z, ArenaIndex = 0, InteractionRadius = 2.4f });

    /// <summary>
    /// Link heads can be planted only by the scene's own player while it is alive, spawned and in
    /// arena 0, not awaiting recovery, in steps 4 to 9 or in step 3 after the quiver is taken, and
    /// only while the checkpoint is valid.
    /// </summary>
    internal bool CanPlantLinkHead(PlayerState player)
        => !_disposed && player.PlayerId == _actorId && !_awaitingRecoveryMovement && player.IsAlive && player.IsSpawned && player.ArenaIndex == 0 && (_activeStep is >= 4 and <= 9 || (_activeStep == 3 && _quiverTaken)) && _checkpoint().valid;

    /// <summary>
    /// Each prop can be used only in its step and before its action is done: the wedge before it is
    /// held, the quiver before it is taken, and the storage bracket after the wedge is held but
    /// before it is stowed.
    /// </summary>
    internal bool CanInteractProp(int playerId, int targetId)
        => !_disposed && playerId == _actorId && !_awaitingRecoveryMovement && _checkpoint().valid &&
           ((targetId == WedgeId && _activeStep == 1 && !_wedgeHeld) ||
            (targetId == QuiverId && _activeStep == 3 && !_quiverTaken) ||
            (targetId == StorageId && _activeStep == 1 && _wedgeHeld && !_wedgeStowed));

    /// <summary>
    /// The player's planar X and Y are lifted into 3D as X and Z, so reachability is tested on the
    /// ground plane against the target NPC.
    /// </summary>
    internal bool HasClearInteractionApproach(int playerId, int targetId)
    {
        if (playerId != _actorId) return false;
        var player = _context.GetPlayerIfExists(playerId);
        if (player == null || !player.IsAlive) return false;
        var target = _context.GetNpcIfExists(targetId);
        var layout = _context.ArenaLayout;
        return target != null && layout != null && LastCartInteractionReachability.IsClear(layout,
            new SysVector3(player.X, 0f, player.Y), new SysVector3(target.X, 0f, target.Z));
    }

    /// <summary>
    /// Lists the command types allowed during the scene. Any other command type returns false.
    /// </summary>
    internal static bool AllowsCommand(ICommand command)
        => command is MoveCommand or MeleeAttackCommand or RangedReleaseCommand
            or MeleeAttackModifierCommand or CastSkillInputCommand or RespawnCommand
            or EquipItemInputCommand or UnequipItemInputCommand or SwitchWeaponInputCommand
            or UseInventoryItemInputCommand or InventorySwapSlotsInputCommand or NpcInteractInputCommand;

    /// <summary>
    /// Runs once per tick. The order is death check, checkpoint, step change reset, recovery gate,
    /// escorts, convoy, beat start, spawning and completion. Each early return stops the later
    /// stages for this tick.
    /// </summary>
    internal void Update(int tick)
    {
        if (_disposed || _context.GetPlayerIfExists(_actorId) is not { IsSpawned: true } player) return;
        if (!player.IsAlive) { BeginRecovery(player); return; }
        var ledger = _checkpoint();
        // An invalid checkpoint also stops the cart, so it never rolls while progress cannot be
        // committed.
        if (!ledger.valid) { _convoyMoving = false; return; }
        // A mask that does not match a known step gives -1, and nothing runs.
        var step = Step(ledger.mask, ledger.push);
        if (step < 0) return;
        if (_activeStep != step || _wasDead)
        {
            bool postDeath = _wasDead;
            // The convoy and escorts are rebuilt only after a death or on the first activation. A
            // normal step advance keeps the cart where it stopped.
            bool resetConvoy = _wasDead || _activeStep == -1;
            ClearEnemies();
            _activeStep = step; _startedTick = tick; _initialArrivalTick = -1; _spawnFailed = false;
            _context.ClearLastCartLinks?.Invoke(_actorId);
            if (step == 1)
            {
                // The wedge-held state for step 1 is read back from the callback, so a wheel stop
                // picked up before a reload stays held.
                _wedgeHeld = _readWheelStopHeld?.Invoke() ?? false;
                _wedgeStowed = false;
            }
            _wasDead = false; _gateSpoken = false; _beatStarted = false;
            if (resetConvoy)
            {
                ResetConvoy(step);
                ResetEscorts();
            }
            // Props are added or removed to match the step: the wedge only in step 1 while not
            // held, the supplies only in step 3, and the bracket only in step 1 once the wedge is
            // held.
            if (step > 1)
                _context.RemoveLastCartInteractionProp(WedgeId);
            else if (step == 1 && _context.GetNpcIfExists(WedgeId) == null)
                AddNpc(WedgeId, "Wooden wheel stop", LastCartSceneLayout.Wedge);
            if (step != 3)
                _context.RemoveLastCartInteractionProp(QuiverId);
            else if (_context.GetNpcIfExists(QuiverId) == null)
                AddNpc(QuiverId, "Cart supplies", CartInteractionPoint(LastCartRoute.SupplyOffset));
            if (step != 1)
                _context.RemoveLastCartInteractionProp(StorageId);
            else if (_wedgeHeld)
                _context.RemoveLastCartInteractionProp(WedgeId);
            if (step == 1 && _wedgeHeld && _context.GetNpcIfExists(StorageId) == null)
                AddNpc(StorageId, "Wheel-stop bracket", CartInteractionPoint(LastCartRoute.StorageOffset));
            // Any step past 3 counts the quiver as already taken. Step 3 itself starts untaken.
            _quiverTaken = step > 3;
            if (step == 10) _context.BreakLastCartProp(990104);
            // A reset moves the player to a safe point beside the cart, if one is found, before
            // the recovery wait begins.
            if (resetConvoy && TryResolveSafeConvoyPoint(out var respawn)) Reposition(player, respawn);
            _awaitingRecoveryMovement = postDeath;
        }
        if (_awaitingRecoveryMovement)
        {
            _convoyMoving = false;
            // With no input the tick ends here. The first nonzero movement clears the wait.
            if (player.InputX == 0f && player.InputY == 0f) return;
            _awaitingRecoveryMovement = false;
        }
        UpdateEscortPhases();
        if (!AdvanceConvoy(player, step, tick)) return;
        // In a step with encounter slots, the beat waits until the player is within 8 units of the
        // cart. Steps without slots start their beat as soon as the cart arrives.
        if (!_beatStarted && LastCartEncounterPlan.Slots(step).Count > 0 &&
            Vector2.Distance(new Vector2(player.X, player.Y), new Vector2(_cartPosition.X, _cartPosition.Y)) > 8f) return;
        if (!_beatStarted)
        {
            _context.RefreshLastCartNavigation();
            _beatStarted = true;
            _startedTick = tick;
            // The first spawn is due two seconds after the beat starts.
            _nextSpawnTick = tick + 2 * _ticksPerSecond;
            Announce(step, tick);
        }
        // After a failed spawn this step spawns no more and skips the completion test. The flag
        // clears on the next step reset.
        if (_spawnFailed) return;
        if (LastCartEncounterPlan.Slots(step).Count > _spawnedSlots.Count && tick >= _nextSpawnTick)
            SpawnForStep(step, tick);
        // Step 0 ends after 9 seconds or once the player moves within 4 units of the cart. Combat
        // steps need every spawned enemy defeated and every escort back in formation. Steps 6 to 8
        // end as soon as the cart arrives.
        bool complete = step switch
        {
            0 => tick - _startedTick >= 9 * _ticksPerSecond ||
                 (Near(player, LastCartSceneLayout.Cart, 4f) && (player.InputX != 0f || player.InputY != 0f)),
            1 => _wedgeStowed,
            2 => AllDefeated() && EscortsReady,
            3 => _quiverTaken,
            4 or 5 or 9 => AllDefeated() && EscortsReady,
            6 or 7 or 8 => true,
            10 => _gateSpoken && _context.GetNpcIfExists(GateId) is { } g &&
                  Near(player, new Vector3(g.X, 0f, g.Z), 2.4f),
            _ => false,
        };
        // The stage callback can refuse. In that case nothing is saved, and the step is tested
        // again next tick.
        if (complete && _stage(step)) _save();
    }

    /// <summary>
    /// Maps a contiguous low-bit mask to a step, one step per bit. For example, 63 gives step 6,
    /// and 127 with push 1 gives step 8. A gap such as mask 5, or a push outside 0..2, gives -1.
    /// </summary>
    internal static int Step(int mask, int push)
        => mask switch { 0 => 0, 1 => 1, 3 => 2, 7 => 3, 15 => 4, 31 => 5, 63 => 6, 127 when push is >= 0 and <= 2 => 7 + push, 255 or 511 => 10, _ => -1 };

    private void OnInteraction(NpcInteractionEvent interaction)
    {
        if (_disposed || _awaitingRecoveryMovement || interaction.PlayerId != _actorId || !_checkpoint().valid) return;
        if (_context.GetPlayerIfExists(_actorId) is not { IsAlive: true, IsSpawned: true } player) return;
        // Talking to Pell in step 0 commits step 0 directly, without waiting for the timeout.
        if (_activeStep == 0 && interaction.NpcId == PellId) { if (_stage(0)) _save(); }
        else if (_activeStep == 1 && interaction.NpcId == WedgeId && !_wedgeHeld)
        {
            // An explicit false from the pickup callback cancels the pickup. With no callback the
            // pickup goes ahead but is not saved here.
            if (_commitWheelStopPickup?.Invoke() == false) return;
            _wedgeHeld = true;
            _context.RemoveLastCartInteractionProp(WedgeId);
            // Once the wedge is held, the cart's storage bracket appears as the next interaction
            // target.
            AddNpc(StorageId, "Wheel-stop bracket", CartInteractionPoint(LastCartRoute.StorageOffset));
            if (_commitWheelStopPickup != null) _save();
        }
        else if (_activeStep == 1 && interaction.NpcId == StorageId && _wedgeHeld && !_wedgeStowed)
        {
            // Stowing only sets the flag. Update then finishes step 1 through the stage callback.
            _wedgeStowed = true;
            _context.RemoveLastCartInteractionProp(StorageId);
            return;
        }
        else if (_activeStep == 3 && interaction.NpcId == QuiverId && !_quiverTaken)
        {
            // The current inventory and equipment states are kept with cloned slot arrays. If
            // stage 3 is refused, they are assigned back along with a reset of the cargo release.
            var inventory = player.InventoryState;
            inventory.Slots = (ItemInstance[])inventory.Slots.Clone();
            var equipment = player.EquipmentState;
            equipment.Slots = (ItemInstance[])equipment.Slots.Clone();
            if (_collectQuiver(player))
            {
                if (_stage(3))
                {
                    _quiverTaken = true;
                    _save();
                }
                else
                {
                    player.InventoryState = inventory;
                    player.EquipmentState = equipment;
                    _context.LastCartCargo?.ResetRelease();
                    player.ProjectInventoryToUiSlots();
                    player.ProjectEquipmentToUiSlots();
                }
            }
        }
        else if (_activeStep == 10 && _beatStarted && interaction.NpcId == GateId)
        {
            // Speaking to the gate in step 10 needs the beat to have started. It posts a message
            // and sets the flag that completion and Capture check.
            _context.EventBus.Publish(GameMessageEvent.Info("story.lastCart.gate.maren", 3f, interaction.Tick));
            _gateSpoken = true;
        }
    }

    /// <summary>
    /// Handles entity deaths. The scene's player enters recovery, and each defeated scene enemy may
    /// drop a health orb.
    /// </summary>
    private void OnDeath(EntityDiedEvent death)
    {
        if (_disposed) return;
        if (death.EntityId == _actorId)
        {
            if (_context.GetPlayerIfExists(_actorId) is { } player) BeginRecovery(player);
        }
        else if (_enemies.Contains(death.EntityId) && _defeated.Add(death.EntityId) &&
                 _context.GetAgentIfExists(death.EntityId) is { } enemy)
        {
            if (_context.GetPlayerIfExists(_actorId) is { } killer && _enemySlots.TryGetValue(death.EntityId, out int slot))
            {
                // The random stream is scoped by player and by a key of step times 32 plus slot,
                // so each slot's drop seed is fixed. For example, step 4 slot 2 uses key 130.
                var stream = _context.AuthoritativeRng!.CreateScopedStream(
                    1213157954u, 0, 0, _actorId, _activeStep * 32 + slot);
                uint seed = (uint)(stream.NextFloat() * int.MaxValue);
                _context.HealthOrbs?.TryDrop(killer, death.EntityId, seed,
                    LastCartEncounterPlan.Slots(_activeStep)[slot].Elite, new SysVector3(enemy.X, 0f, enemy.Z));
            }
        }
    }

    internal bool OwnsPlayer(int playerId) => !_disposed && playerId == _actorId;

    /// <summary>
    /// Runs once per death. The _wasDead flag keeps later calls from clearing again until Update
    /// handles the post-death reset.
    /// </summary>
    private void BeginRecovery(PlayerState player)
    {
        _convoyMoving = false;
        if (_wasDead) return;
        _wasDead = true;
        _context.HealthOrbs?.ResetAttempt();
        ClearEnemies();
        _skills.ClearTransientState(player);
        _skills.ClearTransientState();
        _context.ClearLastCartProjectiles?.Invoke();
        _context.ClearLastCartLinks?.Invoke(_actorId);
        player.InputX = player.InputY = 0f;
    }

    /// <summary>
    /// Besides giving a point, this snaps the cart back to the checkpoint step's stop as a side
    /// effect.
    /// </summary>
    internal bool TryResolveRespawnPoint(int playerId, out Vector3 point)
    {
        point = default;
        if (!OwnsPlayer(playerId)) return false;
        // The checkpoint callback is called twice, once for the mask and once for the push.
        int step = Step(_checkpoint().mask, _checkpoint().push);
        if (step < 0) return false;
        ResetConvoy(step);
        return TryResolveSafeConvoyPoint(out point);
    }

    private bool TryResolveSafeConvoyPoint(out Vector3 point)
    {
        // The preferred respawn point sits at a fixed offset beside the cart, rotated by the
        // cart's yaw. The out point stays at this spot when the method returns false for a missing
        // grid or no nearby valid cell.
        var preferred = _cartPosition + LastCartRoute.Rotate(new SysVector2(-3.8f, -0.6f), _cartYaw);
        point = new Vector3(preferred.X, 0f, preferred.Y);
        var grid = _context.NavigationGrid;
        if (grid == null) return false;
        if (grid.IsValidSpawnPosition(preferred.X, preferred.Y)) return true;
        // Falls back to the nearest valid cell within 12, then checks that cell again before
        // reporting success.
        var safe = grid.FindNearestValidCell(preferred.X, preferred.Y, maxSearchRadius: 12);
        if (safe == null) return false;
        point = new Vector3(safe.Value.x, 0f, safe.Value.z);
        return grid.IsValidSpawnPosition(point.X, point.Z);
    }

    /// <summary>
    /// Spawns any due slots of this step's encounter plan. Each enemy gets an entry point and a
    /// guard point, and the next spawn tick is set from the earliest pending slot.
    /// </summary>
    private void SpawnForStep(int step, int tick)
    {
        if (_context.GetPlayerIfExists(_actorId) is not { IsAlive: true } player) return;
        var slots = LastCartEncounterPlan.Slots(step);
        SysVector3 anchor = new(player.X, 0f, player.Y);
        SysVector3? pairFirst = null, pairSecond = null;
        // For the first spawn of a plan with more than one slot, slots 0 and 1 get their entry
        // points together. If that fails, the attempt is retried one second later.
        if (_spawnedSlots.Count == 0 && slots.Count > 1)
        {
            if (!LastCartEncounterPlan.TryResolvePair(_context, player, anchor, anchor, out var first, out var second))
            { _nextSpawnTick = tick + _ticksPerSecond; return; }
            pairFirst = first; pairSecond = second;
        }
        for (int slot = 0; slot < slots.Count; slot++)
        {
            var item = slots[slot];
            // Slots with no delay are due two seconds after the beat starts. Delayed slots wait
            // for slot 0's arrival. For example, at 30 ticks per second with a delay of 3 and slot
            // 0 at tick 100, the slot is due at tick 190.
            int dueTick = item.DelaySeconds == 0 ? _startedTick + 2 * _ticksPerSecond :
                _initialArrivalTick
            < 0 ? int.MaxValue : _initialArrivalTick + item.DelaySeconds * _ticksPerSecond;
            if (_spawnedSlots.Contains(slot) || tick < dueTick) continue;
            SysVector3 guard = anchor, entry;
            if (slot == 0 && pairFirst.HasValue) entry = pairFirst.Value;
            else if (slot == 1 && pairSecond.HasValue) entry = pairSecond.Value;
            else if (!LastCartEncounterPlan.TryResolveEntry(_context, player, guard, slot, out entry)) continue;
            // Template 72 has its guard point pushed 6 units from the player toward its entry,
            // then snapped to a valid cell within 4. The slot is skipped if the point ends up less
            // than 3 units out along that direction or has no path from the entry.
            if (item.TemplateId == 72)
            {
                var armDirection = entry - guard;
                if (armDirection.LengthSquared() > 0.001f)
                    guard += SysVector3.Normalize(armDirection) * 6f;
                var grid = _context.NavigationGrid;
                if (grid == null) continue;
                if (!grid.IsValidSpawnPosition(guard.X, guard.Z))
                {
                    var safe = grid.FindNearestValidCell(guard.X, guard.Z, maxSearchRadius: 4);
                    if (safe == null) continue;
                    guard = new SysVector3(safe.Value.x, 0f, safe.Value.z);
                }
                if ((armDirection.LengthSquared() > 0.001f &&
                     SysVector3.Dot(guard - anchor, SysVector3.Normalize(armDirection)) < 3f) ||
                    grid.FindPath(entry, guard, 2500).Count == 0)
                    continue;
            }
            var enemy = Spawn(item.TemplateId, new Vector3(entry.X, 0f, entry.Z), tick);
            // A null spawn means the cap was hit or creation failed. Spawn has already set the
            // failure flag, so the rest of this pass stops.
            if (enemy == null) return;
            enemy.AuthoredApproachTarget = guard;
            enemy.AuthoredApproachPlayerId = _actorId;
            // The enemy's health at spawn is stored alongside its authored approach target.
            enemy.AuthoredApproachHealth = enemy.Vitals.Health;
            var encounterState = enemy.State;
            encounterState.GuardPosition = guard;
            enemy.State = encounterState;
            _spawnedSlots.Add(slot);
            // Slot 0's spawn tick becomes the base for every delayed slot.
            if (slot == 0) _initialArrivalTick = tick;
            _enemySlots[enemy.EntityId] = slot;
        }
        // The next attempt is one second away, or sooner if a pending slot falls due earlier.
        _nextSpawnTick = tick + _ticksPerSecond;
        for (int pending = 0; pending < slots.Count; pending++)
        {
            if (_spawnedSlots.Contains(pending)) continue;
            int dueTick = slots[pending].DelaySeconds == 0 ? _startedTick + 2 * _ticksPerSecond :
            _initialArrivalTick
        < 0 ? int.MaxValue : _initialArrivalTick + slots[pending].DelaySeconds * _ticksPerSecond;
            if (dueTick > tick) _nextSpawnTick = Math.Min(_nextSpawnTick, dueTick);
        }
    }

    private AIAgentState? Spawn(int template, Vector3 point, int tick)
    {
        int live = _enemies.Count(id => _context.GetAgentIfExists(id) is { IsAlive: true });
        // At most four scene enemies are alive at once. Reaching the cap marks the step's spawning
        // as failed, not just postponed.
        if (live >= 4) { _spawnFailed = true; return null; }
        var enemy = AuthoredCreatureSpawner.Spawn(new SpawnCreatureCommand(tick, 0, template, 1, point.X, point.Z, 0, 0), _context);
        if (enemy == null) { _spawnFailed = true; return null; }
        enemy.IsWorldAnchored = true;
        _enemies.Add(enemy.EntityId);
        return enemy;
    }

    /// <summary>
    /// Removes every scene enemy agent and forgets all per-step enemy records, including defeats
    /// and spawned slots.
    /// </summary>
    private void ClearEnemies()
    {
        foreach (int id in _enemies) _context.RemoveAgent(id);
        _enemies.Clear(); _defeated.Clear(); _spawnedSlots.Clear(); _enemySlots.Clear();
    }

    /// <summary>
    /// Checks in arena 0 only, and compares the player's planar X and Y with the anchor's X and Z
    /// using squared distances.
    /// </summary>
    private static bool Near(PlayerState player, Vector3 anchor, float radius)
        => player.ArenaIndex == 0 && (player.X - anchor.X) * (player.X - anchor.X)
         + (player.Y - anchor.Z) * (player.Y - anchor.Z) <= radius * radius;

    /// <summary>
    /// Gives the layout point for each step. Steps 0, 1 and anything outside 2..10 fall back to the
    /// cart.
    /// </summary>
    private static Vector3 Anchor(int step) => step switch
    {
        2 or 3 => LastCartSceneLayout.Cart,
        4 => LastCartSceneLayout.Bend,
        5 or 6 => LastCartSceneLayout.Crate,
        7 or 8 or 9 => LastCartSceneLayout.Junction,
        10 => LastCartSceneLayout.Gate,
        _ => LastCartSceneLayout.Cart,
    };

    /// <summary>
    /// Teleports the player and clears its velocity, input, knockback, jump and interaction
    /// context, then rebuilds the spatial grids so lookups see the new position.
    /// </summary>
    private void Reposition(PlayerState player, Vector3 point)
    {
        player.X = point.X; player.Y = point.Z;
        player.VelocityX = player.VelocityY = player.InputX = player.InputY = 0f;
        player.KnockbackVelX = player.KnockbackVelY = 0f;
        player.ResetJump();
        player.ClearInteractionContext();
        _context.InvalidateSpatialGrids();
    }

    private void Announce(int step, int tick)
    {
        // Steps 6 to 8 have no announcement. Other steps post a message keyed by the step number.
        if (step is >= 6 and <= 8) return;
        var key = $"story.lastCart.step.{step}";
        _context.EventBus.Publish(GameMessageEvent.Info(key, 4f, tick));
    }

    /// <summary>
    /// Safe to call more than once. It clears the dynamic arena placements, unsubscribes both
    /// handlers, detaches from the context only if this instance is the registered scene, and
    /// removes all enemies and escorts.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _context.HealthOrbs?.ResetAttempt();
        if (_context.ArenaLayout is { } layout) { layout.DynamicObjectPlacements.Clear(); layout.DynamicObjectRevision++; }
        _context.EventBus.Unsubscribe<NpcInteractionEvent>(OnInteraction);
        _context.EventBus.Unsubscribe<EntityDiedEvent>(OnDeath);
        _context.ClearLastCartLinks?.Invoke(_actorId);
        if (ReferenceEquals(_context.LastCartScene, this)) _context.LastCartScene = null;
        ClearEnemies();
        foreach (var escort in _escorts) _context.RemoveAgent(escort.Actor.EntityId);
        _escorts.Clear();
    }

    private Vector3 CartInteractionPoint(SysVector2 offset)
    {
        var point = _cartPosition + LastCartRoute.Rotate(offset, _cartYaw);
        return new Vector3(point.X, 0f, point.Y);
    }

    /// <summary>
    /// Replaces both escorts with new agents at their formation points. The target leases are
    /// cleared too, since they belong to the removed agents.
    /// </summary>
    private void ResetEscorts()
    {
        foreach (var escort in _escorts) _context.RemoveAgent(escort.Actor.EntityId);
        _escorts.Clear(); _targetLease.Clear();
        foreach (int role in new[] { NimId, ElbaId })
        {
            var point = FormationPoint(role);
            var behavior = AIAgentComponent.CreateWaveEnemy(1.35f, 2f, 3.4f);
            // The escorts are on team 0 with 360-degree vision, a 10-unit aggro range and 1.5
            // seconds between attacks.
            behavior.TeamId = 0; behavior.AggroRange = 10f; behavior.VisionRange = 12f;
            behavior.VisionAngleDegrees = 360f; behavior.AttackCooldownTicks = (int)(1.5f * _ticksPerSecond);
            var actor = _context.CreateAgent(new SysVector3(point.X, 0f, point.Y), behavior,
                role == NimId ? "Nim" : "Elba", 0, 0, 1, 80f);
            actor.IsWorldAnchored = true;
            actor.TeamId = 0;
            actor.EquippedWeaponType = WeaponType.Blade;
            actor.CombatStats = CombatStatsComponent.Neutral;
            _escorts.Add(new Escort(role, actor));
        }
    }

    /// <summary>
    /// The formation slot is the role's offset rotated by the cart's yaw. An invalid slot snaps to
    /// a nearby valid cell only if that cell is within 3 units (9 squared), and otherwise keeps the
    /// raw point.
    /// </summary>
    private SysVector2 FormationPoint(int role)
    {
        var point = _cartPosition + LastCartRoute.Rotate(LastCartRoute.ActorOffset(role), _cartYaw);
        var grid = _context.NavigationGrid;
        if (grid != null && !grid.IsValidSpawnPosition(point.X, point.Y) &&
            grid.FindNearestValidCell(point.X, point.Y, 6) is var safe && safe != null)
        {
            var recovered = new SysVector2(safe.Value.x, safe.Value.z);
            if (SysVector2.DistanceSquared(recovered, point) <= 9f) point = recovered;
        }
        return point;
    }

    private void UpdateEscortPhases()
    {
        // Recreates the escorts if the list has been emptied.
        if (_escorts.Count == 0) ResetEscorts();
        // An encounter is running once the beat has started, the step has slots and some spawned
        // enemy is not yet defeated. Before the first spawn the defeated check decides.
        bool encounter = _beatStarted && LastCartEncounterPlan.Slots(_activeStep).Count > 0 &&
                         !AllDefeated();
        foreach (var escort in _escorts)
        {
            if (encounter)
            {
                if (escort.Phase != LastCartEscortPhase.Down)
                    escort.Phase = LastCartEscortPhase.Engaged;
            }
            else
            {
                // After combat a downed escort is revived in place with full health and reset
                // status, attack and AI state.
                if (escort.Phase == LastCartEscortPhase.Down)
                {
                    escort.Actor.Vitals = VitalsComponent.Create(80f);
                    escort.Actor.IsAlive = escort.Actor.IsSpawned = true;
                    escort.Actor.StatusEffects = StatusEffectComponent.Create();
                    escort.Actor.AttackPhase = AttackStateComponent.Default;
                    escort.Actor.State = AIStateComponent.Default;
                    escort.Actor.KnockbackVelX = escort.Actor.KnockbackVelZ = 0f;
                    escort.Actor.LastDamageSourceId = 0;
                    _context.InvalidateSpatialGrids();
                }
                if (escort.Phase == LastCartEscortPhase.Engaged)
                {
                    escort.Actor.AttackPhase = AttackStateComponent.Default;
                    var state = escort.Actor.State;
                    state.TargetEntityId = 0;
                    escort.Actor.State = state;
                    escort.Actor.VelocityX = escort.Actor.VelocityZ = 0f;
                }
                var desired = FormationPoint(escort.Role);
                // An escort within 1 unit of its slot is Ready. Any escort farther away is
                // Returning, which still lets the cart move.
                escort.Phase = SysVector2.DistanceSquared(new SysVector2(escort.Actor.X, escort.Actor.Z), desired) <= 1f
                    ? LastCartEscortPhase.Ready : LastCartEscortPhase.Returning;
            }
        }
    }

    private bool EscortsReady => _escorts.TrueForAll(e => e.Phase == LastCartEscortPhase.Ready);

    /// <summary>
    /// Used instead of a normal death, so a downed escort stays in the list and comes back after
    /// the fight. Returns false for agents that are not escorts.
    /// </summary>
    internal bool TryDownEscort(AIAgentState agent)
    {
        var escort = _escorts.Find(e => ReferenceEquals(e.Actor, agent));
        if (escort == null) return false;
        escort.Phase = LastCartEscortPhase.Down;
        agent.IsAlive = false;
        agent.KnockbackVelX = agent.KnockbackVelZ = agent.VelocityX = agent.VelocityZ = 0f;
        agent.AttackPhase = AttackStateComponent.Default;
        _targetLease.Remove(agent.EntityId);
        return true;
    }

    /// <summary>
    /// Returns true when this scene has taken over the agent's movement for the tick, and false to
    /// leave it to the default behavior.
    /// </summary>
    internal bool TryUpdateEscort(AIAgentState agent, AIBehaviorContext context, int tick)
    {
        var escort = _escorts.Find(e => ReferenceEquals(e.Actor, agent));
        if (escort == null)
        {
            // Non-escort agents get a new follow target only when they are not on an authored
            // approach, not attacking, have no pending skill, and the selected target differs from
            // the current one.
            if (!agent.AuthoredApproachTarget.HasValue && !agent.AttackPhase.IsAttacking &&
                agent.EnemySkills?.Pending == null &&
                TrySelectEncounterTarget(agent, out int followTarget) &&
                followTarget != agent.State.TargetEntityId)
            {
                var follow = agent.State; follow.TargetEntityId = followTarget; agent.State = follow;
                if (_context.TryGetLiveEntityPosition(followTarget, out var followPoint, agent.ArenaIndex))
                    context.UpdateFacingDirection(agent, followPoint);
            }
            return TryKeepArcherBehindLeader(agent, context, tick);
        }
        // An engaged escort within 10 units of the cart fights under its normal AI. So does any
        // engaged escort that is mid-attack.
        if (escort.Phase == LastCartEscortPhase.Engaged &&
            SysVector2.DistanceSquared(new SysVector2(agent.X, agent.Z), _cartPosition) <= 10f * 10f) return false;
        if (agent.AttackPhase.IsAttacking && escort.Phase == LastCartEscortPhase.Engaged) return false;
        var encounterState = agent.State; encounterState.TargetEntityId = 0; agent.State = encounterState;
        var point = FormationPoint(escort.Role);
        // The escort walks back until it is within 0.5 units (0.25 squared), then stops and faces
        // the cart's heading. It uses the same sine and cosine convention as Heading.
        if (SysVector2.DistanceSquared(new SysVector2(agent.X, agent.Z), point) > .25f)
            context.MoveAlongPath(agent, new SysVector3(point.X, 0f, point.Y), tick, 1f);
        else
        {
            context.ClearMovement(agent);
            context.UpdateFacingDirection(agent, new SysVector3(agent.X + MathF.Sin(_cartYaw), 0f, agent.Z + MathF.Cos(_cartYaw)));
        }
        return true;
    }

    /// <summary>
    /// Keeps a template 72 enemy 6 units behind the first living template 73 enemy, on the line
    /// from the player through that enemy. It moves only if the spot is valid or can be snapped
    /// nearby and still sees the player.
    /// </summary>
    private bool TryKeepArcherBehindLeader(AIAgentState agent, AIBehaviorContext context, int tick)
    {
        if (!_enemies.Contains(agent.EntityId) || agent.CreatureTemplateId != 72 ||
            agent.AuthoredApproachTarget.HasValue || agent.AttackPhase.IsAttacking ||
            _context.GetPlayerIfExists(_actorId) is not { IsAlive: true } player) return false;
        AIAgentState? blade = null;
        foreach (int id in _enemies)
        {
            var candidate = _context.GetAgentIfExists(id);
            if (candidate != null && candidate.IsAlive && candidate.CreatureTemplateId == 73) { blade = candidate; break; }
        }
        if (blade == null) return false;
        var direction = new SysVector2(blade.X - player.X, blade.Z - player.Y);
        // The move is skipped when the leader stands within 0.5 units of the player, since the
        // direction would be undefined.
        if (direction.LengthSquared() < .25f) return false;
        var point = new SysVector2(blade.X, blade.Z) + SysVector2.Normalize(direction) * 6f;
        // Already within 2 units of the spot, so the agent does not move.
        if (SysVector2.DistanceSquared(new SysVector2(agent.X, agent.Z), point) <= 4f)
            return false;
        var grid = _context.NavigationGrid;
        if (grid == null) return false;
        if (!grid.IsValidSpawnPosition(point.X, point.Y))
        {
            if (grid.FindNearestValidCell(point.X, point.Y, 4) is not { } safe) return false;
            point = new SysVector2(safe.x, safe.z);
        }
        var layout = _context.ArenaLayout;
        if (layout == null || !WallCollisionHelper.HasLineOfSight(layout, point.X, point.Y, player.X, player.Y)) return false;
        context.MoveAlongPath(agent, new SysVector3(point.X, 0f, point.Y), tick, .7f);
        return true;
    }

    /// <summary>
    /// Picks targets for escorts and scene enemies. It returns true for any participant, even when
    /// it settles on no target (0), and false for other agents.
    /// </summary>
    internal bool TrySelectEncounterTarget(AIAgentState agent, out int target)
    {
        target = 0;
        bool escort = _escorts.Exists(e => ReferenceEquals(e.Actor, agent));
        if (!escort && !_enemies.Contains(agent.EntityId)) return false;
        int tick = _context.CurrentTick, current = agent.State.TargetEntityId;
        bool CanSee(int id)
        {
            if (!_context.TryGetLiveEntityPosition(id, out var point, agent.ArenaIndex)) return false;
            // Escorts can only see scene enemies that stand within 10 units of the cart, so they
            // never chase far from the convoy.
            if (escort && (!_enemies.Contains(id) || SysVector2.DistanceSquared(
                new SysVector2(point.X, point.Z), _cartPosition) > 10f * 10f)) return false;
            float range = agent.Agent.VisionRange > 0 ? agent.Agent.VisionRange : 12f;
            return SysVector3.DistanceSquared(agent.Position, point) <= range * range &&
                   _context.ArenaLayout is { } layout &&
                   WallCollisionHelper.HasLineOfSight(layout, agent.X, agent.Z, point.X, point.Z);
        }
        // A current target under an unexpired lease is kept while it stays visible.
        if (current != 0 && _targetLease.GetValueOrDefault(agent.EntityId) > tick && CanSee(current)) { target = current; return true; }
        if (!escort)
        {
            int retaliation = agent.LastDamageSourceId;
            // An enemy hit by an escort standing within 3 units retaliates. Otherwise it targets
            // the player, and failing that keeps a current target it can still see.
            if (_escorts.Exists(e => e.Actor.EntityId == retaliation) && CanSee(retaliation) &&
                _context.GetAgentIfExists(retaliation) is { } retaliator &&
                SysVector2.DistanceSquared(new SysVector2(agent.X, agent.Z),
                    new SysVector2(retaliator.X, retaliator.Z)) <= 3f * 3f)
                target = retaliation;
            else if (CanSee(_actorId)) target = _actorId;
            else if (CanSee(current)) target = current;
        }
        else
        {
            float best = float.MaxValue;
            foreach (int id in _enemies)
            {
                if (!CanSee(id)) continue;
                var enemy = _context.GetAgentIfExists(id);
                if (enemy == null) continue;
                float d = SysVector2.DistanceSquared(new SysVector2(agent.X, agent.Z), new SysVector2(enemy.X, enemy.Z));
                // Escorts take the nearest visible enemy by squared distance. A tie goes to the
                // lower entity id.
                if (d < best || (d == best && id < target)) { target = id; best = d; }
            }
        }
        // A newly chosen target with no path is dropped to 0. A reachable one is leased for 1.5
        // seconds.
        if (target != 0 && target != current)
        {
            if (_context.NavigationGrid is not { } grid || !_context.TryGetLiveEntityPosition(
                    target, out var targetPoint, agent.ArenaIndex) ||
                grid.FindPath(agent.Position, targetPoint, 2500).Count == 0)
                target = 0;
            else
                _targetLease[agent.EntityId] = tick + (int)(1.5f * _ticksPerSecond);
        }
        return true;
    }

    /// <summary>
    /// Pairs an escort's role id with its agent and tracks its phase, which UpdateEscortPhases and
    /// TryDownEscort set.
    /// </summary>
    private sealed class Escort
    {
        public Escort(int role, AIAgentState actor)
        {
            Role = role;
            Actor = actor;
        }

        internal int Role { get; }

        internal AIAgentState Actor { get; }

        internal LastCartEscortPhase Phase { get; set; }
    }
}
