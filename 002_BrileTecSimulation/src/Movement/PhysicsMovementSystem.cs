/*
 * Moves players and AI agents each simulation tick, either by stepping their velocities
 * kinematically or by letting an attached physics body driver step them and then correcting the
 * poses it returns. PrePhysicsUpdate records every live actor's start position, advances jump
 * arcs, and on the kinematic path integrates velocity, separates overlapping bodies, pushes bodies
 * out of towers and walls, and clamps each result to a swept-safe path from the recorded start.
 * PostPhysicsSync runs the same correction passes after the driver copies body poses back into
 * gameplay, and writes corrected positions back to the bodies when anything changed. The recorded
 * starts in _movementStarts are shared by EnforcePassageSafety and the first-watch reporter, so
 * the capture has to run before any position changes in a tick. Scratch lists and dictionaries are
 * instance fields reused by many methods, so calls on one instance must not overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CombatCore.Animation;
using CombatCore.Status;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Building;
using BrileTec.Shared.Navigation;
using BrileTec.Shared.Physics;
using BrileTec.Shared.WorldObjects;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.World;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.Movement;

public sealed class PhysicsMovementSystem
{
    /// <summary>
    /// Layout that _gateStates was built for. It is compared by reference, so a new layout object
    /// resets gate state even when its doors look the same.
    /// </summary>
    private ArenaLayout? _gateLayout;
    /// <summary>
    /// Tick of the previous gate advance. TickArenaGates subtracts it from the current tick to get
    /// the elapsed ticks it passes to the gate runtime.
    /// </summary>
    private int _lastGateTick;
    /// <summary>
    /// Each push-out pass moves the body out of only its single deepest overlap, so a body wedged
    /// between two boxes needs a second pass. Four passes is the cap before the loop gives up.
    /// </summary>
    private const int StructureContactIterations = 4;
    private readonly SimulationContext _context;
    private readonly IPhysicsBodyDriver? _driver;
    /// <summary>
    /// Can only become true when a driver was supplied, because SetPhysicsEnabled throws otherwise;
    /// the `_driver!` uses in the physics branches rely on this.
    /// </summary>
    private bool _physicsEnabled;
    /// <summary>
    /// Minimum gap in ticks between two diagnostic log lines of one kind; at 50 ticks per second
    /// this is half a second.
    /// </summary>
    private const int PushDiagThrottleTicks = 25;
    /// <summary>
    /// Fixed tick rate; TickArenaGates hands it to the gate runtime as an integer.
    /// </summary>
    private const float SimulationTicksPerSecond = 50f;
    private const float InputDeadzone = 0.1f;
    /// <summary>
    /// Squared so callers compare squared input lengths without a square root: 0.1 * 0.1 = 0.01.
    /// </summary>
    internal const float InputDeadzoneSq = InputDeadzone * InputDeadzone;
    /// <summary>
    /// Added to the body radius before every push-out, so a pushed body ends 0.01 clear of the
    /// surface rather than exactly touching it.
    /// </summary>
    private const float WallContactPadding = 0.01f;
    /// <summary>
    /// Boxes thinner than this on X or Z are skipped as degenerate. It also serves as the match
    /// tolerance in LogZeroInputPush and as the floor for the plunge arrive radius.
    /// </summary>
    private const float MinBoxExtent = 0.05f;
    /// <summary>
    /// Static, so the degenerate-box warning is written once per process for all instances, not
    /// once per instance.
    /// </summary>
    private static bool _loggedDegenerateBox;
    /// <summary>
    /// Correction counters; LogCorrectionStats zeroes them once every 500 ticks.
    /// </summary>
    internal int _boundsClampCount;
    internal int _postPhysicsCorrectionCount;
    internal float _maxPostPhysicsCorrection;
    internal int _authoritativeResyncCount;
    internal int _sanitizedBodyStateCount;
    /// <summary>
    /// Counts ResolveWallPenetration calls that moved a body.
    /// </summary>
    private int _wallPenetrationCount;
    /// <summary>
    /// Counts wall push-outs that needed more than one pass, such as a body pressed into a corner.
    /// </summary>
    private int _deepCornerResolutionCount;
    private int _lastCorrectionLogTick;
    /// <summary>
    /// After an attack snaps facing to its direction, facing stays on that yaw for this many ticks.
    /// </summary>
    private const int PostReleaseLockTicks = 4;
    /// <summary>
    /// Extra ticks added to an ordinary jump after its arc, during which the jump still counts as
    /// active.
    /// </summary>
    internal const int PostArcLockTicks = 6;

    /// <summary>
    /// Pushes every spawned, live player and agent out of nearby wall and door structure boxes
    /// first and then out of round towers, writing the position back only when it moved. Returns
    /// true when any actor moved.
    /// </summary>
    private bool ResolveTowerCollisions(IReadOnlyList<PlayerState> players, IReadOnlyList<AIAgentState> agents)
    {
        var resolved = false;
        foreach (var player in players)
        {
            if (!player.IsSpawned || !player.IsAlive)
            {
                continue;
            }

            // The test is planar, so Y is 0; a player's Y field holds its world Z coordinate.
            var pos = new Vector3(player.X, 0f, player.Y);
            // The round-tower pass below starts from the box-corrected position, and `|=` keeps
            // the result true if either pass moved the body.
            var moved = ResolveStructureBoxContacts(ref pos, player.Radius);
            moved |= ResolveRoundTowerContacts(ref pos, player.Radius, player.VelocityX, player.VelocityY, new PlanarContactKey(PlanarContactBodyKind.Player, player.PlayerId));
            if (moved)
            {
                player.X = pos.X;
                player.Y = pos.Z;
                resolved = true;
            }
        }

        foreach (var agent in agents)
        {
            if (!agent.IsSpawned || !agent.IsAlive)
            {
                continue;
            }

            // Agents keep their planar coordinate in Z, unlike players.
            var pos = new Vector3(agent.X, 0f, agent.Z);
            var moved = ResolveStructureBoxContacts(ref pos, agent.Radius);
            moved |= ResolveRoundTowerContacts(ref pos, agent.Radius, agent.VelocityX, agent.VelocityZ, new PlanarContactKey(PlanarContactBodyKind.Agent, agent.EntityId));
            if (moved)
            {
                agent.X = pos.X;
                agent.Z = pos.Z;
                resolved = true;
            }
        }

        return resolved;
    }

    /// <summary>
    /// Fills _structureBoxScratch with the wall and door boxes near the body, then up to four times
    /// moves the position to the push-out point of the deepest overlapping box. Stops early once
    /// nothing overlaps by more than 0.0001.
    /// </summary>
    private bool ResolveStructureBoxContacts(ref Vector3 position, float radius)
    {
        CollectStructureBoxesNear(position.X, position.Z, radius);
        if (_structureBoxScratch.Count == 0)
        {
            return false;
        }

        // Padding the radius makes the push-out leave a 0.01 gap, so the next pass does not find
        // the same box still touching.
        var paddedRadius = radius + WallContactPadding;
        var moved = false;
        for (var iteration = 0; iteration < StructureContactIterations; iteration++)
        {
            var deepest = 0f;
            var axis = -1;
            var pushX = position.X;
            var pushZ = position.Z;
            // deepest restarts at 0 each pass, so only boxes that overlap the current, already
            // moved position can win.
            CheckStructureBoxPenetration(_structureBoxScratch, position, paddedRadius, ref deepest, ref axis, ref pushX, ref pushZ);
            if (axis < 0 || deepest <= 0.0001f)
            {
                break;
            }

            position.X = pushX;
            position.Z = pushZ;
            moved = true;
        }

        return moved;
    }

    /// <summary>
    /// Pushes the body out of every nearby round tower, one tower at a time in ascending id order.
    /// Each contact moves the position immediately, so later towers are tested against the shifted
    /// position. Towers without a body and towers that resolve to a structure box are skipped.
    /// </summary>
    private bool ResolveRoundTowerContacts(ref Vector3 position, float radius, float velocityX, float velocityZ, PlanarContactKey bodyKey)
    {
        _towerQueryScratch.Clear();
        // The query radius is the body radius plus a fixed 1.9 margin. _towerQueryScratch is
        // shared with CollectStructureBoxesNear, which also clears it, so the two methods must not
        // interleave.
        _context.QueryTowersInRadius(new System.Numerics.Vector3(position.X, 0f, position.Z), radius + 1.8f + 0.1f, _towerQueryScratch);
        SortTowerQueryById(_towerQueryScratch);
        var moved = false;
        for (var i = 0; i < _towerQueryScratch.Count; i++)
        {
            var tower = _context.GetTowerIfExists(_towerQueryScratch[i].TowerId);
            // Box-shaped structures are handled by the structure box pass.
            if (tower == null || !ShouldHaveTowerBody(tower, _context.CurrentTick) || TryResolveStructureBoxBody(tower, out _, out _))
            {
                continue;
            }

            var dx = position.X - tower.Position.X;
            var dz = position.Z - tower.Position.Z;
            // Contact distance is the plain sum of the two radii, without wall padding.
            var contactDistance = radius + tower.Radius;
            if (PlanarContactKernel.TryBuildContact(dx, dz, contactDistance, velocityX, velocityZ, bodyKey, new PlanarContactKey(PlanarContactBodyKind.Tower, tower.TowerId), out var contact))
            {
                // The position moves by the full penetration along the contact normal, resolving
                // this tower overlap in one step.
                position.X += contact.NormalX * contact.Penetration;
                position.Z += contact.NormalZ * contact.Penetration;
                moved = true;
            }
        }

        return moved;
    }

    /// <summary>
    /// Overwrites _structureBoxScratch with the wall and door pieces within reach of the point that
    /// currently have a body, each stored as a ground-level center plus the size from
    /// TryResolveStructureBoxBody. It also overwrites _towerQueryScratch.
    /// </summary>
    private void CollectStructureBoxesNear(float worldX, float worldZ, float radius)
    {
        _structureBoxScratch.Clear();
        _towerQueryScratch.Clear();
        _context.QueryTowersInRadius(new System.Numerics.Vector3(worldX, 0f, worldZ), radius + 1.8f + 0.1f, _towerQueryScratch);
        SortTowerQueryById(_towerQueryScratch);
        for (var i = 0; i < _towerQueryScratch.Count; i++)
        {
            var tower = _context.GetTowerIfExists(_towerQueryScratch[i].TowerId);
            if (tower != null && ShouldHaveTowerBody(tower, _context.CurrentTick) && TryResolveStructureBoxBody(tower, out var size, out _))
            {
                // The box center's Y is 0 because every box test here uses only X and Z.
                _structureBoxScratch.Add((new Vector3(tower.Position.X, 0f, tower.Position.Z), size));
            }
        }
    }

    /// <summary>
    /// Sorting by id makes the visit order depend only on tower ids and not on the order the
    /// spatial query returns them, so overlapping contacts resolve the same way each run.
    /// </summary>
    private static void SortTowerQueryById(List<(int TowerId, float Distance)> results)
    {
        results.Sort((a, b) => a.TowerId.CompareTo(b.TowerId));
    }

    /// <summary>
    /// Folds every box in the list into the running deepest-overlap values. The ref arguments carry
    /// the best result across boxes, and in ResolveWallPenetration across walls, cover and objects
    /// as well.
    /// </summary>
    private static void CheckStructureBoxPenetration(
        List<(Vector3 Center, Vector3 Size)> boxes,
        Vector3 position,
        float paddedRadius,
        ref float deepestPenetration,
        ref int deepestAxis,
        ref float deepestPushX,
        ref float deepestPushZ)
    {
        for (var i = 0; i < boxes.Count; i++)
        {
            ResolveBoxPenetration(boxes[i].Center, boxes[i].Size, position, paddedRadius, ref deepestPenetration, ref deepestAxis, ref deepestPushX, ref deepestPushZ);
        }
    }

    /// <summary>
    /// Read-only view of the current gate states, indexed like the arena's Doors list; empty when
    /// the arena has no doors.
    /// </summary>
    internal ReadOnlySpan<ArenaGateState> GateStates => _gateStates;

    /// <summary>
    /// Keeps one ArenaGateState per door of the arena and advances each by the ticks elapsed since
    /// the last call, using the planar positions of every spawned, live actor as probes. States
    /// start fresh when the layout object or its door count changes.
    /// </summary>
    private void TickArenaGates(ArenaLayout? arena, IReadOnlyList<PlayerState> players, IReadOnlyList<AIAgentState> agents)
    {
        if (arena == null || arena.Doors.Count == 0)
        {
            // The layout is remembered even when it is null or has no doors, so a later arena with
            // doors fails the reference check below and gets fresh states.
            _gateLayout = arena;
            if (_gateStates.Length != 0)
            {
                _gateStates = Array.Empty<ArenaGateState>();
            }
            return;
        }

        if (!ReferenceEquals(_gateLayout, arena) || _gateStates.Length != arena.Doors.Count)
        {
            _gateLayout = arena;
            _gateStates = new ArenaGateState[arena.Doors.Count];
            // A rebuilt state array starts with zero elapsed ticks on this call.
            _lastGateTick = _context.CurrentTick;
        }

        var currentTick = _context.CurrentTick;
        // Elapsed ticks are clamped to 0..10: a repeat call in the same tick gives 0, and a gap of
        // 30 ticks (last 100, now 130) advances the gates by only 10.
        var elapsedTicks = (int)Math.Clamp((long)currentTick - _lastGateTick, 0L, 10L);
        _lastGateTick = currentTick;

        // Probes are rebuilt from scratch every call; dead or unspawned actors never count as
        // standing near a door.
        _gateProbeScratch.Clear();
        for (var i = 0; i < players.Count; i++)
        {
            var player = players[i];
            if (player.IsSpawned && player.IsAlive)
            {
                _gateProbeScratch.Add(new Vector2(player.X, player.Y));
            }
        }
        for (var i = 0; i < agents.Count; i++)
        {
            var agent = agents[i];
            if (agent.IsSpawned && agent.IsAlive)
            {
                _gateProbeScratch.Add(new Vector2(agent.X, agent.Z));
            }
        }

        for (var i = 0; i < _gateStates.Length; i++)
        {
            var door = arena.Doors[i];
            // Door i and gate state i share an index, which holds because the array length always
            // equals the door count here.
            _gateStates[i] = ArenaGateRuntime.Advance(_gateStates[i], in door, _gateProbeScratch, elapsedTicks, (int)SimulationTicksPerSecond);
        }
    }

    /// <summary>
    /// Contact distance between a player and an agent comes from PhysicsConstants rather than the
    /// plain radius sum used for same-kind pairs.
    /// </summary>
    internal static float ResolvePlayerAgentContactDistance(float playerRadius, float agentRadius)
        => PhysicsConstants.GetPlayerAgentContactDistance(playerRadius, agentRadius);

    internal bool ResolveEntityCollisionsForTesting(IReadOnlyList<PlayerState> players, IReadOnlyList<AIAgentState> agents)
        => ResolveEntityCollisions(players, agents);

    /// <summary>
    /// Returns the share of an overlap that the first body takes, treating radius squared as mass
    /// so the smaller body moves more. Radii 1 and 2 give masses 1 and 4, so A takes 4/5 = 0.8 of
    /// the overlap and B takes 0.2.
    /// </summary>
    internal static float ResolveMassSeparationShare(float radiusA, float radiusB)
    {
        var massA = radiusA * radiusA;
        var massB = radiusB * radiusB;
        var total = massA + massB;
        // The negated comparison also sends a NaN total to the even 0.5 split.
        if (!(total > 0.0001f))
        {
            return 0.5f;
        }

        return massB / total;
    }

    /// <summary>
    /// Separates overlapping bodies in two stages. Players first nudge agents away one-way; then up
    /// to five rounds of symmetric agent-agent and player-player separation run, each round
    /// rebuilding the spatial grids so queries see the last round's moves. Returns true when any
    /// body moved, and adds the elapsed time to AiCombatStats.ContactWorkTicks.
    /// </summary>
    private bool ResolveEntityCollisions(IReadOnlyList<PlayerState> players, IReadOnlyList<AIAgentState> agents)
    {
        if (players.Count == 0 && agents.Count == 0)
        {
            return false;
        }

        var startTimestamp = SimulationPerfClock.Timestamp();
        var separated = false;
        var playerPushedAgent = false;
        if (DebugPlayerBlocking)
        {
            // Contact counts are per tick and are tracked only when the debug flag is on.
            _playerContactCount.Clear();
        }

        // Neighbor queries return ids only, so these reused maps turn ids back into state objects;
        // a duplicate id keeps the last entry.
        var playerById = _playerByIdScratch;
        playerById.Clear();
        foreach (var player in players)
        {
            playerById[player.PlayerId] = player;
        }

        var agentById = _agentByIdScratch;
        agentById.Clear();
        foreach (var agent in agents)
        {
            agentById[agent.EntityId] = agent;
        }

        var playerNeighbors = _playerNeighborScratch;
        var agentNeighbors = _agentNeighborScratch;
        // Invalidating before rebuilding makes the queries below see positions written earlier
        // this tick.
        _context.InvalidateDynamicSpatialGrids();
        _context.RebuildSpatialGrids();

        // Player vs creature: one-way standoff. Only the creature yields, and only when it is
        // walking into the player or the player stands idle.
        foreach (var player in players)
        {
            if (!player.IsSpawned || !player.IsAlive)
            {
                continue;
            }

            var center = new System.Numerics.Vector3(player.X, 0f, player.Y);
            _context.QueryAgentsInRadius(center, player.Radius, agentNeighbors, -1);
            foreach (var (agentId, _) in agentNeighbors)
            {
                if (!agentById.TryGetValue(agentId, out var agent) || !agent.IsSpawned || !agent.IsAlive)
                {
                    continue;
                }

                // A contact is built only while the centers are closer than this standoff
                // distance.
                var contactDistance = ResolvePlayerAgentContactDistance(player.Radius, agent.Radius);
                if (!PlanarContactKernel.TryBuildContact(
                        player.X - agent.X,
                        player.Y - agent.Z,
                        contactDistance,
                        player.VelocityX - agent.VelocityX,
                        player.VelocityY - agent.VelocityZ,
                        new PlanarContactKey(PlanarContactBodyKind.Player, player.PlayerId),
                        new PlanarContactKey(PlanarContactBodyKind.Agent, agent.EntityId),
                        out var contact))
                {
                    continue;
                }

                // The offset is player minus agent, so the normal points from the agent toward the
                // player, and moving the agent against it moves the agent away.
                var normalX = contact.NormalX;
                var normalZ = contact.NormalZ;
                // Positive when the agent's velocity points along the normal, that is toward the
                // player.
                var agentApproach = agent.VelocityX * normalX + agent.VelocityZ * normalZ;
                var inputSq = player.InputX * player.InputX + player.InputY * player.InputY;
                // An idle player adds a fixed 1.2 push rate, so even an agent standing still is
                // eased off a player who is not moving.
                var idleBias = inputSq > InputDeadzoneSq ? 0f : 1.2f;
                var pushRate = agentApproach + idleBias;
                // An agent moving away from a player who is giving input is left alone.
                if (pushRate <= 0f)
                {
                    continue;
                }

                // The push is at most one 0.02 s tick of the push rate and never more than the
                // overlap. An agent approaching at 2 against a moving player moves at most 0.04; a
                // still agent beside an idle player moves 1.2 * 0.02 = 0.024.
                var push = MathF.Min(contact.Penetration, pushRate * 0.02f);
                if (push <= 0f)
                {
                    continue;
                }

                // Only the agent moves; the player's position is never changed in this stage.
                agent.X -= normalX * push;
                agent.Z -= normalZ * push;
                playerPushedAgent = true;
                if (DebugPlayerBlocking)
                {
                    _playerContactCount.TryGetValue(player.PlayerId, out var count);
                    _playerContactCount[player.PlayerId] = count + 1;
                }
            }
        }

        // Invalidating here makes the next rebuild see the nudged agent positions.
        if (playerPushedAgent)
        {
            _context.InvalidateDynamicSpatialGrids();
        }

        // Up to five rounds; the loop stops at the first round that finds no overlap.
        for (var iteration = 0; iteration < 5; iteration++)
        {
            _context.RebuildSpatialGrids();
            var anyContact = false;

            foreach (var agent in agents)
            {
                if (!agent.IsSpawned || !agent.IsAlive)
                {
                    continue;
                }

                var center = new System.Numerics.Vector3(agent.X, 0f, agent.Z);
                _context.QueryAgentsInRadius(center, agent.Radius, agentNeighbors, agent.EntityId);
                foreach (var (otherId, _) in agentNeighbors)
                {
                    // Skipping ids at or below the current agent handles each pair once, from its
                    // lower id. Agents in different arenas never push each other.
                    if (otherId <= agent.EntityId
                        || !agentById.TryGetValue(otherId, out var other)
                        || !other.IsSpawned
                        || !other.IsAlive
                        || other.ArenaIndex != agent.ArenaIndex)
                    {
                        continue;
                    }

                    // Counts every candidate pair checked, before the overlap test.
                    _context.AiCombatStats.ContactPairs++;
                    if (!PlanarContactKernel.TryBuildContact(
                            agent.X - other.X,
                            agent.Z - other.Z,
                            agent.Radius + other.Radius,
                            agent.VelocityX - other.VelocityX,
                            agent.VelocityZ - other.VelocityZ,
                            new PlanarContactKey(PlanarContactBodyKind.Agent, agent.EntityId),
                            new PlanarContactKey(PlanarContactBodyKind.Agent, other.EntityId),
                            out var contact))
                    {
                        continue;
                    }

                    anyContact = true;
                    _context.AiCombatStats.ContactCorrections++;
                    // Both bodies move apart along the normal and the two shifts add up to the
                    // full overlap: with a share of 0.8, a 0.1 overlap moves this agent 0.08 and
                    // the other 0.02.
                    var share = ResolveMassSeparationShare(agent.Radius, other.Radius);
                    var agentShift = contact.Penetration * share;
                    var otherShift = contact.Penetration * (1f - share);
                    agent.X += contact.NormalX * agentShift;
                    agent.Z += contact.NormalZ * agentShift;
                    other.X -= contact.NormalX * otherShift;
                    other.Z -= contact.NormalZ * otherShift;
                }
            }

            foreach (var player in players)
            {
                if (!player.IsSpawned || !player.IsAlive)
                {
                    continue;
                }

                var center = new System.Numerics.Vector3(player.X, 0f, player.Y);
                _context.QueryPlayersInRadius(center, player.Radius, playerNeighbors, player.PlayerId);
                foreach (var (otherId, _) in playerNeighbors)
                {
                    // Player pairs are not filtered by arena index, unlike agent pairs.
                    if (otherId <= player.PlayerId
                        || !playerById.TryGetValue(otherId, out var other)
                        || !other.IsSpawned
                        || !other.IsAlive)
                    {
                        continue;
                    }

                    if (!PlanarContactKernel.TryBuildContact(
                            player.X - other.X,
                            player.Y - other.Y,
                            player.Radius + other.Radius,
                            player.VelocityX - other.VelocityX,
                            player.VelocityY - other.VelocityY,
                            new PlanarContactKey(PlanarContactBodyKind.Player, player.PlayerId),
                            new PlanarContactKey(PlanarContactBodyKind.Player, other.PlayerId),
                            out var contact))
                    {
                        continue;
                    }

                    anyContact = true;
                    var share = ResolveMassSeparationShare(player.Radius, other.Radius);
                    var playerShift = contact.Penetration * share;
                    var otherShift = contact.Penetration * (1f - share);
                    player.X += contact.NormalX * playerShift;
                    // The kernel's Z normal component applies to the player's Y field, which holds
                    // world Z.
                    player.Y += contact.NormalZ * playerShift;
                    other.X -= contact.NormalX * otherShift;
                    other.Y -= contact.NormalZ * otherShift;
                }
            }

            if (!anyContact)
            {
                break;
            }

            // Invalidating after a round that moved bodies makes the next round's rebuild pick up
            // the new positions.
            separated = true;
            _context.InvalidateDynamicSpatialGrids();
        }

        if (playerPushedAgent && DebugPlayerBlocking)
        {
            LogSoftContactDiagnostics(playerById);
        }

        _context.AiCombatStats.ContactWorkTicks += SimulationPerfClock.ElapsedTicks(startTimestamp);
        // The non-short-circuit `|` combines both results.
        return separated | playerPushedAgent;
    }

    /// <summary>
    /// Advances the arena gates, then pushes each spawned, live actor out of walls, cover, world
    /// objects and structure boxes. Players are tested at their jump height, so a jump can clear
    /// low cover, and with a height of 3; agents are tested on the ground with their own height. A
    /// null arena still clears gate state before returning false.
    /// </summary>
    private bool ResolveWallPenetrations(ArenaLayout? arena, IReadOnlyList<PlayerState> players, IReadOnlyList<AIAgentState> agents)
    {
        TickArenaGates(arena, players, agents);
        if (arena == null)
        {
            return false;
        }

        var resolved = false;
        foreach (var player in players)
        {
            if (!player.IsSpawned || !player.IsAlive)
            {
                continue;
            }

            var pos = new Vector3(player.X, 0f, player.Y);
            if (ResolveWallPenetration(arena, player.Radius, ref pos, player.JumpHeight, player.ArenaIndex, 3f))
            {
                player.X = pos.X;
                player.Y = pos.Z;
                resolved = true;
            }
        }

        foreach (var agent in agents)
        {
            if (!agent.IsSpawned || !agent.IsAlive)
            {
                continue;
            }

            var pos = new Vector3(agent.X, 0f, agent.Z);
            if (ResolveWallPenetration(arena, agent.Radius, ref pos, 0f, agent.ArenaIndex, agent.Height))
            {
                agent.X = pos.X;
                agent.Z = pos.Z;
                resolved = true;
            }
        }

        return resolved;
    }

    /// <summary>
    /// Forwards to PhysicsMovementMath.
    /// </summary>
    internal static bool TryResolveBlockedPosition(float previousX, float previousZ, ref Vector3 position, NavigationGrid navGrid)
        => PhysicsMovementMath.TryResolveBlockedPosition(previousX, previousZ, ref position, navGrid);

    /// <summary>
    /// Each pass collects the deepest overlap among walls inside a square around the body (rounded
    /// or box shape), cover props, world-object colliders probed at ground height plus jump height,
    /// and nearby structure boxes, then moves the body to that overlap's push-out point. At most
    /// four passes; a resolution that needs more than one counts as a deep corner.
    /// </summary>
    internal bool ResolveWallPenetration(ArenaLayout arena, float radius, ref Vector3 position, float jumpHeight = 0f, int arenaIndex = 0, float actorHeight = 3f)
    {
        var resolved = false;
        var paddedRadius = radius + WallContactPadding;
        // Half-width of the square that the wall spatial index is searched with; MathF.Max keeps
        // it from going negative.
        var queryExtent = MathF.Max(0f, paddedRadius);
        var iterationsUsed = 0;
        // Structure boxes are gathered once from the starting position and are not gathered again
        // as the passes move the body.
        CollectStructureBoxesNear(position.X, position.Z, radius);
        var depenetration = default(System.Numerics.Vector3);

        for (var iteration = 0; iteration < StructureContactIterations; iteration++)
        {
            var deepest = 0f;
            var axis = -1;
            var pushX = position.X;
            var pushZ = position.Z;

            foreach (var wallIndex in WallSpatialIndex.QueryPhysicalCandidates(arena.Walls, position.X - queryExtent, position.Z - queryExtent, position.X + queryExtent, position.Z + queryExtent))
            {
                var wall = arena.Walls[wallIndex];
                if (RoundedObstacle.IsRounded(arena, wallIndex))
                {
                    ResolveRoundedPenetration(wall.Center, wall.Size, true, position, paddedRadius, ref deepest, ref axis, ref pushX, ref pushZ);
                }
                else
                {
                    ResolveBoxPenetration(wall.Center, wall.Size, position, paddedRadius, ref deepest, ref axis, ref pushX, ref pushZ);
                }
            }

            CheckCoverPropPenetration(arena.CoverProps, position, paddedRadius, jumpHeight, ref deepest, ref axis, ref pushX, ref pushZ);

            // Ground height is sampled at the body's current X and Z, and the jump height is added
            // so a jumping body is tested higher against objects.
            var probe = new System.Numerics.Vector3(position.X, WorldObjectGround.Sample(_context.MultiArena, arenaIndex, position.X, position.Z) + jumpHeight, position.Z);
            foreach (var collider in WorldObjectCollision.QueryMovementCandidates(arena, arenaIndex, probe, probe, paddedRadius))
            {
                if (!ObjectColliderMath.TryDepenetrateMovement(collider, probe, paddedRadius, actorHeight, out depenetration))
                {
                    continue;
                }

                // Only the horizontal length of the object's depenetration vector competes with
                // the other overlaps; its vertical part is ignored.
                var depth = MathF.Sqrt(depenetration.X * depenetration.X + depenetration.Z * depenetration.Z);
                if (depth <= deepest)
                {
                    continue;
                }

                deepest = depth;
                // Axis 0 marks a push along a computed direction rather than through a box face.
                axis = 0;
                pushX = position.X + depenetration.X;
                pushZ = position.Z + depenetration.Z;
            }

            CheckStructureBoxPenetration(_structureBoxScratch, position, paddedRadius, ref deepest, ref axis, ref pushX, ref pushZ);

            // A push shorter than 0.0001 counts as resolved and ends the loop.
            if (axis >= 0 && deepest > 0.0001f)
            {
                position.X = pushX;
                position.Z = pushZ;
                resolved = true;
                iterationsUsed = iteration + 1;
            }
            else
            {
                break;
            }
        }

        if (resolved)
        {
            _wallPenetrationCount++;
            // Used more than one pass, meaning the body was pressed into more than one obstacle at
            // once.
            if (iterationsUsed > 1)
            {
                _deepCornerResolutionCount++;
            }
        }

        return resolved;
    }

    /// <summary>
    /// Diagnostic helper for LogZeroInputPush. Tests every wall and cover prop in the arena as a
    /// plain box, ignoring rounded shapes, jump clearance and the spatial index, and returns the
    /// box with the deepest overlap.
    /// </summary>
    private static bool TryFindDeepestPenetratingBox(ArenaLayout arena, float radius, Vector3 position, out Vector3 boxCenter, out Vector3 boxSize, out float penetration)
    {
        var paddedRadius = radius + WallContactPadding;
        var deepest = 0f;
        boxCenter = default;
        boxSize = default;
        var found = false;

        for (var i = 0; i < arena.Walls.Count; i++)
        {
            var wall = arena.Walls[i];
            if (TryBoxPenetration(wall.Center, wall.Size, position, paddedRadius, out var depth) && depth > deepest)
            {
                deepest = depth;
                boxCenter = wall.Center;
                boxSize = wall.Size;
                found = true;
            }
        }

        for (var i = 0; i < arena.CoverProps.Count; i++)
        {
            var cover = arena.CoverProps[i];
            if (TryBoxPenetration(cover.Center, cover.Size, position, paddedRadius, out var depth) && depth > deepest)
            {
                deepest = depth;
                boxCenter = cover.Center;
                boxSize = cover.Size;
                found = true;
            }
        }

        penetration = deepest;
        return found;
    }

    /// <summary>
    /// Measures how far a padded circle overlaps a box footprint: the box point closest to the
    /// center is found by clamping, and the penetration is the padded radius minus the distance to
    /// it. A 2x2 box at the origin with a position at (1.5, 0) and padded radius 1 gives closest
    /// point (1, 0), distance 0.5 and penetration 0.5.
    /// </summary>
    private static bool TryBoxPenetration(Vector3 boxCenter, Vector3 boxSize, Vector3 position, float paddedRadius, out float penetration)
    {
        penetration = 0f;
        if (boxSize.X < MinBoxExtent || boxSize.Z < MinBoxExtent)
        {
            return false;
        }

        var halfX = boxSize.X * 0.5f;
        var halfZ = boxSize.Z * 0.5f;
        var closestX = Clamp(position.X, boxCenter.X - halfX, boxCenter.X + halfX);
        var closestZ = Clamp(position.Z, boxCenter.Z - halfZ, boxCenter.Z + halfZ);
        var offsetX = position.X - closestX;
        var offsetZ = position.Z - closestZ;
        var distanceSq = offsetX * offsetX + offsetZ * offsetZ;
        // Exactly touching (distance equal to the padded radius) is not an overlap.
        if (distanceSq >= paddedRadius * paddedRadius)
        {
            return false;
        }

        // With the center inside the box the distance is 0, so the penetration equals the padded
        // radius and does not depend on how deep the center sits.
        penetration = paddedRadius - MathF.Sqrt(distanceSq);
        return true;
    }

    /// <summary>
    /// Test wrapper over TryBoxPenetration that reports 0 when there is no overlap.
    /// </summary>
    internal static float BoxPenetrationDepthForTesting(float boxCenterX, float boxCenterZ, float boxSizeX, float boxSizeZ, float posX, float posZ, float paddedRadius)
    {
        var center = new Vector3(boxCenterX, 0f, boxCenterZ);
        var size = new Vector3(boxSizeX, 0f, boxSizeZ);
        var position = new Vector3(posX, 0f, posZ);
        if (!TryBoxPenetration(center, size, position, paddedRadius, out var penetration))
        {
            return 0f;
        }

        return penetration;
    }

    /// <summary>
    /// Forwards to PhysicsMovementMath.
    /// </summary>
    private static bool IsDynamicBlocked(NavigationGrid navGrid, float worldX, float worldZ)
        => PhysicsMovementMath.IsDynamicBlocked(navGrid, worldX, worldZ);

    /// <summary>
    /// Folds every wall, treated as a plain box, into the deepest-overlap values.
    /// </summary>
    private static void CheckBoxPenetration(List<WallSegment> walls, Vector3 position, float paddedRadius, ref float deepestPenetration, ref int deepestAxis, ref float deepestPushX, ref float deepestPushZ)
    {
        foreach (var wall in walls)
        {
            ResolveBoxPenetration(wall.Center, wall.Size, position, paddedRadius, ref deepestPenetration, ref deepestAxis, ref deepestPushX, ref deepestPushZ);
        }
    }

    /// <summary>
    /// Folds every cover prop into the deepest-overlap values. Props with a rounded footprint use
    /// the rounded distance with the rock-wall flag off; the rest are treated as boxes.
    /// </summary>
    internal static void CheckCoverPropPenetration(List<CoverProp> covers, Vector3 position, float paddedRadius, float jumpHeight, ref float deepestPenetration, ref int deepestAxis, ref float deepestPushX, ref float deepestPushZ)
    {
        foreach (var cover in covers)
        {
            // A body jumping high enough clears low cover.
            if (cover.HasJumpClearance(jumpHeight))
            {
                continue;
            }

            if (cover.IsRoundedFootprint)
            {
                ResolveRoundedPenetration(cover.Center, cover.Size, false, position, paddedRadius, ref deepestPenetration, ref deepestAxis, ref deepestPushX, ref deepestPushZ);
            }
            else
            {
                ResolveBoxPenetration(cover.Center, cover.Size, position, paddedRadius, ref deepestPenetration, ref deepestAxis, ref deepestPushX, ref deepestPushZ);
            }
        }
    }

    /// <summary>
    /// Returns quickly when the position is outside the obstacle's bounds widened by the radius.
    /// Otherwise it takes the rounded distance and outward normal, and replaces the accumulated
    /// result only when this overlap is deeper. The push-out point is the position moved along the
    /// normal by the full penetration. Callers pass an already padded radius.
    /// </summary>
    private static void ResolveRoundedPenetration(Vector3 center, Vector3 size, bool rockWall, Vector3 position, float radius, ref float deepest, ref int axis, ref float pushX, ref float pushZ)
    {
        if (MathF.Abs(position.X - center.X) > size.X * 0.5f + radius || MathF.Abs(position.Z - center.Z) > size.Z * 0.5f + radius)
        {
            return;
        }

        // A negative penetration, meaning the body is clear, never beats deepest because deepest
        // starts at 0.
        var penetration = radius - RoundedObstacle.Distance(center, size, rockWall, position.X, position.Z, out var normalX, out var normalZ);
        if (penetration <= deepest)
        {
            return;
        }

        deepest = penetration;
        axis = 0;
        pushX = position.X + normalX * penetration;
        pushZ = position.Z + normalZ * penetration;
    }

    /// <summary>
    /// Pushes a padded circle out of a box footprint when the overlap beats the current deepest.
    /// With the center outside the box, the body moves to the padded distance from the closest box
    /// point: a 2x2 box at the origin, a body at (1.5, 0.2) and padded radius 0.51 give closest
    /// point (1, 0.2), penetration 0.01 and a push to (1.51, 0.2). With the center inside, the body
    /// leaves through the nearest face.
    /// </summary>
    private static void ResolveBoxPenetration(Vector3 boxCenter, Vector3 boxSize, Vector3 position, float paddedRadius, ref float deepestPenetration, ref int deepestAxis, ref float deepestPushX, ref float deepestPushZ)
    {
        if (boxSize.X < MinBoxExtent || boxSize.Z < MinBoxExtent)
        {
            // Degenerate boxes are skipped on every call; only the warning is limited to once.
            if (!_loggedDegenerateBox)
            {
                _loggedDegenerateBox = true;
                SimLogger.Warn($"[PHYS] skipped degenerate collision box center=({boxCenter.X:F1},{boxCenter.Z:F1}) size=({boxSize.X:F3},{boxSize.Y:F3},{boxSize.Z:F3}); logged once.");
            }
            return;
        }

        var halfX = boxSize.X * 0.5f;
        var halfZ = boxSize.Z * 0.5f;
        var minX = boxCenter.X - halfX;
        var maxX = boxCenter.X + halfX;
        var minZ = boxCenter.Z - halfZ;
        var maxZ = boxCenter.Z + halfZ;
        var closestX = Clamp(position.X, minX, maxX);
        var closestZ = Clamp(position.Z, minZ, maxZ);
        var offsetX = position.X - closestX;
        var offsetZ = position.Z - closestZ;
        var distanceSq = offsetX * offsetX + offsetZ * offsetZ;
        if (distanceSq < paddedRadius * paddedRadius)
        {
            var distance = MathF.Sqrt(distanceSq);
            var penetration = paddedRadius - distance;
            if (penetration > deepestPenetration)
            {
                deepestPenetration = penetration;
                // Dividing by the distance needs it well above zero; a center on or inside the box
                // falls through to the face choice below.
                if (distance > 0.0001f)
                {
                    deepestPushX = closestX + offsetX / distance * paddedRadius;
                    deepestPushZ = closestZ + offsetZ / distance * paddedRadius;
                    deepestAxis = 0;
                    return;
                }

                // Centre inside the box: leave through the nearest face.
                var toMinX = position.X - minX;
                var toMaxX = maxX - position.X;
                var toMinZ = position.Z - minZ;
                var toMaxZ = maxZ - position.Z;
                // Faces are tried in the order -X, +X, -Z, +Z, and the strict comparisons keep the
                // earlier face on a tie. Inside a 2x2 box at the origin, a body at (0.3, 0) is 1.3
                // from -X, 0.7 from +X and 1 from each Z face, so it leaves through +X to 1 plus
                // the padded radius. Axis values 0 to 3 name the chosen face.
                var nearest = toMinX;
                deepestAxis = 0;
                deepestPushX = minX - paddedRadius;
                deepestPushZ = position.Z;
                if (toMaxX < nearest)
                {
                    nearest = toMaxX;
                    deepestAxis = 1;
                    deepestPushX = maxX + paddedRadius;
                }
                if (toMinZ < nearest)
                {
                    nearest = toMinZ;
                    deepestAxis = 2;
                    deepestPushX = position.X;
                    deepestPushZ = minZ - paddedRadius;
                }
                if (toMaxZ < nearest)
                {
                    deepestAxis = 3;
                    deepestPushX = position.X;
                    deepestPushZ = maxZ + paddedRadius;
                }
            }
        }
    }

    /// <summary>
    /// Called at most once per tick from ReportFirstWatchMovement with the player id, the distance
    /// moved (0 when the step could not move) and whether the step crossed the intro fence. When it
    /// is null, crossing tracking is cleared.
    /// </summary>
    public Action<int, float, bool>? FirstWatchMovementObserver { get; set; }

    /// <summary>
    /// One state per arena door, replaced whenever the door layout changes.
    /// </summary>
    private ArenaGateState[] _gateStates = Array.Empty<ArenaGateState>();
    private readonly List<Vector2> _gateProbeScratch = new(64);
    /// <summary>
    /// Shared between the round-tower and structure-box passes, both of which clear it.
    /// </summary>
    private readonly List<(int TowerId, float Distance)> _towerQueryScratch = new(8);
    /// <summary>
    /// Filled by CollectStructureBoxesNear and read by the box push-out loops that follow it.
    /// </summary>
    private readonly List<(Vector3 Center, Vector3 Size)> _structureBoxScratch = new(8);
    private readonly Dictionary<int, PlayerState> _playerByIdScratch = new();
    private readonly Dictionary<int, AIAgentState> _agentByIdScratch = new();
    private readonly List<(int EntityId, float DistSq)> _playerNeighborScratch = new(16);
    private readonly List<(int EntityId, float DistSq)> _agentNeighborScratch = new(16);
    /// <summary>
    /// Starting 1000 ticks back lets the first diagnostic pass the 25-tick throttle at once.
    /// </summary>
    private int _lastHerdDiagTick = -1000;
    private int _lastPushDiagTick = -1000;
    /// <summary>
    /// Per player, the number of agents nudged away this tick; kept only when the debug flag is on.
    /// </summary>
    private readonly Dictionary<int, int> _playerContactCount = new();
    private int _lastSoftContactDiagTick = -1000;
    // Reusable snapshot scratch: each tick snapshots every player and agent;
    // clear+refill beats reallocating the lists per frame.
    private readonly List<PlayerState> _playerReadBuffer = new();
    private readonly List<AIAgentState> _agentReadBuffer = new();
    /// <summary>
    /// Start of this tick's movement, keyed by whether the entry is a player and its id. CouldMove
    /// is true for a player only when input is outside the deadzone, knockback is near zero and
    /// movement is not blocked; agents always store false and a jump height of 0.
    /// </summary>
    private readonly Dictionary<(bool IsPlayer, int EntityId), (float X, float Z, int ArenaIndex, float JumpHeight, bool CouldMove)> _movementStarts = new();
    /// <summary>
    /// Fence crossing still in progress per player: the state object, the side the crossing started
    /// on and the smallest exact signed distance seen so far. Keeping the object lets a different
    /// state with the same id be detected by reference.
    /// </summary>
    private readonly Dictionary<int, (PlayerState Player, int OriginSide, float MinimumSignedDistance)> _introFenceCrossings = new();
    /// <summary>
    /// int.MinValue never equals a real tick, so the first report after construction or
    /// ClearAllBodies always runs.
    /// </summary>
    private int _lastFirstWatchObservationTick = int.MinValue;

    /// <summary>
    /// A null context throws at once. The driver, if given, is handed this instance through Attach.
    /// </summary>
    public PhysicsMovementSystem(SimulationContext context, IPhysicsBodyDriver? physicsDriver = null)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _driver = physicsDriver;

        _driver?.Attach(this);
    }

    /// <summary>
    /// Switching on requires a driver. The log line is written only when the mode actually changes;
    /// repeated calls with the same value do nothing.
    /// </summary>
    public void SetPhysicsEnabled(bool enabled)
    {
        if (enabled && _driver == null)
        {
            // No silent kinematic fallback: physics mode without a body driver would never be
            // stepped, so fail at wire-up instead.
            throw new InvalidOperationException(
                "Physics mode requires an IPhysicsBodyDriver (the production host injects the Stride/Bullet driver); without one only the kinematic path is available.");
        }

        if (_physicsEnabled != enabled)
        {
            _physicsEnabled = enabled;
            SimLogger.Info($"Physics system {(enabled ? "ENABLED" : "DISABLED")} - using {(enabled ? "Stride Physics" : "kinematic movement")}");
        }
    }

    /// <summary>
    /// Steps kinematic or controller motion before the Bullet world advances.
    /// </summary>
    public void PrePhysicsUpdate(SimulationGameTime gameTime)
    {
        // Arena indices are reconciled before the capture so each start records the arena the
        // actor is actually in; the capture has to run before anything moves the actors this tick.
        _context.ReconcileEntityArenaIndices();
        CaptureMovementStarts();

        // Jump heights advance before movement, so steps and wall tests below use this tick's
        // height.
        AdvancePlayerJumps();

        if (_physicsEnabled)
        {
            // The driver steps the bodies; PostPhysicsSync later reads the results back and
            // corrects them.
            _driver!.PreStep(gameTime);
        }
        else
        {
            ApplyKinematicMovement(gameTime);
            // Clamp every kinematic step against the same swept wall/object boundary the
            // physics path uses, measured from this tick's movement starts.
            EnforcePassageSafety();
            // Reported after the passage clamp, so the observer sees the final solved displacement
            // for the tick.
            ReportFirstWatchMovement();

            // Invalidate dynamic grids after kinematic movement updates positions
            _context.InvalidateDynamicSpatialGrids();
        }
    }

    /// <summary>
    /// Does nothing in kinematic mode, where PrePhysicsUpdate already ran every correction pass. In
    /// physics mode the order is: copy body poses in, separate entities, clamp to swept-safe paths,
    /// re-resolve towers if anything moved, push out of walls, clamp again, and push positions back
    /// to the bodies only when something changed.
    /// </summary>
    public void PostPhysicsSync()
    {
        if (_physicsEnabled)
        {
            // Bullet already advanced the world; this pass mirrors its poses back into
            // gameplay, resolves entity contacts, and re-seats anything physics pushed
            // into a wall.
            _driver!.SyncFromPhysics();
            // These buffers are also used by AdvancePlayerJumps and the kinematic pass; reading
            // refills them with the current actors.
            _context.ReadPlayers(buffer: _playerReadBuffer);
            _context.ReadAgents(buffer: _agentReadBuffer);
            var players = _playerReadBuffer;
            var agents = _agentReadBuffer;
            // Entity separation runs first, so the later tower and wall passes can undo any shove
            // it causes into geometry.
            var entityCollisionsResolved = ResolveEntityCollisions(players, agents);
            entityCollisionsResolved |= EnforcePassageSafety();
            if (entityCollisionsResolved)
            {
                // The entity solve may push a body into a tower; re-resolve towers.
                ResolveTowerCollisions(players, agents);
            }
            // Also advances the arena gates for this tick on the physics path.
            var correctionsResolved = ResolveWallPenetrations(_context.ArenaLayout, players, agents);
            // A wall push-out may leave the swept-safe span; clamp it again.
            correctionsResolved |= EnforcePassageSafety();
            if ((entityCollisionsResolved || correctionsResolved))
            {
                // Re-push corrected gameplay positions back into the Stride physics bodies so the
                // kept body teleports to the safe position.
                _driver!.SyncToPhysics(players, agents);
            }
            ReportFirstWatchMovement();

            // Invalidate dynamic grids after physics sync updates positions
            _context.InvalidateDynamicSpatialGrids();

            // Periodic correction stats
            LogCorrectionStats();

            // Per-tick diagnostics run only when the verbose physics flag is set.
            if (DebugPlayerBlocking)
            {
                _driver!.LogPerTickDiagnostics();
                LogPlayerHerdDiagnostics();
            }
        }
    }

    /// <summary>
    /// Besides the driver's bodies, clears the recorded starts and fence crossings and resets the
    /// observation tick, so the next report runs even within the same tick.
    /// </summary>
    public void ClearAllBodies()
    {
        _driver?.ClearAllBodies();

        _movementStarts.Clear();
        _introFenceCrossings.Clear();
        _lastFirstWatchObservationTick = int.MinValue;
    }

    /// <summary>
    /// Returns an empty list when no driver is attached.
    /// </summary>
    public IReadOnlyList<PhysicsSceneBodyDiagnostic> CaptureSceneBodyDiagnostics()
        => _driver?.CaptureSceneBodyDiagnostics() ?? Array.Empty<PhysicsSceneBodyDiagnostic>();

    /// <summary>
    /// Advances each player's jump by one tick. A player with no jump ticks left is grounded at
    /// height 0; a dead or movement-blocked player has the jump reset. A plunge first counts down
    /// its ascent ticks, then its apex hold, and only then the main arc; each of those phases skips
    /// the main countdown, so JumpTicksRemaining stays unchanged while they run.
    /// </summary>
    private void AdvancePlayerJumps()
    {
        _context.ReadPlayers(buffer: _playerReadBuffer);
        foreach (var player in _playerReadBuffer)
        {
            if (player.JumpTicksRemaining <= 0)
            {
                player.JumpHeight = 0f;
                player.IsPlunging = false;
                continue;
            }

            if (!player.IsAlive || player.StatusEffects.IsMovementBlocked())
            {
                player.ResetJump();
                continue;
            }

            // Plunge sequence: locked-target ascent -> apex hold -> dive. Ticks down the
            // dedicated phase counters before the normal arc advance.
            if (player.IsPlunging && player.DiveAscentTicks > 0)
            {
                player.DiveAscentTicks -= 1;
                // The ascent height uses ticks elapsed in the ascent, found as total ascent ticks
                // minus the ticks still left.
                player.JumpHeight = PlayerJumpTuning.DiveAscentHeightAt(
                    player.DiveAscentTotalTicks - player.DiveAscentTicks,
                    player.DiveAscentTotalTicks,
                    player.PlungeFromHeight);
                continue;
            }
            if (player.IsPlunging && player.PlungeApexHoldTicks > 0)
            {
                player.PlungeApexHoldTicks -= 1;
                player.JumpHeight = player.PlungeFromHeight;
                continue;
            }

            player.JumpTicksRemaining -= 1;
            // The total is floored at 1 before it is used to work out elapsed ticks.
            var total = Math.Max(1, player.JumpTotalTicks);
            // For an ordinary jump the arc is read 6 ticks ahead and capped at the total. With 20
            // total ticks TryStartJump sets 26 remaining; the first tick leaves 25, elapsed is -5,
            // and the curve is read at 1. After 20 ticks elapsed is 14 and the curve is read at
            // 20, the end of the arc; for the remaining 6 lock ticks the read stays capped at 20.
            // At 0 ticks left the height is forced to 0.
            var elapsed = total - player.JumpTicksRemaining;
            if (player.IsPlunging)
            {
                player.JumpHeight = PlayerJumpTuning.PlungeHeightAt(elapsed, total, player.PlungeFromHeight);
            }
            else
            {
                // An ordinary jump runs its arc first and then holds the post-arc lock on the ground.
                player.JumpHeight = PlayerJumpTuning.HeightAt(Math.Min(total, elapsed + PostArcLockTicks), total, PlayerJumpTuning.ApexHeight);
            }
            // Touchdown clears all dive and plunge steering state, and the dive air-control
            // multiplier goes back to 1.
            if (player.JumpTicksRemaining == 0)
            {
                // Arc hit the ground: touch down and clear the dive state.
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

    /// <summary>
    /// Starts a jump only when CanStartJump allows it. The arc lasts at least 2 ticks, and the lock
    /// ticks are added on top of it.
    /// </summary>
    internal static bool TryStartJump(PlayerState player)
    {
        if (!CanStartJump(player))
        {
            return false;
        }

        player.JumpTotalTicks = Math.Max(2, PlayerJumpTuning.AirTimeTicks);
        // +6 ticks of post-arc "input lock" so the runner can't sprint out of the
        // jump frame the instant the arc lands.
        player.JumpTicksRemaining = player.JumpTotalTicks + PostArcLockTicks;
        player.JumpHeight = 0f;
        // Reset plunge state on each new jump. Dive-to-plunge is a separate input
        // path that re-triggers inside the arc.
        player.PlungeTriggered = false;
        player.IsPlunging = false;
        player.PlungeFromHeight = 0f;
        return true;
    }

    /// <summary>
    /// A jump can start only for a spawned, live player who is not already in a jump or its lock,
    /// has no movement-blocking or run-and-jump-blocking status, is not crouching, and is not in an
    /// attack wind-up or strike or in the strike or recovery of a plunge. A null player cannot
    /// jump.
    /// </summary>
    internal static bool CanStartJump(PlayerState player)
    {
        if (player == null || !player.IsAlive || !player.IsSpawned)
        {
            return false;
        }

        if (player.JumpTicksRemaining > 0)
        {
            return false;
        }

        if (player.StatusEffects.IsMovementBlocked())
        {
            return false;
        }

        if (StatusEffectSystem.BlocksRunAndJump(player.StatusEffects, player.StatusTiers))
        {
            return false;
        }

        // Crouch forbids Jump.
        if (player.IsCrouching)
        {
            return false;
        }

        // Attack-jump cancel guard (plan: snappy-bouncing-axolotl, 3C.6.2):
        // Preparing + Strike:
        // windup animation plays through to completion, then the cast discharges.
        // Recovery: jump is legal.
        if (IsJumpBlockedUntilHit(player))
        {
            return false;
        }

        // Plunge strike and recovery block a new jump.
        if (IsInPlungeCommit(player))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Attack-jump cancel guard (plan: snappy-bouncing-axolotl, 3C.6.2): once
    /// the wind-up (<see cref="AttackPhase.Preparing"/>) or the strike instant
    /// (<see cref="AttackPhase.Strike"/>) has begun, jump waits until the cast
    /// has discharged its visible hit. Recovery unlocks jump.
    /// </summary>
    internal static bool IsJumpBlockedUntilHit(PlayerState player)
    {
        var phase = player.AttackPhase.CurrentPhase;
        return phase == AttackPhase.Preparing || phase == AttackPhase.Strike;
    }

    /// <summary>
    /// True only while the Plunge attack is in its strike or recovery phase.
    /// </summary>
    internal static bool IsInPlungeCommit(PlayerState player)
    {
        // Only the Plunge preset can commit; every other attack returns false here.
        if (player.AttackPhase.ActiveAttackPreset != CombatAnimationPreset.Plunge)
        {
            return false;
        }

        var phase = player.AttackPhase.CurrentPhase;
        return phase == AttackPhase.Strike || phase == AttackPhase.Recovery;
    }

    /// <summary>
    /// Gentle plunging steering: converts the stored locked target into a normalised
    /// world-XZ vector. Zero means the target is absent, non-finite, or close enough
    /// to hold a stable dive line. Used by <see cref="BuildPlayerDesiredVelocity"/> to
    /// let the player adjust the landing spot in flight.
    /// </summary>
    internal static Vector2 ResolvePlungeSteerInput(PlayerState player)
    {
        // Turns the stored plunge target into a steering vector toward it, scaled down near the
        // target. With an arrive radius of 2, a target 1 away gives a vector of length 0.5 toward
        // it, and a target 3 away gives a unit vector. Inside the deadband, or when the distance
        // is not finite, the result is zero. The player's Y field is its planar Z.
        if (!player.HasPlungeSteerTarget)
        {
            return Vector2.Zero;
        }
        var dx = player.PlungeSteerTargetX - player.X;
        var dz = player.PlungeSteerTargetY - player.Y;
        var distanceSq = dx * dx + dz * dz;
        var deadband = MathF.Max(0f, PlayerJumpTuning.PlungeSteerDeadband);
        if (!float.IsFinite(distanceSq) || distanceSq <= deadband * deadband)
        {
            return Vector2.Zero;
        }

        var distance = MathF.Sqrt(distanceSq);
        // The arrive radius is floored at MinBoxExtent so the divisor stays positive.
        var arriveRadius = MathF.Max(MinBoxExtent, PlayerJumpTuning.PlungeSteerArriveRadius);
        var authority = Math.Clamp(distance / arriveRadius, 0f, 1f);
        return new Vector2(dx / distance * authority, dz / distance * authority);
    }

    /// <summary>
    /// Moves every spawned, live actor by one kinematic step and then runs entity, tower, gate and
    /// wall passes. With no game time or a non-positive elapsed time, nothing runs at all. A step
    /// that TryStep rejects leaves the actor at its start for this tick.
    /// </summary>
    private void ApplyKinematicMovement(SimulationGameTime? gameTime)
    {
        if (gameTime == null)
        {
            return;
        }

        var dt = (float)gameTime.Elapsed.TotalSeconds;
        if (dt <= 0f)
        {
            return;
        }

        var arena = _context.ArenaLayout;
        _context.ReadPlayers(buffer: _playerReadBuffer);
        _context.ReadAgents(buffer: _agentReadBuffer);
        var players = _playerReadBuffer;
        var agents = _agentReadBuffer;

        foreach (var player in players)
        {
            if (!player.IsSpawned || !player.IsAlive)
            {
                continue;
            }

            // Blocked players still update run state so ramps keep unwinding, and their velocity
            // is zeroed so later contact tests see them as still.
            if (player.StatusEffects.IsMovementBlocked())
            {
                UpdatePlayerRunState(player, dt, movementBlocked: true);
                player.VelocityX = 0f;
                player.VelocityY = 0f;
                continue;
            }

            UpdatePlayerRunState(player, dt, movementBlocked: false);

            var velocity = BuildPlayerDesiredVelocity(player);
            player.VelocityX = velocity.X;
            player.VelocityY = velocity.Y;
            UpdatePlayerFacingYaw(
                player,
                _context.CurrentTick,
                velocity.X,
                velocity.Y,
                player.InputX,
                player.InputY,
                player.LastAttackDirX,
                player.LastAttackDirY,
                preferAttackDirection: player.AttackPhase.IsAttacking);

            // Resolve the actor's current grid. The start jump height is the body's
            // pre-move height so a body already above a fence keeps its clearance.
            var playerNav = ResolveNavigationGrid(player.X, player.Y, player.ArenaIndex);
            // Falls back to the current jump height when no start was recorded for this player.
            var playerJumpStartHeight = _movementStarts.TryGetValue((true, player.PlayerId), out var playerStart)
                ? playerStart.JumpHeight
                : player.JumpHeight;
            if (TryStep(player.X, player.Y, velocity.X, velocity.Y, player.Radius, dt, arena, playerNav, out var playerNextX, out var playerNextZ, player.ArenaIndex, player.JumpHeight, playerJumpStartHeight))
            {
                player.X = playerNextX;
                player.Y = playerNextZ;
            }
        }

        foreach (var agent in agents)
        {
            if (!agent.IsSpawned || !agent.IsAlive)
            {
                continue;
            }

            // Blocked agents only have their velocity zeroed; nothing else about them changes.
            if (agent.StatusEffects.IsMovementBlocked())
            {
                agent.VelocityX = 0f;
                agent.VelocityZ = 0f;
                continue;
            }

            // The agent's stored velocity is the input here; the result is used for this step only
            // and is not written back to the agent.
            var velocity = BuildAgentDesiredVelocity(agent);
            var agentVelX = velocity.X;
            var agentVelZ = velocity.Y;

            // Resolve the agent's current grid for this step.
            var agentNavGrid = ResolveNavigationGrid(agent.X, agent.Z, agent.ArenaIndex);
            if (TryStep(agent.X, agent.Z, agentVelX, agentVelZ, agent.Radius, dt, arena, agentNavGrid, out var agentNextX, out var agentNextZ, agent.ArenaIndex, actorHeight: agent.Height))
            {
                agent.X = agentNextX;
                agent.Z = agentNextZ;
            }
        }

        // Invalidate dynamic grids after positions change
        _context.InvalidateDynamicSpatialGrids();

        // Resolve entity collisions after movement
        ResolveEntityCollisions(players, agents);
        // Towers are resolved after entity separation, so a shove into a tower is undone within
        // the same tick.
        ResolveTowerCollisions(players, agents);

        // On the kinematic path gates advance here; on the physics path they advance inside
        // ResolveWallPenetrations.
        TickArenaGates(arena, players, agents);

        // Wall geometry is solid on every path: a body that ends inside a wall after the
        // shove passes is pushed back out here.
        if (arena != null)
        {
            foreach (var player in players)
            {
                if (!player.IsSpawned || !player.IsAlive)
                {
                    continue;
                }

                var pos = new Vector3(player.X, 0f, player.Y);
                // Players use the default actor height of 3 here.
                if (ResolveWallPenetration(arena, player.Radius, ref pos, player.JumpHeight, player.ArenaIndex))
                {
                    player.X = pos.X;
                    player.Y = pos.Z;
                }
            }

            foreach (var agent in agents)
            {
                if (!agent.IsSpawned || !agent.IsAlive)
                {
                    continue;
                }

                var pos = new Vector3(agent.X, 0f, agent.Z);
                if (ResolveWallPenetration(arena, agent.Radius, ref pos, actorHeight: agent.Height, arenaIndex: agent.ArenaIndex))
                {
                    agent.X = pos.X;
                    agent.Z = pos.Z;
                }
            }
        }
    }

    /// <summary>
    /// Proposes x + velocity * dt, clamps it to the arena's movement bounds, and rejects the whole
    /// step if the target navigation cell is blocked or the swept path hits a wall or world object.
    /// There is no partial move or slide here. At x = 0, velocity 5 and dt 0.02 the candidate is
    /// 0.1.
    /// </summary>
    private bool TryStep(float x, float z, float velX, float velZ, float radius, float dt, ArenaLayout? arena, NavigationGrid? navGrid, out float nextX, out float nextZ, int arenaIndex = 0, float jumpHeight = 0f, float? startJumpHeight = null, float actorHeight = 3f)
    {
        // Calcular posição candidata
        nextX = x + velX * dt;
        nextZ = z + velZ * dt;

        // Verificar limites da arena
        if (arena != null)
        {
            var movementBounds = arena.MovementBounds;
            // Movement bounds are symmetric about the origin: X stays within plus or minus
            // bounds.X, and Z within plus or minus bounds.Y.
            nextX = Clamp(nextX, -movementBounds.X, movementBounds.X);
            nextZ = Clamp(nextZ, -movementBounds.Y, movementBounds.Y);
        }

        // A blocked navigation cell stops the step.
        if (navGrid != null)
        {
            // Only a Blocked cell rejects the step; every other cell state lets it through.
            var (gridX, gridZ) = navGrid.WorldToGrid(nextX, nextZ);
            var cell = navGrid.GetCell(gridX, gridZ);
            if (cell == CellState.Blocked)
            {
                return false;
            }
        }

        // Swept wall and world-object test along the step.
        if (arena != null && radius > 0f && IntersectsWallSegment(arena, x, z, nextX, nextZ, radius, arenaIndex, jumpHeight, startJumpHeight, actorHeight))
        {
            // Rejection leaves the caller's position unchanged.
            return false;
        }

        return true;
    }

    /// <summary>
    /// These helpers forward to PhysicsMovementMath.
    /// </summary>
    private static float Clamp(float value, float min, float max) => PhysicsMovementMath.Clamp(value, min, max);
    private static bool IsFinite(float value) => PhysicsMovementMath.IsFinite(value);
    private static bool IsFiniteVector3(Vector3 value) => PhysicsMovementMath.IsFiniteVector3(value);
    private static float SanitizeBodyRadius(float radius, float minRadius, float maxRadius)
        => PhysicsMovementMath.SanitizeBodyRadius(radius, minRadius, maxRadius);
    private static Vector3 SanitizePlanarVelocity(Vector3 velocity, float maxPlanarSpeed, out bool corrected)
        => PhysicsMovementMath.SanitizePlanarVelocity(velocity, maxPlanarSpeed, out corrected);

    /// <summary>
    /// Tests the step against walls and then against world objects. The wall test uses the lower of
    /// the start and end jump heights, so a body that drops during the step cannot pass over a wall
    /// on the strength of its higher start. The object sweep runs from ground plus start height to
    /// ground plus end height.
    /// </summary>
    private bool IntersectsWallSegment(
        ArenaLayout arena,
        float startX,
        float startZ,
        float endX,
        float endZ,
        float radius,
        int arenaIndex,
        float jumpHeight,
        float? startJumpHeight,
        float actorHeight)
        => WallCollisionHelper.TryIntersectAnyWall(arena, startX, startZ, endX, endZ, radius, out _, out _, out _, MathF.Min(startJumpHeight ?? jumpHeight, jumpHeight)) ||
           // Castle, towers, watchtower, and placed pieces are identity-keyed rigid objects.
           WorldObjectCollision.IsMovementBlocked(
               arena,
               arenaIndex,
               new System.Numerics.Vector3(startX, WorldObjectGround.Sample(_context.MultiArena, arenaIndex, startX, startZ) + (startJumpHeight ?? jumpHeight), startZ),
               new System.Numerics.Vector3(endX, WorldObjectGround.Sample(_context.MultiArena, arenaIndex, endX, endZ) + jumpHeight, endZ),
               radius,
               actorHeight);

    /// <summary>
    /// Builds a player's planar velocity. The input is zeroed inside the deadzone and normalized
    /// above length 1, so partial analog input keeps a partial speed. Multipliers then stack:
    /// status, injuries 0.85, charge channel, laser 0.35, run and crouch ramps, and terrain. For
    /// example, a move speed of 5 with an injury and an active laser gives 5 * 0.85 * 0.35 = 1.4875
    /// before attack-tempo scaling. Knockback is added last and is not scaled by any of these.
    /// </summary>
    internal Vector2 BuildPlayerDesiredVelocity(PlayerState player)
    {
        var input = new Vector2(player.InputX, player.InputY);
        var lengthSquared = input.LengthSquared();
        // An input of length 0.05 becomes zero; a full diagonal of length 1.41 is cut to 1.
        if (lengthSquared <= InputDeadzoneSq)
        {
            input = Vector2.Zero;
        }
        else if (lengthSquared > 1f)
        {
            input.Normalize();
        }

        var effectiveMove = StatusSpeedClamp.Player(player.StatusEffects.GetSpeedMultiplier());
        if (player.Injuries.Any)
        {
            effectiveMove *= 0.85f;
        }
        if (player.SupershockCharge.IsChanneling)
        {
            effectiveMove *= player.SupershockCharge.Tuning.MovementSpeedMultiplier;
        }
        // An active laser channel slows the body so the aim stays steady.
        if (player.LaserChannel is { IsActive: true })
        {
            effectiveMove *= 0.35f;
        }
        var runRampFactor = Math.Clamp(player.RunRampFactor, 0f, 1f);
        // The ramp blends linearly from walk to run speed: with a run multiplier of 1.5 and a ramp
        // of 0.5 the factor is 1.25.
        effectiveMove *= 1f + ((PlayerRunTuning.RunSpeedMultiplier - 1f) * runRampFactor);
        var crouchRampFactor = Math.Clamp(player.CrouchRampFactor, 0f, 1f);
        effectiveMove *= 1f + ((PlayerCrouchTuning.SpeedMultiplier - 1f) * crouchRampFactor);

        // Surface-class traction: per-point terrain slowdown under the player.
        effectiveMove *= ResolveTerrainMovementMultiplier(player.ArenaIndex, player.X, player.Y);

        // The plunge strike/recovery window roots the body. A plunge is exempt from the
        // attack-mode slow-down.
        var isPlunging = player.AttackPhase.ActiveAttackPreset == CombatAnimationPreset.Plunge;
        var inPlungeCommit = IsInPlungeCommit(player);
        var isAttackMode = player.AttackPhase.IsAttacking && !isPlunging;
        // During plunge strike or recovery the speed is 0, so only knockback can move the body.
        var moveSpeedScaled = inPlungeCommit
            ? 0f
            : CombatTempoTuning.ScaleMovementSpeed(player.MoveSpeed * effectiveMove, isAttackMode);
        // Ranged draw slow: the style's DrawMoveSpeedScale is relative to the standard
        // half-speed draw.
        if (!inPlungeCommit && player.AttackPhase.RangedShot && player.AttackPhase.CurrentPhase == AttackPhase.Preparing)
        {
            var aimingStyle = BowShotStyleCatalog.Get(player.AttackPhase.ActiveStyle);
            // The style scale is divided by the 0.5 standard, so a scale of 0.25 halves the speed
            // and a scale of 0.5 leaves it unchanged.
            moveSpeedScaled *= aimingStyle.DrawMoveSpeedScale / 0.5f;
        }
        if (player.IsAirborne && !inPlungeCommit)
        {
            var airFactor = isPlunging
                ? PlayerJumpTuning.PlungeAirControlFactor
                : PlayerJumpTuning.AirControlFactor;
            // The air factor is clamped to 0..1, so air control can only slow the body.
            moveSpeedScaled *= Math.Clamp(airFactor, 0f, 1f);
            // Dive air-control boost, capped at 3x.
            if (isPlunging && player.DiveAirControlMultiplier > 1.0f)
            {
                moveSpeedScaled *= Math.Clamp(player.DiveAirControlMultiplier, 1f, 3f);
            }

            // A plunge with a stored steer target steers toward it instead of raw input.
            if (isPlunging && player.HasPlungeSteerTarget)
            {
                // The steer vector replaces the input direction but keeps the airborne speed
                // worked out above.
                input = ResolvePlungeSteerInput(player);
            }
        }
        // The body tracks the move input directly in world XZ.
        var moveVelocityX = input.X * moveSpeedScaled;
        var moveVelocityZ = input.Y * moveSpeedScaled;

        var velocityX = moveVelocityX;
        var velocityZ = moveVelocityZ;

        // Knockback is added only before its end tick and fades over its last 10 ticks.
        ApplyDecayingKnockback(ref velocityX, ref velocityZ, player.KnockbackVelX, player.KnockbackVelY, player.KnockbackEndTick);

        return new Vector2(
            velocityX,
            velocityZ);
    }

    /// <summary>
    /// Updates crouch state, then the run request and energy, then both ramps, then the run-attack
    /// brake, and finally the gait flag from the measured planar speed. The ramps and gait read the
    /// run and crouch flags set earlier in the same call, so this order has to stay.
    /// </summary>
    internal static void UpdatePlayerRunState(PlayerState player, float deltaSeconds, bool movementBlocked)
    {
        UpdatePlayerCrouchState(player);
        UpdatePlayerRunStateCore(player, deltaSeconds, movementBlocked);
        // Gradual ease in/out: the run speed multiplier and the crouch factor ramp over a
        // short window instead of snapping on/off. Advanced after the run gate so a blocking
        // status or exhausted energy only ever drops the request; the ramp keeps ticking while
        // blocked so it unwinds back to walk.
        AdvanceRunRamp(player, deltaSeconds);
        AdvanceCrouchRamp(player, deltaSeconds);
        // A punch started while running arms a brake; it clears once the run ramp has
        // unwound and the body is back at walk speed.
        if (player.RunAttackBraking
            && player.RunRampFactor <= 0.01f
            && ActorLocomotionPolicy.PlanarSpeed(player.VelocityX, player.VelocityY)
                <= ActorLocomotionPolicy.WalkSpeed(player) * 1.025f)
        {
            player.RunAttackBraking = false;
        }
        // Authoritative locomotion gait with hysteresis, off the measured planar speed.
        // Written after the ramps so a mid-ease body keeps its running look.
        player.RunGaitActive = ActorLocomotionPolicy.ResolveRunGait(
            player.IsRunning,
            player.RunGaitActive,
            ActorLocomotionPolicy.PlanarSpeed(player.VelocityX, player.VelocityY),
            ActorLocomotionPolicy.WalkSpeed(player),
            player.RunEntrySpeedRatio);
    }

    /// <summary>
    /// Sets IsCrouching from the live request; the crouch ramp then eases the speed and pose toward
    /// the new state.
    /// </summary>
    internal static void UpdatePlayerCrouchState(PlayerState player)
    {
        if (player == null)
        {
            return;
        }

        // Track only a live request. A release, death, respawn, or airborne state immediately
        // starts the stand-up ease while preserving the current visual/speed factor.
        player.IsCrouching = player.CrouchRequested && player.IsAlive && player.IsSpawned && !player.IsAirborne;
    }

    /// <summary>
    /// Moves the crouch factor linearly toward 1 when crouching and toward 0 otherwise, over 0.08
    /// s. At dt 0.02 each tick moves 0.25, so a full change takes 4 ticks. A negative dt moves
    /// nothing.
    /// </summary>
    internal static void AdvanceCrouchRamp(PlayerState player, float deltaSeconds)
    {
        if (player == null)
        {
            return;
        }

        const float rampSeconds = 0.08f;
        var target = player.IsCrouching ? 1f : 0f;
        var step = MathF.Max(0f, deltaSeconds) / MathF.Max(0.0001f, rampSeconds);
        var current = player.CrouchRampFactor;
        if (current < target)
        {
            current = MathF.Min(target, current + step);
        }
        else if (current > target)
        {
            current = MathF.Max(target, current - step);
        }
        player.CrouchRampFactor = Math.Clamp(current, 0f, 1f);
    }

    /// <summary>
    /// Moves the run factor linearly toward 1 while running and toward 0 otherwise, over 0.15 s. At
    /// dt 0.02 each tick moves about 0.133, so a full change takes 8 ticks.
    /// </summary>
    internal static void AdvanceRunRamp(PlayerState player, float deltaSeconds)
    {
        if (player == null)
        {
            return;
        }

        const float rampSeconds = 0.15f;
        var target = player.IsRunning ? 1f : 0f;
        var step = MathF.Max(0f, deltaSeconds) / MathF.Max(0.0001f, rampSeconds);
        var current = player.RunRampFactor;
        if (current < target)
        {
            current = MathF.Min(target, current + step);
        }
        else if (current > target)
        {
            current = MathF.Max(target, current - step);
        }

        player.RunRampFactor = Math.Clamp(current, 0f, 1f);
    }

    /// <summary>
    /// Manages energy and decides IsRunning. Energy is clamped to 0..max, and god mode refills it.
    /// Empty energy sets an exhaustion lockout that lifts only once energy is back to 10% of max. A
    /// run drains 18 per second: with max 100 and dt 0.02 that is 0.36 a tick, so a full pool lasts
    /// about 278 ticks. Every exit writes the pool back to player.Resources.
    /// </summary>
    private static void UpdatePlayerRunStateCore(PlayerState player, float deltaSeconds, bool movementBlocked)
    {
        if (player == null)
        {
            return;
        }

        var pool = player.Resources;
        var maxEnergy = Math.Max(0f, pool.MaxEnergy);
        var hasMaxEnergy = maxEnergy > 0.0001f;
        var currentEnergy = hasMaxEnergy
            ? Math.Clamp(pool.Energy, 0f, maxEnergy)
            : 0f;
        if (player.GodModeActive)
        {
            currentEnergy = maxEnergy;
        }
        pool.Energy = currentEnergy;
        // With no energy pool (max near 0) the lockout is never set; such a player also cannot
        // start a run, because hasMaxEnergy gates it below.
        if (hasMaxEnergy && currentEnergy <= 0.0001f)
        {
            pool.Energy = 0f;
            player.RunExhaustedLockout = true;
        }
        else if (hasMaxEnergy && player.RunExhaustedLockout && currentEnergy >= maxEnergy * 0.1f)
        {
            player.RunExhaustedLockout = false;
        }

        var input = new Vector2(player.InputX, player.InputY);
        // The run needs input longer than 0.08, slightly less than the 0.1 movement deadzone.
        var hasMovementInput = input.LengthSquared() > 0.08f * 0.08f;
        var canStartRun = player.IsSpawned
                          && player.IsAlive
                          && hasMaxEnergy
                          && hasMovementInput
                          && !movementBlocked
                          && !player.AttackPhase.IsAttacking
                          && !player.IsCrouching
                          && !player.RunRearmRequired
                          && StatusEffectSystem.BlocksRunAndJump(player.StatusEffects, player.StatusTiers) == false
                          && player.RunRequested;
        if (!canStartRun || player.RunExhaustedLockout)
        {
            player.IsRunning = false;
            player.Resources = pool;
            return;
        }

        var resumeThreshold = maxEnergy * 0.1f;
        // Starting a run needs at least 10% energy; a run already in progress may continue below
        // that level.
        var canToggleRun = player.IsRunning || currentEnergy >= resumeThreshold;
        if (!canToggleRun)
        {
            player.IsRunning = false;
            player.Resources = pool;
            return;
        }

        // God mode drains nothing, so the run continues with energy unchanged.
        var energyDrain = player.GodModeActive
            ? 0f
            : 18f * MathF.Max(0f, deltaSeconds);
        if (energyDrain <= 0f)
        {
            player.IsRunning = true;
            player.Resources = pool;
            return;
        }

        var drainedEnergy = currentEnergy - energyDrain;
        // A drain that would empty the pool ends the run and sets the lockout in the same tick.
        if (drainedEnergy <= 0f)
        {
            pool.Energy = 0f;
            player.IsRunning = false;
            player.RunExhaustedLockout = true;
        }
        else
        {
            pool.Energy = drainedEnergy;
            player.IsRunning = true;
        }

        player.Resources = pool;
    }

    /// <summary>
    /// Chooses facing in priority order. A plunge commit locks onto the attack direction. An active
    /// attack outside recovery faces the attack direction and arms a 4-tick hold. While the hold
    /// lasts, the held yaw is kept. Otherwise facing follows velocity, then input, then the last
    /// attack direction; when all three are too short, facing stays as it was.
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
        // Plunge: snap facing to the locked attack direction during the slam.
        if (IsInPlungeCommit(player))
        {
            var plungeDir = player.AttackPhase.AttackDirection;
            if (TryResolveYaw(plungeDir.X, plungeDir.Z, 0.0001f, out var plungeYaw))
            {
                player.FacingYaw = plungeYaw;
            }
            return;
        }

        if (preferAttackDirection && player.AttackPhase.CurrentPhase != AttackPhase.Recovery)
        {
            if (TryResolveYaw(attackDirX, attackDirZ, 0.0001f, out var attackYaw))
            {
                player.FacingYaw = attackYaw;
            }
            // The held yaw is taken after the update, so a too-short attack direction holds the
            // previous facing instead.
            player.PostAttackLockYaw = player.FacingYaw;
            player.PostAttackLockEndTick = currentTick + PostReleaseLockTicks;
            return;
        }

        // Recovery hold: while the post-release window is active, keep the snapped attack
        // facing instead of letting velocity re-aim the body.
        if (currentTick < player.PostAttackLockEndTick)
        {
            player.FacingYaw = player.PostAttackLockYaw;
            return;
        }

        // Velocity needs a squared length of at least 0.0004 (speed 0.02) to steer facing, so tiny
        // drift does not turn the body.
        if (TryResolveYaw(velocityX, velocityZ, 0.0004f, out var runYaw)
            || TryResolveYaw(inputX, inputZ, 0.0001f, out runYaw)
            || TryResolveYaw(attackDirX, attackDirZ, 0.0001f, out runYaw))
        {
            player.FacingYaw = runYaw;
        }
    }

    /// <summary>
    /// Yaw is Atan2(x, z): 0 faces +Z, and the direction (1, 0) gives pi/2, facing +X. Vectors
    /// shorter than the threshold give no yaw.
    /// </summary>
    private static bool TryResolveYaw(float x, float z, float minLengthSq, out float yaw)
    {
        var lengthSq = x * x + z * z;
        if (lengthSq < minLengthSq)
        {
            yaw = 0f;
            return false;
        }

        yaw = MathF.Atan2(x, z);
        return true;
    }

    /// <summary>
    /// Scales the agent's stored velocity by status, injury (0.85) and terrain multipliers, caps
    /// the multiplier at 1 during a dodge window, and rescales any result faster than the absolute
    /// cap down to the cap. Knockback is added after the cap, so it can push the total above it.
    /// </summary>
    internal Vector2 BuildAgentDesiredVelocity(AIAgentState agent)
    {
        var agentSpeedMult = StatusSpeedClamp.Agent(agent.StatusEffects.GetSpeedMultiplier());
        if (agent.Injuries.Any)
        {
            agentSpeedMult *= 0.85f;
        }

        // Surface-class traction: agents slow on terrain exactly like the player.
        agentSpeedMult *= ResolveTerrainMovementMultiplier(agent.ArenaIndex, agent.X, agent.Z);

        // While the agent's dodge window is open, clamp the final multiplier to 1.0
        // so no haste can push it above its base speed.
        if (_context.CurrentTick < agent.TraitState.DodgeUntilTick)
        {
            agentSpeedMult = MathF.Min(1f, agentSpeedMult);
        }

        var velocityX = agent.VelocityX * agentSpeedMult;
        var velocityZ = agent.VelocityZ * agentSpeedMult;

        // Total-speed safety net: if any upstream multiplier drives the horizontal magnitude
        // above the absolute safe cap, re-normalise to the cap.
        var magnitudeSq = velocityX * velocityX + velocityZ * velocityZ;
        var absoluteCap = AI.AiSpeedEnvelope.AbsoluteCap();
        // With a cap of 10, a velocity of (8, 8) has length 11.31 and is rescaled by 0.884 to
        // (7.07, 7.07), keeping its direction.
        if (magnitudeSq > absoluteCap * absoluteCap)
        {
            var rescale = absoluteCap / MathF.Sqrt(magnitudeSq);
            velocityX *= rescale;
            velocityZ *= rescale;
        }

        ApplyDecayingKnockback(ref velocityX, ref velocityZ, agent.KnockbackVelX, agent.KnockbackVelZ, agent.KnockbackEndTick);

        return new Vector2(
            velocityX,
            velocityZ);
    }

    /// <summary>
    /// Resolve the per-actor terrain (surface-class traction) slowdown at this
    /// point for the actor's current arena.
    /// </summary>
    private float ResolveTerrainMovementMultiplier(int arenaIndex, float worldX, float worldZ)
        => ResolveTerrainMovementMultiplier(_context.MultiArena, arenaIndex, worldX, worldZ);

    internal static float ResolveTerrainMovementMultiplierForTesting(
        MultiArenaLayout? multiArena,
        int arenaIndex,
        float worldX,
        float worldZ)
        => ResolveTerrainMovementMultiplier(multiArena, arenaIndex, worldX, worldZ);

    private static float ResolveTerrainMovementMultiplier(
        MultiArenaLayout? multiArena,
        int arenaIndex,
        float worldX,
        float worldZ)
        => WaterTerrainPlanner.ResolveMovementMultiplier(multiArena, arenaIndex, worldX, worldZ);

    /// <summary>
    /// Adds knockback at full strength until its last 10 ticks, then fades it linearly to nothing
    /// at the end tick. With an end tick of 100: tick 85 adds all of it, tick 95 adds half, tick 99
    /// adds a tenth, and from tick 100 on nothing is added.
    /// </summary>
    private void ApplyDecayingKnockback(ref float velocityX, ref float velocityZ, float knockbackVelX, float knockbackVelZ, int knockbackEndTick)
    {
        var currentTick = _context.CurrentTick;
        if (currentTick >= knockbackEndTick)
        {
            return;
        }

        const int decayTicks = 10;
        if (decayTicks <= 0)
        {
            return;
        }

        var elapsed = currentTick - (knockbackEndTick - decayTicks);
        var decayFactor = 1f - Math.Clamp(elapsed / (float)decayTicks, 0f, 1f);

        velocityX += knockbackVelX * decayFactor;
        velocityZ += knockbackVelZ * decayFactor;
    }

    /// <summary>
    /// With several arenas, uses the grid that contains the position, and otherwise the actor's own
    /// arena grid. With a single arena, the grid is chosen by position alone. May return null,
    /// which TryStep treats as no grid check.
    /// </summary>
    internal NavigationGrid? ResolveNavigationGrid(float worldX, float worldZ, int arenaIndex)
    {
        if (_context.MultiArena != null)
        {
            if (_context.TryResolveArenaGrid(worldX, worldZ, out _, out var grid) && grid != null)
            {
                return grid;
            }

            // Falls back to the actor's own arena when the position lies outside every
            // arena grid.
            return _context.GetGridForArena(arenaIndex);
        }

        return _context.GetGridForPosition(worldX, worldZ);
    }

    // A tower gets a body when it is alive, finished, and not an open gate.
    internal static bool ShouldHaveTowerBody(TowerState tower, int currentTick)
        => tower.IsAlive
           && !tower.IsUnderConstruction(currentTick)
           && !(tower.BuildPieceKind == BuildPieceKind.Door && tower.GateOpen);

    /// <summary>
    /// Only wall and door pieces with a known template get a box; anything else falls back to
    /// round-tower handling. The footprint is rotated first, and the cell size comes from the
    /// arena's grid, floored at 0.25 and defaulting to 1 without a grid. centerY puts the box's
    /// base at ground level.
    /// </summary>
    internal bool TryResolveStructureBoxBody(TowerState tower, out Vector3 size, out float centerY)
    {
        size = default;
        centerY = 0f;
        if (tower.BuildPieceKind is not (BuildPieceKind.Wall or BuildPieceKind.Door))
        {
            return false;
        }
        if (!_context.GameData.TryGetBuildPiece(tower.BuildTemplateId, out var piece))
        {
            return false;
        }
        BuildPlacementEvaluator.ResolveRotatedFootprintCells(piece, tower.Rotation, out var widthCells, out var depthCells);
        var grid = _context.MultiArena != null ? _context.GetGridForArena(tower.ArenaIndex) : _context.NavigationGrid;
        var cellSize = MathF.Max(0.25f, grid?.CellSize ?? 1f);
        size = ResolveStructureBoxSize(piece, widthCells, depthCells, cellSize);
        centerY = size.Y * 0.5f;
        return true;
    }

    internal static Vector3 ResolveStructureBoxSizeForTesting(BuildPieceDefinition piece, int rotationDegrees, float cellSize)
        => ResolveStructureBoxSize(piece, rotationDegrees, cellSize);

    /// <summary>
    /// Rotates the piece's footprint by the given degrees, then sizes its box.
    /// </summary>
    internal static Vector3 ResolveStructureBoxSize(BuildPieceDefinition piece, int rotationDegrees, float cellSize)
    {
        BuildPlacementEvaluator.ResolveRotatedFootprintCells(piece, rotationDegrees, out var widthCells, out var depthCells);
        return ResolveStructureBoxSize(piece, widthCells, depthCells, cellSize);
    }

    /// <summary>
    /// Converts a footprint in cells to meters, with floors of half a cell on width and a quarter
    /// cell on depth, and a fixed height of 2.25 for doors and 2.15 for walls. Two cells by one
    /// cell at cell size 0.5 gives a box of 1 by 2.15 by 0.5; a depth of 0 cells still gives 0.125.
    /// </summary>
    private static Vector3 ResolveStructureBoxSize(
        BuildPieceDefinition piece,
        float widthCells,
        float depthCells,
        float cellSize)
    {
        var size = MathF.Max(0.25f, cellSize);
        var heightMeters = MathF.Max(
            1f,
            piece.Kind == BuildPieceKind.Door ? 2.25f : 2.15f);
        return new Vector3(
            MathF.Max(size * 0.5f, widthCells * size),
            heightMeters,
            MathF.Max(size * 0.25f, depthCells * size));
    }

    /// <summary>Half-diagonal of the box footprint — the broadphase radius for a rotated
    /// structure body, matching <see cref="ResolveStructureBoxSize"/>.</summary>
    internal static float ResolveStructureBroadphaseRadius(BuildPieceDefinition piece, int rotationDegrees, float cellSize)
    {
        BuildPlacementEvaluator.ResolveRotatedFootprintCells(piece, rotationDegrees, out var widthCells, out var depthCells);
        var size = ResolveStructureBoxSize(piece, widthCells, depthCells, cellSize);
        // For a 1 by 0.5 footprint: 0.5 * sqrt(1.25) = 0.559.
        return 0.5f * MathF.Sqrt(size.X * size.X + size.Z * size.Z);
    }

    /// <summary>
    /// For each player giving input, lists agents whose edge gap is within 2.5 and flags the player
    /// when the input points toward an agent held within 0.15 of its standoff. The throttle is
    /// shared by all players, so at most one line is written per 25 ticks.
    /// </summary>
    private void LogPlayerHerdDiagnostics()
    {
        var players = _context.GetAllPlayers();
        var agents = _context.GetAllAgents();

        foreach (var player in players)
        {
            if (!player.IsSpawned || !player.IsAlive)
                continue;

            var inputSq = player.InputX * player.InputX + player.InputY * player.InputY;
            if (inputSq < InputDeadzoneSq)
                continue;

            // inputSq is at least the deadzone squared here, so the inverse length is finite.
            var invLen = 1f / MathF.Sqrt(inputSq);
            var inputDirX = player.InputX * invLen;
            var inputDirY = player.InputY * invLen;

            var pressingIntoCrowd = false;
            var nearby = new List<string>();

            foreach (var agent in agents)
            {
                if (!agent.IsSpawned || !agent.IsAlive)
                    continue;

                var dx = agent.X - player.X;
                var dz = agent.Z - player.Y;
                var dist = MathF.Sqrt(dx * dx + dz * dz);
                if (dist < 0.0001f)
                    continue;

                var distPerimeter = dist - player.Radius - agent.Radius;
                if (distPerimeter > 2.5f)
                    continue;

                var standoff = PhysicsMovementSystem.ResolvePlayerAgentContactDistance(player.Radius, agent.Radius);
                var gapRemaining = dist - standoff;
                // dx and dz run from the player to the agent, so this is the unit vector from
                // player to agent, and the dot product below is positive when the input heads
                // toward the agent.
                var agentToPlayerX = dx / dist;
                var agentToPlayerZ = dz / dist;
                var playerPressingTowardAgent = inputDirX * agentToPlayerX + inputDirY * agentToPlayerZ;
                // Positive when the agent's velocity carries it away from the player.
                var agentRetreatFromPlayer = (agent.VelocityX * dx + agent.VelocityZ * dz) / dist;

                nearby.Add($"#{agent.EntityId} r={agent.Radius:F2} centerDist={dist:F2} standoff={standoff:F2} gap={gapRemaining:F2} toward={playerPressingTowardAgent:F2} vel=({agent.VelocityX:F1},{agent.VelocityZ:F1}) retreat={agentRetreatFromPlayer:F2}");

                if (playerPressingTowardAgent > 0.35f && gapRemaining < 0.15f)
                {
                    pressingIntoCrowd = true;
                }
            }

            if (pressingIntoCrowd && nearby.Count > 0 && _context.CurrentTick - _lastHerdDiagTick >= PushDiagThrottleTicks)
            {
                _lastHerdDiagTick = _context.CurrentTick;
                SimLogger.Info(
                    $"[BARRIERDBG] t={_context.CurrentTick} player {player.PlayerId} at ({player.X:F2},{player.Y:F2}) " +
                    $"input=({player.InputX:F2},{player.InputY:F2}) pressing a creature held at its standoff (herded cushion, " +
                    $"gap<{0.15f:F2} means you cannot close the last bit) | creatures<={2.5f}m: {string.Join(" | ", nearby)}");
            }
        }
    }

    /// <summary>
    /// Writes one line per player who held agents back this tick, throttled to once per 25 ticks
    /// for all players.
    /// </summary>
    private void LogSoftContactDiagnostics(Dictionary<int, PlayerState> playerById)
    {
        if (_context.CurrentTick - _lastSoftContactDiagTick < PushDiagThrottleTicks)
            return;

        _lastSoftContactDiagTick = _context.CurrentTick;

        foreach (var (playerId, contactCount) in _playerContactCount)
        {
            if (contactCount <= 0)
                continue;
            if (!playerById.TryGetValue(playerId, out var p))
                continue;
            // The player is never pushed by creature contact, so `playerPushedByContact` is always 0.
            SimLogger.Info(
                $"[SOFTCONTACT] t={_context.CurrentTick} player {playerId} at ({p.X:F2},{p.Y:F2}) " +
                $"input=({p.InputX:F2},{p.InputY:F2}) creaturesHeld={contactCount} playerPushedByContact=0 (one-way standoff, once-per-tick r7)");
        }
    }

    /// <summary>
    /// Every 500 ticks, zeroes all correction counters and restarts the interval. When the checked
    /// counters are already zero, it only restarts the interval.
    /// </summary>
    private void LogCorrectionStats()
    {
        var currentTick = _context.CurrentTick;
        if (currentTick - _lastCorrectionLogTick < 500)
            return;

        // Reset every correction counter once per interval.
        if (_boundsClampCount == 0
            && _postPhysicsCorrectionCount == 0
            && _authoritativeResyncCount == 0
            && _sanitizedBodyStateCount == 0
            && _wallPenetrationCount == 0)
        {
            _lastCorrectionLogTick = currentTick;
            return;
        }

        _boundsClampCount = 0;
        _postPhysicsCorrectionCount = 0;
        _maxPostPhysicsCorrection = 0f;
        _authoritativeResyncCount = 0;
        _sanitizedBodyStateCount = 0;
        _wallPenetrationCount = 0;
        _deepCornerResolutionCount = 0;
        _lastCorrectionLogTick = currentTick;
    }

    /// <summary>
    /// Diagnostic for a player moved while giving almost no input. Throttled to once per 25 ticks,
    /// it reports the push and the deepest wall or cover box at the pre-push position. It also
    /// reports whether that box matches a low, jumpable cover prop within 0.05 on every center and
    /// size component.
    /// </summary>
    internal void LogZeroInputPush(PlayerState player, ArenaLayout arena, Vector3 penetratingPos, Vector3 resolvedPos)
    {
        var inputSq = player.InputX * player.InputX + player.InputY * player.InputY;
        if (inputSq >= InputDeadzoneSq)
            return;

        var tick = _context.CurrentTick;
        if (tick - _lastPushDiagTick < PushDiagThrottleTicks)
            return;

        _lastPushDiagTick = tick;

        var pushX = resolvedPos.X - penetratingPos.X;
        var pushZ = resolvedPos.Z - penetratingPos.Z;

        // The box search does not use the wall index or rounded shapes, so a push from something
        // else finds no box here.
        if (!TryFindDeepestPenetratingBox(arena, player.Radius, penetratingPos, out var boxCenter, out var boxSize, out var penetration))
        {
            SimLogger.Info(
                $"[PUSHDBG] t={tick} player {player.PlayerId} shoved with ~0 input at " +
                $"({penetratingPos.X:F1},{penetratingPos.Z:F1}) push=({pushX:F3},{pushZ:F3}) but NO wall/cover box " +
                $"matched — suspect Bullet world/tower contact (see [CONTACTDBG] bulletStep).");
            return;
        }

        var lowJumpable = false;
        foreach (var cover in arena.CoverProps)
        {
            if (!cover.IsLowJumpable)
                continue;
            if (MathF.Abs(cover.Center.X - boxCenter.X) <= MinBoxExtent &&
                MathF.Abs(cover.Center.Y - boxCenter.Y) <= MinBoxExtent &&
                MathF.Abs(cover.Center.Z - boxCenter.Z) <= MinBoxExtent &&
                MathF.Abs(cover.Size.X - boxSize.X) <= MinBoxExtent &&
                MathF.Abs(cover.Size.Y - boxSize.Y) <= MinBoxExtent &&
                MathF.Abs(cover.Size.Z - boxSize.Z) <= MinBoxExtent)
            {
                lowJumpable = true;
                break;
            }
        }

        SimLogger.Info(
            $"[PUSHDBG] t={tick} player {player.PlayerId} shoved with ~0 input by box center=" +
            $"({boxCenter.X:F1},{boxCenter.Z:F1}) size=({boxSize.X:F2},{boxSize.Y:F2},{boxSize.Z:F2}) penetration={penetration:F3} " +
            $"push=({pushX:F3},{pushZ:F3}) lowJumpable={lowJumpable}");
    }

    /// <summary>
    /// Records every spawned, live actor's position, arena and jump height at the start of the
    /// tick. Entries from the previous tick are dropped first, so actors that died or despawned
    /// have no start.
    /// </summary>
    private void CaptureMovementStarts()
    {
        _movementStarts.Clear();
        foreach (var player in _context.GetAllPlayers())
        {
            if (!player.IsAlive || !player.IsSpawned)
            {
                continue;
            }

            _movementStarts[(true, player.PlayerId)] = (
                player.X,
                player.Y,
                player.ArenaIndex,
                player.JumpHeight,
                player.MoveInput.LengthSquared() > InputDeadzoneSq
                && player.KnockbackVelX * player.KnockbackVelX + player.KnockbackVelY * player.KnockbackVelY < 0.0001f
                && !player.StatusEffects.IsMovementBlocked());
        }

        foreach (var agent in _context.GetAllAgents())
        {
            if (!agent.IsAlive || !agent.IsSpawned)
            {
                continue;
            }

            _movementStarts[(false, agent.EntityId)] = (
                agent.X,
                agent.Z,
                agent.ArenaIndex,
                0f,
                false);
        }
    }

    /// <summary>
    /// Replaces each actor's position with the swept-safe point on the path from its recorded
    /// start, as long as it is still in the arena it started in. Actors with no start or a changed
    /// arena are left alone. Returns true when any coordinate changed, compared exactly.
    /// </summary>
    private bool EnforcePassageSafety()
    {
        var changed = false;
        foreach (var player in _context.GetAllPlayers())
        {
            if (_movementStarts.TryGetValue((true, player.PlayerId), out var start) && player.ArenaIndex == start.ArenaIndex)
            {
                var safe = ResolveSafeMovement(start.X, start.Z, player.X, player.Y, player.Radius, start.ArenaIndex, player.JumpHeight, start.JumpHeight);
                changed |= safe.X != player.X || safe.Y != player.Y;
                player.X = safe.X;
                player.Y = safe.Y;
            }
        }

        foreach (var agent in _context.GetAllAgents())
        {
            if (_movementStarts.TryGetValue((false, agent.EntityId), out var start) && agent.ArenaIndex == start.ArenaIndex)
            {
                var safe = ResolveSafeMovement(start.X, start.Z, agent.X, agent.Z, agent.Radius, start.ArenaIndex, actorHeight: agent.Height);
                changed |= safe.X != agent.X || safe.Y != agent.Z;
                agent.X = safe.X;
                agent.Z = safe.Y;
            }
        }
        return changed;
    }

    /// <summary>
    /// Moves from A toward B without passing through walls or world objects, sliding along what it
    /// hits, for up to three hits. A non-finite target returns A. Moving from (0,0) to (1,0) into a
    /// wall at fraction 0.5 with normal (-1,0): skin 0.02, advance 0.48, leaving (0.52, 0), whose
    /// whole length runs into the normal, so B becomes A. If all three attempts hit, it returns the
    /// last advanced point and drops any slide still left.
    /// </summary>
    internal Vector2 ResolveSafeMovement(
        float ax,
        float az,
        float bx,
        float bz,
        float radius,
        int arena,
        float jumpHeight = 0f,
        float? startJumpHeight = null,
        float actorHeight = 3f)
    {
        if (!float.IsFinite(bx) || !float.IsFinite(bz))
            return new Vector2(ax, az);

        var multiArena = _context.MultiArena;
        if (multiArena != null)
        {
            // Untrusted intent is clamped into the playable area; the edge between the
            // previous point and this clamped endpoint is then swept against walls and objects.
            (bx, bz) = multiArena.ClampToPlayableArea(bx, bz, arena);
        }

        var arenaLayout = _context.ArenaLayout;
        if (arenaLayout == null)
            return new Vector2(bx, bz);

        var startHeight = WorldObjectGround.Sample(_context.MultiArena, arena, ax, az) + (startJumpHeight ?? jumpHeight);
        var endHeight = WorldObjectGround.Sample(_context.MultiArena, arena, bx, bz) + jumpHeight;

        for (var attempt = 0; attempt < 3; attempt++)
        {
            // Walls are tested at the lower of the start and end jump heights, matching
            // IntersectsWallSegment.
            var wallHit = WallCollisionHelper.TryIntersectAnyWall(arenaLayout, ax, az, bx, bz, radius, out var wallFraction, out var wallNormalX, out var wallNormalZ, MathF.Min(startJumpHeight ?? jumpHeight, jumpHeight));
            var objectHit = WorldObjectCollision.TrySweepMovement(
                arenaLayout,
                arena,
                new System.Numerics.Vector3(ax, startHeight, az),
                new System.Numerics.Vector3(bx, endHeight, bz),
                radius,
                actorHeight,
                out var objHit);
            // The earlier of the two hits along the path wins, and its normal is used for the
            // slide.
            if (objectHit && (!wallHit || objHit.Fraction < wallFraction))
            {
                wallFraction = objHit.Fraction;
                wallNormalX = objHit.Normal.X;
                wallNormalZ = objHit.Normal.Z;
                wallHit = true;
            }
            if (!wallHit)
                return new Vector2(bx, bz);

            var dx = bx - ax;
            var dz = bz - az;
            var lengthXZ = MathF.Sqrt(dx * dx + dz * dz);
            // The skin is a fraction of the step worth 0.02 m: on a 1 m step it is 0.02, and on
            // steps shorter than 0.02 m it is 1, so the advance becomes 0.
            var skin = 0.02f / MathF.Max(0.02f, lengthXZ);
            var pushMovement = MathF.Max(0f, wallFraction - skin);
            ax += dx * pushMovement;
            az += dz * pushMovement;
            // The start height advances in step with the horizontal advance, so the next sweep
            // starts at the matching height.
            startHeight += (endHeight - startHeight) * pushMovement;

            var remainingX = dx * (1f - pushMovement);
            var remainingZ = dz * (1f - pushMovement);
            // Only the part of the remaining motion that drives into the surface (a negative dot
            // product) is removed; motion along it or away from it is kept.
            var alongNormal = MathF.Min(0f, remainingX * wallNormalX + remainingZ * wallNormalZ);
            bx = ax + remainingX - wallNormalX * alongNormal;
            bz = az + remainingZ - wallNormalZ * alongNormal;
        }
        return new Vector2(ax, az);
    }


    /// <summary>
    /// Reports each player's solved movement to the observer once per tick and tracks intro-fence
    /// crossings that take more than one tick. Players who died, despawned, lack a start or changed
    /// arena are reported as not moving. Movement that happened while the player could not move,
    /// such as knockback, is also reported as zero.
    /// </summary>
    private void ReportFirstWatchMovement()
    {
        if (_lastFirstWatchObservationTick == _context.CurrentTick)
        {
            return;
        }

        _lastFirstWatchObservationTick = _context.CurrentTick;
        if (FirstWatchMovementObserver is null)
        {
            _introFenceCrossings.Clear();
            return;
        }

        // The keys are copied into an array so entries can be removed while iterating.
        foreach (var playerId in _introFenceCrossings.Keys.ToArray())
        {
            if (_context.GetPlayerIfExists(playerId) is null)
            {
                _introFenceCrossings.Remove(playerId);
            }
        }

        foreach (var player in _context.GetAllPlayers())
        {
            if (!player.IsAlive
                || !player.IsSpawned
                || !_movementStarts.TryGetValue((true, player.PlayerId), out var before)
                || player.ArenaIndex != before.ArenaIndex)
            {
                _introFenceCrossings.Remove(player.PlayerId);
                FirstWatchMovementObserver(player.PlayerId, 0f, false);
                continue;
            }

            var authoredDx = player.X - before.X;
            var authoredDz = player.Y - before.Z;
            var authoredDistance = MathF.Sqrt(authoredDx * authoredDx + authoredDz * authoredDz);
            // Displacement without a movable start, such as a shove, is never counted as the
            // player's own movement.
            if (!before.CouldMove && authoredDistance > 0.0001f)
            {
                _introFenceCrossings.Remove(player.PlayerId);
                FirstWatchMovementObserver(player.PlayerId, 0f, false);
                continue;
            }

            var crossedBeyondGate = false;
            var introFence = WorldObjectCollision.FindIntroFence(_context.ArenaLayout, player.ArenaIndex);
            // The observer receives the already solved start/end pair and asks whether that
            // exact displacement crossed the gate.
            var start = new System.Numerics.Vector3(before.X, WorldObjectGround.Sample(_context.MultiArena, before.ArenaIndex, before.X, before.Z) + before.JumpHeight, before.Z);
            var end = new System.Numerics.Vector3(player.X, WorldObjectGround.Sample(_context.MultiArena, player.ArenaIndex, player.X, player.Y) + player.JumpHeight, player.Y);
            // Crossings are measured only for steps of 2 or less in an arena that has an intro
            // fence; anything else ends the tracked crossing.
            if (introFence != null && authoredDistance <= 2f)
            {
                var measured = WorldObjectCollision.MeasureIntroFencePassage(
                    introFence,
                    start,
                    end,
                    player.Radius,
                    out var candidateOriginSide,
                    out var exactOriginSide,
                    out var candidateMinimumSignedDistance,
                    out var exactMinimumSignedDistance);
                // Tracking carries over only when the stored state is the same object, so a new
                // state for a reused id starts fresh.
                var hadClearance = _introFenceCrossings.TryGetValue(player.PlayerId, out var clearance)
                    && ReferenceEquals(clearance.Player, player);
                if (hadClearance)
                {
                    // Any earlier rejection inside the same crossing removes clearance.
                    exactMinimumSignedDistance = MathF.Min(exactMinimumSignedDistance, clearance.MinimumSignedDistance);
                }
                var originSide = hadClearance ? clearance.OriginSide : candidateOriginSide;
                // A step that does not register as a passage can still continue a tracked crossing
                // when the clearance gap check passes.
                var hasClearance = !measured
                    && hadClearance
                    && IsIntroFenceClearanceGap(introFence, start, end, player.Radius, originSide);
                // A result counts only when the exact minimum distance stays above the candidate
                // minimum, the candidate is finite, and a side of origin is known.
                if ((measured || hasClearance)
                    && float.IsFinite(candidateMinimumSignedDistance)
                    && exactMinimumSignedDistance > candidateMinimumSignedDistance + 0.0001f
                    && originSide != 0)
                {
                    // A crossing counts only for a step that could move and ends on the
                    // opposite side of the fence.
                    crossedBeyondGate = before.CouldMove
                        && authoredDistance > 0f
                        && exactOriginSide == -originSide;
                    // A step that is still straddling the fence (exact side 0) keeps its side of
                    // origin and minimum distance for the next tick; any other outcome ends
                    // tracking.
                    if (!crossedBeyondGate && exactOriginSide == 0)
                    {
                        _introFenceCrossings[player.PlayerId] = (player, originSide, exactMinimumSignedDistance);
                    }
                    else
                    {
                        _introFenceCrossings.Remove(player.PlayerId);
                    }
                }
                else
                {
                    _introFenceCrossings.Remove(player.PlayerId);
                }
            }
            else
            {
                _introFenceCrossings.Remove(player.PlayerId);
            }

            // Distance is reported only when the step started able to move.
            FirstWatchMovementObserver(
                player.PlayerId,
                before.CouldMove ? authoredDistance : 0f,
                crossedBeyondGate);
        }
    }

    /// <summary>
    /// Checks that the actor, moving back from its origin side, reflected across the fence
    /// plane still measures as a passage of the fence.
    /// </summary>
    private static bool IsIntroFenceClearanceGap(
        ResolvedObjectPlacement fence,
        System.Numerics.Vector3 start,
        System.Numerics.Vector3 end,
        float radius,
        int originSide)
    {
        // The fence normal is its local +Z axis rotated into the world and flattened to XZ; a
        // normal that is nearly vertical gives no gap.
        var normal = System.Numerics.Vector3.Transform(
            System.Numerics.Vector3.UnitZ,
            System.Numerics.Quaternion.Normalize(fence.Rotation));
        normal.Y = 0f;
        if (normal.LengthSquared() < 1e-6f)
        {
            return false;
        }
        normal = System.Numerics.Vector3.Normalize(normal);
        // Passes only when the start lies on the side opposite the sign of originSide and the step
        // does not move toward the origin side.
        if (System.Numerics.Vector3.Dot(start - fence.Position, normal) * originSide >= 0f
            || System.Numerics.Vector3.Dot(end - start, normal) * originSide > 0f)
        {
            return false;
        }

        // Mirrors the end point across the fence plane, then asks whether moving from the mirrored
        // point to the end counts as a passage.
        var reflected = end - normal * (2f * System.Numerics.Vector3.Dot(end - fence.Position, normal));
        return WorldObjectCollision.MeasureIntroFencePassage(
                fence,
                reflected,
                end,
                radius,
                out _,
                out _,
                out _,
                out _);
    }
    /// <summary>
    /// Read once when the type is initialized; changing the flag later has no effect on this class.
    /// </summary>
    private static readonly bool DebugPlayerBlocking = SimulationDebugFlags.DebugPhysicsVerbose;
}
