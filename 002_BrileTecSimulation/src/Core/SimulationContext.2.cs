/*
 * Holds one region's simulation state and routes every read and write through the entity stores,
 * world-object stores, build-environment cache and spatial index that its constructor builds.
 * InitializeArena or InitializeMultiArena sets the composite layout and navigation grid, plus one
 * grid per arena in multi-arena mode. ResetArenaSession clears session state and rebuilds those
 * grids from the current layout. The snapshot methods read a store into a reused scratch list,
 * drop unspawned or dead entries, sort by id and project each entity into a snapshot row.
 * CurrentTick is the shared clock read by the event bus, tower build progress and the arena-drift
 * spacing check.
 */
using System.Numerics;
using CombatCore.Animation;
using CombatCore.Attacks;
using CombatCore.Damage;
using CombatCore.Determinism;
using StrideVector3 = Stride.Core.Mathematics.Vector3;
using BrileTec.Shared.Diagnostics;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Navigation;
using BrileTec.Shared.Networking;
using BrileTec.Shared.Social;
using BrileTec.Shared.UI;
using BrileTec.Shared.Items;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Core.Stores;
using BrileTec.Simulation.Input;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Npcs;
using BrileTec.Simulation.Placement;
using BrileTec.Simulation.Snapshot;
using BrileTec.Simulation.Spawning;
using BrileTec.Simulation.Systems;
using BrileTec.Simulation.World;

using BrileTec.Simulation.Diplomacy;
using BrileTec.Simulation.Settlement;
using BrileTec.Simulation.Social;
using BrileTec.Simulation.Trade;

