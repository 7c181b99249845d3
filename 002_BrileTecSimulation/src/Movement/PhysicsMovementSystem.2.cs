namespace BrileTec.Simulation.Movement;

using BrileTec.Shared.GameData;
using BrileTec.Shared.Physics;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.World;
using CombatCore.Animation;
using Stride.Core.Mathematics;

/// <summary>
/// Isolated Stride Physics integration layer for BrileTec.
///
/// Implements character movement with:
/// - Kinematic stepping, or physics stepping through an injected body driver
/// - Collision resolution against static walls/props, towers and built structures
/// - Push-out resolution for player-agent contact
/// - Jump arcs and plunge steering
///
/// This system bridges the deterministic server simulation with the physics engine
/// while maintaining server authority over all state changes.
/// </summary>
/// <remarks>
/// Physics bodies are simulation state (they drive positions used by combat and AI).
/// Their creation/teardown/stepping is owned through <see cref="IPhysicsBodyDriver"/> so the
/// simulation assembly stays free of the physics runtime: the production driver is injected,
/// and without one only the deterministic kinematic path runs. Contact resolution itself is
/// runtime-independent.
/// </remarks>
public sealed class PhysicsMovementSystem
{
    private const int StructureContactIterations = 4;
    private const int PushDiagThrottleTicks = 25;
    private const float SimulationTicksPerSecond = 50f;
    private const float InputDeadzone = 0.1f;
    internal const float InputDeadzoneSq = InputDeadzone * InputDeadzone;
    private const float WallContactPadding = 0.01f;
    private const float MinBoxExtent = 0.05f;
    private const int InputHeldDetectionTicks = 4;
    private const int PostReleaseLockTicks = 13;

    private static readonly bool DebugPlayerBlocking = SimulationDebugFlags.DebugPhysicsVerbose;

    private readonly SimulationContext _context;
    private readonly IPhysicsBodyDriver? _driver;
    private bool _physicsEnabled;

    // Gate / door progress. The layout whose gates are simulated, and the server tick of the
    // last pass — kept so each pass advances doors by exactly the ticks elapsed rather than 1.
    // The state array rebuilds the first time TickArenaGates sees a layout it has not simulated.
    private ArenaGateState[] _gateStates = Array.Empty<ArenaGateState>();
    private ArenaLayout? _gateLayout;
    private int _lastGateTick;

    // Scratch list of positions a door should react to: every spawned, living player and agent.
    // Kept as a field so the per-tick gate pass allocates nothing.
    private readonly List<Vector2> _gateProbeScratch = new(64);

    // Scratch query output for tower contacts. Cleared and reused per body to avoid GC.
    private readonly List<(int TowerId, float PlanarDistance)> _towerQueryScratch = new(8);

    // Scratch list of nearby structure boxes: each entry is (worldXZ center, full size) for a
    // structure that has a box body. Built per body from the same spatial-grid query as the tower
    // lookup, and fed to the shared wall-push pass.
    private readonly List<(Vector3 Center, Vector3 Size)> _structureBoxScratch = new(8);

    // Start position and arena of each body at the beginning of the tick, used by the passage safety pass.
    private readonly Dictionary<(bool IsPlayer, int Id), (float X, float Z, int ArenaIndex)> _movementStarts = new();