namespace BrileTec.Simulation.Core;

    /// <summary>
    /// Owns the authoritative simulation state: entity stores, arena layouts and
    /// navigation grids, spatial indexes, input routing, RNG and the event bus.
    /// </summary>
    public class SimulationContext
    {
        /// <summary>
        /// Seed used by the parameterless constructor, so every context built that way starts its
        /// region context and RNG from the same seed.
        /// </summary>
        public const ulong DefaultSeed = 11936128518282651045UL;
        /// <summary>
        /// Size of the party color palette. ResolvePartyColorSlot maps party ids into 1..15 and
        /// keeps 0 for players without a party.
        /// </summary>
        private const int PartyColorSlotCount = 15;
        public const int WorldObjectRemovalRetentionTicks = 30;

        /// <summary>
        /// These stores and caches are readonly, so they are created once in the constructor and
        /// never replaced; the reset paths clear them in place instead.
        /// </summary>
        private readonly PlayerStore _playerStore;
        private readonly NpcStore _npcStore;
        private readonly AgentStore _agentStore;
        private readonly TowerStore _towerStore;
        private readonly BuildEnvironmentCache _buildEnvironment;
        private readonly WorldObjectStores _worldObjects;
        private readonly SpatialGridIndex _spatialIndex;
        private RespawnSystem? _respawnSystem;
        /// <summary>
        /// Tick of the last recorded arena drift. Starting at -1000 lets the first reconcile pass
        /// meet the 50-tick spacing check, since at tick 0 the gap is 1000.
        /// </summary>
        private int _lastArenaDriftLogTick = -1000;

        #region Regional State

        /// <summary>
        /// Dispatch policy used by the <see cref="EventBus"/>.
        /// </summary>
        internal EventDispatchPolicy EventDispatchPolicy { get; } = EventDispatchPolicy.Default;

        /// <summary>
        /// Gets the party/group service for realm-wide co-op membership.
        /// </summary>
        public PartyService PartyService { get; } = new();

        /// <summary>
        /// Placement capacity signal shared with the placement systems.
        /// </summary>
        public CapacitySignal CapacitySignal { get; } = new();

        /// <summary>
        /// Relation model between settlements.
        /// </summary>
        public DiplomacyMatrix Diplomacy { get; } = new();

        /// <summary>
        /// Settlement identities and presence registry. In-memory only.
        /// </summary>
        public SettlementService Settlements { get; } = new();

        /// <summary>Session-local player trade sessions (explicit offer/accept via command path).</summary>
        public TradeStore Trades { get; } = new();

        #endregion

        /// <summary>
        /// Each scratch list belongs to one method and is reused to avoid allocating a list per
        /// call. Each call refills and filters it in place, so calls to the same method must not
        /// overlap.
        /// </summary>
        private readonly System.Collections.Generic.List<PlayerState> _arenaReconcilePlayerScratch = new();
        private readonly System.Collections.Generic.List<AIAgentState> _arenaReconcileAgentScratch = new();
        private readonly System.Collections.Generic.List<PlayerState> _playerProjectionScratch = new();
        private readonly System.Collections.Generic.List<TowerState> _towerProjectionScratch = new();
        private readonly System.Collections.Generic.List<AIAgentState> _agentProjectionScratch = new();

        public SimulationContext() : this(DefaultSeed)
        {
        }

        /// <summary>
        /// Stores are created first because the spatial index takes the player, agent and tower
        /// stores, and the build cache takes the tower store. Reordering these lines would hand
        /// unbuilt fields to those constructors.
        /// </summary>
        public SimulationContext(ulong seed)
        {
            _playerStore = new PlayerStore(this);
            _npcStore = new NpcStore();
            _agentStore = new AgentStore(this);
            _towerStore = new TowerStore(this);
            _buildEnvironment = new BuildEnvironmentCache(this, _towerStore);
            _worldObjects = new WorldObjectStores(this);
            _spatialIndex = new SpatialGridIndex(_playerStore, _agentStore, _towerStore);

            InputRouter = new InputRouter<ICommand>();
            // The tick source is a lambda, so the bus reads CurrentTick at each use rather than
            // the value it had at construction.
            EventBus = new EventBus(EventDispatchPolicy, () => CurrentTick);
            // Region and shard are both 0, the rate is 1 and the start tick is 0; only the seed
            // differs between constructions.
            RegionContext = new RegionSimulationContext(
                new SimulationRegionId(0),
                new SimulationShardId(0),
                simulationRate: 1,
                startTick: 0,
                overflowPollPeriodMs: 180000,
                seed: seed);
            // Seeded from RegionContext.Seed, so the seed given to the constructor reaches the RNG
            // through the region context.
            AuthoritativeRng = new AuthoritativeRngService(RegionContext.Seed);
            GameData = GameDataCatalog.Shared;
            // GameData and ItemTemplates are shared instances, so every context in the process
            // sees the same catalog; EnsureDefaults runs again on each construction.
            GameData.EnsureDefaults();
            ItemTemplates = ItemTemplateDatabase.Shared;
        }

        #region Regional State

        public GameDataCatalog GameData { get; }
        internal BuildEnvironmentCache BuildEnvironment => _buildEnvironment;
        public IItemTemplateProvider ItemTemplates { get; }
        public InputRouter<ICommand> InputRouter { get; }
        public RegionSimulationContext RegionContext { get; }
        public IAuthoritativeRng AuthoritativeRng { get; }
        public EventBus EventBus { get; }
        /// <summary>
        /// In multi-arena mode ArenaLayout is the composite layout. MultiArena is non-null only
        /// after InitializeMultiArena and is cleared again by InitializeArena.
        /// </summary>
        public ArenaLayout? ArenaLayout { get; private set; }
        public MultiArenaLayout? MultiArena { get; private set; }
        /// <summary>
        /// Optional. While it is unset, GetPlayerSnapshots reports zero respawn ticks for dead
        /// players.
        /// </summary>
        public void SetRespawnSystem(RespawnSystem respawnSystem)
        {
            _respawnSystem = respawnSystem;
        }
        /// <summary>
        /// NavigationGrid is built from the composite ArenaLayout in every path here. ArenaGrids
        /// holds one grid per arena and stays null in single-arena mode, where arena index 0 maps
        /// to NavigationGrid.
        /// </summary>
        public NavigationGrid? NavigationGrid { get; private set; }
        public NavigationGrid[]? ArenaGrids { get; private set; }
        /// <summary>
        /// Per-arena grid snapshot versions. Incremented whenever an arena grid is
        /// serialized and consumed. Singleton arenas use index 0.
        /// </summary>
        public int[]? ArenaGridVersions { get; private set; }
        public int ChapterMechanisms { get; set; }
        /// <summary>
        /// Settable from outside. It is read here by the event bus, by tower build progress in
        /// snapshots and by the arena-drift spacing check.
        /// </summary>
        public int CurrentTick { get; set; }

        #endregion

        #region Coordinate Conversion

        /// <summary>
        /// Converts network 2D coordinates to Stride 3D coordinates.
        /// Network: XZ plane, Stride: XZ plane with Y=0.
        /// </summary>
        public static Vector3 ConvertToStridePosition(float networkX, float networkY)
        {
            // Network Y becomes world Z and height is 0, so (3, 5) becomes (3, 0, 5).
            return new Vector3(networkX, 0f, networkY);
        }

        /// <summary>
        /// Converts Stride Vector3 to network coordinates.
        /// </summary>
        public static (float X, float Y) ConvertToNetworkPosition(Vector3 stridePosition)
        {
            // Drops the height, so (3, 2, 5) maps back to (3, 5).
            return (stridePosition.X, stridePosition.Z);
        }

        #endregion

        /// <summary>
        /// Clears the player, tower, debris, world-object and agent stores together with pending
        /// input, pending events, party, trade, invitation and diplomacy session state. It then
        /// rebuilds the navigation grids from the unchanged layout. NPCs, AgentDeathCount and
        /// CurrentTick are not touched, so they carry over between arena sessions.
        /// </summary>
        public void ResetArenaSession()
        {
            _playerStore.Reset();
            _towerStore.ResetTowers();
            _towerStore.ResetDebris();
            _worldObjects.ClearWorldPickups();
            _worldObjects.ClearGoldDrops();
            _worldObjects.ClearLootContainers();
            _worldObjects.ClearWorldObjectRemovals();
            _agentStore.Reset();
            InputRouter.Clear();
            EventBus.ClearPending();
            PartyService.ClearSessionState();
            Trades.ClearActiveSessions();
            Settlements.ClearSessionInvitations();
            Diplomacy.Clear();
            _buildEnvironment.ResetForArenaRegen();

            // Skipped before any Initialize call. New grids keep the old composite grid's cell
            // size and wall padding. No CarryForwardNavigationState call follows, so no cells are
            // copied from the replaced grids.
            if (ArenaLayout != null && NavigationGrid != null)
            {
                float wallPadding = NavigationGrid.WallCellPadding;
                float cellSize = NavigationGrid.CellSize;
                NavigationGrid = new NavigationGrid(cellSize, ArenaLayout, wallPadding);
                if (MultiArena != null && ArenaGrids != null)
                {
                    // Per-arena grids reuse the composite wall padding. A null arena slot is
                    // skipped and keeps whatever grid ArenaGrids already held for it.
                    EnsureArenaGridVersions(MultiArenaLayout.ArenaCount);
                    for (int i = 0; i < MultiArenaLayout.ArenaCount; i++)
                    {
                        var arena = MultiArena.Arenas[i];
                        if (arena == null) continue;
                        ArenaGrids[i] = new NavigationGrid(
                            cellSize, arena, wallPadding, MultiArena.ArenaCenters[i]);
                        // The version returns to 0, so the next snapshot of this grid is numbered
                        // from 1 again.
                        ArenaGridVersions[i] = 0;
                    }
                }
                else
                {
                    EnsureArenaGridVersions(1);
                    ArenaGridVersions[0] = 0;
                }
            }

            SimLogger.Info($"Arena session reset complete at monotonic tick {CurrentTick}");
        }

        public void Reset()
        {
            // Reset has no steps of its own beyond an arena session reset.
            ResetArenaSession();
        }

        public PlayerState GetOrCreatePlayer(int playerId)
        {
            return _playerStore.GetOrCreatePlayer(playerId);
        }

        public PlayerState? GetPlayerIfExists(int playerId)
        {
            return _playerStore.GetPlayerIfExists(playerId);
        }

        /// <summary>
        /// Resolves an id to a combat entity, and 0 is never an entity. Ids that decode as tower
        /// ids are looked up only in the tower store, under the decoded id. Any other id is tried
        /// as a player, then an agent, then a raw tower id, so when two stores share an id the
        /// player wins.
        /// </summary>
        public bool TryGetCombatEntity(int entityId, out ICombatEntity? entity)
        {
            entity = null;
            if (entityId == 0)
            {
                return false;
            }

            if (SimulationEntityId.TryDecodeTower(entityId, out int towerId))
            {
                var ttower = GetTowerIfExists(towerId);
                if (ttower != null)
                {
                    entity = ttower;
                    return true;
                }

                return false;
            }

            var player = GetPlayerIfExists(entityId);
            if (player != null)
            {
                entity = player;
                return true;
            }

            var agent = GetAgentIfExists(entityId);
            if (agent != null)
            {
                entity = agent;
                return true;
            }

            var tower = GetTowerIfExists(entityId);
            if (tower != null)
            {
                entity = tower;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Uses the same zero check and lookup order as TryGetCombatEntity, but returns the
        /// positioned view or null.
        /// </summary>
        public IPositionedEntity? GetEntityById(int entityId)
        {
            if (entityId == 0)
            {
                return null;
            }

            if (SimulationEntityId.TryDecodeTower(entityId, out int towerId))
                return GetTowerIfExists(towerId);

            IPositionedEntity? entity = GetPlayerIfExists(entityId);
            entity ??= GetAgentIfExists(entityId);
            return entity ?? GetTowerIfExists(entityId);
        }

        public float GetEntityRadius(int entityId)
        {
            // Unknown ids and id 0 give radius 0.
            return GetEntityById(entityId)?.Radius ?? 0f;
        }

        public bool TryGetEntityPosition(int entityId, out System.Numerics.Vector3 position, int callerArenaIndex = -1)
        {
            // The out position stays at zero whenever the method returns false, whether the id is
            // unknown or the arena filter hides the entity.
            position = System.Numerics.Vector3.Zero;
            IPositionedEntity? entity = GetEntityById(entityId);
            if (entity == null)
            {
                return false;
            }

            // When the caller passes a valid arena index, cross-arena targets are hidden from the caller's view.
            // Caller-agnostic reads (`-1`) skip the arena check.
            if (callerArenaIndex >= 0 && entity.ArenaIndex != callerArenaIndex)
            {
                return false;
            }

            // Height is always reported as 0; the planar position is X and WorldZ.
            position = new System.Numerics.Vector3(entity.X, 0f, entity.WorldZ);
            return true;
        }

        public bool RemovePlayer(int playerId)
        {
            // Party membership is updated only when the store actually removed someone, so
            // removing an unknown id leaves parties untouched.
            bool removed = _playerStore.RemovePlayer(playerId);
            if (removed)
            {
                PartyService.OnPlayerDisconnected(playerId);
            }

            return removed;
        }

        public IReadOnlyList<PlayerState> GetAllPlayers()
        {
            return _playerStore.GetAllPlayers();
        }

        /// <summary>
        /// Buffer-filling read of every player. See
        /// <see cref="PlayerStore.ReadPlayers"/>.
        /// </summary>
        public void ReadPlayers(System.Collections.Generic.List<PlayerState> buffer)
        {
            _playerStore.ReadPlayers(buffer);
        }

        public NpcState? GetNpcIfExists(int npcId)
        {
            return _npcStore.GetNpcIfExists(npcId);
        }

        public void UpsertNpc(NpcState npc)
        {
            _npcStore.UpsertNpc(npc);
        }

        public IReadOnlyList<NpcState> GetAllNpcs()
        {
            return _npcStore.GetAllNpcs();
        }

        /// <summary>
        /// Buffer-filling read of every NPC. See
        /// <see cref="NpcStore.ReadNpcs"/>.
        /// </summary>
        public void ReadNpcs(System.Collections.Generic.List<NpcState> buffer)
        {
            _npcStore.ReadNpcs(buffer);
        }

        public void ClearNpcs()
        {
            _npcStore.ClearNpcs();
        }

        public IReadOnlyList<NpcSnapshot> GetNpcSnapshots()
        {
            return _npcStore.GetNpcSnapshots();
        }

        /// <summary>
        /// Builds one row per spawned player, sorted by PlayerId so row order does not depend on
        /// how the store enumerates. Returns the shared empty array when no player qualifies and a
        /// new array otherwise. Without a dangerTracker, both danger flags are false.
        /// </summary>
        public IReadOnlyList<PlayerSnapshot> GetPlayerSnapshots(
            PlayerDangerTracker? dangerTracker = null)
        {
            var players = _playerProjectionScratch;
            ReadPlayers(players);
            players.RemoveAll(p => !p.IsSpawned);
            players.Sort((a, b) => a.PlayerId.CompareTo(b.PlayerId));
            if (players.Count == 0)
            {
                return Array.Empty<PlayerSnapshot>();
            }

            var snapshots = new PlayerSnapshot[players.Count];
            for (int i = 0; i < players.Count; i++)
            {
                var p = players[i];
                int respawnTicks = 0;
                // The locked target is reported only during an attack. An idle phase sends 0, so
                // an id left in the component after an attack is not sent.
                int lockedTargetId = p.AttackPhase.CurrentPhase == BrileTec.Simulation.Combat.AttackPhase.Idle
                    ? 0
                    : p.AttackPhase.LockedTargetId;
                CombatAnimationPreset presetId = ResolveSnapshotAttackPreset(p.AttackPhase, isTower: false, isAgent: false);

                // Remaining respawn seconds are rounded up to whole ticks. At 20 ticks per second,
                // 1.21 s is 24.2 and is reported as 25, so any positive remainder shows at least 1
                // tick.
                if (!p.IsAlive && _respawnSystem != null)
                {
                    float remainingSecs = _respawnSystem.GetRespawnTimeRemaining(p.PlayerId);
                    respawnTicks = (int)MathF.Ceiling(remainingSecs * _respawnSystem.TicksPerSecond);
                }

                // The color slot comes from the player's party membership.
                byte partyColorSlot = ResolvePartyColorSlot(p.PlayerId);

                // Positions pass through SnapshotValueSanitizer.Finite, tagged with the entity
                // kind and id. The last damage source is sent only while the player is dead and is
                // 0 while alive.
                snapshots[i] = new PlayerSnapshot(
                    p.PlayerId, p.DisplayName,
                    SnapshotValueSanitizer.Finite(p.X, "player", p.PlayerId),
                    SnapshotValueSanitizer.Finite(p.Y, "player", p.PlayerId),
                    p.VelocityX, p.VelocityY,
                    p.IsAlive,
                    p.Vitals.Health, p.Vitals.MaxHealth,
                    p.TeamId, p.LastAttackTick,
                    p.LastAttackDirX, p.LastAttackDirY,
                    p.AttackPhase.CurrentPhase,
                    p.AttackPhase.PhaseStartTick,
                    p.AttackPhase.AttackDirection.X, p.AttackPhase.AttackDirection.Z,
                    p.AttackPhase.WindupTicks, p.AttackPhase.StrikeTicks, p.AttackPhase.RecoveryTicks,
                    p.Money,
                    respawnTicks,
                    p.IsAlive ? 0 : p.LastDamageSourceId,
                    p.LastAttackCommitTick,
                    lockedTargetId,
                    presetId,
                    ResolveEquippedMeleeWeaponTemplateId(p),
                    p.IsRunning,
                    (byte)p.AttackPhase.ActiveModifier,
                    (byte)p.AttackPhase.ActiveStyle,
                    p.StaffRole,
                    p.Team,
                    p.Stance,
                    dangerTracker?.IsPlayerInDanger(p.PlayerId) ?? false,
                    partyColorSlot,
                    dangerTracker?.HasIncomingAttackWarning(p.PlayerId) ?? false,
                    p.WeaponStance,
                    p.IsAirborne,
                    p.JumpHeight,
                    p.GodModeActive,
                    ResolveVisualEquipTemplateId(p, EquipmentSlot.Chest),
                    ResolveVisualEquipTemplateId(p, EquipmentSlot.Legs),
                    ResolveVisualEquipTemplateId(p, EquipmentSlot.Boots),
                    ResolveVisualEquipTemplateId(p, EquipmentSlot.Helmet),
                    p.IsCrouching);
            }

            return snapshots;
        }

        /// <summary>
        /// Uses the slot enum value as the array index. A missing array or an out-of-range slot
        /// gives 0, and negative template ids are clamped to 0, so 0 always means nothing to show.
        /// </summary>
        private static int ResolveVisualEquipTemplateId(PlayerState player, EquipmentSlot slot)
        {
            var slots = player.EquipmentState.Slots;
            int index = (int)slot;
            if (slots is null || index < 0 || index >= slots.Length)
                return 0;
            return Math.Max(0, slots[index].TemplateId);
        }

        private byte ResolvePartyColorSlot(int playerId)
        {
            // Players without a party, or whose party id is not valid, get slot 0.
            PartyId? partyId = PartyService.GetPartyIdForPlayer(playerId);
            if (partyId == null || !partyId.Value.IsValid)
            {
                return 0;
            }

            // Distinct color per party, bounded to a 15-color palette so hues cycle; 0 = unaffiliated.
            long v = partyId.Value.Value;
            // Adding PartyColorSlotCount before the second modulo keeps negative ids in range. Id
            // -4 gives (-4 + 15) % 15 + 1 = 12, id 15 gives 1 and id 7 gives 8, so every valid
            // party lands in 1..15.
            return (byte)((v % PartyColorSlotCount + PartyColorSlotCount) % PartyColorSlotCount + 1);
        }

        /// <summary>
        /// Picks the template shown as the held weapon. It tries the active slot first, or Primary
        /// when the active slot index falls outside the array, then Primary, then Secondary,
        /// skipping any slot already tried. For example, if the active slot is Secondary and it is
        /// empty, Primary is checked next and Secondary is not checked twice.
        /// </summary>
        private int ResolveEquippedMeleeWeaponTemplateId(PlayerState player)
        {
            var equipment = player.EquipmentState;
            if (equipment.Slots is not { Length: > 0 })
            {
                return 0;
            }

            int preferredSlot = (int)equipment.ActiveWeaponSlot;
            if (preferredSlot < 0 || preferredSlot >= equipment.Slots.Length)
            {
                preferredSlot = (int)WeaponSlot.Primary;
            }

            // A result of 0 means that slot held nothing usable, so the search moves on to the
            // next slot.
            int resolved = ResolveMeleeWeaponTemplateId(equipment, preferredSlot);
            if (resolved > 0)
            {
                return resolved;
            }

            int primary = (int)WeaponSlot.Primary;
            if (primary != preferredSlot)
            {
                resolved = ResolveMeleeWeaponTemplateId(equipment, primary);
                if (resolved > 0)
                {
                    return resolved;
                }
            }

            int secondary = (int)WeaponSlot.Secondary;
            if (secondary != preferredSlot && secondary != primary)
            {
                resolved = ResolveMeleeWeaponTemplateId(equipment, secondary);
                if (resolved > 0)
                {
                    return resolved;
                }
            }

            // No slot held a known weapon template.
            return 0;
        }

        /// <summary>
        /// Returns 0 for an out-of-range slot, an empty item, a template id the provider does not
        /// know, or a template whose WeaponType is None. Any other weapon type counts, and the
        /// slot's own template id is returned.
        /// </summary>
        private int ResolveMeleeWeaponTemplateId(EquipmentComponent equipment, int slotIndex)
        {
            if (slotIndex < 0 || equipment.Slots is null || slotIndex >= equipment.Slots.Length)
            {
                return 0;
            }

            ItemInstance instance = equipment.Slots[slotIndex];
            if (instance.IsEmpty)
            {
                return 0;
            }

            if (!ItemTemplates.TryGet(instance.TemplateId, out var template))
            {
                return 0;
            }

            if (template.WeaponType == WeaponType.None)
            {
                return 0;
            }

            return instance.TemplateId;
        }

        // Opens or closes a chapter barrier wall in one arena, keeping the per-arena,
        // composite and layout wall lists and the affected navigation grids in sync.
        internal void SetChapterBarrier(int arenaIndex, WallSegment wall, bool closed)
        {
            // Does nothing before InitializeMultiArena. The arena index must name an existing,
            // non-null arena in MultiArena.Arenas.
            if (MultiArena == null || ArenaLayout == null || ArenaGrids == null)
            {
                return;
            }

            var arena = MultiArena.Arenas[arenaIndex];
            // Whether the wall is present is decided by the per-arena list only; the two composite
            // lists follow that decision.
            int arenaWallIndex = arena.Walls.IndexOf(wall);
            if (closed && arenaWallIndex < 0)
            {
                // Walls and roles are parallel lists, so each add pairs the wall with a Structural
                // role at the same index in all three layouts.
                arena.Walls.Add(wall);
                arena.WallRoles.Add(ArenaWallRole.Structural);
                MultiArena.AllWalls.Add(wall);
                MultiArena.AllWallRoles.Add(ArenaWallRole.Structural);
                ArenaLayout.Walls.Add(wall);
                ArenaLayout.WallRoles.Add(ArenaWallRole.Structural);
            }
            else if (!closed && arenaWallIndex >= 0)
            {
                // Each list's index is looked up separately, and the role at that same index is
                // removed, keeping each wall/role pair aligned in every layout.
                arena.Walls.RemoveAt(arenaWallIndex);
                arena.WallRoles.RemoveAt(arenaWallIndex);
                int globalIndex = MultiArena.AllWalls.IndexOf(wall);
                if (globalIndex >= 0)
                {
                    MultiArena.AllWalls.RemoveAt(globalIndex);
                    MultiArena.AllWallRoles.RemoveAt(globalIndex);
                }

                globalIndex = ArenaLayout.Walls.IndexOf(wall);
                if (globalIndex >= 0)
                {
                    ArenaLayout.Walls.RemoveAt(globalIndex);
                    ArenaLayout.WallRoles.RemoveAt(globalIndex);
                }
            }
            else
            {
                // Closing a wall that is already closed, or opening one that is absent, returns
                // here, so no indexes or grids are rebuilt.
                return;
            }

            // Rebuild both the per-arena and composite wall indexes and the affected grids together.
            const float reachPadding = 10f;
            // Both wall indexes are rebuilt with the same 10-unit reach padding so per-arena and
            // composite queries agree.
            arena.BuildWallIndex(reachPadding);
            ArenaLayout.BuildWallIndex(reachPadding);

            // Cell size comes from the current arena grid, or 2.5 when that slot is null. Both new
            // grids use zero wall padding and replace the old ones before the carry-forward.
            float cellSize = ArenaGrids[arenaIndex]?.CellSize ?? 2.5f;
            var previousGrid = ArenaGrids[arenaIndex];
            var previousComposite = NavigationGrid;
            ArenaGrids[arenaIndex] = new NavigationGrid(
                cellSize, arena, wallPadding: 0f, MultiArena.ArenaCenters[arenaIndex]);
            NavigationGrid = new NavigationGrid(cellSize, ArenaLayout, wallPadding: 0f);
            // Copies obstacle and clearance cells from the replaced grids so they survive the
            // rebuild. The old references are captured above because the properties are
            // overwritten first.
            CarryForwardNavigationState(previousGrid, ArenaGrids[arenaIndex]);
            CarryForwardNavigationState(previousComposite, NavigationGrid);

            // Marks the build cache dirty with reason chapterMechanism and invalidates the dynamic
            // spatial grids after the geometry changes.
            MarkBuildEnvironmentDirty("chapterMechanism");
            InvalidateDynamicSpatialGrids();
        }

        /// <summary>
        /// Carries obstacle and interaction-clearance cells from the previous grid
        /// onto a rebuilt grid, then recalculates accessibility.
        /// </summary>
        internal static void CarryForwardNavigationState(
            NavigationGrid? previous,
            NavigationGrid? current)
        {
            if (previous == null)
            {
                return;
            }

            // Cells are copied by their (x, z) index over the old grid's width and height, so this
            // assumes the new grid has the same cell layout.
            for (int z = 0; z < previous.Height; z++)
            {
                for (int x = 0; x < previous.Width; x++)
                {
                    var prior = previous.GetCell(x, z);
                    // Only these three states are copied, and the rebuilt grid's other states are
                    // left as they are. A cell the new walls block is therefore never set back to
                    // an open state.
                    bool carried = prior == CellState.DynamicObstacle
                                   || prior == CellState.StaticObstacle
                                   || prior == CellState.InteractionClearance;

                    if (carried)
                    {
                        current.SetCell(x, z, prior);
                    }
                }
            }

            // Accessibility is recalculated once, after all copies, rather than once per cell.
            current.RecalculateAccessibility();
        }

        /// <summary>
        /// Builds a single arena of the given size and clears multi-arena state. A navCellSize of 0
        /// or less falls back to wallThickness, so with wallThickness 2 and navCellSize 0 the grid
        /// uses 2-unit cells.
        /// </summary>
        public void InitializeArena(float size, float wallThickness, float wallHeight = 6f, float navCellSize = 0f)
        {
            var worldGrid = new WorldGrid(wallThickness);
            var arenaGenerator = new ArenaGenerator(worldGrid);
            ArenaLayout = arenaGenerator.GenerateArena(size, wallThickness, wallHeight);

            float navCell = navCellSize > 0f ? navCellSize : wallThickness;
            NavigationGrid = new NavigationGrid(navCell, ArenaLayout);
            MultiArena = null;
            ArenaGrids = null;
            // Single-arena mode keeps one version slot, at index 0, reset to 0.
            EnsureArenaGridVersions(1);
            ArenaGridVersions[0] = 0;
            _buildEnvironment.ResetForArenaRegen();
        }

        /// <summary>
        /// Generates the multi-arena world and builds a composite layout from every arena's walls,
        /// roles, spawn points, cover, decorative walls and doors. The composite grid therefore
        /// covers all arenas. Each arena also gets its own grid, placed by its arena center.
        /// </summary>
        public void InitializeMultiArena(float wallThickness, float wallHeight = 6f, float navCellSize = 0f)
        {
            var worldGrid = new WorldGrid(wallThickness);
            var arenaGenerator = new ArenaGenerator(worldGrid);
            MultiArena = arenaGenerator.GenerateMultiArena(wallThickness, wallHeight);

            var composite = new ArenaLayout
            {
                MovementBounds = MultiArena.WorldMovementBounds,
                NavigationBounds = MultiArena.WorldNavigationBounds,
                WallHeight = wallHeight
            };

            // Walls and roles are copied in the same order so the parallel lists stay aligned.
            composite.Walls.AddRange(MultiArena.AllWalls);
            composite.WallRoles.AddRange(MultiArena.AllWallRoles);
            composite.SpawnPoints.AddRange(MultiArena.AllSpawnPoints);

            // Null arena slots are skipped here and in the grid loop below, which leaves their
            // ArenaGrids entries null.
            foreach (var arena in MultiArena.Arenas)
            {
                if (arena == null) continue;
                composite.CoverProps.AddRange(arena.CoverProps);
                composite.DecorativeWalls.AddRange(arena.DecorativeWalls);
                composite.Doors.AddRange(arena.Doors);
            }

            ArenaLayout = composite;

            float navCell = navCellSize > 0f ? navCellSize : wallThickness;
            NavigationGrid = new NavigationGrid(navCell, ArenaLayout);

            // ArenaGrids always has ArenaCount slots, and the versions array is resized to match.
            ArenaGrids = new NavigationGrid[MultiArenaLayout.ArenaCount];
            EnsureArenaGridVersions(ArenaGrids.Length);
            for (int i = 0; i < MultiArenaLayout.ArenaCount; i++)
            {
                var arena = MultiArena.Arenas[i];
                if (arena == null) continue;
                ArenaGrids[i] = new NavigationGrid(
                    navCell, arena, wallPadding: 0f, MultiArena.ArenaCenters[i]);
                ArenaGridVersions[i] = 0;
            }

            _buildEnvironment.ResetForArenaRegen();

            // Cover props are counted per arena for the log line, with 0 for a null arena slot.
            var coverCounts = new int[MultiArenaLayout.ArenaCount];
            for (int a = 0; a < MultiArenaLayout.ArenaCount; a++)
            {
                coverCounts[a] = MultiArena.Arenas[a]?.CoverProps.Count ?? 0;
            }

            SimLogger.WorldInfo(
                $"Multi-arena cover distribution: A1={coverCounts[(int)ArenaIndex.Arena1]}, " +
                $"A2={coverCounts[(int)ArenaIndex.Arena2]} (expected 0), " +
                $"A3={coverCounts[(int)ArenaIndex.Arena3]}, " +
                $"A4={coverCounts[(int)ArenaIndex.Arena4]}, " +
                $"composite={composite.CoverProps.Count}");
        }

        /// <summary>
        /// In single-arena mode, any position resolves to arena 0 and the composite grid. In
        /// multi-arena mode the position picks the arena. A position outside every arena, or an
        /// index beyond ArenaGrids, returns false with a null grid. An arena slot with no grid also
        /// returns false but keeps its index.
        /// </summary>
        public bool TryResolveArenaGrid(float worldX, float worldZ, out int arenaIndex, out NavigationGrid? grid)
        {
            if (MultiArena == null || ArenaGrids == null)
            {
                arenaIndex = 0;
                grid = NavigationGrid;
                return grid != null;
            }

            arenaIndex = MultiArena.GetArenaIndex(worldX, worldZ);
            if (arenaIndex >= 0 && arenaIndex < ArenaGrids.Length)
            {
                grid = ArenaGrids[arenaIndex];
                return grid != null;
            }

            grid = null;
            return false;
        }

        public bool TryResolveArenaGrid(Vector2 position, out int arenaIndex, out NavigationGrid? grid)
        {
            // The vector's Y is taken as world Z.
            return TryResolveArenaGrid(position.X, position.Y, out arenaIndex, out grid);
        }

        /// <summary>
        /// Re-resolves the arena index of every spawned player and agent from its
        /// current position and returns how many changed. Positions that resolve to
        /// no arena leave the index unchanged.
        /// </summary>
        public int ReconcileEntityArenaIndices(Action<int>? onAgentArenaChanged = null)
        {
            var multiArena = MultiArena;
            if (multiArena == null)
            {
                return 0;
            }

            int changes = 0;
            bool anyArenaDrift = false;
            // Drift is stamped at most once per call, and only when 50 or more ticks have passed
            // since the last stamp. With the last stamp at 100, a drift at tick 140 is counted but
            // not stamped, while one at 150 is stamped.
            bool shouldLogArenaDrift = CurrentTick - _lastArenaDriftLogTick >= 50;

            // The scratch list is cleared before reading. Players are resolved from their planar X
            // and Y, agents from X and Z.
            _arenaReconcilePlayerScratch.Clear();
            ReadPlayers(_arenaReconcilePlayerScratch);
            foreach (var player in _arenaReconcilePlayerScratch)
            {
                if (!player.IsSpawned)
                {
                    continue;
                }

                int resolved = multiArena.GetArenaIndex(player.X, player.Y);
                if (resolved >= 0 && resolved != player.ArenaIndex)
                {
                    player.ArenaIndex = resolved;
                    changes++;
                    if (shouldLogArenaDrift && !anyArenaDrift)
                    {
                        anyArenaDrift = true;
                        _lastArenaDriftLogTick = CurrentTick;
                    }
                }
            }

            _arenaReconcileAgentScratch.Clear();
            ReadAgents(_arenaReconcileAgentScratch);
            foreach (var agent in _arenaReconcileAgentScratch)
            {
                if (!agent.IsSpawned)
                {
                    continue;
                }

                int resolved = multiArena.GetArenaIndex(agent.X, agent.Z);
                if (resolved >= 0 && resolved != agent.ArenaIndex)
                {
                    agent.ArenaIndex = resolved;
                    // The callback fires only for agents whose index actually changed, and only
                    // after the new index is stored.
                    onAgentArenaChanged?.Invoke(agent.EntityId);
                    changes++;
                    if (shouldLogArenaDrift && !anyArenaDrift)
                    {
                        anyArenaDrift = true;
                        _lastArenaDriftLogTick = CurrentTick;
                    }
                }
            }

            // Spatial grids are invalidated only when some index changed, so a pass with no
            // changes triggers no rebuild.
            if (changes > 0)
            {
                InvalidateDynamicSpatialGrids();
            }

            return changes;
        }

        /// <summary>
        /// In single-arena mode every index maps to the composite grid. In multi-arena mode an
        /// out-of-range index gives null, and so does an arena slot with no grid.
        /// </summary>
        public NavigationGrid? GetGridForArena(int arenaIndex)
        {
            if (MultiArena == null || ArenaGrids == null)
            {
                return NavigationGrid;
            }

            if (arenaIndex < 0 || arenaIndex >= ArenaGrids.Length)
            {
                return null;
            }

            return ArenaGrids[arenaIndex];
        }

        public NavigationGrid? GetGridForPosition(float worldX, float worldZ)
        {
            // Returns null whenever TryResolveArenaGrid fails, including for a valid arena that
            // has no grid.
            return TryResolveArenaGrid(worldX, worldZ, out _, out var grid)
                ? grid
                : null;
        }

        public NavigationGridSnapshot? CreateNavigationGridSnapshot()
        {
            // Null before any arena has been initialized.
            return NavigationGrid?.CreateSnapshot();
        }

        /// <summary>
        /// With consumeDirtyFlags, only grids whose dirty flag was set are emitted, and each
        /// emitted grid's version rises by one. Without it, every grid is emitted at its current
        /// version, raised to 1 if still 0, and dirty flags are left unchanged. For example, a new
        /// grid at version 0 goes out as 1 in a full snapshot, and a later consumed change sends it
        /// as 2.
        /// </summary>
        public IReadOnlyList<ArenaGridSnapshot> CreateArenaGridSnapshots(bool consumeDirtyFlags)
        {
            var snapshots = new System.Collections.Generic.List<ArenaGridSnapshot>();

            // Multi-arena mode emits one row per non-null arena grid, tagged with its arena index.
            if (MultiArena != null && ArenaGrids != null)
            {
                EnsureArenaGridVersions(ArenaGrids.Length);
                for (int i = 0; i < ArenaGrids.Length; i++)
                {
                    var grid = ArenaGrids[i];
                    if (grid == null)
                    {
                        continue;
                    }

                    if (consumeDirtyFlags)
                    {
                        if (!grid.ConsumeDirtyFlag())
                        {
                            continue;
                        }

                        ArenaGridVersions[i]++;
                    }
                    else if (ArenaGridVersions[i] <= 0)
                    {
                        ArenaGridVersions[i] = 1;
                    }

                    snapshots.Add(ArenaGridSnapshot.FromNavigationGrid(
                        i,
                        ArenaGridVersions[i],
                        grid.CreateSnapshot()));
                }

                return snapshots;
            }

            // Single-arena mode emits the composite grid as arena 0. Nothing is emitted before
            // initialization, or in consume mode when the grid has no pending change.
            if (NavigationGrid == null)
            {
                return snapshots;
            }

            if (consumeDirtyFlags && !NavigationGrid.ConsumeDirtyFlag())
            {
                return snapshots;
            }

            EnsureArenaGridVersions(1);
            if (consumeDirtyFlags)
            {
                ArenaGridVersions[0]++;
            }
            else if (ArenaGridVersions[0] <= 0)
            {
                ArenaGridVersions[0] = 1;
            }

            snapshots.Add(ArenaGridSnapshot.FromNavigationGrid(
                0,
                ArenaGridVersions[0],
                NavigationGrid.CreateSnapshot()));

            return snapshots;
        }

        public TowerState CreateTower(int ownerPlayerId, Vector3 position, int gridX = 0, int gridZ = 0)
        {
            // An unaffiliated tower uses settlement 0 and gets a freshly allocated structure id.
            return CreateTowerCore(ownerPlayerId, position, gridX, gridZ, settlementId: 0);
        }

        /// <summary>
        /// Creates a tower affiliated with the given settlement (0 = unaffiliated).
        /// The structure id is allocated by the settlement service and the owner's
        /// settler key is captured when it resolves.
        /// </summary>
        internal TowerState CreateAffiliatedTower(
            int ownerPlayerId, Vector3 position, int gridX, int gridZ, int settlementId)
        {
            return CreateTowerCore(ownerPlayerId, position, gridX, gridZ, settlementId);
        }

        internal TowerState CreateAffiliatedTower(
            int ownerPlayerId, Vector3 position, int gridX, int gridZ, int settlementId,
            long structureId)
        {
            return CreateTowerCore(
                ownerPlayerId, position, gridX, gridZ, settlementId, structureId);
        }

        private TowerState CreateTowerCore(
            int ownerPlayerId, Vector3 position, int gridX, int gridZ, int settlementId,
            long? reservedStructureId = null)
        {
            // A reserved structure id is used as given; otherwise a fresh one is allocated from
            // Settlements. The owner's settler key is stored when Settlements resolves it and is
            // null otherwise.
            long structureId = reservedStructureId ?? Settlements.AllocateStructureId();
            string? ownerSettlerKey = Settlements.TryResolveSettlerKey(ownerPlayerId, out var key) ? key : null;
            return _towerStore.CreateTower(ownerPlayerId, position, gridX, gridZ, structureId, ownerSettlerKey, settlementId);
        }

        /// <summary>
        /// Restores a tower with a known structure id and owner settler key.
        /// </summary>
        internal TowerState RestoreTower(
            int ownerPlayerId, Vector3 position, int gridX, int gridZ,
            long structureId, string? ownerSettlerKey, int settlementId)
        {
            // Unlike creation, this allocates no id and resolves no key: the structure id and
            // settler key are stored exactly as given.
            return _towerStore.RestoreTower(
                ownerPlayerId, position, gridX, gridZ, structureId, ownerSettlerKey, settlementId);
        }

        public TowerState? GetTowerIfExists(int towerId)
        {
            return _towerStore.GetTowerIfExists(towerId);
        }

        public bool RemoveTower(int towerId)
        {
            return _towerStore.RemoveTower(towerId);
        }

        public IReadOnlyList<TowerState> GetAllTowers()
        {
            return _towerStore.GetAllTowers();
        }

        /// <summary>
        /// Buffer-filling read of every tower. See
        /// <see cref="TowerStore.ReadTowers"/>.
        /// </summary>
        public void ReadTowers(System.Collections.Generic.List<TowerState> buffer)
        {
            _towerStore.ReadTowers(buffer);
        }

        /// <summary>
        /// Uses the same pattern as player snapshots, but keeps only spawned, living towers and
        /// sorts them by TowerId. Build progress and under-construction status are computed against
        /// CurrentTick, so the row reflects the tick at which the snapshot is taken.
        /// </summary>
        public IReadOnlyList<TowerSnapshot> GetTowerSnapshots()
        {
            var towers = _towerProjectionScratch;
            ReadTowers(towers);
            towers.RemoveAll(t => !t.IsSpawned || !t.IsAlive);
            towers.Sort((a, b) => a.TowerId.CompareTo(b.TowerId));
            if (towers.Count == 0)
            {
                return Array.Empty<TowerSnapshot>();
            }

            var snapshots = new TowerSnapshot[towers.Count];
            for (int i = 0; i < towers.Count; i++)
            {
                var t = towers[i];
                int lockedTargetId = t.AttackPhase.CurrentPhase == BrileTec.Simulation.Combat.AttackPhase.Idle
                    ? 0
                    : t.AttackPhase.LockedTargetId;
                CombatAnimationPreset presetId = ResolveSnapshotAttackPreset(t.AttackPhase, isTower: true, isAgent: false);

                snapshots[i] = new TowerSnapshot(
                    t.TowerId, t.OwnerPlayerId,
                    SnapshotValueSanitizer.Finite(t.Position, "tower", t.TowerId),
                    t.Targeting.TurretDirection,
                    t.Targeting.CurrentTargetId,
                    t.TeamId,
                    t.Vitals.Health, t.Vitals.MaxHealth,
                    t.Config.AttackRange, t.IsAlive,
                    t.AttackPhase.CurrentPhase,
                    t.AttackPhase.PhaseStartTick,
                    t.AttackPhase.AttackDirection.X, t.AttackPhase.AttackDirection.Z,
                    t.AttackPhase.WindupTicks, t.AttackPhase.StrikeTicks, t.AttackPhase.RecoveryTicks,
                    t.LastAttackCommitTick, lockedTargetId,
                    presetId,
                    t.BuildTemplateId,
                    t.BuildPieceKind,
                    t.Rotation,
                    t.BuildStartedTick,
                    t.BuildCompleteTick,
                    t.GetBuildProgress(CurrentTick),
                    t.IsUnderConstruction(CurrentTick),
                    t.StructureId,
                    t.SettlementId,
                    t.GateOpen);
            }

            return snapshots;
        }

        public BuildEnvironmentSnapshot GetBuildEnvironmentSnapshot(bool forceRefresh = false)
        {
            // forceRefresh is passed straight to the build cache.
            return _buildEnvironment.GetBuildEnvironmentSnapshot(forceRefresh);
        }

        internal static bool BuildEnvironmentSnapshotContentEquals(
            BuildEnvironmentSnapshot a,
            BuildEnvironmentSnapshot b)
        {
            return BuildEnvironmentCache.BuildEnvironmentSnapshotContentEquals(a, b);
        }

        public void MarkBuildEnvironmentDirty(string reason = "towerSystem")
        {
            // The reason string, towerSystem by default, is forwarded to the cache along with the
            // dirty mark.
            _buildEnvironment.MarkBuildEnvironmentDirty(reason);
        }

        public int AllocateTowerDebrisId()
        {
            return _towerStore.AllocateTowerDebrisId();
        }

        public void UpsertTowerDebris(TowerDebrisState debris)
        {
            _towerStore.UpsertTowerDebris(debris);
        }

        public bool RemoveTowerDebris(int debrisId)
        {
            return _towerStore.RemoveTowerDebris(debrisId);
        }

        public IReadOnlyList<TowerDebrisState> GetAllTowerDebrisStates()
        {
            return _towerStore.GetAllTowerDebrisStates();
        }

        public IReadOnlyList<TowerDebrisSnapshot> GetTowerDebrisSnapshots()
        {
            return _towerStore.GetTowerDebrisSnapshots();
        }

        public WorldPickupState CreateWorldPickup(int itemTemplateId, int quantity, Vector3 position, int spawnTick, float collectionRadius, bool announceOnSpawn = false, int durability = -1, WorldDropLifecycle lifecycle = default)
        {
            return _worldObjects.CreateWorldPickup(itemTemplateId, quantity, position, spawnTick, collectionRadius, announceOnSpawn, durability, lifecycle);
        }

        public bool TryCreateWorldItemDrop(in ItemInstance item, Vector3 position, int spawnTick, float collectionRadius, WorldDropLifecycle lifecycle, out WorldPickupState? pickup)
        {
            return _worldObjects.TryCreateWorldItemDrop(item, position, spawnTick, collectionRadius, lifecycle, out pickup);
        }

        internal bool RollbackWorldPickupCreation(int pickupId)
        {
            // Internal rollback of a just-created pickup, separate from RemoveWorldPickup, which
            // records a removal reason.
            return _worldObjects.RollbackWorldPickupCreation(pickupId);
        }

        public bool RemoveWorldPickup(int pickupId, WorldObjectRemovalReason reason, int contextEntityId = 0)
        {
            return _worldObjects.RemoveWorldPickup(pickupId, reason, contextEntityId);
        }

        public IReadOnlyList<WorldPickupState> GetAllWorldPickups()
        {
            return _worldObjects.GetAllWorldPickups();
        }

        public void ReadWorldPickups(System.Collections.Generic.List<WorldPickupState> buffer)
        {
            _worldObjects.ReadWorldPickups(buffer);
        }

        public void ClearWorldPickups()
        {
            _worldObjects.ClearWorldPickups();
        }

        public IReadOnlyList<WorldPickupSnapshot> GetWorldPickupSnapshots()
        {
            return _worldObjects.GetWorldPickupSnapshots();
        }

        public WorldGoldDropState CreateGoldDrop(
            Vector3 position,
            int amount,
            int spawnTick,
            int ownerPlayerId,
            int protectedUntilTick,
            int expireTick = 0,
            DropOrigin origin = DropOrigin.CreatureLoot,
            int spawnDefinitionId = 0,
            int collectibleAfterTick = 0,
            DamageImpactProfile impactProfile = default,
            float impactDirectionX = 0f,
            float impactDirectionZ = 0f,
            bool sourceIsHumanoid = true,
            byte goldPurseTier = 0)
        {
            return _worldObjects.CreateGoldDrop(position, amount, spawnTick, ownerPlayerId, protectedUntilTick, expireTick, origin, spawnDefinitionId, collectibleAfterTick, impactProfile, impactDirectionX, impactDirectionZ, sourceIsHumanoid, goldPurseTier);
        }

        public WorldGoldDropState? GetGoldDropIfExists(int goldDropId)
        {
            return _worldObjects.GetGoldDropIfExists(goldDropId);
        }

        public bool RemoveGoldDrop(int goldDropId, WorldObjectRemovalReason reason, int contextEntityId = 0)
        {
            return _worldObjects.RemoveGoldDrop(goldDropId, reason, contextEntityId);
        }

        public IReadOnlyList<WorldGoldDropState> GetAllGoldDrops()
        {
            return _worldObjects.GetAllGoldDrops();
        }

        public void ReadGoldDrops(System.Collections.Generic.List<WorldGoldDropState> buffer)
        {
            _worldObjects.ReadGoldDrops(buffer);
        }

        public void ClearGoldDrops()
        {
            _worldObjects.ClearGoldDrops();
        }

        public IReadOnlyList<GoldDropSnapshot> GetGoldDropSnapshots()
        {
            return _worldObjects.GetGoldDropSnapshots();
        }

        public WorldLootContainerState CreateLootContainer(
            Vector3 position,
            int spawnTick,
            int expireTick,
            int ownerPlayerId,
            int protectedUntilTick,
            IEnumerable<LootStack> items)
        {
            return _worldObjects.CreateLootContainer(position, spawnTick, expireTick, ownerPlayerId, protectedUntilTick, items);
        }

        public WorldLootContainerState? GetLootContainerIfExists(int containerId)
        {
            return _worldObjects.GetLootContainerIfExists(containerId);
        }

        internal bool RollbackLootContainerCreation(int containerId)
        {
            return _worldObjects.RollbackLootContainerCreation(containerId);
        }

        public bool RemoveLootContainer(int containerId, WorldObjectRemovalReason reason, int contextEntityId = 0)
        {
            return _worldObjects.RemoveLootContainer(containerId, reason, contextEntityId);
        }

        public IReadOnlyList<WorldObjectRemovalSnapshot> GetRecentWorldObjectRemovals(int currentTick)
        {
            return _worldObjects.GetRecentWorldObjectRemovals(currentTick);
        }

        public void ClearWorldObjectRemovals()
        {
            _worldObjects.ClearWorldObjectRemovals();
        }

        public IReadOnlyList<WorldLootContainerState> GetAllLootContainers()
        {
            return _worldObjects.GetAllLootContainers();
        }

        public void ClearLootContainers()
        {
            _worldObjects.ClearLootContainers();
        }

        public IReadOnlyList<LootContainerSnapshot> GetLootContainerSnapshots()
        {
            return _worldObjects.GetLootContainerSnapshots();
        }

        public AIAgentState CreateAgent(Vector3 position, AIAgentComponent agentConfig, string displayName = "Enemy")
        {
            // The default agent is placed in arena 0 with no creature template, level 1 and no
            // explicit starting health.
            return CreateAgent(position, agentConfig, displayName, arenaIndex: 0, creatureTemplateId: 0, level: 1, initialHealth: null);
        }

        public AIAgentState CreateAgent(
            Vector3 position,
            AIAgentComponent agentConfig,
            string displayName,
            int arenaIndex,
            int creatureTemplateId,
            int level,
            float? initialHealth)
        {
            return _agentStore.CreateAgent(position, agentConfig, displayName, arenaIndex, creatureTemplateId, level, initialHealth);
        }

        public AIAgentState? GetAgentIfExists(int agentId)
        {
            return _agentStore.GetAgentIfExists(agentId);
        }

        public bool RemoveAgent(int agentId)
        {
            return _agentStore.RemoveAgent(agentId);
        }

        /// <summary>
        /// Moves a live agent to another arena position without resetting
        /// vitals or determinism identity.
        /// </summary>
        public bool RelocateAgent(int agentId, int arenaIndex, float x, float z)
        {
            // Only the arena index and planar position are passed; the store does the move.
            return _agentStore.RelocateAgent(agentId, arenaIndex, x, z);
        }

        /// <summary>
        /// Cumulative creature deaths across the session.
        /// </summary>
        public long AgentDeathCount { get; private set; }

        /// <summary>Records one creature death.</summary>
        public void RegisterAgentDeath() => AgentDeathCount++;

        public IReadOnlyList<AIAgentState> GetAllAgents()
        {
            return _agentStore.GetAllAgents();
        }

        /// <summary>
        /// Buffer-filling read of every agent. See
        /// <see cref="AgentStore.ReadAgents"/>.
        /// </summary>
        public void ReadAgents(System.Collections.Generic.List<AIAgentState> buffer)
        {
            _agentStore.ReadAgents(buffer);
        }

        /// <summary>
        /// Keeps only spawned, living agents, sorted by EntityId, and returns the shared empty
        /// array when none qualify.
        /// </summary>
        public IReadOnlyList<AIAgentSnapshot> GetAgentSnapshots()
        {
            var agents = _agentProjectionScratch;
            ReadAgents(agents);
            agents.RemoveAll(a => !a.IsSpawned || !a.IsAlive);
            agents.Sort((a, b) => a.EntityId.CompareTo(b.EntityId));
            if (agents.Count == 0)
            {
                return Array.Empty<AIAgentSnapshot>();
            }

            var snapshots = new AIAgentSnapshot[agents.Count];
            for (int i = 0; i < agents.Count; i++)
            {
                var a = agents[i];
                int lockedTargetId = a.AttackPhase.CurrentPhase == BrileTec.Simulation.Combat.AttackPhase.Idle
                    ? 0
                    : a.AttackPhase.LockedTargetId;
                CombatAnimationPreset presetId = ResolveSnapshotAttackPreset(a.AttackPhase, isTower: false, isAgent: true);

                // Use the equipped weapon type; when none is equipped, fall back to
                // the weapon type of the agent's creature template.
                CombatCore.Attacks.WeaponType gait = a.EquippedWeaponType;
                if (gait == CombatCore.Attacks.WeaponType.None
                    && a.CreatureTemplateId > 0
                    && this.GameData.TryGetCreature(a.CreatureTemplateId, out var creatureDef))
                {
                    gait = creatureDef.WeaponType;
                }

                snapshots[i] = new AIAgentSnapshot(
                    a.EntityId, a.DisplayName,
                    SnapshotValueSanitizer.Finite(a.X, "agent", a.EntityId), SnapshotValueSanitizer.Finite(a.Z, "agent", a.EntityId), a.State.CurrentState,
                    a.State.FacingDirection, a.State.TargetEntityId,
                    a.TeamId,
                    a.Vitals.Health, a.Vitals.MaxHealth, a.IsAlive,
                    a.AttackPhase.CurrentPhase,
                    a.AttackPhase.PhaseStartTick,
                    a.AttackPhase.AttackDirection.X, a.AttackPhase.AttackDirection.Z,
                    a.AttackPhase.WindupTicks, a.AttackPhase.StrikeTicks, a.AttackPhase.RecoveryTicks,
                    a.LastAttackCommitTick, lockedTargetId,
                    presetId,
                    gait,
                    a.ArchetypeId,
                    a.CreatureTemplateId,
                    a.OwnerPlayerId,
                    a.IsCompanion,
                    a.Agent.BehaviorType,
                    a.PendingAbility,
                    a.GoldPurseTier,
                    a.SummonExpiryTick,
                    a.SummonLifetimeTicks);
            }

            return snapshots;
        }

        /// <summary>
        /// Builds one <see cref="EntityPoseSnapshot"/> row per spawned entity:
        /// players by facing yaw, towers by turret direction or build rotation,
        /// living agents by facing direction. NPCs emit a row with yaw 0.
        /// </summary>
        public IReadOnlyList<EntityPoseSnapshot> GetEntityPoseSnapshots()
        {
            // Each store's lock is held only while that store is read, one store at a time in the
            // order players, towers, agents, NPCs. Rows from different stores can therefore come
            // from different moments. Rows keep each store's enumeration order and are not sorted
            // by id.
            var rows = new System.Collections.Generic.List<EntityPoseSnapshot>(128);

            lock (_playerStore.Lock)
            {
                foreach (var player in _playerStore.Entities.Values)
                {
                    if (!player.IsSpawned)
                    {
                        continue;
                    }

                    // The fallback yaw comes from velocity. When that gives 0, because the player
                    // is still or moving straight along +Z, the last attack direction is used
                    // instead.
                    float yaw = ResolveYaw(
                        new Vector3(player.VelocityX, 0f, player.VelocityY),
                        0f);
                    if (MathF.Abs(yaw) < 0.0001f)
                    {
                        yaw = ResolveYaw(
                            new Vector3(player.LastAttackDirX, 0f, player.LastAttackDirY),
                            0f);
                    }

                    // FacingYaw is what gets sent, after normalizing. The direction-based yaw is
                    // used only when FacingYaw is NaN or infinite.
                    float facingYaw = NormalizeYaw(player.FacingYaw, yaw);
                    rows.Add(new EntityPoseSnapshot(
                        EntityPoseType.Player,
                        player.PlayerId,
                        facingYaw));
                }
            }

            lock (_towerStore.Lock)
            {
                foreach (var tower in _towerStore.Entities.Values)
                {
                    if (!tower.IsSpawned || !tower.IsAlive)
                    {
                        continue;
                    }

                    // Defensive towers face their turret direction. Other build pieces use
                    // Rotation in degrees, multiplied by pi/180 to get radians, so 90 gives about
                    // 1.571.
                    float poseYaw = tower.IsDefensiveTower
                        ? ResolveYaw(tower.Targeting.TurretDirection, 0f)
                        : NormalizeYaw(0.01745329251f * tower.Rotation, 0f);
                    rows.Add(new EntityPoseSnapshot(
                        EntityPoseType.Tower,
                        tower.TowerId,
                        poseYaw));
                }
            }

            lock (_agentStore.Lock)
            {
                foreach (var agent in _agentStore.Entities.Values)
                {
                    if (!agent.IsSpawned || !agent.IsAlive)
                    {
                        continue;
                    }

                    float poseYaw = ResolveYaw(agent.State.FacingDirection, 0f);
                    rows.Add(new EntityPoseSnapshot(
                        EntityPoseType.Agent,
                        agent.EntityId,
                        poseYaw));
                }
            }

            lock (_npcStore.Lock)
            {
                foreach (var npc in _npcStore.Entities.Values)
                {
                    // NPCs are not filtered by spawn state, and every NPC row reports yaw 0.
                    rows.Add(new EntityPoseSnapshot(EntityPoseType.Npc, npc.NpcId, 0f));
                }
            }

            return rows;
        }

        /// <summary>
        /// Derives a yaw (world) from a 3D direction vector: y is forced to zero
        /// so a slightly-drifting facing vector cannot perturb the yaw, and a
        /// degenerate (near-zero) input falls back to <paramref name="fallbackYaw"/>
        /// rather than producing NaN.
        /// </summary>
        private static float ResolveYaw(Vector3 direction, float fallbackYaw)
        {
            direction.Y = 0f;
            // The threshold is on squared length, so vectors shorter than 0.01 fall back.
            if (direction.LengthSquared() < 0.0001f)
            {
                return fallbackYaw;
            }

            direction = Vector3.Normalize(direction);
            // Atan2(X, Z) measures from +Z toward +X, so (0, 0, 1) gives 0 and (1, 0, 0) gives
            // pi/2.
            return MathF.Atan2(direction.X, direction.Z);
        }

        /// <summary>
        /// Wraps a finite yaw into roughly -pi..pi. 4.0 becomes 4.0 - 2pi = -2.283. -7.0 leaves a
        /// remainder of -0.717, because C# % keeps the dividend's sign, and stays there. NaN or
        /// infinity returns the fallback.
        /// </summary>
        private static float NormalizeYaw(float yaw, float fallbackYaw)
        {
            if (float.IsNaN(yaw) || float.IsInfinity(yaw))
            {
                return fallbackYaw;
            }

            float normalized = yaw % (MathF.PI * 2f);
            if (normalized > MathF.PI)
            {
                normalized -= MathF.PI * 2f;
            }
            else if (normalized < -MathF.PI)
            {
                normalized += MathF.PI * 2f;
            }

            return normalized;
        }

        /// <summary>
        /// During any attack phase the preset chosen for that attack is sent. When idle, the
        /// registry's default for the entity kind is sent instead.
        /// </summary>
        private static CombatAnimationPreset ResolveSnapshotAttackPreset(
            Combat.AttackStateComponent attackPhase,
            bool isTower,
            bool isAgent)
        {
            if (attackPhase.CurrentPhase != BrileTec.Simulation.Combat.AttackPhase.Idle)
            {
                return attackPhase.ActiveAttackPreset;
            }

            return CombatAnimationRegistry.ResolveDefaultPreset(isTower, isAgent);
        }

        /// <summary>
        /// Invalidates all spatial grids. Wall changes and arena reassignments in this class call
        /// only the dynamic variant below.
        /// </summary>
        public void InvalidateSpatialGrids()
        {
            _spatialIndex.InvalidateSpatialGrids();
        }

        public void InvalidateDynamicSpatialGrids()
        {
            _spatialIndex.InvalidateDynamicSpatialGrids();
        }

        /// <summary>
        /// Cumulative rebuild counters read directly from the spatial index.
        /// </summary>
        public (long dynamicRebuilds, long towerRebuilds) GetSpatialRebuildCounts()
        {
            return (_spatialIndex.TotalDynamicRebuilds, _spatialIndex.TotalTowerRebuilds);
        }

        public void RebuildSpatialGrids()
        {
            _spatialIndex.RebuildSpatialGrids();
        }

        /// <summary>
        /// Keeps existing versions when the length already matches and allocates a zeroed array
        /// otherwise, so a change in arena count restarts every version at 0. A count of 0 or less
        /// clears the array to null.
        /// </summary>
        private void EnsureArenaGridVersions(int count)
        {
            if (count <= 0)
            {
                ArenaGridVersions = null;
                return;
            }

            if (ArenaGridVersions == null || ArenaGridVersions.Length != count)
            {
                ArenaGridVersions = new int[count];
            }
        }

        /// <summary>
        /// Forwards to the spatial index, which fills the caller's list with (id, distance) pairs.
        /// excludePlayerId defaults to -1.
        /// </summary>
        public void QueryPlayersInRadius(
            Vector3 position,
            float radius,
            System.Collections.Generic.List<(int id, float distance)> results,
            int excludePlayerId = -1)
        {
            _spatialIndex.QueryPlayersInRadius(position, radius, results, excludePlayerId);
        }

        public void QueryAgentsInRadius(
            Vector3 position,
            float radius,
            System.Collections.Generic.List<(int id, float distance)> results,
            int excludeAgentId = -1)
        {
            _spatialIndex.QueryAgentsInRadius(position, radius, results, excludeAgentId);
        }

        public void QueryTowersInRadius(
            Vector3 position,
            float radius,
            System.Collections.Generic.List<(int id, float distance)> results)
        {
            _spatialIndex.QueryTowersInRadius(position, radius, results);
        }

        /// <summary>
        /// Returns the (id, distance) pair that the spatial index finds within maxRange of the
        /// position.
        /// </summary>
        public (int id, float distance) FindNearestPlayer(Vector3 position, float maxRange, int excludePlayerId = -1)
        {
            return _spatialIndex.FindNearestPlayer(position, maxRange, excludePlayerId);
        }

        public (int id, float distance) FindNearestAgent(Vector3 position, float maxRange, int excludeAgentId = -1)
        {
            return _spatialIndex.FindNearestAgent(position, maxRange, excludeAgentId);
        }

        public (int queries, int totalResults, int maxResults) GetSpatialGridStats()
        {
            return _spatialIndex.GetSpatialGridStats();
        }
}