    public PhysicsMovementSystem(SimulationContext context, IPhysicsBodyDriver? physicsDriver = null)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _driver = physicsDriver;
        // The driver gets a back reference before any update runs, so its first PreStep can
        // already call into this system.
        _driver?.Attach(this);
    }

    public void SetPhysicsEnabled(bool enabled)
    {
        // Enabling physics without a driver is rejected up front. Both update paths dereference
        // the driver whenever physics is enabled.
        if (enabled && _driver == null)
        {
            throw new InvalidOperationException("Physics mode requires an IPhysicsBodyDriver (the production host injects the Stride/Bullet driver); without one only the kinematic path is available.");
        }

        // Repeating the current setting is a no-op, so the log line appears only on a real change.
        if (_physicsEnabled == enabled)
            return;

        _physicsEnabled = enabled;
        SimLogger.Info("Physics system " + (enabled ? "ENABLED" : "DISABLED") + " - using " + (enabled ? "Stride Physics" : "kinematic movement"));
    }

    public void PrePhysicsUpdate(SimulationGameTime gameTime)
    {
        AdvancePlayerJumps();
        _context.ReconcileEntityArenaIndices(null);
        // Starts are captured after jumps advance and arena indices are reconciled, but before any
        // stepping. The passage-safety sweep then measures the whole tick's movement from here.
        CaptureMovementStarts();

        if (_physicsEnabled)
        {
            // In physics mode the driver steps the bodies itself. The kinematic stepping and the
            // passage pass are left for PostPhysicsSync, after the engine has moved everything.
            _driver!.PreStep(gameTime);
            return;
        }

        ApplyKinematicMovement(gameTime);
        // The kinematic step already refuses wall-crossing steps. This sweep still runs afterward
        // because contact push-outs inside ApplyKinematicMovement can shove a body through a thin
        // wall.
        EnforcePassageSafety();
        // Bodies moved again in the passage pass, so grids built from earlier positions are stale.
        _context.InvalidateDynamicSpatialGrids();
    }

    public void PostPhysicsSync()
    {
        if (!_physicsEnabled)
            return;

        _driver!.SyncFromPhysics();
        _context.ReadPlayers(_playerReadBuffer);
        _context.ReadAgents(_agentReadBuffer);
        var players = _playerReadBuffer;
        var agents = _agentReadBuffer;

        // The body contacts are resolved first. Towers and walls run afterward, only when
        // something moved, so a body pushed by a neighbour cannot be left inside a wall or
        // structure.
        bool corrected = ResolveEntityCollisions(players, agents);
        corrected |= EnforcePassageSafety();
        // When nothing was corrected, the walls and towers are skipped. Arena doors still advance
        // every tick regardless, as on the kinematic path.
        if (corrected)
        {
            ResolveTowerCollisions(players, agents);
            ResolveWallPenetrations(_context.ArenaLayout, players, agents);
            // The corrected positions are written back to the physics bodies. Otherwise the next
            // physics step would resume from the uncorrected spots.
            _driver.SyncToPhysics(players, agents);
        }
        else
        {
            TickArenaGates(_context.ArenaLayout, players, agents);
        }

        _context.InvalidateDynamicSpatialGrids();
        LogCorrectionStats();

        if (DebugPlayerBlocking)
        {
            _driver.LogPerTickDiagnostics();
            LogPlayerHerdDiagnostics();
        }
    }

    public void ClearAllBodies()
    {
        _driver?.ClearAllBodies();
    }

    public IReadOnlyList<PhysicsSceneBodyDiagnostic> CaptureSceneBodyDiagnostics()
    {
        return _driver?.CaptureSceneBodyDiagnostics() ?? Array.Empty<PhysicsSceneBodyDiagnostic>();
    }

    /// <summary>
    /// Advances every player's jump arc by one tick: dive ascent, plunge apex hold, then the
    /// regular (or plunge) height curve. A dead or movement-blocked player loses the jump.
    /// </summary>
    private void AdvancePlayerJumps()
    {
        _context.ReadPlayers(_playerReadBuffer);
        foreach (var player in _playerReadBuffer)
        {
            // Grounded players have their height and plunge flag forced back to zero every tick.
            // No stale value can linger once the counter is spent.
            if (player.JumpTicksRemaining <= 0)
            {
                player.JumpHeight = 0f;
                player.IsPlunging = false;
                continue;
            }

            if (!player.IsAlive || player.StatusEffects.IsMovementBlocked())
            {
                // ResetJump clears the whole jump. A stun or death mid-air therefore drops the
                // player to the ground this tick rather than finishing the arc.
                player.ResetJump();
            }
            else if (player.IsPlunging && player.DiveAscentTicks > 0)
            {
                player.DiveAscentTicks--;
                // The elapsed ascent count runs from 1 up to the total. For a 5-tick ascent the
                // first tick samples step 1 of 5, and the last tick samples 5 of 5.
                player.JumpHeight = PlayerJumpTuning.DiveAscentHeightAt(
                    player.DiveAscentTotalTicks - player.DiveAscentTicks,
                    player.DiveAscentTotalTicks,
                    player.PlungeFromHeight);
            }
            else if (player.IsPlunging && player.PlungeApexHoldTicks > 0)
            {
                player.PlungeApexHoldTicks--;
                // During the apex hold the height is pinned to the plunge start height, and the
                // jump counter is paused.
                player.JumpHeight = player.PlungeFromHeight;
            }
            else
            {
                player.JumpTicksRemaining--;
                // The total is held at 1 or more, so the height curve never divides by zero on a
                // malformed jump.
                int totalTicks = Math.Max(1, player.JumpTotalTicks);
                // With 20 total ticks, the first regular tick has 19 remaining and samples elapsed
                // 1. The landing tick samples elapsed 20.
                int elapsedTicks = totalTicks - player.JumpTicksRemaining;
                player.JumpHeight = player.IsPlunging
                    ? PlayerJumpTuning.PlungeHeightAt(elapsedTicks, totalTicks, player.PlungeFromHeight)
                    : PlayerJumpTuning.HeightAt(elapsedTicks, totalTicks, PlayerJumpTuning.ApexHeight);

                // The landing tick overrides whatever height the curve returned with exactly zero.
                if (player.JumpTicksRemaining == 0)
                {
                    // Landed: clear all plunge/dive state.
                    player.JumpHeight = 0f;
                    player.IsPlunging = false;
                    player.HasPlungeSteerTarget = false;
                    player.DiveAscentTicks = 0;
                    player.DiveAscentTotalTicks = 0;
                    player.DiveLockTargetId = 0;
                    player.DiveAirControlMultiplier = 1f;
                }
            }
        }
    }

    internal static bool TryStartJump(PlayerState p)
    {
        if (!CanStartJump(p))
            return false;

        // At least two ticks are used, so a jump always spends one tick rising before it can land.
        // This holds even if the tuning value is 0 or 1.
        p.JumpTotalTicks = Math.Max(2, PlayerJumpTuning.AirTimeTicks);
        p.JumpTicksRemaining = p.JumpTotalTicks;
        p.JumpHeight = 0f;
        // Plunge state from an earlier jump is cleared, so a new jump never starts already
        // plunging.
        p.PlungeTriggered = false;
        p.IsPlunging = false;
        p.PlungeFromHeight = 0f;
        return true;
    }

    internal static bool CanStartJump(PlayerState p)
    {
        if (p == null || !p.IsAlive || !p.IsSpawned)
            return false;
        if (p.JumpTicksRemaining > 0)
            return false;
        if (p.StatusEffects.IsMovementBlocked())
            return false;
        // Crouching blocks a jump. Crouch state is in turn dropped while airborne, so the two
        // never hold at once.
        if (p.IsCrouching)
            return false;
        if (IsJumpBlockedUntilHit(p))
            return false;
        if (IsInPlungeCommit(p))
            return false;
        return true;
    }

    /// <summary>An attack that is preparing or striking blocks a new jump until it has hit.</summary>
    internal static bool IsJumpBlockedUntilHit(PlayerState p)
    {
        // Only the windup and strike phases block a jump. Recovery does not, except for a plunge,
        // which IsInPlungeCommit covers.
        var phase = p.AttackPhase.CurrentPhase;
        return phase == AttackPhase.Preparing || phase == AttackPhase.Strike;
    }

    /// <summary>True while a plunge attack is in its strike or recovery phase.</summary>
    internal static bool IsInPlungeCommit(PlayerState p)
    {
        // Only the plunge preset commits. Strike and recovery of other attacks leave jumping to
        // IsJumpBlockedUntilHit.
        if (p.AttackPhase.ActiveAttackPreset != CombatAnimationPreset.Plunge)
            return false;

        var phase = p.AttackPhase.CurrentPhase;
        return phase == AttackPhase.Strike || phase == AttackPhase.Recovery;
    }

    /// <summary>
    /// Steering input toward the plunge target: zero inside the deadband, full strength beyond the
    /// arrive radius, scaled linearly in between.
    /// </summary>
    internal static Vector2 ResolvePlungeSteerInput(PlayerState player)
    {
        if (!player.HasPlungeSteerTarget)
            return Vector2.Zero;

        float deltaX = player.PlungeSteerTargetX - player.X;
        float deltaY = player.PlungeSteerTargetY - player.Y;
        float distanceSq = deltaX * deltaX + deltaY * deltaY;
        // A negative tuning deadband is treated as zero, so steering is never switched off for
        // every distance.
        float deadband = MathF.Max(0f, PlayerJumpTuning.PlungeSteerDeadband);
        // A non-finite distance means a bad target or position, so steering returns zero rather
        // than a NaN heading.
        if (!float.IsFinite(distanceSq) || distanceSq <= deadband * deadband)
            return Vector2.Zero;

        float distance = MathF.Sqrt(distanceSq);
        // The arrive radius has a floor of 0.05 m, keeping the divide below finite.
        float arriveRadius = MathF.Max(0.05f, PlayerJumpTuning.PlungeSteerArriveRadius);
        // With an arrive radius of 2 m, a target 1 m away gives half-strength input, and one 3 m
        // away gives full strength.
        float strength = Math.Clamp(distance / arriveRadius, 0f, 1f);
        return new Vector2(deltaX / distance * strength, deltaY / distance * strength);
    }

    /// <summary>
    /// Kinematic path (no physics driver): steps every body by its desired velocity, then resolves
    /// body contacts, towers, doors and walls.
    /// </summary>
    private void ApplyKinematicMovement(SimulationGameTime gameTime)
    {
        // A missing or non-positive frame time moves nothing. No contact, tower or wall pass runs
        // on that tick either.
        if (gameTime == null)
            return;

        float deltaSeconds = (float)gameTime.Elapsed.TotalSeconds;
        if (deltaSeconds <= 0f)
            return;

        var arena = _context.ArenaLayout;
        _context.ReadPlayers(_playerReadBuffer);
        _context.ReadAgents(_agentReadBuffer);
        var players = _playerReadBuffer;
        var agents = _agentReadBuffer;

        foreach (var player in players)
        {
            if (!player.IsSpawned || !player.IsAlive) continue;

            if (player.StatusEffects.IsMovementBlocked())
            {
                // A blocked player still updates run state with movementBlocked set. Running turns
                // off and the ramps keep decaying, instead of freezing mid-sprint.
                UpdatePlayerRunState(player, deltaSeconds, true);
                player.VelocityX = 0f;
                player.VelocityY = 0f;
                continue;
            }

            UpdatePlayerRunState(player, deltaSeconds, false);
            var velocity = BuildPlayerDesiredVelocity(player);
            player.VelocityX = velocity.X;
            player.VelocityY = velocity.Y;
            // Facing uses the final velocity, knockback included, so a shoved player without input
            // turns along the shove.
            UpdatePlayerFacingYaw(
                player, _context.CurrentTick, velocity.X, velocity.Y,
                player.InputX, player.InputY,
                player.LastAttackDirX, player.LastAttackDirY,
                player.AttackPhase.IsAttacking);

            var navGrid = ResolveNavigationGrid(player.X, player.Y, player.ArenaIndex);
            // A refused step leaves the body exactly where it was. The move is all-or-nothing with
            // no sliding along the obstacle.
            if (TryStep(player.X, player.Y, velocity.X, velocity.Y, player.Radius, deltaSeconds, arena, navGrid, out float nextX, out float nextZ))
            {
                player.X = nextX;
                player.Y = nextZ;
            }
        }

        foreach (var agent in agents)
        {
            if (!agent.IsSpawned || !agent.IsAlive) continue;

            if (agent.StatusEffects.IsMovementBlocked())
            {
                agent.VelocityX = 0f;
                agent.VelocityZ = 0f;
                continue;
            }

            // The agent's stored velocity is its steering output and is not overwritten here. The
            // terrain and knockback scaling applies only to this step.
            var velocity = BuildAgentDesiredVelocity(agent);
            var navGrid = ResolveNavigationGrid(agent.X, agent.Z, agent.ArenaIndex);
            if (TryStep(agent.X, agent.Z, velocity.X, velocity.Y, agent.Radius, deltaSeconds, arena, navGrid, out float nextX, out float nextZ))
            {
                agent.X = nextX;
                agent.Z = nextZ;
            }
        }

        // Bodies have moved, so spatial grids built from the old positions must be dropped before
        // the contact pass queries them.
        _context.InvalidateDynamicSpatialGrids();
        ResolveEntityCollisions(players, agents);
        ResolveTowerCollisions(players, agents);
        ResolveWallPenetrations(arena, players, agents);
    }

    /// <summary>
    /// One kinematic step: clamps to the arena's movement bounds and refuses the step when it lands
    /// in a blocked navigation cell or crosses a wall.
    /// </summary>
    private static bool TryStep(
        float x, float z, float velX, float velZ, float radius, float dt,
        ArenaLayout? arena, NavigationGrid? navGrid,
        out float nextX, out float nextZ)
    {
        nextX = x + velX * dt;
        nextZ = z + velZ * dt;

        if (arena != null)
        {
            var bounds = arena.MovementBounds;
            // Movement bounds are half-extents centred on the origin. A bounds of (40, 30) keeps X
            // in -40..40 and Z in -30..30.
            nextX = Clamp(nextX, -bounds.X, bounds.X);
            nextZ = Clamp(nextZ, -bounds.Y, bounds.Y);
        }

        if (navGrid != null)
        {
            // Only the landing cell is tested. A step that skips over a blocked cell and lands in
            // an open one passes this check, and the wall sweep below is what catches thin walls.
            var (cellX, cellZ) = navGrid.WorldToGrid(nextX, nextZ);
            if (navGrid.GetCell(cellX, cellZ) == BrileTec.Shared.Navigation.CellState.Blocked)
                return false;
        }

        // The sweep starts from the unclamped start position but ends at the clamped target.
        if (arena != null && radius > 0f && IntersectsWallSegment(arena, x, z, nextX, nextZ, radius))
            return false;

        return true;
    }

    /// <summary>
    /// Pushes a body out of any penetrated structure box. Same push-out as walls/props — picks the
    /// deepest penetration each pass and moves the position clear, repeating up to
    /// StructureContactIterations so a corner wedge resolves in one tick.
    /// </summary>
    private bool ResolveStructureBoxContacts(ref Vector3 position, float radius)
    {
        CollectStructureBoxesNear(position.X, position.Z, radius);
        // With no box structure nearby, no passes run and no correction is reported.
        if (_structureBoxScratch.Count == 0) return false;
        // The padding keeps a resolved body 1 cm clear of the surface, so the next tick does not
        // read a touching contact as a fresh overlap.
        float paddedRadius = radius + WallContactPadding;
        const float resolveSlop = 1e-4f;
        bool anyCorrection = false;
        for (int pass = 0; pass < StructureContactIterations; pass++)
        {
            float deepestPenetration = 0f;
            int deepestAxis = -1;
            float pushX = position.X;
            float pushZ = position.Z;
            CheckStructureBoxPenetration(_structureBoxScratch, position, paddedRadius, ref deepestPenetration, ref deepestAxis, ref pushX, ref pushZ);
            // A depth within the slop counts as resolved. This stops passes from chasing float
            // noise, and a clear position exits on the first pass.
            if (deepestAxis < 0 || deepestPenetration <= resolveSlop) break;
            position.X = pushX;
            position.Z = pushZ;
            anyCorrection = true;
        }
        return anyCorrection;
    }

    /// <summary>
    /// Resolves player/agent bodies against towers: structures with a box body are pushed out along
    /// an axis, round towers use a planar circle contact.
    /// </summary>
    private bool ResolveTowerCollisions(
        IReadOnlyList<PlayerState> players,
        IReadOnlyList<AIAgentState> agents)
    {
        bool anyCorrection = false;
        foreach (var p in players)
        {
            if (!p.IsSpawned || !p.IsAlive) continue;
            var position = new Vector3(p.X, 0f, p.Y);
            // Box and round contacts run on the same position in sequence, so a body between a
            // wall piece and a round tower is pushed by both in one call.
            bool corrected = ResolveStructureBoxContacts(ref position, p.Radius);
            corrected |= ResolveRoundTowerContacts(ref position, p.Radius, p.VelocityX, p.VelocityY, new PlanarContactKey(PlanarContactBodyKind.Player, p.PlayerId));
            if (corrected)
            {
                p.X = position.X;
                p.Y = position.Z;
                anyCorrection = true;
            }
        }

        foreach (var a in agents)
        {
            if (!a.IsSpawned || !a.IsAlive) continue;
            var position = new Vector3(a.X, 0f, a.Z);
            bool corrected = ResolveStructureBoxContacts(ref position, a.Radius);
            corrected |= ResolveRoundTowerContacts(ref position, a.Radius, a.VelocityX, a.VelocityZ, new PlanarContactKey(PlanarContactBodyKind.Agent, a.EntityId));
            if (corrected)
            {
                a.X = position.X;
                a.Z = position.Z;
                anyCorrection = true;
            }
        }
        return anyCorrection;
    }

    private bool ResolveRoundTowerContacts(ref Vector3 position, float radius, float velocityX, float velocityZ, PlanarContactKey bodyKey)
    {
        _towerQueryScratch.Clear();
        // Query with radius + the largest tower radius (1.8 m) plus a margin so we catch every overlap.
        _context.QueryTowersInRadius(new Vector3(position.X, 0f, position.Z), radius + 1.8f + 0.1f, _towerQueryScratch);
        // Contacts are applied in ID order rather than query order. With several towers touching,
        // the pushes stack the same way on every run and host.
        SortTowerQueryById(_towerQueryScratch);
        bool anyCorrection = false;
        for (int i = 0; i < _towerQueryScratch.Count; i++)
        {
            var tower = _context.GetTowerIfExists(_towerQueryScratch[i].TowerId);
            if (tower == null) continue;
            if (!tower.IsAlive) continue;
            // Towers still under construction are not solid yet.
            if (tower.IsUnderConstruction(_context.CurrentTick)) continue;
            // Box-collider structures are pushed by ResolveStructureBoxContacts; the round branch
            // must not catch them.
            if (TryResolveStructureBoxBody(tower, out _, out _)) continue;

            float deltaX = position.X - tower.Position.X;
            float deltaZ = position.Z - tower.Position.Z;
            float sumRadius = radius + tower.Radius;

            // Pairs that do not overlap, or that the kernel otherwise rejects, build no contact
            // and are skipped.
            if (!PlanarContactKernel.TryBuildContact(deltaX, deltaZ, sumRadius, velocityX, velocityZ, bodyKey, new PlanarContactKey(PlanarContactBodyKind.Tower, tower.TowerId), out var contact)) continue;

            // The whole push goes to the body, because the tower never moves.
            position.X += contact.NormalX * contact.Penetration;
            position.Z += contact.NormalZ * contact.Penetration;
            anyCorrection = true;
        }
        return anyCorrection;
    }

    /// <summary>Collects the box bodies of nearby living, finished structures into the scratch list.</summary>
    private void CollectStructureBoxesNear(float worldX, float worldZ, float radius)
    {
        _structureBoxScratch.Clear();
        // This clears the tower scratch that ResolveRoundTowerContacts also uses. The box
        // collection for a body must therefore finish before the round pass refills it.
        _towerQueryScratch.Clear();
        _context.QueryTowersInRadius(
            new Vector3(worldX, 0f, worldZ),
            radius + 1.8f + 0.1f,
            _towerQueryScratch);
        SortTowerQueryById(_towerQueryScratch);
        for (int i = 0; i < _towerQueryScratch.Count; i++)
        {
            var tower = _context.GetTowerIfExists(_towerQueryScratch[i].TowerId);
            if (tower == null) continue;
            if (!tower.IsAlive) continue;
            if (tower.IsUnderConstruction(_context.CurrentTick)) continue;
            // Only foundation and wall pieces with a known template yield a box. Every other piece
            // stays a round tower.
            if (!TryResolveStructureBoxBody(tower, out var boxSize, out _)) continue;
            _structureBoxScratch.Add((
                new Vector3(tower.Position.X, 0f, tower.Position.Z),
                boxSize));
        }
    }

    private static void SortTowerQueryById(List<(int TowerId, float PlanarDistance)> results)
    {
        // Sorting by ID keeps the processing order independent of grid bucket order.
        results.Sort(static (a, b) => a.TowerId.CompareTo(b.TowerId));
    }

    /// <summary>
    /// Runs the shared box push-out test for each structure box, accumulating the deepest one.
    /// </summary>
    private static void CheckStructureBoxPenetration(
        List<(Vector3 Center, Vector3 Size)> boxes,
        Vector3 position, float paddedRadius,
        ref float deepestPenetration, ref int deepestAxis, ref float deepestPushX, ref float deepestPushZ)
    {
        for (int i = 0; i < boxes.Count; i++)
        {
            ResolveBoxPenetration(
                boxes[i].Center, boxes[i].Size,
                position, paddedRadius,
                ref deepestPenetration, ref deepestAxis, ref deepestPushX, ref deepestPushZ);
        }
    }

    /// <summary>
    /// Progress of every arena door, index-parallel to the most recently simulated layout's Doors and
    /// rebuilt when the layout changes identity.
    /// </summary>
    internal ReadOnlySpan<ArenaGateState> GateStates => _gateStates;

    /// <summary>
    /// Moves every arena door toward its open or shut state by the ticks elapsed since the last pass,
    /// using the positions of every spawned, living player and agent as probes.
    /// </summary>
    private void TickArenaGates(
        ArenaLayout? arena,
        IReadOnlyList<PlayerState> players,
        IReadOnlyList<AIAgentState> agents)
    {
        // With no layout or no doors, the layout is still recorded and the state emptied. A later
        // layout with doors then rebuilds from defaults.
        if (arena == null || arena.Doors.Count == 0)
        {
            _gateLayout = arena;
            if (_gateStates.Length != 0)
                _gateStates = Array.Empty<ArenaGateState>();
            return;
        }

        // A layout swap re-aligns index to door; the state array rebuilds at its default state.
        if (!ReferenceEquals(_gateLayout, arena) || _gateStates.Length != arena.Doors.Count)
        {
            _gateLayout = arena;
            _gateStates = new ArenaGateState[arena.Doors.Count];
            // The clock restarts so the first tick after a swap simulates no time.
            _lastGateTick = _context.CurrentTick;
        }

        int currentTick = _context.CurrentTick;
        // Ticks now versus ticks last simulated, clamped so a skipped pass can never snap a door
        // through in one frame - 10 ticks is a fifth of a second at 50 Hz.
        int elapsedTicks = (int)Math.Clamp((long)currentTick - _lastGateTick, 0L, 10L);
        // The clock moves to now even when the elapsed time was clamped. Any ticks beyond 10 are
        // dropped, not carried over.
        _lastGateTick = currentTick;

        // Probes come from the positions after contact and tower resolution, since doors tick from
        // inside the wall pass.
        _gateProbeScratch.Clear();
        for (int i = 0; i < players.Count; i++)
        {
            var player = players[i];
            if (player.IsSpawned && player.IsAlive)
                _gateProbeScratch.Add(new Vector2(player.X, player.Y));
        }
        for (int i = 0; i < agents.Count; i++)
        {
            var agent = agents[i];
            if (agent.IsSpawned && agent.IsAlive)
                _gateProbeScratch.Add(new Vector2(agent.X, agent.Z));
        }

        for (int i = 0; i < _gateStates.Length; i++)
        {
            var gate = arena.Doors[i];
            // The state is a value copied through Advance and stored back, so the array entry must
            // be reassigned.
            _gateStates[i] = ArenaGateRuntime.Advance(_gateStates[i], in gate, _gateProbeScratch, elapsedTicks, (int)SimulationTicksPerSecond);
        }
    }

    /// <summary>
    /// Distance from a player's centre to an agent's centre at which they make contact.
    /// </summary>
    internal static float ResolvePlayerAgentContactDistance(float playerRadius, float agentRadius) =>
        PhysicsConstants.GetPlayerAgentContactDistance(playerRadius, agentRadius);

    /// <summary>In-isolation actor-vs-actor contact check, for exercising the real resolution step against a chosen pair. Returns whether anything was corrected.</summary>
    internal bool ResolveEntityCollisionsForTesting(
        IReadOnlyList<PlayerState> players, IReadOnlyList<AIAgentState> agents) =>
        ResolveEntityCollisions(players, agents);

    /// <summary>
    /// Each body's share of a contact correction, by area — big bodies hold their ground, the
    /// small one gives.
    /// </summary>
    internal static float ResolveMassSeparationShare(float radiusA, float radiusB)
    {
        // Share uses squared radii as area. With radii 0.5 and 1.0, A takes 1.0 / 1.25 = 0.8 of
        // the push and B takes 0.2, so the smaller body gives way.
        float areaA = radiusA * radiusA;
        float areaB = radiusB * radiusB;
        float totalArea = areaA + areaB;
        // The guard only keeps the divide safe against an unset body.
        return totalArea > 0.0001f ? areaB / totalArea : 0.5f;
    }

    /// <summary>
    /// Resolves actor-vs-actor contact. Player ↔ agent is one-way: only the agent gives way, and
    /// only by as much as it closes on the player in one tick. Agent ↔ agent and player ↔ player
    /// overlaps are then separated by area share over up to five passes.
    /// </summary>
    private bool ResolveEntityCollisions(
        IReadOnlyList<PlayerState> players,
        IReadOnlyList<AIAgentState> agents)
    {
        // Handle empty lists gracefully.
        if (players.Count == 0 && agents.Count == 0) return false;

        bool anyCorrection = false;
        bool playerProtected = false;
        // Contact counts are kept only when diagnostics are on, and they reset per call.
        if (DebugPlayerBlocking) _playerContactCount.Clear();

        // Index players and agents once per call and reuse the scratch buffers.
        var playerById = _playerByIdScratch;
        playerById.Clear();
        // The last entry wins if an ID repeats in the list.
        foreach (var p in players) playerById[p.PlayerId] = p;
        var agentById = _agentByIdScratch;
        agentById.Clear();
        foreach (var a in agents) agentById[a.EntityId] = a;
        var playerNeighbors = _playerNeighborScratch;
        var agentNeighbors = _agentNeighborScratch;

        // The grids are rebuilt from current positions, so neighbour queries see where bodies
        // stand now and not where they stood before the step.
        _context.InvalidateDynamicSpatialGrids();
        _context.RebuildSpatialGrids();

        // One-way contact — player ↔ agent: the agent is pushed away from the player, the player is
        // never moved here.
        foreach (var player in players)
        {
            if (!player.IsSpawned || !player.IsAlive) continue;

            Vector3 playerPos = new Vector3(player.X, 0, player.Y);
            // The query uses only the player's radius. An agent counts here only if the grid's
            // radius test includes it, and the kernel then decides real contact against the
            // combined contact distance.
            _context.QueryAgentsInRadius(playerPos, player.Radius, agentNeighbors);

            foreach (var (agentId, _) in agentNeighbors)
            {
                if (!agentById.TryGetValue(agentId, out var agent) || !agent.IsSpawned || !agent.IsAlive) continue;

                float agentDeltaX = player.X - agent.X;
                float agentDeltaZ = player.Y - agent.Z;
                // The contact distance comes from the shared constants, so physics and diagnostics
                // agree on where a player and an agent touch.
                float distance = ResolvePlayerAgentContactDistance(player.Radius, agent.Radius);

                // The normal points from the agent toward the player. Subtracting it below
                // therefore moves the agent away.
                if (!PlanarContactKernel.TryBuildContact(agentDeltaX, agentDeltaZ, distance, player.VelocityX - agent.VelocityX, player.VelocityY - agent.VelocityZ, new PlanarContactKey(PlanarContactBodyKind.Player, player.PlayerId), new PlanarContactKey(PlanarContactBodyKind.Agent, agent.EntityId), out var contact)) continue;

                float normalizedX = contact.NormalX;
                float normalizedZ = contact.NormalZ;

                // The agent yields by its own speed toward the player (plus a small push-out while the
                // player stands still), at most one tick's worth and never more than the overlap.
                float agentClosingSpeed = agent.VelocityX * normalizedX + agent.VelocityZ * normalizedZ;
                float playerInputSq = player.InputX * player.InputX + player.InputY * player.InputY;
                // An idle player adds 1.2 m/s of push-out, so a creature resting against a still
                // player is eased off. A moving player adds nothing.
                float idlePushOutSpeed = playerInputSq > InputDeadzoneSq ? 0f : 1.2f;
                float closingSpeed = agentClosingSpeed + idlePushOutSpeed;
                // An agent retreating faster than the idle push-out is left alone. It is already
                // separating.
                if (closingSpeed <= 0f) continue;

                // 0.02 s is one tick at 50 Hz. At 3 m/s closing the agent yields at most 6 cm per
                // tick, and never more than the overlap.
                float correction = MathF.Min(contact.Penetration, closingSpeed * 0.02f);
                if (correction <= 0f) continue;

                agent.X -= normalizedX * correction;
                agent.Z -= normalizedZ * correction;
                playerProtected = true;
                if (DebugPlayerBlocking)
                {
                    _playerContactCount.TryGetValue(player.PlayerId, out int prior);
                    _playerContactCount[player.PlayerId] = prior + 1;
                }
            }
        }

        if (playerProtected)
        {
            // Agents moved, so the grid must be invalidated before the overlap passes rebuild it.
            _context.InvalidateDynamicSpatialGrids();
        }

        // Overlap cleanup between agents and between players.
        for (int pass = 0; pass < 5; pass++)
        {
            // The rebuild runs every pass because the previous pass moved bodies. Queries against
            // stale cells would miss new overlaps or repeat solved ones.
            _context.RebuildSpatialGrids();
            bool passedCorrection = false;

            // Agent ↔ agent
            foreach (var agentA in agents)
            {
                if (!agentA.IsSpawned || !agentA.IsAlive) continue;

                Vector3 posA = new Vector3(agentA.X, 0, agentA.Z);
                // The agent's own ID is passed in so it is excluded from its neighbour results.
                _context.QueryAgentsInRadius(posA, agentA.Radius, agentNeighbors, agentA.EntityId);

                foreach (var (otherAgentId, _) in agentNeighbors)
                {
                    if (otherAgentId <= agentA.EntityId) continue; // Only process each pair once, in ID order.

                    if (!agentById.TryGetValue(otherAgentId, out var agentB) || !agentB.IsSpawned || !agentB.IsAlive) continue;

                    float deltaX = agentA.X - agentB.X;
                    float deltaZ = agentA.Z - agentB.Z;
                    float sumRadius = agentA.Radius + agentB.Radius;

                    if (!PlanarContactKernel.TryBuildContact(deltaX, deltaZ, sumRadius, agentA.VelocityX - agentB.VelocityX, agentA.VelocityZ - agentB.VelocityZ, new PlanarContactKey(PlanarContactBodyKind.Agent, agentA.EntityId), new PlanarContactKey(PlanarContactBodyKind.Agent, agentB.EntityId), out var contact)) continue;

                    passedCorrection = true;
                    float overlap = contact.Penetration;
                    float agentShare = ResolveMassSeparationShare(agentA.Radius, agentB.Radius);
                    // The two shares sum to the overlap, so one pass fully separates the pair.
                    // Other pairs touching the same bodies may reopen it, which the later passes
                    // handle.
                    float pushOwn = overlap * 1.0f * agentShare;
                    float pushOther = overlap * 1.0f * (1f - agentShare);
                    float normalizedDX = contact.NormalX;
                    float normalizedDZ = contact.NormalZ;

                    // The normal points from B toward A, so A moves along it and B moves against
                    // it.
                    agentA.X += normalizedDX * pushOwn;
                    agentA.Z += normalizedDZ * pushOwn;
                    agentB.X -= normalizedDX * pushOther;
                    agentB.Z -= normalizedDZ * pushOther;
                }
            }

            // Player ↔ player
            foreach (var playerA in players)
            {
                if (!playerA.IsSpawned || !playerA.IsAlive) continue;

                Vector3 posA = new Vector3(playerA.X, 0, playerA.Y);
                _context.QueryPlayersInRadius(posA, playerA.Radius, playerNeighbors, playerA.PlayerId);

                foreach (var (otherPlayerId, _) in playerNeighbors)
                {
                    if (otherPlayerId <= playerA.PlayerId) continue; // Only process each pair once, in ID order.

                    if (!playerById.TryGetValue(otherPlayerId, out var playerB) || !playerB.IsSpawned || !playerB.IsAlive) continue;

                    float deltaX = playerA.X - playerB.X;
                    float deltaZ = playerA.Y - playerB.Y;
                    float sumRadius = playerA.Radius + playerB.Radius;

                    if (!PlanarContactKernel.TryBuildContact(deltaX, deltaZ, sumRadius, playerA.VelocityX - playerB.VelocityX, playerA.VelocityY - playerB.VelocityY, new PlanarContactKey(PlanarContactBodyKind.Player, playerA.PlayerId), new PlanarContactKey(PlanarContactBodyKind.Player, playerB.PlayerId), out var contact)) continue;

                    passedCorrection = true;
                    float overlap = contact.Penetration;
                    float playerShare = ResolveMassSeparationShare(playerA.Radius, playerB.Radius);
                    float pushOwn = overlap * 1.0f * playerShare;
                    float pushOther = overlap * 1.0f * (1f - playerShare);
                    float normalizedDX = contact.NormalX;
                    float normalizedDY = contact.NormalZ;

                    playerA.X += normalizedDX * pushOwn;
                    playerA.Y += normalizedDY * pushOwn;
                    playerB.X -= normalizedDX * pushOther;
                    playerB.Y -= normalizedDY * pushOther;
                }
            }

            // A pass with no correction ends the loop. Counting toward anyCorrection starts only
            // from passes that moved something.
            if (!passedCorrection) break;
            anyCorrection = true;
            _context.InvalidateDynamicSpatialGrids();
        }

        if (playerProtected && DebugPlayerBlocking) LogSoftContactDiagnostics(playerById);
        // A player-protection push alone still reports a correction, so physics mode resyncs the
        // moved agents.
        return anyCorrection || playerProtected;
    }

    private bool ResolveWallPenetrations(
        ArenaLayout? arena,
        IReadOnlyList<PlayerState> players,
        IReadOnlyList<AIAgentState> agents)
    {
        // Animate every arena door BEFORE the wall check and independent of whether there is a
        // layout, so gate state advances on the same cadence as the physics step.
        TickArenaGates(arena, players, agents);

        // Handle null arena gracefully
        if (arena == null) return false;

        bool anyCorrection = false;

        // Check players
        foreach (var player in players)
        {
            if (!player.IsSpawned || !player.IsAlive) continue;

            var position = new Vector3(player.X, 0, player.Y);

            // Only players pass a jump height. Agents always collide with low cover props.
            if (ResolveWallPenetration(arena, player.Radius, ref position, player.JumpHeight))
            {
                player.X = position.X;
                player.Y = position.Z;
                anyCorrection = true;
            }
        }

        // Check agents (prevents creatures from clipping walls)
        foreach (var agent in agents)
        {
            if (!agent.IsSpawned || !agent.IsAlive) continue;

            var position = new Vector3(agent.X, 0, agent.Z);

            if (ResolveWallPenetration(arena, agent.Radius, ref position))
            {
                agent.X = position.X;
                agent.Z = position.Z;
                anyCorrection = true;
            }
        }

        return anyCorrection;
    }

    /// <summary>
    /// Moves a position that landed in a blocked navigation cell back toward the step start.
    /// Returns true when a correction was applied.
    /// </summary>
    internal static bool TryResolveBlockedPosition(
        float previousX,
        float previousZ,
        ref Vector3 position,
        NavigationGrid? navGrid)
    {
        return PhysicsMovementMath.TryResolveBlockedPosition(previousX, previousZ, ref position, navGrid);
    }

    internal bool ResolveWallPenetration(ArenaLayout arena, float radius, ref Vector3 position, float jumpHeight = 0f)
    {
        bool anyCorrection = false;
        float paddedRadius = radius + WallContactPadding;
        int resolveIterations = 0;

        const float resolveSlop = 1e-4f;
        // Structure boxes are collected once at the start position. Later passes do not re-query,
        // so a push onto a box not collected here is not tested.
        CollectStructureBoxesNear(position.X, position.Z, radius);
        for (int pass = 0; pass < StructureContactIterations; pass++)
        {
            bool correctedThisPass = false;
            float deepestPenetration = 0f;
            int deepestAxis = -1;
            float pushX = position.X;
            float pushZ = position.Z;

            // Walls, cover and structure boxes feed one shared accumulator. Each pass moves only
            // out of the single deepest overlap, and the next pass re-tests all boxes from the new
            // spot.
            CheckBoxPenetration(arena.Walls, position, paddedRadius, ref deepestPenetration, ref deepestAxis, ref pushX, ref pushZ);
            CheckCoverPropPenetration(arena.CoverProps, position, paddedRadius, jumpHeight, ref deepestPenetration, ref deepestAxis, ref pushX, ref pushZ);
            // Structure boxes ride the same accumulator as walls and cover props.
            CheckStructureBoxPenetration(_structureBoxScratch, position, paddedRadius, ref deepestPenetration, ref deepestAxis, ref pushX, ref pushZ);

            if (deepestAxis >= 0 && deepestPenetration > resolveSlop)
            {
                position.X = pushX;
                position.Z = pushZ;
                correctedThisPass = true;
                anyCorrection = true;
                // This records the last pass that corrected. More than one means a wedge that took
                // several pushes, which feeds the deep-corner counter.
                resolveIterations = pass + 1;
            }

            if (!correctedThisPass)
                break;
        }

        if (anyCorrection)
        {
            _wallPenetrationCount++;
            if (resolveIterations > 1)
                _deepCornerResolutionCount++;
        }
        return anyCorrection;
    }

    private static bool TryFindDeepestPenetratingBox(
        ArenaLayout arena,
        float radius,
        Vector3 position,
        out Vector3 boxCenter,
        out Vector3 boxSize,
        out float penetration)
    {
        float paddedRadius = radius + WallContactPadding;
        float deepest = 0f;
        boxCenter = default;
        boxSize = default;
        bool found = false;

        for (int i = 0; i < arena.Walls.Count; i++)
        {
            var wall = arena.Walls[i];
            // Overlaps are compared strictly, so on equal depth the first wall or cover found is
            // kept.
            if (TryBoxPenetration(wall.Center, wall.Size, position, paddedRadius, out float p) && p > deepest)
            {
                deepest = p;
                boxCenter = wall.Center;
                boxSize = wall.Size;
                found = true;
            }
        }

        for (int i = 0; i < arena.CoverProps.Count; i++)
        {
            var cover = arena.CoverProps[i];
            if (TryBoxPenetration(cover.Center, cover.Size, position, paddedRadius, out float p) && p > deepest)
            {
                deepest = p;
                boxCenter = cover.Center;
                boxSize = cover.Size;
                found = true;
            }
        }

        penetration = deepest;
        return found;
    }

    /// <summary>
    /// XZ-plane overlap of a padded body circle with a box footprint. Degenerate boxes never overlap.
    /// </summary>
    private static bool TryBoxPenetration(Vector3 boxCenter, Vector3 boxSize, Vector3 position, float paddedRadius, out float penetration)
    {
        penetration = 0f;
        // Boxes thinner than 0.05 m on X or Z never collide. This is the same cutoff that
        // ResolveBoxPenetration applies.
        if (boxSize.X < MinBoxExtent || boxSize.Z < MinBoxExtent)
            return false;

        float halfX = boxSize.X * 0.5f;
        float halfZ = boxSize.Z * 0.5f;
        float clampedX = Clamp(position.X, boxCenter.X - halfX, boxCenter.X + halfX);
        float clampedZ = Clamp(position.Z, boxCenter.Z - halfZ, boxCenter.Z + halfZ);
        float deltaX = position.X - clampedX;
        float deltaZ = position.Z - clampedZ;
        float separationSq = deltaX * deltaX + deltaZ * deltaZ;
        if (separationSq >= paddedRadius * paddedRadius)
            return false;

        // With padding 0.51 and the centre 0.31 m from the footprint, the depth is 0.20. A centre
        // inside the box gives the full padded radius.
        penetration = paddedRadius - MathF.Sqrt(separationSq);
        return true;
    }

    /// <summary>
    /// Box-vs-body penetration depth in the XZ plane: how far a body's padded circle reaches into an
    /// axis-aligned box's footprint. Returns 0 when the body clears the box.
    /// </summary>
    internal static float BoxPenetrationDepthForTesting(
        float boxCenterX, float boxCenterZ, float boxSizeX, float boxSizeZ, float posX, float posZ, float paddedRadius)
    {
        var boxCenter = new Vector3(boxCenterX, 0f, boxCenterZ);
        var boxSize = new Vector3(boxSizeX, 0f, boxSizeZ);
        var position = new Vector3(posX, 0f, posZ);
        return TryBoxPenetration(boxCenter, boxSize, position, paddedRadius, out float penetration) ? penetration : 0f;
    }

    /// <summary>
    /// True when the navigation cell under a world position is dynamically blocked right now.
    /// </summary>
    private static bool IsDynamicBlocked(NavigationGrid navGrid, float worldX, float worldZ)
    {
        return PhysicsMovementMath.IsDynamicBlocked(navGrid, worldX, worldZ);
    }

    private static void CheckBoxPenetration(
        List<WallSegment> walls,
        Vector3 position, float paddedRadius,
        ref float deepestPenetration, ref int deepestAxis, ref float deepestPushX, ref float deepestPushZ)
    {
        foreach (var wall in walls)
        {
            ResolveBoxPenetration(
                wall.Center, wall.Size,
                position, paddedRadius,
                ref deepestPenetration, ref deepestAxis, ref deepestPushX, ref deepestPushZ);
        }
    }

    // Fraction of a cover prop's height at which it counts as "low" — a body whose jump height clears it may
    // pass OVER the prop rather than against it.
    private const float RockPassOverFraction = 0.85f;

    /// <summary>
    /// Low-jumpable cover props are solid unless the body's jump height clears the given fraction of
    /// their height; all other cover props are always solid.
    /// </summary>
    internal static void CheckCoverPropPenetration(
        List<CoverProp> covers,
        Vector3 position, float paddedRadius, float jumpHeight,
        ref float deepestPenetration, ref int deepestAxis, ref float deepestPushX, ref float deepestPushZ)
    {
        foreach (var cover in covers)
        {
            // A jumping player clears a low prop once the jump reaches 85% of its height. For a 1
            // m rock that is 0.85 m, and below that the rock is solid.
            if (cover.IsLowJumpable && jumpHeight >= cover.Size.Y * RockPassOverFraction)
                continue;
            ResolveBoxPenetration(
                cover.Center, cover.Size,
                position, paddedRadius,
                ref deepestPenetration, ref deepestAxis, ref deepestPushX, ref deepestPushZ);
        }
    }

    /// <summary>
    /// Shared body-vs-box push-out test. Keeps the deepest penetration found so far and the position
    /// that clears it.
    /// </summary>
    private static void ResolveBoxPenetration(
        Vector3 boxCenter, Vector3 boxSize,
        Vector3 position, float paddedRadius,
        ref float deepestPenetration, ref int deepestAxis, ref float deepestPushX, ref float deepestPushZ)
    {
        // Zero or sub-0.05 m boxes are rejected as degenerate.
        if (boxSize.X < MinBoxExtent || boxSize.Z < MinBoxExtent)
        {
            // The flag is static, so the warning appears once per process across every system
            // instance and arena.
            if (!_loggedDegenerateBox)
            {
                _loggedDegenerateBox = true;
                SimLogger.Warn($"[PHYS] skipped degenerate collision box center=({boxCenter.X:F1},{boxCenter.Z:F1}) " +
                               $"size=({boxSize.X:F3},{boxSize.Y:F3},{boxSize.Z:F3}); logged once.");
            }

            return;
        }

        float halfX = boxSize.X * 0.5f;
        float halfZ = boxSize.Z * 0.5f;
        float minX = boxCenter.X - halfX;
        float maxX = boxCenter.X + halfX;
        float minZ = boxCenter.Z - halfZ;
        float maxZ = boxCenter.Z + halfZ;

        float clampedX = Clamp(position.X, minX, maxX);
        float clampedZ = Clamp(position.Z, minZ, maxZ);
        float deltaX = position.X - clampedX;
        float deltaZ = position.Z - clampedZ;
        float separationSq = deltaX * deltaX + deltaZ * deltaZ;
        float paddedRadiusSq = paddedRadius * paddedRadius;

        if (separationSq < paddedRadiusSq)
        {
            float separation = MathF.Sqrt(separationSq);
            float penetration = paddedRadius - separation;
            // Depths are compared strictly, so the first box at a given depth wins. Ties therefore
            // follow the order in which the lists are checked.
            if (penetration > deepestPenetration)
            {
                deepestPenetration = penetration;

                // The body's centre lies outside the footprint. The push places it exactly one
                // padded radius from the nearest box point, along the line from that point.
                if (separation > 0.0001f)
                {
                    // Corner or face: push along the clamp delta.
                    float dirX = deltaX / separation;
                    float dirZ = deltaZ / separation;
                    deepestPushX = clampedX + dirX * paddedRadius;
                    deepestPushZ = clampedZ + dirZ * paddedRadius;
                    deepestAxis = 0; // surface-following resolve
                }
                else
                {
                    // Centre inside the box: push out through the nearest face.
                    float distToMinX = position.X - minX;
                    float distToMaxX = maxX - position.X;
                    float distToMinZ = position.Z - minZ;
                    float distToMaxZ = maxZ - position.Z;

                    // Faces are tried in the order -X, +X, -Z, +Z with strict comparison. At an
                    // exact centre tie, -X wins.
                    float minDist = distToMinX;
                    deepestAxis = 0;
                    deepestPushX = minX - paddedRadius;
                    deepestPushZ = position.Z;

                    if (distToMaxX < minDist)
                    {
                        minDist = distToMaxX;
                        deepestAxis = 1;
                        deepestPushX = maxX + paddedRadius;
                    }
                    if (distToMinZ < minDist)
                    {
                        minDist = distToMinZ;
                        deepestAxis = 2;
                        deepestPushX = position.X;
                        deepestPushZ = minZ - paddedRadius;
                    }
                    if (distToMaxZ < minDist)
                    {
                        deepestAxis = 3;
                        deepestPushX = position.X;
                        deepestPushZ = maxZ + paddedRadius;
                    }
                }
            }
        }
    }

    private static float Clamp(float value, float min, float max)
    {
        return PhysicsMovementMath.Clamp(value, min, max);
    }

    private static bool IsFinite(float value) => PhysicsMovementMath.IsFinite(value);

    private static bool IsFiniteVector3(Vector3 value) => PhysicsMovementMath.IsFiniteVector3(value);

    private static float SanitizeBodyRadius(float radius, float minRadius, float maxRadius)
    {
        return PhysicsMovementMath.SanitizeBodyRadius(radius, minRadius, maxRadius);
    }

    private static Vector3 SanitizePlanarVelocity(Vector3 velocity, float maxPlanarSpeed, out bool corrected)
    {
        return PhysicsMovementMath.SanitizePlanarVelocity(velocity, maxPlanarSpeed, out corrected);
    }

    private static bool IntersectsWallSegment(ArenaLayout? arena, float startX, float startZ, float endX, float endZ, float radius)
    {
        return WallCollisionHelper.IntersectsAnyWall(arena, startX, startZ, endX, endZ, radius);
    }

    /// <summary>
    /// Player velocity from input: status effects, run and crouch ramps, terrain, attack tempo,
    /// bow draw pace, air control and plunge steering, plus decaying knockback.
    /// </summary>
    internal Vector2 BuildPlayerDesiredVelocity(PlayerState player)
    {
        // Zero velocity inside a small deadzone sparing tiny joystick noise; longer input is normalized.
        var input = new Vector2(player.InputX, player.InputY);
        float inputLengthSq = input.LengthSquared();
        // The deadzone is compared on squared length: 0.1 squared is 0.01. Input of length 0.05 is
        // dropped, while 0.5 passes unnormalized at half speed.
        if (inputLengthSq <= InputDeadzoneSq)
        {
            input = Vector2.Zero;
        }
        else if (inputLengthSq > 1f)
        {
            // Only input longer than 1 is normalized. Diagonal keyboard input (1, 1) becomes
            // length 1, so it is never faster than straight.
            input.Normalize();
        }

        // Apply status effect speed multiplier (snared/etc).
        float statusMultiplier = player.StatusEffects.GetSpeedMultiplier();
        if (player.SupershockCharge.IsChanneling)
            statusMultiplier *= player.SupershockCharge.Tuning.MovementSpeedMultiplier;

        var runRamp = Math.Clamp(player.RunRampFactor, 0f, 1f);
        // The ramp blends linearly. With a run multiplier of 1.5, a half-ramped run gives 1 + 0.5
        // × 0.5 = 1.25.
        statusMultiplier *= 1f + ((PlayerRunTuning.RunSpeedMultiplier - 1f) * runRamp);
        var crouchRamp = Math.Clamp(player.CrouchRampFactor, 0f, 1f);
        statusMultiplier *= 1f + ((PlayerCrouchTuning.SpeedMultiplier - 1f) * crouchRamp);

        // Terrain under the player scales the pace.
        statusMultiplier *= ResolveTerrainMovementMultiplier(player.ArenaIndex, player.X, player.Y);

        bool isPlungeAttack = player.AttackPhase.ActiveAttackPreset == CombatAnimationPreset.Plunge;
        bool isPlungeCommit = IsInPlungeCommit(player);
        // A plunge is excluded from the attack-tempo slowdown, so its airborne steering is not
        // also damped by attack tempo.
        bool isAttacking = player.AttackPhase.IsAttacking && !isPlungeAttack;

        // A plunge commit zeroes planar speed before any air control or steering. The only
        // movement left is knockback.
        float moveSpeed = isPlungeCommit
            ? 0f
            : CombatTempoTuning.ScaleMovementSpeed(player.MoveSpeed * statusMultiplier, isAttacking);
        if (!isPlungeCommit && player.AttackPhase.RangedShot && player.AttackPhase.CurrentPhase == AttackPhase.Preparing)
        {
            // While drawing a bow, the pace is set by the shot style's draw speed scale.
            BowShotStyle drawStyle = BowShotStyleCatalog.Get(player.AttackPhase.ActiveStyle);
            // The division by 0.5 makes a draw scale of 0.5 leave the pace unchanged. A scale of
            // 0.25 halves it.
            moveSpeed *= drawStyle.DrawMoveSpeedScale / 0.5f;
        }

        // Airborne control is limited; a plunge uses its own air control factor, may be boosted by the
        // dive multiplier (capped at 3x), and steers toward its target when it has one.
        if (player.IsAirborne && !isPlungeCommit)
        {
            float airControl = isPlungeAttack ? PlayerJumpTuning.PlungeAirControlFactor : PlayerJumpTuning.AirControlFactor;
            // Air control is clamped to 0..1, so tuning can only slow airborne movement. The dive
            // multiplier below is the only way to speed it up.
            moveSpeed *= Math.Clamp(airControl, 0f, 1f);
            if (isPlungeAttack && player.DiveAirControlMultiplier > 1f)
                moveSpeed *= Math.Clamp(player.DiveAirControlMultiplier, 1f, 3f);
            if (isPlungeAttack && player.HasPlungeSteerTarget)
                input = ResolvePlungeSteerInput(player);
        }

        float velocityX = input.X * moveSpeed;
        float velocityZ = input.Y * moveSpeed;

        // Knockback is added after every speed multiplier, so snares, crouch and air control never
        // weaken a shove.
        ApplyDecayingKnockback(ref velocityX, ref velocityZ, player.KnockbackVelX, player.KnockbackVelY, player.KnockbackEndTick);
        return new Vector2(velocityX, velocityZ);
    }

    /// <summary>
    /// Updates crouch and run state (running spends energy; an empty pool locks running out until
    /// energy rebuilds to 10%), then advances the run and crouch speed ramps.
    /// </summary>
    internal static void UpdatePlayerRunState(PlayerState player, float deltaSeconds, bool movementBlocked)
    {
        // Crouch is resolved first because running refuses while crouching. The ramps then follow
        // the fresh flags.
        UpdatePlayerCrouchState(player);
        UpdatePlayerRunStateCore(player, deltaSeconds, movementBlocked);
        AdvanceRunRamp(player, deltaSeconds);
        AdvanceCrouchRamp(player, deltaSeconds);
    }

    /// <summary>Crouching needs a request and a living, spawned, grounded player.</summary>
    internal static void UpdatePlayerCrouchState(PlayerState player)
    {
        if (player == null)
            return;
        // Airborne loses the crouch.
        player.IsCrouching = player.CrouchRequested && player.IsAlive && player.IsSpawned && !player.IsAirborne;
    }

    /// <summary>Advances the crouch speed ramp toward its target.</summary>
    internal static void AdvanceCrouchRamp(PlayerState player, float deltaSeconds)
    {
        if (player == null)
            return;
        const float rampSeconds = 0.08f;
        float target = player.IsCrouching ? 1f : 0f;
        // A ramp of 0.08 s at a 0.02 s tick moves 0.25 per tick, so a crouch takes four ticks to
        // reach full effect.
        float rate = MathF.Max(0f, deltaSeconds) / MathF.Max(0.0001f, rampSeconds);
        float ramp = player.CrouchRampFactor;
        if (ramp < target) ramp = MathF.Min(target, ramp + rate);
        else if (ramp > target) ramp = MathF.Max(target, ramp - rate);
        player.CrouchRampFactor = Math.Clamp(ramp, 0f, 1f);
    }

    /// <summary>Advances the run speed ramp toward its target.</summary>
    internal static void AdvanceRunRamp(PlayerState player, float deltaSeconds)
    {
        if (player == null)
            return;
        const float rampSeconds = 0.15f;
        float target = player.IsRunning ? 1f : 0f;
        // A ramp of 0.15 s at 0.02 s per tick moves about 0.133 per tick, so reaching full run
        // speed takes 8 ticks.
        float rate = MathF.Max(0f, deltaSeconds) / MathF.Max(0.0001f, rampSeconds);
        float ramp = player.RunRampFactor;
        if (ramp < target) ramp = MathF.Min(target, ramp + rate);
        else if (ramp > target) ramp = MathF.Max(target, ramp - rate);
        player.RunRampFactor = Math.Clamp(ramp, 0f, 1f);
    }

    private static void UpdatePlayerRunStateCore(PlayerState player, float deltaSeconds, bool movementBlocked)
    {
        if (player == null)
        {
            return;
        }

        const float runEnergyThresholdFraction = 0.1f;
        const float energyDrainPerSecond = 18f;

        var resources = player.Resources;
        float maxEnergy = MathF.Max(0f, resources.MaxEnergy);
        // A player with no energy pool can never run, and never enters the exhaustion lockout
        // either.
        bool energyAvailable = maxEnergy > 0.0001f;
        float energy = energyAvailable
            ? Math.Clamp(resources.Energy, 0f, maxEnergy)
            : 0f;

        if (player.GodModeActive)
        {
            // God mode refills energy every tick, so it never drains or locks out.
            energy = maxEnergy;
        }

        resources.Energy = energy;

        // An empty pool sets the lockout even when the player is not trying to run.
        if (energyAvailable && energy <= 0.0001f)
        {
            resources.Energy = 0f;
            player.RunExhaustedLockout = true;
        }
        else if (energyAvailable && player.RunExhaustedLockout && energy >= maxEnergy * runEnergyThresholdFraction)
        {
            player.RunExhaustedLockout = false;
        }

        var input = new Vector2(player.InputX, player.InputY);
        // This threshold is 0.08 in length, looser than the 0.1 movement deadzone. Input between
        // the two can keep the run flag on while the velocity is zero.
        bool hasMovementInput = input.LengthSquared() > 0.0064f;
        bool wantsRun = player.IsSpawned &&
                        player.IsAlive &&
                        energyAvailable &&
                        hasMovementInput &&
                        !movementBlocked &&
                        !player.AttackPhase.IsAttacking &&
                        !player.IsCrouching &&
                        player.RunRequested;

        // Crouch already wins via the wantsRun guard above; this keeps the boost flag from sticking on.
        if (!wantsRun || player.RunExhaustedLockout)
        {
            player.IsRunning = false;
            // Resources is assigned back on every exit path. This keeps the clamped energy written
            // above even when no run happens.
            player.Resources = resources;
            return;
        }

        float resetThreshold = maxEnergy * runEnergyThresholdFraction;
        // An ongoing run continues below the threshold. Only starting a run needs 10% of the pool.
        bool canStart = player.IsRunning || energy >= resetThreshold;
        if (!canStart)
        {
            player.IsRunning = false;
            player.Resources = resources;
            return;
        }

        float drain = player.GodModeActive
            ? 0f
            : MathF.Max(0f, energyDrainPerSecond) * MathF.Max(0f, deltaSeconds);
        if (drain <= 0f)
        {
            player.IsRunning = true;
            player.Resources = resources;
            return;
        }

        float next = energy - drain;
        if (next <= 0f)
        {
            // Drain the last sliver to zero and lockout until energy rebuilds to 10%.
            resources.Energy = 0f;
            player.IsRunning = false;
            player.RunExhaustedLockout = true;
        }
        else
        {
            resources.Energy = next;
            player.IsRunning = true;
        }

        player.Resources = resources;
    }

    /// <summary>
    /// Turns the player's body. A plunge commit faces its attack direction; an attack direction
    /// (preferred or just commanded) locks the facing for a short window; otherwise the player faces
    /// its velocity, then its input, then its last attack direction.
    /// </summary>
    internal static void UpdatePlayerFacingYaw(
        PlayerState player,
        int currentTick,
        float velocityX,
        float velocityZ,
        float inputX = 0f,
        float inputZ = 0f,
        float attackDirX = 0f,
        float attackDirZ = 0f,
        bool preferAttackDirection = false)
    {
        if (IsInPlungeCommit(player))
        {
            var commit = player.AttackPhase.AttackDirection;
            // A plunge commit turns toward its attack direction when that direction is usable. A
            // near-zero direction leaves the yaw untouched.
            if (TryResolveYaw(commit.X, commit.Z, 0.0001f, out float commitYaw))
                player.FacingYaw = commitYaw;
            return;
        }

        bool attackDirectionPresented = player.LastAttackCommandReceivedTick > 0 &&
                                        currentTick - player.LastAttackCommandReceivedTick < InputHeldDetectionTicks;

        if (preferAttackDirection)
        {
            if (TryResolveYaw(attackDirX, attackDirZ, 0.0001f, out float attackYaw))
                player.FacingYaw = attackYaw;
            // Even if the attack direction is too short to turn toward, the current yaw is locked
            // for 13 ticks after the attack.
            player.PostAttackLockYaw = player.FacingYaw;
            player.PostAttackLockEndTick = currentTick + PostReleaseLockTicks;
        }
        else if (attackDirectionPresented)
        {
            player.PostAttackLockYaw = player.FacingYaw;
            player.PostAttackLockEndTick = currentTick + PostReleaseLockTicks;
            // A fresh command without an active attack freezes the current yaw and refreshes the
            // 13-tick lock.
            player.FacingYaw = player.PostAttackLockYaw;
        }
        else if (currentTick < player.PostAttackLockEndTick)
        {
            player.FacingYaw = player.PostAttackLockYaw;
        }
        else if (TryResolveYaw(velocityX, velocityZ, 0.0004f, out float walkYaw) ||
                 TryResolveYaw(inputX, inputZ, 0.0001f, out walkYaw) ||
                 TryResolveYaw(attackDirX, attackDirZ, 0.0001f, out walkYaw))
        {
            player.FacingYaw = walkYaw;
        }
    }

    /// <summary>
    /// Heading → yaw, 0 rad = +Z. Returns false for a vector whose squared length is below the threshold.
    /// </summary>
    private static bool TryResolveYaw(float x, float z, float minLengthSq, out float yaw)
    {
        float lengthSq = x * x + z * z;
        if (lengthSq < minLengthSq)
        {
            yaw = 0f;
            return false;
        }

        // Atan2 is taken as (x, z), so +Z faces 0 rad and +X faces π/2.
        yaw = MathF.Atan2(x, z);
        return true;
    }

    /// <summary>
    /// Agent velocity: its steered velocity scaled by status effects and terrain, plus decaying knockback.
    /// </summary>
    internal Vector2 BuildAgentDesiredVelocity(AIAgentState agent)
    {
        float speedMultiplier = agent.StatusEffects.GetSpeedMultiplier();
        speedMultiplier *= ResolveTerrainMovementMultiplier(agent.ArenaIndex, agent.X, agent.Z);

        float velX = agent.VelocityX * speedMultiplier;
        float velZ = agent.VelocityZ * speedMultiplier;

        ApplyDecayingKnockback(ref velX, ref velZ, agent.KnockbackVelX, agent.KnockbackVelZ, agent.KnockbackEndTick);
        return new Vector2(velX, velZ);
    }

    /// <summary>Movement multiplier for the terrain a body stands on.</summary>
    private float ResolveTerrainMovementMultiplier(int arenaIndex, float worldX, float worldZ)
    {
        return ResolveTerrainMovementMultiplier(_context.MultiArena, arenaIndex, worldX, worldZ);
    }

    internal static float ResolveTerrainMovementMultiplierForTesting(
        MultiArenaLayout multiArena, int arenaIndex, float worldX, float worldZ)
        => ResolveTerrainMovementMultiplier(multiArena, arenaIndex, worldX, worldZ);

    private static float ResolveTerrainMovementMultiplier(
        MultiArenaLayout multiArena, int arenaIndex, float worldX, float worldZ)
        => WaterTerrainPlanner.ResolveMovementMultiplier(multiArena, arenaIndex, worldX, worldZ);

    /// <summary>
    /// Adds knockback velocity that fades linearly to zero over the last 10 ticks before the
    /// knockback ends.
    /// </summary>
    private void ApplyDecayingKnockback(ref float velocityX, ref float velocityZ, float knockbackVelX, float knockbackVelZ, int knockbackEndTick)
    {
        int tick = _context.CurrentTick;
        // The expiry test runs first. Any tick at or past the end adds nothing, whatever the
        // stored velocity.
        if (tick >= knockbackEndTick) return; // Knockback expired — nothing layers on.
        int totalTicks = 10;
        if (totalTicks <= 0) return;
        // The fade window is the last 10 ticks before the end. With the end at tick 100, tick 95
        // has progress 0.5 and adds half the velocity. Any tick before 90 adds it in full.
        int elapsedTicks = tick - (knockbackEndTick - totalTicks);
        float progress = Math.Clamp(elapsedTicks / (float)totalTicks, 0f, 1f);
        float fade = 1f - progress;
        velocityX += knockbackVelX * fade;
        velocityZ += knockbackVelZ * fade;
    }

    /// <summary>
    /// Resolves the nav grid covering a world position. In single-arena mode this is the grid for the
    /// position; in multi-arena mode it chooses whichever arena owns the position first and falls back
    /// to the body's own arena grid.
    /// </summary>
    internal NavigationGrid? ResolveNavigationGrid(float worldX, float worldZ, int arenaIndex)
    {
        if (_context.MultiArena != null)
        {
            // Under multi-arena, the arena that owns the position is preferred, so a body stepping
            // across a seam is tested on the grid it is entering.
            if (_context.TryResolveArenaGrid(worldX, worldZ, out _, out var grid) && grid != null)
            {
                return grid;
            }

            // Positions no arena owns fall back to the body's own arena grid.
            return _context.GetGridForArena(arenaIndex);
        }

        return _context.GetGridForPosition(worldX, worldZ);
    }

    /// <summary>
    /// Resolves the footprint-sized AABB collider for a foundation or wall piece. Other pieces stay
    /// round towers.
    /// </summary>
    internal bool TryResolveStructureBoxBody(BrileTec.Simulation.Building.TowerState tower, out Vector3 size, out float centerY)
    {
        size = default;
        centerY = 0f;

        if (tower.BuildPieceKind is not (BuildPieceKind.Foundation or BuildPieceKind.Wall))
        {
            return false;
        }

        if (!_context.GameData.TryGetBuildPiece(tower.BuildTemplateId, out var piece))
        {
            return false;
        }

        BrileTec.Shared.Building.BuildPlacementEvaluator.ResolveRotatedFootprintCells(piece, tower.Rotation, out float widthCells, out float depthCells);
        var nav = _context.MultiArena != null
            ? _context.GetGridForArena(tower.ArenaIndex)
            : _context.NavigationGrid;
        // The cell size has a floor of 0.25 m. With no grid it is taken as 1 m.
        float cellSize = MathF.Max(0.25f, nav?.CellSize ?? 1f);
        size = ResolveStructureBoxSize(piece, widthCells, depthCells, cellSize);
        centerY = size.Y * 0.5f;
        return true;
    }

    internal static Vector3 ResolveStructureBoxSizeForTesting(BuildPieceDefinition piece, int rotationDegrees, float cellSize)
    {
        BrileTec.Shared.Building.BuildPlacementEvaluator.ResolveRotatedFootprintCells(piece, rotationDegrees, out float widthCells, out float depthCells);
        return ResolveStructureBoxSize(piece, widthCells, depthCells, cellSize);
    }

    private static Vector3 ResolveStructureBoxSize(BuildPieceDefinition piece, float widthCells, float depthCells, float cellSize)
    {
        float safeCellSize = MathF.Max(0.25f, cellSize);
        // A wall is 2.25 m tall and a foundation 2.15 m. The 1 m floor only guards those
        // constants.
        float height = MathF.Max(1f, piece.Kind == BuildPieceKind.Wall ? 2.25f : 2.15f);
        return new Vector3(
            MathF.Max(safeCellSize * 0.5f, widthCells * safeCellSize),
            height,
            MathF.Max(safeCellSize * 0.25f, depthCells * safeCellSize));
    }

    internal static float ResolveStructureBroadphaseRadius(BuildPieceDefinition piece, int rotationDegrees, float cellSize)
    {
        BrileTec.Shared.Building.BuildPlacementEvaluator.ResolveRotatedFootprintCells(piece, rotationDegrees, out float widthCells, out float depthCells);
        var size = ResolveStructureBoxSize(piece, widthCells, depthCells, cellSize);
        // Max XZ corner distance from local center: half the diagonal of the footprint rect.
        return 0.5f * MathF.Sqrt(size.X * size.X + size.Z * size.Z);
    }

    private void LogPlayerHerdDiagnostics()
    {
        var players = _context.GetAllPlayers();
        var agents = _context.GetAllAgents();
        // For each player pressing input, report agents within 2.5 m of the player's surface and flag
        // the case where the player pushes toward an agent that holds it at its contact distance.
        foreach (var player in players)
        {
            if (!player.IsSpawned || !player.IsAlive) continue;
            // The name is used as it stands. This is the squared input length.
            float inputSqSqSq = player.InputX * player.InputX + player.InputY * player.InputY;
            if (inputSqSqSq < InputDeadzoneSq) continue;
            // This holds the reciprocal of the input length, so nx and nz form the unit input
            // direction.
            float inputMagSq = 1f / MathF.Sqrt(inputSqSqSq);
            float nx = player.InputX * inputMagSq;
            float nz = player.InputY * inputMagSq;
            bool any = false;
            var details = new List<string>();
            foreach (var agent in agents)
            {
                if (!agent.IsSpawned || !agent.IsAlive) continue;
                float ddx = agent.X - player.X;
                float ddz = agent.Z - player.Y;
                // This holds the plain centre distance, not a squared one. It feeds the gap and
                // the direction terms below.
                float distSq = MathF.Sqrt(ddx * ddx + ddz * ddz);
                if (distSq < 0.0001f) continue;
                // Only agents within 2.5 m surface to surface are reported.
                if (distSq - player.Radius - agent.Radius > 2.5f) continue;
                float threshold = ResolvePlayerAgentContactDistance(player.Radius, agent.Radius);
                float gap = distSq - threshold;
                float toward = (ddx / distSq) * nx + (ddz / distSq) * nz;
                float agentRetreat = (agent.VelocityX * ddx + agent.VelocityZ * ddz) / distSq;
                details.Add($"#{agent.EntityId} r={agent.Radius:F2} centerDist={distSq:F2} standoff={threshold:F2} gap={gap:F2} toward={toward:F2} vel=({agent.VelocityX:F1},{agent.VelocityZ:F1}) retreat={agentRetreat:F2}");
                // Pressing toward the creature while the gap to its contact distance has closed.
                const float pressingToward = 0.35f;
                const float contactBand = 0.15f;
                if (toward > pressingToward && gap < contactBand)
                    any = true;
            }
            // Logging is throttled to once per 25 ticks across all players, so at most one player
            // is reported in each window.
            if (any && details.Count > 0 && _context.CurrentTick - _lastHerdDiagTick >= PushDiagThrottleTicks)
            {
                _lastHerdDiagTick = _context.CurrentTick;
                SimLogger.Info($"[BARRIERDBG] t={_context.CurrentTick} player {player.PlayerId} at ({player.X:F2},{player.Y:F2}) " +
                    $"input=({player.InputX:F2},{player.InputY:F2}) pressing a creature held at its standoff (herded cushion, " +
                    $"gap<{0.15f:F2} means you cannot close the last bit) | creatures<={2.5f}m: {string.Join(" | ", details)}");
            }
        }
    }

    /// <summary>
    /// The timers start at -1000, so the first diagnostic of each kind is never throttled.
    /// </summary>
    private int _lastHerdDiagTick = -1000;
    private int _lastPushDiagTick = -1000;

    // Per-player count of creatures pushed off this tick (debug diagnostics only).
    private readonly Dictionary<int, int> _playerContactCount = new();
    private int _lastSoftContactDiagTick = -1000;

    // Per-tick movement scratch: the step reuses these buffers instead of rebuilding
    // fresh lists from the simulation every pass.
    private readonly List<PlayerState> _playerReadBuffer = new();
    private readonly List<AIAgentState> _agentReadBuffer = new();

    // Contact-resolution scratch: bodies indexed once per call, neighbour query results reused
    // across the passes.
    private readonly Dictionary<int, PlayerState> _playerByIdScratch = new();
    private readonly Dictionary<int, AIAgentState> _agentByIdScratch = new();
    private readonly List<(int EntityId, float DistanceSq)> _playerNeighborScratch = new(16);
    private readonly List<(int EntityId, float DistanceSq)> _agentNeighborScratch = new(16);

    private void LogSoftContactDiagnostics(Dictionary<int, PlayerState> playerById)
    {
        // This diagnostic shares the 25-tick throttle window length with the other debug logs, but
        // has its own timer.
        if (_context.CurrentTick - _lastSoftContactDiagTick < PushDiagThrottleTicks) return;
        _lastSoftContactDiagTick = _context.CurrentTick;
        foreach (var kvp in _playerContactCount)
        {
            int playerId = kvp.Key;
            int count = kvp.Value;
            if (count <= 0) continue;
            if (!playerById.TryGetValue(playerId, out var player)) continue;
            SimLogger.Info($"[SOFTCONTACT] t={_context.CurrentTick} player {playerId} at ({player.X:F2},{player.Y:F2}) " +
                $"input=({player.InputX:F2},{player.InputY:F2}) creaturesHeld={count} playerPushedByContact=0 (one-way standoff, once-per-tick r7)");
        }
    }

    /// <summary>
    /// Resets the correction counters at most every 500 ticks.
    /// </summary>
    private void LogCorrectionStats()
    {
        int tick = _context.CurrentTick;
        // The counters are checked at most once every 500 ticks, which is 10 seconds at 50 Hz.
        if (tick - _lastCorrectionLogTick < 500)
            return;

        bool anyCorrections = _boundsClampCount != 0 ||
                              _postPhysicsCorrectionCount != 0 ||
                              _authoritativeResyncCount != 0 ||
                              _sanitizedBodyStateCount != 0 ||
                              _wallPenetrationCount != 0;
        if (anyCorrections)
        {
            _boundsClampCount = 0;
            _postPhysicsCorrectionCount = 0;
            _maxPostPhysicsCorrection = 0f;
            _authoritativeResyncCount = 0;
            _sanitizedBodyStateCount = 0;
            _wallPenetrationCount = 0;
            _deepCornerResolutionCount = 0;
        }

        _lastCorrectionLogTick = tick;
    }

    /// <summary>
    /// Debug log for a player that was pushed by a wall correction while giving (almost) no input.
    /// Throttled; reports the deepest wall/cover box at the penetrating position when one is found.
    /// </summary>
    internal void LogZeroInputPush(PlayerState player, ArenaLayout arena, Vector3 penetratingPos, Vector3 resolvedPos)
    {
        float inputSq = player.InputX * player.InputX + player.InputY * player.InputY;
        // Only near-idle input is reported. Shoves while the player steers are expected.
        if (inputSq >= InputDeadzoneSq)
            return;

        int tick = _context.CurrentTick;
        if (tick - _lastPushDiagTick < PushDiagThrottleTicks)
            return;
        _lastPushDiagTick = tick;

        float pushX = resolvedPos.X - penetratingPos.X;
        float pushZ = resolvedPos.Z - penetratingPos.Z;

        if (!TryFindDeepestPenetratingBox(arena, player.Radius, penetratingPos, out var boxCenter, out var boxSize, out float penetration))
        {
            SimLogger.Info($"[PUSHDBG] t={tick} player {player.PlayerId} shoved with ~0 input at " +
                $"({penetratingPos.X:F1},{penetratingPos.Z:F1}) push=({pushX:F3},{pushZ:F3}) but NO wall/cover box " +
                "matched — suspect Bullet world/tower contact (see [CONTACTDBG] bulletStep).");
            return;
        }

        const float matchTolerance = 0.05f;
        // Cover is matched by centre and size within 5 cm, since the deepest box is returned by
        // value and carries no identity.
        static bool Matches(Vector3 a, Vector3 b) =>
            MathF.Abs(a.X - b.X) <= matchTolerance &&
            MathF.Abs(a.Y - b.Y) <= matchTolerance &&
            MathF.Abs(a.Z - b.Z) <= matchTolerance;

        bool lowJumpable = false;
        foreach (var cover in arena.CoverProps)
        {
            if (cover.IsLowJumpable && Matches(cover.Center, boxCenter) && Matches(cover.Size, boxSize))
            {
                lowJumpable = true;
                break;
            }
        }

        SimLogger.Info($"[PUSHDBG] t={tick} player {player.PlayerId} shoved with ~0 input by box center=" +
            $"({boxCenter.X:F1},{boxCenter.Z:F1}) size=({boxSize.X:F2},{boxSize.Y:F2},{boxSize.Z:F2}) penetration={penetration:F3} " +
            $"push=({pushX:F3},{pushZ:F3}) lowJumpable={lowJumpable}");
    }

    /// <summary>Records where every living, spawned body starts this tick.</summary>
    private void CaptureMovementStarts()
    {
        _movementStarts.Clear();
        foreach (var player in _context.GetAllPlayers())
        {
            if (player.IsAlive && player.IsSpawned)
                _movementStarts[(true, player.PlayerId)] = (player.X, player.Y, player.ArenaIndex);
        }

        foreach (var agent in _context.GetAllAgents())
        {
            if (agent.IsAlive && agent.IsSpawned)
                _movementStarts[(false, agent.EntityId)] = (agent.X, agent.Z, agent.ArenaIndex);
        }
    }

    /// <summary>
    /// Checks each body's move since the start of the tick (same arena only) and pulls it back
    /// short of any wall it crossed. Returns whether any body moved.
    /// </summary>
    private bool EnforcePassageSafety()
    {
        bool anyCorrection = false;
        foreach (var player in _context.GetAllPlayers())
        {
            // Bodies that changed arena during the tick, or that had no recorded start, are
            // skipped. A sweep from a start in another arena would test walls the body never
            // crossed.
            if (!_movementStarts.TryGetValue((true, player.PlayerId), out var start) || player.ArenaIndex != start.ArenaIndex)
                continue;

            var safe = ResolveSafeMovement(start.X, start.Z, player.X, player.Y, player.Radius, start.ArenaIndex, player.JumpHeight);
            // Exact float inequality is intended here. Any change at all must report a correction,
            // so the physics driver resyncs the bodies.
            anyCorrection |= safe.X != player.X || safe.Y != player.Y;
            player.X = safe.X;
            player.Y = safe.Y;
        }

        foreach (var agent in _context.GetAllAgents())
        {
            if (!_movementStarts.TryGetValue((false, agent.EntityId), out var start) || agent.ArenaIndex != start.ArenaIndex)
                continue;

            var safe = ResolveSafeMovement(start.X, start.Z, agent.X, agent.Z, agent.Radius, start.ArenaIndex, 0f);
            anyCorrection |= safe.X != agent.X || safe.Y != agent.Z;
            agent.X = safe.X;
            agent.Z = safe.Y;
        }

        return anyCorrection;
    }

    /// <summary>
    /// Safe end point of a move from (ax, az) to (bx, bz): a non-finite target keeps the start, the
    /// target is clamped to the arena's playable area, and a move that crosses a wall stops 2 cm short
    /// of the hit.
    /// </summary>
    internal Vector2 ResolveSafeMovement(float ax, float az, float bx, float bz, float radius, int arena, float jumpHeight = 0f)
    {
        // A NaN or infinite target would poison every later contact and grid query, so the body
        // simply stays where the tick began.
        if (!float.IsFinite(bx) || !float.IsFinite(bz))
            return new Vector2(ax, az);

        var multiArena = _context.MultiArena;
        if (multiArena != null)
        {
            (bx, bz) = multiArena.ClampToPlayableArea(bx, bz, arena);
        }

        var layout = _context.ArenaLayout;
        // The wall test includes the jump height, so a player high enough to clear a low cover
        // prop is not pulled back from it.
        if (layout != null &&
            WallCollisionHelper.TryIntersectAnyWall(layout, ax, az, bx, bz, radius, out float hitFraction, out _, out _, jumpHeight))
        {
            float deltaX = bx - ax;
            float deltaZ = bz - az;
            float length = MathF.Sqrt(deltaX * deltaX + deltaZ * deltaZ);
            // The backoff is a fixed 2 cm of travel expressed as a fraction of the move length.
            // For a 0.5 m move hitting at 0.6 it stops at 0.6 - 0.02/0.5 = 0.56. Moves shorter
            // than 2 cm divide by 0.02 instead, so the backoff is the whole hit fraction and the
            // body stays at the start. The result is clamped at zero so it never moves behind the
            // start.
            float safeFraction = MathF.Max(0f, hitFraction - 0.02f / MathF.Max(0.02f, length));
            return new Vector2(ax + deltaX * safeFraction, az + deltaZ * safeFraction);
        }

        return new Vector2(bx, bz);
    }

    // Logs the degenerate-box warning only once per process.
    private static bool _loggedDegenerateBox;

    internal int _boundsClampCount;
    internal int _postPhysicsCorrectionCount;
    internal float _maxPostPhysicsCorrection;
    internal int _authoritativeResyncCount;
    internal int _sanitizedBodyStateCount;
    private int _wallPenetrationCount;
    private int _deepCornerResolutionCount;
    /// <summary>
    /// This starts at zero, so the first counter reset waits until tick 500.
    /// </summary>
    private int _lastCorrectionLogTick;
}
