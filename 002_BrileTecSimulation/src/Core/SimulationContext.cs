/*
 * Holds the authoritative world state for one simulation host. It owns the per-type entity stores,
 * the spatial index, the arena layouts and navigation grids, and services for parties, diplomacy,
 * settlements and trade. Most entity members are thin wrappers over the stores. The snapshot
 * projections read a store into a scratch list, filter it, sort it by id and build fresh arrays.
 * Arena setup, chapter barriers and object damage build candidate layouts and grids, run them
 * through the transport serializers, and only then publish them. Portable combat actors are
 * admitted in two tick-bound phases: a reservation, then an import, each settled by
 * CompletePortableCombatImports.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CombatCore.Animation;
using CombatCore.Determinism;
using CombatCore.Skills;
using BrileTec.Shared.Combat;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Items;
using BrileTec.Shared.Navigation;
using BrileTec.Shared.Networking;
using BrileTec.Shared.Transfers;
using BrileTec.Shared.UI;
using BrileTec.Shared.WorldObjects;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Core.Stores;
using BrileTec.Simulation.Diplomacy;
using BrileTec.Simulation.Input;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Npcs;
using BrileTec.Simulation.Placement;
using BrileTec.Simulation.Settlement;
using BrileTec.Simulation.Social;
using BrileTec.Simulation.Snapshot;
using BrileTec.Simulation.Spawning;
using BrileTec.Simulation.Systems;
using BrileTec.Simulation.Testing;
using BrileTec.Simulation.Trade;
using BrileTec.Simulation.WorldLab;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Core
{
    /// <summary>
    /// Central simulation state container.
    /// Owns all component stores and provides entity lifecycle management.
    /// This is the SINGLE SOURCE OF TRUTH for game state.
    /// </summary>
    public partial class SimulationContext
    {
        // Component stores
        private readonly PlayerStore _playerStore;
        /// <summary>
        /// Built without a reference back to this context, unlike the player, agent and tower
        /// stores. GetEntityPoseSnapshots and RemoveLastCartInteractionProp take its Lock directly.
        /// </summary>
        private readonly NpcStore _npcStore;
        /// <summary>
        /// Holds the AI agents. It also allocates the identities that AllocateWildlifeIdentity
        /// hands out. GetAllAgents, ReadAgents and the snapshot and pose projections all read from
        /// it.
        /// </summary>
        private readonly AgentStore _agentStore;
        /// <summary>
        /// Holds towers and tower debris. The build environment cache and the spatial index are
        /// both constructed over this same instance, so it must exist before either of them.
        /// </summary>
        private readonly TowerStore _towerStore;
        /// <summary>
        /// ResetArenaSession, AdmitArena and InitializeMultiArena reset this cache for a
        /// regenerated arena. SetChapterBarrier and MarkBuildEnvironmentDirty mark it dirty so the
        /// next refresh rebuilds it.
        /// </summary>
        private readonly BuildEnvironmentCache _buildEnvironment;
        /// <summary>
        /// Owns pickups, gold drops, loot containers and the recent-removal list. Every pickup,
        /// drop and container member below delegates here without adding logic of its own.
        /// </summary>
        private readonly WorldObjectStores _worldObjects;
        /// <summary>
        /// Indexes players, agents and towers only; NPCs and birds are not in it. Code that moves
        /// many entities at once, such as arena reconciliation and chapter barriers, calls
        /// InvalidateDynamicSpatialGrids afterwards so queries see the new positions.
        /// </summary>
        private readonly SpatialGridIndex _spatialIndex;
        /// <summary>
        /// Stays null until SetRespawnSystem is called. While it is null, GetPlayerSnapshots
        /// reports zero respawn time for dead players.
        /// </summary>
        private RespawnSystem? _respawnSystem;

        // Default root seed for standalone/test contexts.
        public const ulong DefaultSeed = 0xA5A5_A5A5_A5A5_A5A5UL;

        // Gold-purse party color — 15 palette slots. Slot 0 is reserved to mean
        // "no party affinity"; real parties get slots 1..15 by hashing PartyId.
        private const int PartyColorSlotCount = 15;

        // Fortified world-object removal retention is tied to simulation ticks,
        // not wall time, so snapshot/restart timing cannot change the object that
        // is retained or the tick at which it is purged.
        public const int WorldObjectRemovalRetentionTicks = 30;

        /// <summary>
        /// When set, TryGetCombatEntity and both position lookups check birds before any entity
        /// store. ResetArenaSession resets it first.
        /// </summary>
        public BirdWildlifeSystem? Birds { get; internal set; }

        /// <summary>
        /// Tick-owned authoritative identity for transient arena wildlife.
        /// It is used only through <see cref="AgentStore"/> to prove a candidate
        /// entity is absent before a continuous-world restore mutates live state.
        /// </summary>
        internal int AllocateWildlifeIdentity()
            => _agentStore.AllocateIdentity();

        /// <summary>Manifest/content identity represented by live combat rules.</summary>
        public string? CombatContentHash { get; private set; }

        /// <summary>Monotonic revision of successfully applied accepted rules.</summary>
        public long CombatRuleRevision { get; private set; }

        /// <summary>
        /// Monotonic replacement identity for live combat entities.  Stable
        /// actor ids may be reused by a later failed-content apply, so retained
        /// in-flight orders bind receipt to the allocation/epoch, not the id.
        /// </summary>
        public int CombatSceneEpoch { get; private set; }
        /// <summary>
        /// The checked addition throws OverflowException at int.MaxValue instead of wrapping around
        /// to an epoch that was already used.
        /// </summary>
        internal void AdvanceCombatSceneEpoch() => CombatSceneEpoch = checked(CombatSceneEpoch + 1);

        /// <summary>Published only after the live apply completed atomically.</summary>
        public void RecordCombatContentApplied(string contentHash)
        {
            // The hash is assigned first and the revision is then advanced with a checked
            // addition. At long.MaxValue that addition throws after the hash has already changed.
            CombatContentHash = contentHash;
            CombatRuleRevision = checked(CombatRuleRevision + 1);
        }

        // Input router (deterministic command queue)
        public InputRouter<ICommand> InputRouter { get; }
        /// <summary>
        /// Created in the constructor with region and shard id zero and the seed passed to the
        /// constructor. AuthoritativeRng is built over it, so the same seed gives the same random
        /// stream.
        /// </summary>
        public RegionSimulationContext RegionContext { get; }
        public IAuthoritativeRng AuthoritativeRng { get; }

        // Event bus for decoupled system communication
        public EventBus EventBus { get; }

        // Arena layout (generated during server setup, used for wall collision)
        public ArenaLayout? ArenaLayout { get; private set; }

        // Multi-arena system: sub-arenas connected by teleporters
        public MultiArenaLayout? MultiArena { get; private set; }
        /// <summary>
        /// Until this is called, respawn countdowns in player snapshots read as zero.
        /// </summary>
        public void SetRespawnSystem(RespawnSystem respawnSystem)
            => _respawnSystem = respawnSystem;

        // Navigation grid (converted from WallMap during server init)
        public NavigationGrid? NavigationGrid { get; private set; }
        // Per-arena navigation grids (only populated when MultiArena is set)
        public NavigationGrid[]? ArenaGrids { get; private set; }
        /// <summary>
        /// Snapshot version counters, one per entry of ArenaGrids in multi-arena mode, or a single
        /// slot for the composite grid otherwise. EnsureArenaGridVersions resizes it, the reset and
        /// initialization paths zero it, and CreateArenaGridSnapshots raises it.
        /// </summary>
        public int[]? ArenaGridVersions { get; private set; }

        // Current tick (updated by tick scheduler)
        public int ChapterMechanisms { get; set; }
        /// <summary>
        /// The EventBus reads this through the lambda given in the constructor, so events are
        /// stamped with the value current at dispatch rather than a value copied at construction.
        /// </summary>
        public int CurrentTick { get; set; }

        /// <summary>
        /// Tick-wide combat stat cache. Populated once per tick from AI configs,
        /// invalidated via dirty flags when modifiers change. Zero allocs on hot path.
        /// </summary>
        public AiCombatStats AiCombatStats { get; } = new();

        // Rate-limiter for the per-tick entity-arena drift reconciler.
        private int _lastArenaDriftLogTick = -1000;

        /// <summary>
        /// Initialized before the constructor body runs, which is why the constructor can pass it
        /// to the EventBus.
        /// </summary>
        internal EventDispatchPolicy EventDispatchPolicy { get; } = EventDispatchPolicy.Default;

        // Wave participation registry — populated by agent lifecycle system
        // when a killer is attributed; consumed by the wave-completion reward
        // path to award armor / consumable. Cleared after each wave resolves.
        public WaveParticipationRegistry WaveParticipation { get; } = new();

        // Faction capacity influence; biases next wave's difficulty.
        public CapacitySignal CapacitySignal { get; } = new();
        /// <summary>
        /// ResetArenaSession clears it along with the other per-session registries.
        /// </summary>
        public DiplomacyMatrix Diplomacy { get; } = new();

        /// <summary>
        /// Authoritative active memberships that were recorded from an
        /// offline/disconnected settler presence. Recording alone creates no
        /// goodwill or behavior; transient party presence deliberately cannot
        /// enter this store, and an active botanist attraction must separately
        /// prove the same relationship is explicitly recorded.
        /// </summary>
        public RecordedClanMembership RecordedClans { get; } = new();

        /// <summary>
        /// Anonymous tick-bound goodwill anchors created only by authoritative
        /// party departures. No party id, player id, or character name is stored.
        /// </summary>
        public DepartureTruceRegistry DepartureTruces { get; } = new();

        /// <summary>
        /// CanAcceptPartyMember, CanAcceptClanMember and HasCurrentPlayerAttackBetween consult it.
        /// RemovePlayer forgets the removed PlayerState instance in it, and ResetArenaSession
        /// clears it.
        /// </summary>
        internal PendingHostileIncidentRegistry PendingHostileIncidents { get; } = new();

        /// <summary>
        /// Allocates tower structure ids and maps player ids to settler keys. ResetArenaSession
        /// clears only its session invitations and reads its counters for the structure-id
        /// watermark.
        /// </summary>
        public SettlementService Settlements { get; } = new();

        public WorldEnvironmentState WorldEnvironment { get; } = new();

        /// <summary>Canonical person-to-person trade authority for the hosted world.</summary>
        public TradeStore Trades { get; } = new();

        // Reusable scratch list for read-projection reconcile passes. Allocated
        // lazily, grows to high-water mark, and is Clear()'d + refilled each use.
        private readonly List<PlayerState> _arenaReconcilePlayerScratch = new();
        /// <summary>
        /// Reused by ReconcileEntityArenaIndices so a pass over the agents does not allocate a new
        /// list.
        /// </summary>
        private readonly List<AIAgentState> _arenaReconcileAgentScratch = new();

        // Projection scratch — filled from the per-type store, then
        // filtered/sorted/projected into fresh snapshot arrays.
        private readonly List<PlayerState> _playerProjectionScratch = new();
        /// <summary>
        /// GetTowerSnapshots refills this list on each call. It returns a newly allocated array, so
        /// the scratch list itself is never handed to callers.
        /// </summary>
        private readonly List<TowerState> _towerProjectionScratch = new();
        /// <summary>
        /// GetAgentSnapshots refills this list and projects it into a new array, following the same
        /// pattern as the tower scratch.
        /// </summary>
        private readonly List<AIAgentState> _agentProjectionScratch = new();

        // Portable admissions become canonical only inside the host's next
        // deterministic tick turn. Envelopes carry their intent/binding until
        // the authoritative command applies, then these closures retain only the
        // permit, viewer TCS, and fully decoded work awaiting finite cleanup.
        private readonly Dictionary<Guid, PortableImport> _portableImports = new();
        /// <summary>
        /// Records every import id that reached the pending stage. Nothing here removes entries, so
        /// within one context a given import id can be admitted only once, even after it fails.
        /// </summary>
        private readonly HashSet<Guid> _usedPortableImports = new();
        /// <summary>
        /// Keyed by reservation id, which must equal the binding's ImportId. Entries are retired
        /// rather than deleted, so a repeated reservation id still finds its earlier entry and is
        /// either deduplicated or refused.
        /// </summary>
        private readonly Dictionary<Guid, PortableReservation> _portableReservations = new();

        /// <summary>Exact sealed binary object baseline; empty when no scene was sealed.</summary>
        public IReadOnlyList<ResolvedObjectPlacement> WorldObjectBaseline { get; private set; }
            = Array.Empty<ResolvedObjectPlacement>();

        /// <summary>
        /// Uses DefaultSeed, so two default contexts draw the same authoritative random stream.
        /// </summary>
        public SimulationContext()
            : this(DefaultSeed)
        {
        }

        /// <summary>
        /// Passes null templates, which the main constructor replaces with the shared item template
        /// database.
        /// </summary>
        public SimulationContext(ulong seed)
            : this(seed, itemTemplates: null)
        {
        }

        /// <summary>
        /// The order matters. The stores come first because the build cache and the spatial index
        /// take them as arguments. RegionContext precedes AuthoritativeRng, which is built from it.
        /// PartyService receives two callbacks into this context.
        /// </summary>
        public SimulationContext(ulong seed, IItemTemplateProvider itemTemplates)
        {
            // The player store receives this context, as do the agent, tower and world-object
            // stores created after it.
            _playerStore = new PlayerStore(this);
            _npcStore = new NpcStore();
            _agentStore = new AgentStore(this);
            _towerStore = new TowerStore(this);
            // Built over the tower store instance created on the line above, so the two always
            // refer to the same tower set.
            _buildEnvironment = new BuildEnvironmentCache(this, _towerStore);
            _worldObjects = new WorldObjectStores(this);

            // Initialize spatial index for O(1) neighbor queries (FIXES N² bottleneck)
            _spatialIndex = new SpatialGridIndex(_playerStore, _agentStore, _towerStore);

            InputRouter = new InputRouter<ICommand>();
            // The tick is captured as a delegate, so the bus reads CurrentTick each time it needs
            // it instead of the zero present at construction.
            EventBus = new EventBus(EventDispatchPolicy, () => CurrentTick);
            RegionContext = new RegionSimulationContext(new SimulationRegionId(0), new SimulationShardId(0), 1, 0, 180000, seed);
            // Authoritative random values derive from the region context and therefore from the
            // constructor seed.
            AuthoritativeRng = new AuthoritativeRngService(RegionContext);
            // Party departures are fed to RecordPartyDeparture, and joins are gated by
            // CanAcceptPartyMember. Both run against this context's state.
            PartyService = new PartyService(
                RecordPartyDeparture,
                CanAcceptPartyMember);
            GameData = GameDataCatalog.Shared;
            // Every context calls EnsureDefaults on the same shared catalog instance.
            GameData.EnsureDefaults();
            // A null provider falls back to the shared template database. Tests can inject their
            // own templates through this parameter.
            ItemTemplates = itemTemplates ?? ItemTemplateDatabase.Shared;
        }

        public PartyService PartyService { get; }

        /// <summary>
        /// Records a truce only when both players resolve to settler keys and are not recorded
        /// clanmates. For example, if player 5 maps to key "a", player 9 maps to "b", and the two
        /// are not clanmates, Record("a", "b", tick) runs. If either id lacks a key, nothing is
        /// recorded.
        /// </summary>
        private void RecordPartyDeparture(int playerA, int playerB, int currentTick)
        {
            if (Settlements.TryResolveSettlerKey(playerA, out var keyA)
                && Settlements.TryResolveSettlerKey(playerB, out var keyB)
                && !RecordedClans.AreClanmates(keyA, keyB))
            {
                // Only settler keys and the tick are passed, consistent with the registry keeping
                // no party or player ids.
                DepartureTruces.Record(keyA, keyB, currentTick);
            }
        }

        /// <summary>
        /// Refuses when either player is missing, when either has provoked the other inside the
        /// provocation window, or when a hostile incident between them is still pending. Both
        /// directions are checked because ProvokedBy is kept per victim.
        /// </summary>
        private bool CanAcceptPartyMember(int acceptingPlayerId, int memberPlayerId, int currentTick)
        {
            var accepting = GetPlayerIfExists(acceptingPlayerId);
            var member = GetPlayerIfExists(memberPlayerId);
            return accepting != null && member != null
                && !IsCurrentOpponent(accepting, member, currentTick)
                && !IsCurrentOpponent(member, accepting, currentTick)
                && !PendingHostileIncidents.HasBetween(this, accepting, member);
        }

        /// <summary>
        /// True only when the victim's ProvokedBy holds the opponent and the recorded tick is not
        /// in the future and lies within the window. For example, with a recorded tick of 100 and a
        /// window of W, ticks 100 through 100+W count and tick 99 does not.
        /// </summary>
        private static bool IsCurrentOpponent(PlayerState victim, PlayerState opponent, int currentTick)
            => victim.ProvokedBy.TryGetValue(opponent.PlayerId, out var tick)
                && currentTick >= tick
                && currentTick - tick <= DiplomacyTuning.ProvocationWindowTicks;

        /// <summary>
        /// Counts both a pending incident and a recent one. Party acceptance consults only the
        /// pending check.
        /// </summary>
        internal bool HasCurrentPlayerAttackBetween(PlayerState first, PlayerState second)
            => PendingHostileIncidents.HasBetween(this, first, second)
                || PendingHostileIncidents.HasRecentBetween(this, first, second);

        /// <summary>
        /// Returns true when the patient is a settler, either a player or the resolved owner of a
        /// minion, and some other player who is a hard friend of the caster is in a current attack
        /// with that settler. Stale or self targets yield false.
        /// </summary>
        internal bool BlocksAutomaticPlayerSupport(PlayerState caster, ICombatEntity patient)
        {
            // A non-player patient counts only when it is an agent whose minion owner resolves.
            // Anything else leaves the settler null and produces false.
            var settler = (patient as PlayerState)
                ?? (patient is AIAgentState agent && DiplomacyResolver.TryResolveMinionOwner(this, agent, out var owner)
                    ? owner
                    : null);
            // The ReferenceEquals checks against the store reject detached PlayerState instances
            // whose ids no longer map to the same live object.
            if (settler == null || ReferenceEquals(caster, settler)
                || GetPlayerIfExists(caster.PlayerId) != caster
                || GetPlayerIfExists(settler.PlayerId) != settler)
            {
                return false;
            }

            // This is a linear scan over every player, so its cost grows with the player count on
            // each call.
            foreach (var hard in GetAllPlayers())
            {
                if (!ReferenceEquals(hard, settler)
                    && HardFriendRules.ArePlayers(this, caster.PlayerId, hard.PlayerId)
                    && HasCurrentPlayerAttackBetween(settler, hard))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Successorship requires no declared or dynamic opponent inside the current roster.</summary>
        public bool CanAcceptClanMember(string inviteeKey, IReadOnlyList<string> memberKeys)
        {
            // The invitee must have a non-blank key that resolves to a live player. A null member
            // list, or an invitee who cannot be resolved, is refused outright.
            if (string.IsNullOrWhiteSpace(inviteeKey) || memberKeys == null
                || !Settlements.TryResolveLivePlayer(inviteeKey, out var inviteeId)
                || GetPlayerIfExists(inviteeId) is not { } invitee)
            {
                return false;
            }

            // Members are checked one by one, and the first hostile pair refuses. An empty member
            // list accepts.
            foreach (var memberKey in memberKeys)
            {
                // Ordinal key comparison. The invitee's own key in the list, and members who are
                // not currently live, are skipped rather than refused.
                if (string.Equals(inviteeKey, memberKey, StringComparison.Ordinal)
                    || !Settlements.TryResolveLivePlayer(memberKey, out var memberId)
                    || GetPlayerIfExists(memberId) is not { } member)
                {
                    continue;
                }

                // Uses this context's CurrentTick, not a caller-supplied tick, unlike
                // CanAcceptPartyMember.
                if (IsCurrentOpponent(invitee, member, CurrentTick)
                    || IsCurrentOpponent(member, invitee, CurrentTick)
                    || PendingHostileIncidents.HasBetween(this, invitee, member))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Authoritative Lasoli shop and consumable payload resolver.</summary>
        public GameDataCatalog GameData { get; }
        /// <summary>
        /// Exposed internally so placement and tower code can reach the same cache that the reset
        /// and refresh members manage.
        /// </summary>
        internal BuildEnvironmentCache BuildEnvironment => _buildEnvironment;
        public IItemTemplateProvider ItemTemplates { get; }

        /// <summary>
        /// Convert network 2D coordinates (from client) to Stride 3D Vector3.
        /// IMPORTANT: Network uses 2D (x, y) but engine now uses 3D.
        /// Vector3.X = Network's X position (horizontal)
        /// Vector3.Z = Network's Y position (horizontal, forward/back)
        /// Vector3.Y = Height (vertical, auto-adjusted by mouse orbit on client, not synchronized)
        /// </summary>
        public static Vector3 ConvertToStridePosition(float networkX, float networkY)
        {
            // Network (x, y) -> Stride (x, 0, y)
            // Y coordinate maps to Z axis (horizontal), Y height is auto-adjusted on client side
            return new Vector3(networkX, 0, networkY);
        }

        /// <summary>
        /// Convert Stride 3D Vector3 back to network 2D coordinates.
        /// Returns (x, z) as (x, y) for network transmission.
        /// </summary>
        public static (float x, float y) ConvertToNetworkPosition(Vector3 stridePosition)
        {
            // Drops the height. For example, a Stride position (3, 5, 7) becomes network (3, 7),
            // and converting that back yields (3, 0, 7).
            return (stridePosition.X, stridePosition.Z);
        }

        /// <summary>
        /// Reset only the map/world session for the next co-op match.
        /// The server owns a stable SimulationContext for its whole process
        /// lifetime.
        /// </summary>
        public void ResetArenaSession()
        {
            // Birds are reset before the player store. The structure-id watermark is captured
            // before the world stores are cleared, so structures allocated later in this session
            // compare above it.
            Birds?.Reset();
            _playerStore.Reset();
            // Takes the first counter that CaptureCounters returns. Durable records whose
            // structure id exceeds this value are newer than the reset.
            ArenaResetStructureIdWatermark = Settlements.CaptureCounters().Item1;

            // World state is map-session state, not player/server session state.
            _towerStore.ResetTowers();
            _towerStore.ResetDebris();
            _worldObjects.ClearWorldPickups();
            _worldObjects.ClearGoldDrops();
            _worldObjects.ClearLootContainers();
            _worldObjects.ClearWorldObjectRemovals();
            // The agent store reset follows the world-object clears. Agents and their drops are
            // therefore both gone before the queues are cleared.
            _agentStore.Reset();

            // Drops every command queued for the old session, so nothing from the previous map
            // applies on the next tick.
            InputRouter.Clear();
            EventBus.ClearPending();
            // The party service gets the current tick so any departures it records during the
            // clear carry a real tick.
            PartyService.ClearSessionState(CurrentTick);
            PendingHostileIncidents.Clear();
            WaveParticipation.Clear();
            Trades.ClearActiveSessions();
            Settlements.ClearSessionInvitations();
            Diplomacy.Clear();
            // Marks the build cache for a regenerated arena. Build validity is recomputed against
            // the fresh grid.
            _buildEnvironment.ResetForArenaRegen();

            // Runs only when both a layout and a grid exist. A context that was never initialized
            // keeps no grid and no versions.
            if (ArenaLayout != null && NavigationGrid != null)
            {
                // Rebuild the navigation grid from its recorded geometry/cell size
                var wallThickness = NavigationGrid.WallCellPadding;
                // Cell size and wall padding come from the grid being replaced, so the rebuilt
                // grid has the same resolution. Dynamic cells from the old grid are not carried
                // over.
                var cellSize = NavigationGrid.CellSize;
                NavigationGrid = new NavigationGrid(cellSize, ArenaLayout, wallThickness);

                // Also rebuild per-arena grids for multi-arena mode
                if (MultiArena != null && ArenaGrids != null)
                {
                    // Multi-arena mode uses ten slots. Only slots with an existing arena get a new
                    // grid and a zero version.
                    EnsureArenaGridVersions(10);
                    for (int i = 0; i < 10; i++)
                    {
                        var arenaLayout = MultiArena.Arenas[i];
                        if (arenaLayout != null)
                        {
                            // As in InitializeMultiArena, each per-arena grid uses the arena
                            // center as its origin and receives the route catalog for that arena
                            // index.
                            ArenaGrids[i] = new NavigationGrid(cellSize, arenaLayout, wallThickness, MultiArena.ArenaCenters[i]);
                            ArenaGrids[i].SetRouteCatalog(
                                GameData,
                                i,
                                MultiArena.ArenaCenters[i].X,
                                MultiArena.ArenaCenters[i].Z);
                            ArenaGridVersions![i] = 0;
                        }
                    }
                }
                else
                {
                    // Single-arena mode keeps one version slot for the composite grid.
                    EnsureArenaGridVersions(1);
                    ArenaGridVersions![0] = 0;
                }
            }

            SimLogger.Info($"Arena session reset complete at monotonic tick {CurrentTick}");
        }

        /// <summary>
        /// Per-session allocation watermark. Durable settlement records whose
        /// structure id is greater than this value were installed after the
        /// host started, and must not survive an operator arena regeneration.
        /// </summary>
        internal long ArenaResetStructureIdWatermark { get; private set; }
        /// <summary>Compatibility entry point.</summary>
        public void Reset()
        {
            // Same effect as ResetArenaSession.
            ResetArenaSession();
        }

        // ========== Player Entity Management ==========
        public PlayerState GetOrCreatePlayer(int playerId)
        {
            // Creates the player when the id is absent, so any id passed here ends up in the
            // store.
            return _playerStore.GetOrCreatePlayer(playerId);
        }

        public PlayerState? GetPlayerIfExists(int playerId)
        {
            return _playerStore.GetPlayerIfExists(playerId);
        }

        /// <summary>
        /// Lookup order: id 0 fails, then birds, then tower-encoded ids, then players, agents and
        /// raw tower ids. An id that decodes as a tower resolves only to a tower. On a miss it
        /// returns false without trying players or agents.
        /// </summary>
        public bool TryGetCombatEntity(int entityId, out ICombatEntity entity)
        {
            entity = null!;
            if (entityId == 0) return false;
            var bird = Birds?.Find(entityId);
            if (bird != null)
            {
                entity = bird;
                return true;
            }

            // Encoded tower ids are decoded to the store id before the lookup, so they never
            // collide with a player or agent of the same raw value.
            if (SimulationEntityId.TryDecodeTower(entityId, out var towerId))
            {
                var lineTower = GetTowerIfExists(towerId);
                if (lineTower != null)
                {
                    entity = lineTower;
                    return true;
                }
                return false;
            }

            // Players are tried before agents, so a player shadows an agent that shares the same
            // id.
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

            // Raw tower ids are tried last, after players and agents.
            var tower = GetTowerIfExists(entityId);
            if (tower != null)
            {
                entity = tower;
                return true;
            }

            return false;
        }

        // ========== Entity Lookup & Position ==========

        /// <summary>
        /// Unified lookup: returns the IPositionedEntity for a given entity ID.
        /// Checks players first, then agents, then towers. Returns null if not found.
        /// </summary>
        public IPositionedEntity? GetEntityById(int entityId)
        {
            // Id 0 is never an entity. Unlike TryGetCombatEntity, this lookup does not consult
            // birds.
            if (entityId == 0) return null;

            if (SimulationEntityId.TryDecodeTower(entityId, out var towerId))
                return GetTowerIfExists(towerId);

            // The precedence is player, then agent, then tower. The casts let the null-coalescing
            // chain mix the three entity types.
            return GetPlayerIfExists(entityId) as IPositionedEntity
                ?? GetAgentIfExists(entityId) as IPositionedEntity
                ?? GetTowerIfExists(entityId);
        }

        /// <summary>
        /// Get the collision radius for any entity by its ID.
        /// </summary>
        public float GetEntityRadius(int entityId)
        {
            // Unknown ids report a radius of zero rather than failing.
            return GetEntityById(entityId)?.Radius ?? 0f;
        }

        /// <summary>
        /// Get the position of any entity (player or agent) by its ID.
        /// </summary>
        public bool TryGetEntityPosition(int entityId, out Vector3 position, int callerArenaIndex = -1)
        {
            // A bird in another arena does not end the lookup. The id then falls through to the
            // store lookup, which usually misses and returns false.
            position = Vector3.Zero;
            var bird = Birds?.Find(entityId);
            if (bird != null)
            {
                if (callerArenaIndex < 0 || bird.ArenaIndex == callerArenaIndex)
                {
                    position = bird.Position;
                    return true;
                }
            }

            var entity = GetEntityById(entityId);
            if (entity == null) return false;

            // A negative callerArenaIndex disables the arena filter. Any other value must match
            // the entity's ArenaIndex.
            if (callerArenaIndex >= 0 && entity.ArenaIndex != callerArenaIndex)
                return false;

            // Height is flattened to zero, and WorldZ supplies the horizontal depth axis.
            position = new Vector3(entity.X, 0f, entity.WorldZ);
            return true;
        }

        /// <summary>
        /// Same as TryGetEntityPosition but rejects dead entities. A dead bird falls through to the
        /// store lookup instead of failing immediately.
        /// </summary>
        public bool TryGetLiveEntityPosition(int entityId, out Vector3 position, int callerArenaIndex = -1)
        {
            position = Vector3.Zero;
            var bird = Birds?.Find(entityId);
            if (bird?.IsAlive == true && (callerArenaIndex < 0 || bird.ArenaIndex == callerArenaIndex))
            {
                position = bird.Position;
                return true;
            }

            var entity = GetEntityById(entityId);
            if (entity == null || !entity.IsAlive
                || callerArenaIndex >= 0 && entity.ArenaIndex != callerArenaIndex)
            {
                return false;
            }
            position = new Vector3(entity.X, 0f, entity.WorldZ);
            return true;
        }

        /// <summary>
        /// Remove a player from the simulation.
        /// </summary>
        public bool RemovePlayer(int playerId)
        {
            // The instance is captured before removal so PendingHostileIncidents can forget
            // exactly that object after it leaves the store.
            var player = GetPlayerIfExists(playerId);
            bool removed = _playerStore.RemovePlayer(playerId);
            if (removed)
            {
                if (player != null)
                {
                    PendingHostileIncidents.Forget(player);
                }
                // Party cleanup and helper removal run only when the store actually removed the
                // player. A second call for the same id therefore changes nothing.
                PartyService.OnPlayerDisconnected(playerId, CurrentTick);
                // Clean up expedition helpers owned by this player
                var helpersToRemove = GetAllAgents()
                    .Where(a => (a.IsExpeditionHelper || a.IsSummonedUnit || a.IsCompanion) && a.OwnerPlayerId == playerId)
                    .ToList();
                foreach (var helper in helpersToRemove)
                {
                    RemoveAgent(helper.EntityId);
                }
            }
            return removed;
        }

        /// <summary>
        /// Get all players (uses cached list for efficiency).
        /// </summary>
        public IReadOnlyList<PlayerState> GetAllPlayers()
        {
            // Returns the store's cached list. Systems that need a private, allocation-free copy
            // use ReadPlayers instead.
            return _playerStore.GetAllPlayers();
        }

        /// <summary>
        /// Write all players into the given list (clears first, no allocation).
        /// Use this from simulation-thread systems to avoid contention with AI threads.
        /// </summary>
        public void ReadPlayers(List<PlayerState> buffer)
        {
            _playerStore.ReadPlayers(buffer);
        }

        // ========== NPC Entity Management ==========
        // Disjoint from PlayerState.
        public NpcState? GetNpcIfExists(int npcId)
        {
            return _npcStore.GetNpcIfExists(npcId);
        }

        /// <summary>
        /// Inserts the NPC or replaces an existing entry, according to the method name and the
        /// store it delegates to.
        /// </summary>
        public void UpsertNpc(NpcState npc)
        {
            _npcStore.UpsertNpc(npc);
        }

        public IReadOnlyList<NpcState> GetAllNpcs()
        {
            return _npcStore.GetAllNpcs();
        }

        /// <summary>Write all NPCs into the given list (clears first, no allocation).</summary>
        public void ReadNpcs(List<NpcState> buffer)
        {
            _npcStore.ReadNpcs(buffer);
        }

        /// <summary>Remove all NPCs (used on world teardown / deterministic replay reset).</summary>
        public void ClearNpcs()
        {
            // ResetArenaSession does not call this, so NPCs survive an arena reset unless a caller
            // clears them here.
            _npcStore.ClearNpcs();
        }

        /// <summary>
        /// Build NPC snapshots for network replication. Thin wrapper over
        /// <see cref="NpcStore.GetNpcSnapshots"/>; kept here so callers that
        /// already hold a SimulationContext don't need to reach into _npcStore.
        /// </summary>
        public IReadOnlyList<NpcSnapshot> GetNpcSnapshots()
        {
            return _npcStore.GetNpcSnapshots();
        }

        /// <summary>
        /// Build player snapshots for network replication.
        /// This is a read-time projection from authoritative player state.
        /// </summary>
        public IReadOnlyList<PlayerSnapshot> GetPlayerSnapshots(PlayerDangerTracker? dangerTracker = null)
        {
            // Unspawned players are dropped, but dead spawned players are kept, unlike the tower
            // and agent projections. Sorting by PlayerId gives every snapshot the same
            // deterministic order.
            var entities = _playerProjectionScratch;
            ReadPlayers(entities);
            entities.RemoveAll(p => !p.IsSpawned);
            entities.Sort((a, b) => a.PlayerId.CompareTo(b.PlayerId));

            // The shared empty array avoids allocating when nobody is spawned.
            if (entities.Count == 0)
                return Array.Empty<PlayerSnapshot>();

            var results = new PlayerSnapshot[entities.Count];
            for (int i = 0; i < entities.Count; i++)
            {
                var p = entities[i];
                // Stays zero for living players and when no respawn system is set.
                int timeUntilRespawn = 0;
                if (!p.IsAlive && _respawnSystem != null)
                {
                    // Converts remaining seconds to whole ticks, rounding up. For example, 2.3 s
                    // at 20 ticks per second is 46 ticks, and 2.31 s becomes 46.2, which rounds up
                    // to 47.
                    timeUntilRespawn = (int)MathF.Ceiling(
                        _respawnSystem.GetRespawnTimeRemaining(p.PlayerId) * _respawnSystem.TicksPerSecond);
                }

                // The locked target is reported only outside the Steady phase. An idle attacker
                // always shows target 0.
                int lockedTargetId = p.AttackPhase.CurrentPhase == AttackPhase.Steady
                    ? 0
                    : p.AttackPhase.LockedTargetId;

                // Steady attackers project their default preset, and all other phases project the
                // active attack preset.
                var animationPreset = ResolveSnapshotAttackPreset(p.AttackPhase, isTower: false);
                // Zero when the player has no valid party. Otherwise the slot is 1 to 15 from the
                // party id hash.
                byte partyColorSlot = ResolvePartyColorSlot(p.PlayerId);
                // X and Y pass through the finite sanitizer tagged with the player id. The
                // remaining fields are copied as they are, apart from the resolved equipment ids
                // and danger flags. The damage source is cleared while the player is alive.
                results[i] = new PlayerSnapshot(
                    p.PlayerId,
                    p.DisplayName,
                    SnapshotValueSanitizer.Finite(p.X, "player", p.PlayerId),
                    SnapshotValueSanitizer.Finite(p.Y, "player", p.PlayerId),
                    p.VelocityX,
                    p.VelocityY,
                    p.IsAlive,
                    p.Vitals.Health,
                    p.Vitals.MaxHealth,
                    p.TeamId,
                    p.LastAttackTick,
                    p.LastAttackDirX,
                    p.LastAttackDirY,
                    p.AttackPhase.CurrentPhase,
                    p.AttackPhase.PhaseStartTick,
                    p.AttackPhase.AttackDirection.X,
                    p.AttackPhase.AttackDirection.Z,
                    p.AttackPhase.WindupTicks,
                    p.AttackPhase.StrikeTicks,
                    p.AttackPhase.RecoveryTicks,
                    p.Money,
                    timeUntilRespawn,
                    p.IsAlive ? 0 : p.LastDamageSourceId,
                    p.LastAttackCommitTick,
                    lockedTargetId,
                    animationPreset,
                    ResolveEquippedMeleeWeaponTemplateId(p),
                    p.RunGaitActive,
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
                    ResolveVisualEquipTemplateId(p, EquipmentSlot.Helmet),
                    ResolveVisualEquipTemplateId(p, EquipmentSlot.Armor),
                    ResolveVisualEquipTemplateId(p, EquipmentSlot.Armor),
                    ResolveVisualEquipTemplateId(p, EquipmentSlot.Boots),
                    p.IsCrouching,
                    ResolveVisualEquipTemplateId(p, EquipmentSlot.Offhand))
                {
                    // During Preparing or Strike of a ranged shot, the bow frame is computed live
                    // at CurrentTick. During Recovery, or when the melee strike is suppressed, the
                    // last stored frame is reused. Otherwise no frame is sent.
                    DeviceCharge = p.DeviceCharge,
                    DeviceRecoveryRemainingSeconds = p.DeviceRecoveryRemainingSeconds,
                    Combat = LimbInjuryRuntime.Capture(p),
                    BowFrame = p.AttackPhase.RangedShot
                            && p.AttackPhase.CurrentPhase is AttackPhase.Preparing
                                or AttackPhase.Strike
                        ? BowReleaseResolver.PlayerPresentation(
                            this,
                            p,
                            CurrentTick)
                        : p.AttackPhase.CurrentPhase == AttackPhase.Recovery
                                || p.AttackPhase.SuppressMeleeStrike
                            ? p.LastBowFrame
                            : null
                };
            }

            return results;
        }

        /// <summary>
        /// A null slot array or an out-of-range slot gives 0, and negative template ids are clamped
        /// to 0, so clients see only 0 or a real id.
        /// </summary>
        private static int ResolveVisualEquipTemplateId(
            PlayerState player,
            EquipmentSlot slot)
        {
            var slots = player.EquipmentState.Slots;
            int index = (int)slot;
            return slots is null || index < 0 || index >= slots.Length
                ? 0
                : Math.Max(0, slots[index].TemplateId);
        }

        /// <summary>
        /// Hash a party id into a fixed palette slot so purse tints stay
        /// consistent for the lifetime of the party. Slot 0 means
        /// "no party affinity" and matches clients with no matching party.
        /// </summary>
        private byte ResolvePartyColorSlot(int playerId)
        {
            // No party, or an invalid party id, maps to slot 0.
            var partyId = PartyService.GetPartyIdForPlayer(playerId);
            if (!partyId.HasValue || !partyId.Value.IsValid) return 0;

            // Long-safe modulo, then widen the [0, count-1] result into [1, count]
            // so slot 0 stays reserved for "no party". From here on, palette code
            // must always subtract 1 before indexing.
            var raw = partyId.Value.Value;
            // The double modulo keeps negative ids in range. For example, raw -7 gives (-7 % 15 +
            // 15) % 15 = 8 and slot 9. Raw 30 gives 0 and slot 1, so slot 15 comes from raw ids
            // congruent to 14.
            var modded = (int)((raw % PartyColorSlotCount + PartyColorSlotCount) % PartyColorSlotCount);
            return (byte)(modded + 1);
        }

        /// <summary>
        /// Resolve which weapon item should be shown visually for a player attack.
        /// Defaults to the active hand, falling back to main hand only when the
        /// active slot does not currently contain a melee weapon.
        /// </summary>
        private int ResolveEquippedMeleeWeaponTemplateId(PlayerState player)
        {
            // Tries the active weapon slot, then slot 0, then slot 1, skipping any index already
            // tried. For example, with the active slot at 2 and empty and a sword in slot 0, the
            // sword's id is returned. If nothing qualifies, the result is 0.
            var equipment = player.EquipmentState;
            if (equipment.Slots == null || equipment.Slots.Length == 0)
                return 0;

            // An out-of-range active slot is coerced to slot 0, so the main hand is tried first.
            int fallbackIndex = (int)equipment.ActiveWeaponSlot;
            if (fallbackIndex < 0 || fallbackIndex >= equipment.Slots.Length)
                fallbackIndex = 0;

            int activeTemplateId = ResolveMeleeWeaponTemplateId(equipment, fallbackIndex);
            if (activeTemplateId > 0)
                return activeTemplateId;

            int mainSlotIndex = 0;
            if (mainSlotIndex != fallbackIndex)
            {
                int fallbackTemplateId = ResolveMeleeWeaponTemplateId(equipment, mainSlotIndex);
                if (fallbackTemplateId > 0)
                    return fallbackTemplateId;
            }

            int offHandIndex = 1;
            if (offHandIndex != fallbackIndex && offHandIndex != mainSlotIndex)
            {
                int fallbackTemplateId = ResolveMeleeWeaponTemplateId(equipment, offHandIndex);
                if (fallbackTemplateId > 0)
                    return fallbackTemplateId;
            }

            return 0;
        }

        /// <summary>
        /// A slot counts only when it is in range, is not empty, has a known template, and the
        /// template's weapon type is not None. Any weapon type passes, not only melee types.
        /// </summary>
        private int ResolveMeleeWeaponTemplateId(EquipmentComponent equipment, int slotIndex)
        {
            if (slotIndex < 0 || equipment.Slots == null || slotIndex >= equipment.Slots.Length)
                return 0;

            var item = equipment.Slots[slotIndex];
            if (item.IsEmpty)
                return 0;

            if (!ItemTemplates.TryGet(item.TemplateId, out var template) || template.WeaponType == CombatCore.Attacks.WeaponType.None)
                return 0;

            return item.TemplateId;
        }

        // Chapter barriers — insert or remove a single wall segment on a
        // specific arena's wall set. Candidate arena, composite layout, and
        // navigation grids are built and validated before being published.
        // Requires a multi-arena world; otherwise this is a no-op.
        internal void SetChapterBarrier(int arenaIndex, WallSegment wall, bool closed)
        {
            // Without a multi-arena world, composite layout and per-arena grids, the call silently
            // does nothing, including for out-of-range arguments.
            if (MultiArena == null || ArenaLayout == null || ArenaGrids == null)
                return;
            // The uint cast folds negative indexes into the same range check as indexes of ten and
            // above.
            if ((uint)arenaIndex >= 10u)
                throw new ArgumentOutOfRangeException(nameof(arenaIndex));
            // Non-finite coordinates or non-positive sizes throw before anything is copied, so
            // live state is untouched.
            if (!float.IsFinite(wall.Center.X) || !float.IsFinite(wall.Center.Y) || !float.IsFinite(wall.Center.Z)
                || !float.IsFinite(wall.Size.X) || !float.IsFinite(wall.Size.Y) || !float.IsFinite(wall.Size.Z)
                || wall.Size.X <= 0f || wall.Size.Y <= 0f || wall.Size.Z <= 0f)
            {
                throw new ArgumentException("Chapter barrier must have finite geometry and positive dimensions.", nameof(wall));
            }

            // The live arena is copied, and every edit goes to the copy until the publish step
            // below.
            var previousArena = MultiArena.Arenas[arenaIndex];
            var nextArena = previousArena.CopyForSnapshot();
            // IndexOf finds the wall by equality. Closing a wall already present, or opening one
            // that is absent, returns at the else branch with no revision change.
            var index = nextArena.Walls.IndexOf(wall);
            if (closed && index < 0)
            {
                nextArena.Walls.Add(wall);
                // Added walls take the OuterBoundary role. Walls and WallRoles grow and shrink
                // together, so they stay index-parallel.
                nextArena.WallRoles.Add(ArenaWallRole.OuterBoundary);
            }
            else if (!closed && index >= 0)
            {
                nextArena.Walls.RemoveAt(index);
                nextArena.WallRoles.RemoveAt(index);
            }
            else
            {
                return;
            }

            // The new world shares every other arena with the old one and swaps in only the
            // changed arena.
            var nextWorld = CopyWorldForChapterBarrier(MultiArena, arenaIndex, nextArena);
            // The composite copy keeps its other layout data. Only its wall and role lists are
            // replaced from the new world's aggregate lists.
            var composite = ArenaLayout.CopyForSnapshot();
            composite.Walls.Clear();
            composite.Walls.AddRange(nextWorld.AllWalls);
            composite.WallRoles.Clear();
            composite.WallRoles.AddRange(nextWorld.AllWallRoles);

            // Seal immutable candidate state before exposing any replacement object.
            nextArena.BuildWallIndex(10f);
            composite.BuildWallIndex(10f);
            // The cell size comes from the arena's existing grid, or 2.5 when that slot has none,
            // so the replacement keeps the same resolution.
            var cellSize = ArenaGrids[arenaIndex]?.CellSize ?? 2.5f;
            var previousNavigation = ArenaGrids[arenaIndex];
            var previousComposite = NavigationGrid;
            // A shallow clone of the grid array, so only the changed arena's slot differs from the
            // live array.
            var nextArenaGrids = (NavigationGrid[])ArenaGrids.Clone();
            nextArenaGrids[arenaIndex] = new NavigationGrid(
                    cellSize, nextArena, 0f, nextWorld.ArenaCenters[arenaIndex]);
            nextArenaGrids[arenaIndex].SetRouteCatalog(
                GameData,
                arenaIndex,
                nextWorld.ArenaCenters[arenaIndex].X,
                nextWorld.ArenaCenters[arenaIndex].Z);
            var nextComposite = new NavigationGrid(cellSize, composite);
            // Occupied, reserved and dynamically blocked cells are carried over by grid
            // coordinate, and accessibility is recalculated on the new grids.
            PreserveDynamicCells(previousNavigation, nextArenaGrids[arenaIndex]);
            PreserveDynamicCells(previousComposite, nextComposite);
            // Both revisions are computed with checked additions but not assigned yet, so a
            // failure in the admission step leaves the live counters unchanged.
            var nextObjectBase = checked(WorldObjectBaseRevision + 1);
            var nextObjectRevision = checked(WorldObjectRevision + 1);
            // Runs the candidate through the state and layout serializers. Any exception thrown
            // here escapes before the publish lines, so the live world keeps its previous
            // generation.
            AdmitChapterBarrierGeneration(composite, nextWorld, nextComposite, nextArenaGrids, nextObjectBase, nextObjectRevision);

            // The publish step. The world, composite, grids and revisions are replaced one after
            // another with no validation between them.
            MultiArena = nextWorld;
            ArenaLayout = composite;
            ArenaGrids = nextArenaGrids;
            NavigationGrid = nextComposite;
            WorldObjectBaseRevision = nextObjectBase;
            WorldObjectRevision = nextObjectRevision;
            // The composite and the changed arena carry the new object revision, and their
            // collision plan caches are invalidated to match.
            composite.ObjectPlanRevision = nextArena.ObjectPlanRevision = nextObjectRevision;
            WorldObjectCollision.InvalidatePlanCache(composite);
            WorldObjectCollision.InvalidatePlanCache(nextArena);
            // Reports "chapterMechanism" as the reason, so the next build refresh sees the new
            // barrier.
            MarkBuildEnvironmentDirty("chapterMechanism");
            InvalidateDynamicSpatialGrids();
        }

        /// <summary>
        /// Generates a single fortress arena. A navCellSize of zero or less means the cell size
        /// matches wallThickness; for example, a thickness of 2 with a navCellSize of 0 gives
        /// 2-unit cells.
        /// </summary>
        public void InitializeArena(float size, float wallThickness, float wallHeight = 6f, float navCellSize = 0f)
        {
            // Create WorldGrid for ArenaGenerator (A* pathfinding).
            var worldGrid = new WorldGrid(wallThickness);
            var arenaGen = new ArenaGenerator(worldGrid);

            // Generate arena layout WITHOUT obstacles (follows container walls)
            var arenaLayout = arenaGen.GenerateArena(size, wallThickness, wallHeight, ArenaTheme.Fortress);

            // navCellSize=0 means auto-match to wallThickness.
            float resolvedCellSize = navCellSize > 0f ? navCellSize : wallThickness;
            AdmitArena(arenaLayout, resolvedCellSize);
        }

        /// <summary>
        /// Accepts only a fresh context: tick 0, no players, no agents and no layout. Any other
        /// state throws before the arena is admitted.
        /// </summary>
        internal void InitializeAuthoredArena(ArenaLayout arena, float cellSize)
        {
            ArgumentNullException.ThrowIfNull(arena);
            if (CurrentTick != 0 || GetAllPlayers().Count != 0 || GetAllAgents().Count != 0 || ArenaLayout != null)
            {
                throw new InvalidOperationException("Authored geometry requires a fresh simulation context.");
            }
            AdmitArena(arena, cellSize);
        }

        /// <summary>
        /// Validates the dimensions, builds the grid, hashes the placement plan and dry-runs the
        /// serializers before publishing anything. Publishing clears any multi-arena state, so the
        /// arena becomes the only world.
        /// </summary>
        private void AdmitArena(ArenaLayout arena, float resolvedCellSize)
        {
            RequireNavigationDimensions(arena, resolvedCellSize);
            var navGrid = new NavigationGrid(resolvedCellSize, arena);

            // Publish the immutable map object placement plan.
            arena.ObjectPlanHash = ObjectColliderMath.ComputePlanHash(arena.ObjectPlacements);
            AdmitWorldObjectGeneration(arena, null, navGrid, null);

            ArenaLayout = arena;
            NavigationGrid = navGrid;
            MultiArena = null;
            ArenaGrids = null;

            // The revision is raised before sealing, so SealWorldObjectBaseline stamps the layout
            // with the new value.
            WorldObjectRevision++;
            SealWorldObjectBaseline();
            EnsureArenaGridVersions(1);
            // The single version slot starts at zero. The first non-consuming grid snapshot
            // reports it as 1.
            ArenaGridVersions![0] = 0;
            _buildEnvironment.ResetForArenaRegen();
        }

        /// <summary>
        /// Initialize a multi-arena setup: sub-arenas connected by teleporters.
        /// </summary>
        public void InitializeMultiArena(float wallThickness, float wallHeight = 6f, float navCellSize = 0f)
        {
            // A multi-arena world is built from the generator plus the authored scenes, then
            // flattened into one composite layout for world-space navigation.
            var worldGrid = new WorldGrid(wallThickness);
            var generator = new ArenaGenerator(worldGrid);

            var multiLayout = generator.GenerateMultiArena(wallThickness, wallHeight);
            // Authored scenes are merged into the generated world before the composite is built,
            // so the composite and the per-arena lists both include them.
            ApplyAuthoredWorldScenes(multiLayout);

            // Compose geometry from the same generated definition that owns metadata.
            var composite = new ArenaLayout
            {
                MovementBounds = multiLayout.WorldMovementBounds,
                NavigationBounds = multiLayout.WorldNavigationBounds,
                WallHeight = wallHeight
            };

            // Walls, roles and spawn points come from the world's aggregate lists, which stay
            // index-parallel with each arena's lists.
            composite.Walls.AddRange(multiLayout.AllWalls);
            composite.WallRoles.AddRange(multiLayout.AllWallRoles);
            composite.SpawnPoints.AddRange(multiLayout.AllSpawnPoints);

            // Merge cover props and decorative walls from all sub-arenas into the composite
            foreach (var arena in multiLayout.Arenas)
            {
                if (arena == null) continue;
                composite.CoverProps.AddRange(arena.CoverProps);
                composite.DecorativeWalls.AddRange(arena.DecorativeWalls);
                composite.Doors.AddRange(arena.Doors);
                composite.Pillars.AddRange(arena.Pillars); // backward-compat alias mirrors merged CoverProps
                composite.ObjectPlacements.AddRange(arena.ObjectPlacements);
            }

            // The composite's plan hash covers the merged placements in arena order.
            composite.ObjectPlanHash = ObjectColliderMath.ComputePlanHash(composite.ObjectPlacements);
            float resolvedCellSize = navCellSize > 0f ? navCellSize : wallThickness;
            // Each per-arena layout is also checked against the cell size before its grid is
            // built. Any oversized arena throws before publish.
            RequireNavigationDimensions(composite, resolvedCellSize);

            var compositeGrid = new NavigationGrid(resolvedCellSize, composite);

            // Per-arena navigation grids (local coordinates, arena-center origin)
            var arenaGrids = new NavigationGrid[10];
            // There are ten slots. Missing arenas leave null grid entries, which the snapshot and
            // lookup members skip or report as absent.
            for (int i = 0; i < 10; i++)
            {
                var arena = multiLayout.Arenas[i];
                if (arena != null)
                {
                    RequireNavigationDimensions(arena, resolvedCellSize);
                    arenaGrids[i] = new NavigationGrid(resolvedCellSize, arena, 0f, multiLayout.ArenaCenters[i]);
                    arenaGrids[i].SetRouteCatalog(
                        GameData,
                        i,
                        multiLayout.ArenaCenters[i].X,
                        multiLayout.ArenaCenters[i].Z);
                }
            }

            // Dry-runs the serializers with the composite and every present arena grid before
            // anything is published.
            AdmitWorldObjectGeneration(composite, multiLayout, compositeGrid, arenaGrids);

            MultiArena = multiLayout;
            ArenaLayout = composite;
            NavigationGrid = compositeGrid;
            ArenaGrids = arenaGrids;
            WorldObjectRevision++;
            SealWorldObjectBaseline();
            EnsureArenaGridVersions(10);
            // All ten version slots restart at zero for the new world.
            Array.Clear(ArenaGridVersions!);
            _buildEnvironment.ResetForArenaRegen();

            // Diagnostic: log cover prop distribution per arena
            var counts = new int[10];
            // Counts cover props per arena for the diagnostic line, which logs only the first four
            // arenas and the composite total.
            for (int i = 0; i < 10; i++)
                counts[i] = multiLayout.Arenas[i]?.CoverProps.Count ?? 0;
            SimLogger.WorldInfo(
                $"Multi-arena cover distribution: A1={counts[0]}, A2={counts[1]} (expected 0), A3={counts[2]}, A4={counts[3]}, composite={composite.CoverProps.Count}");
        }

        /// <summary>
        /// Select the navigation owner for a position.
        /// </summary>
        public bool TryResolveArenaGrid(float worldX, float worldZ, out int arenaIndex, out NavigationGrid? grid)
        {
            // Without a multi-arena world, every position resolves to arena 0 and the composite
            // grid. The result is false only when no grid exists.
            if (MultiArena is null || ArenaGrids is null)
            {
                arenaIndex = 0;
                grid = NavigationGrid;
                return grid is not null;
            }

            // A negative index from GetArenaIndex, or one past the array, yields false with a null
            // grid.
            arenaIndex = MultiArena.GetArenaIndex(worldX, worldZ);
            if (arenaIndex >= 0 && arenaIndex < ArenaGrids.Length)
            {
                grid = ArenaGrids[arenaIndex];
                return grid is not null;
            }

            grid = null;
            return false;
        }

        /// <summary>
        /// The vector's Y component is treated as world Z, matching the network 2D convention.
        /// </summary>
        public bool TryResolveArenaGrid(Vector2 position, out int arenaIndex, out NavigationGrid? grid)
            => TryResolveArenaGrid(position.X, position.Y, out arenaIndex, out grid);

        /// <summary>
        /// Resolves each spawned entity to the arena whose space it actually
        /// occupies. Returns how many entities changed.
        /// </summary>
        public int ReconcileEntityArenaIndices(Action<int>? onAgentArenaChanged = null)
        {
            // Single-arena worlds never change arena indices, so the method returns 0 without
            // scanning.
            if (MultiArena is null)
            {
                return 0;
            }

            var changed = 0;
            var loggedThisPass = false;
            // Eligible when at least 50 ticks have passed since the last stamp. The field starts
            // at -1000, so the first pass is always eligible.
            var eligible = CurrentTick - _lastArenaDriftLogTick >= 50;

            _arenaReconcilePlayerScratch.Clear();
            ReadPlayers(_arenaReconcilePlayerScratch);
            foreach (var player in _arenaReconcilePlayerScratch)
            {
                if (!player.IsSpawned)
                {
                    continue;
                }
                // Player Y is the horizontal depth axis, which is why it is passed where agents
                // pass Z.
                var estimated = MultiArena.GetArenaIndex(player.X, player.Y);
                // A negative estimate means the position lies in no arena. The stored index is
                // then kept rather than cleared.
                if (estimated >= 0 && estimated != player.ArenaIndex)
                {
                    player.ArenaIndex = estimated;
                    changed++;
                    if (eligible && !loggedThisPass)
                    {
                        // The tick is stamped at most once per pass, on the first change seen
                        // while eligible.
                        loggedThisPass = true;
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
                var estimated = MultiArena.GetArenaIndex(agent.X, agent.Z);
                if (estimated >= 0 && estimated != agent.ArenaIndex)
                {
                    agent.ArenaIndex = estimated;
                    // The callback fires once for each agent whose index changed. Players get no
                    // callback.
                    onAgentArenaChanged?.Invoke(agent.EntityId);
                    changed++;
                    if (eligible && !loggedThisPass)
                    {
                        loggedThisPass = true;
                        _lastArenaDriftLogTick = CurrentTick;
                    }
                }
            }

            if (changed > 0)
            {
                // Only a pass that changed something invalidates the dynamic spatial grids, so a
                // quiet pass costs no rebuild.
                InvalidateDynamicSpatialGrids();
            }

            return changed;
        }

        /// <summary>
        /// Get the NavigationGrid for a specific arena index.
        /// Returns the correct local-coordinate grid for multi-arena pathfinding.
        /// </summary>
        public NavigationGrid? GetGridForArena(int arenaIndex)
        {
            // In single-arena mode the composite grid is returned for any index, including
            // negative ones.
            if (MultiArena == null || ArenaGrids == null)
                return NavigationGrid; // single-arena fallback
            // The uint cast makes negative indexes fail the bound check, so they return null.
            if ((uint)arenaIndex >= (uint)ArenaGrids.Length)
                return null;
            return ArenaGrids[arenaIndex];
        }

        /// <summary>
        /// Looks up the arena from a world position, then returns the corresponding
        /// local-coordinate NavigationGrid. Returns null if position is not in any arena.
        /// </summary>
        public NavigationGrid? GetGridForPosition(float worldX, float worldZ)
        {
            return TryResolveArenaGrid(worldX, worldZ, out _, out var grid) ? grid : null;
        }

        /// <summary>
        /// Null when no grid has been created yet.
        /// </summary>
        public NavigationGridSnapshot? CreateNavigationGridSnapshot()
        {
            return NavigationGrid?.CreateSnapshot();
        }

        /// <summary>
        /// With consumeDirtyFlags, only dirty grids are included and each included grid's version
        /// is incremented. Without it, every grid is included and its version is raised to at least
        /// 1 without clearing dirty flags. For example, a dirty grid at version 0 is sent as
        /// version 1, and the next dirty pass sends version 2.
        /// </summary>
        public IReadOnlyList<ArenaGridSnapshot> CreateArenaGridSnapshots(bool consumeDirtyFlags)
        {
            var result = new List<ArenaGridSnapshot>();
            if (MultiArena != null && ArenaGrids != null)
            {
                EnsureArenaGridVersions(ArenaGrids.Length);
                for (int i = 0; i < ArenaGrids.Length; i++)
                {
                    var navGrid = ArenaGrids[i];
                    if (navGrid == null)
                        continue;

                    if (consumeDirtyFlags)
                    {
                        // A grid whose dirty flag was not set is skipped, and its version stays
                        // unchanged.
                        if (!navGrid.ConsumeDirtyFlag())
                            continue;

                        ArenaGridVersions![i]++;
                    }
                    else if (ArenaGridVersions![i] <= 0)
                    {
                        ArenaGridVersions![i] = 1;
                    }

                    result.Add(ArenaGridSnapshot.FromNavigationGrid(
                        i,
                        ArenaGridVersions![i],
                        navGrid.CreateSnapshot()));
                }

                return result;
            }

            if (NavigationGrid == null)
                return result;

            // In single-arena mode, a clean composite grid produces an empty list when flags are
            // consumed.
            if (consumeDirtyFlags && !NavigationGrid.ConsumeDirtyFlag())
                return result;

            EnsureArenaGridVersions(1);
            if (consumeDirtyFlags)
            {
                ArenaGridVersions![0]++;
            }
            else if (ArenaGridVersions![0] <= 0)
            {
                ArenaGridVersions![0] = 1;
            }

            result.Add(ArenaGridSnapshot.FromNavigationGrid(0, ArenaGridVersions![0], NavigationGrid.CreateSnapshot()));
            return result;
        }

        /// <summary>Copy already sealed navigation generations without clearing dirty flags.</summary>
        internal IReadOnlyList<ArenaGridSnapshot> CaptureArenaGridSnapshots()
        {
            // A read-only capture that neither clears dirty flags nor changes stored versions.
            // Each version is reported as at least 1.
            var result = new List<ArenaGridSnapshot>();
            if (MultiArena != null && ArenaGrids != null)
            {
                for (var index = 0; index < ArenaGrids.Length; index++)
                {
                    var navGrid = ArenaGrids[index];
                    if (navGrid != null)
                    {
                        // A missing or short version array reads as 0, which Math.Max then lifts
                        // to 1.
                        var version = ArenaGridVersions is { } versions && index < versions.Length ? versions[index] : 0;
                        result.Add(ArenaGridSnapshot.FromNavigationGrid(
                            index,
                            Math.Max(1, version),
                            navGrid.CreateSnapshot()));
                    }
                }

                return result;
            }

            var grid = NavigationGrid;
            if (grid != null)
            {
                var baseVersion = ArenaGridVersions is { Length: > 0 } baseVersions ? baseVersions[0] : 0;
                result.Add(ArenaGridSnapshot.FromNavigationGrid(0, Math.Max(1, baseVersion), grid.CreateSnapshot()));
            }

            return result;
        }

        // ========== Tower Entity Management ==========

        public TowerState CreateTower(int ownerPlayerId, Vector3 position, int gridX = 0, int gridZ = 0)
            => CreateTowerCore(ownerPlayerId, position, gridX, gridZ, 0);

        /// <summary>
        /// Affiliates the tower with a settlement and allocates a new structure id.
        /// </summary>
        internal TowerState CreateAffiliatedTower(
            int ownerPlayerId,
            Vector3 position,
            int gridX,
            int gridZ,
            int settlementId)
            => CreateTowerCore(ownerPlayerId, position, gridX, gridZ, settlementId);

        /// <summary>
        /// Uses a structure id the caller reserved, so the core does not allocate another one.
        /// </summary>
        internal TowerState CreateAffiliatedTower(
            int ownerPlayerId,
            Vector3 position,
            int gridX,
            int gridZ,
            int settlementId,
            long structureId)
            => CreateTowerCore(ownerPlayerId, position, gridX, gridZ, settlementId, structureId);

        private TowerState CreateTowerCore(
            int ownerPlayerId,
            Vector3 position,
            int gridX,
            int gridZ,
            int settlementId,
            long? reservedStructureId = null)
        {
            // A new structure id is allocated only when none was reserved.
            var structureId = reservedStructureId ?? Settlements.AllocateStructureId();
            // The owner's settler key is resolved at creation time and stored with the tower.
            // Owners without a key store null.
            return _towerStore.CreateTower(
                ownerPlayerId,
                position,
                gridX,
                gridZ,
                structureId,
                Settlements.TryResolveSettlerKey(ownerPlayerId, out var ownerSettlerKey) ? ownerSettlerKey : null,
                settlementId);
        }

        internal TowerState RestoreTower(
            int ownerPlayerId,
            Vector3 position,
            int gridX,
            int gridZ,
            long structureId,
            string? ownerSettlerKey,
            int settlementId)
        {
            // Unlike CreateTowerCore, no structure id is allocated and no key is resolved; the
            // caller supplies both.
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

        /// <summary>
        /// Get all towers.
        /// </summary>
        public IReadOnlyList<TowerState> GetAllTowers()
        {
            return _towerStore.GetAllTowers();
        }

        /// <summary>
        /// Write all towers into the given list (clears first, no allocation).
        /// Use this from simulation-thread systems to avoid contention with AI threads.
        /// </summary>
        public void ReadTowers(List<TowerState> buffer)
        {
            _towerStore.ReadTowers(buffer);
        }

        /// <summary>
        /// Build tower snapshots for network replication.
        /// </summary>
        public IReadOnlyList<TowerSnapshot> GetTowerSnapshots()
        {
            // Dead and unspawned towers are dropped, and the rest are ordered by TowerId.
            var entities = _towerProjectionScratch;
            ReadTowers(entities);
            entities.RemoveAll(t => !t.IsSpawned || !t.IsAlive);
            entities.Sort((a, b) => a.TowerId.CompareTo(b.TowerId));

            if (entities.Count == 0)
                return Array.Empty<TowerSnapshot>();

            var results = new TowerSnapshot[entities.Count];
            for (int i = 0; i < entities.Count; i++)
            {
                var t = entities[i];
                // As in the other projections, the locked target is hidden while the tower is in
                // the Steady phase.
                int lockedTargetId = t.AttackPhase.CurrentPhase == AttackPhase.Steady
                    ? 0
                    : t.AttackPhase.LockedTargetId;

                var animationPreset = ResolveSnapshotAttackPreset(t.AttackPhase, isTower: true);
                // A local copy is made because the sanitizer takes the position by reference.
                var position = t.Position;
                // Build progress and the under-construction flag are evaluated at CurrentTick, so
                // a snapshot reflects the tick it was taken on.
                results[i] = new TowerSnapshot(
                    t.TowerId,
                    t.OwnerPlayerId,
                    SnapshotValueSanitizer.Finite(in position, "tower", t.TowerId),
                    t.Targeting.TurretDirection,
                    t.Targeting.CurrentTargetId,
                    t.TeamId,
                    t.Vitals.Health,
                    t.Vitals.MaxHealth,
                    t.Config.AttackRange,
                    t.IsAlive,
                    t.AttackPhase.CurrentPhase,
                    t.AttackPhase.PhaseStartTick,
                    t.AttackPhase.AttackDirection.X,
                    t.AttackPhase.AttackDirection.Z,
                    t.AttackPhase.WindupTicks,
                    t.AttackPhase.StrikeTicks,
                    t.AttackPhase.RecoveryTicks,
                    t.LastAttackCommitTick,
                    lockedTargetId,
                    animationPreset,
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

            return results;
        }

        /// <summary>
        /// Passing true asks the cache to rebuild even when it is not marked dirty.
        /// </summary>
        public BuildEnvironmentSnapshot RefreshBuildEnvironment(bool forceRefresh = false)
            => _buildEnvironment.RefreshBuildEnvironment(forceRefresh);

        public BuildEnvironmentSnapshot PublishedBuildEnvironment => _buildEnvironment.Published;

        public void MarkBuildEnvironmentDirty(string reason = "towerSystem")
            => _buildEnvironment.MarkBuildEnvironmentDirty(reason);

        /// <summary>
        /// Ids come from the tower store's debris counter and are used with UpsertTowerDebris.
        /// </summary>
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

        /// <summary>
        /// Creates an ordinary pickup; the trailing false sets it apart from health orbs.
        /// </summary>
        public WorldPickupState CreateWorldPickup(
            int itemTemplateId,
            int quantity,
            Vector3 position,
            int spawnTick,
            float collectionRadius,
            bool announceOnSpawn = false,
            int durability = -1,
            WorldDropLifecycle lifecycle = default)
        {
            return _worldObjects.CreateWorldPickup(
                itemTemplateId,
                quantity,
                position,
                spawnTick,
                collectionRadius,
                announceOnSpawn,
                durability,
                lifecycle,
                false);
        }

        /// <summary>
        /// Returns false, with the out value set by the store, when the drop cannot be created.
        /// </summary>
        public bool TryCreateWorldItemDrop(
            in ItemInstance item,
            Vector3 position,
            int spawnTick,
            float collectionRadius,
            WorldDropLifecycle lifecycle,
            out WorldPickupState pickup)
        {
            return _worldObjects.TryCreateWorldItemDrop(
                in item, position, spawnTick, collectionRadius, lifecycle, out pickup);
        }

        /// <summary>
        /// Undoes a pickup created in the same step, through the world-object store.
        /// </summary>
        internal bool RollbackWorldPickupCreation(int pickupId)
        {
            return _worldObjects.RollbackWorldPickupCreation(pickupId);
        }

        /// <summary>
        /// The grant delegate receives the pickup. According to the method name, the commit
        /// succeeds only when the grant returns true.
        /// </summary>
        public bool TryCommitWorldPickup(int pickupId, int playerId, Func<WorldPickupState, bool> grant)
        {
            return _worldObjects.TryCommitWorldPickup(pickupId, playerId, grant);
        }

        /// <summary>
        /// The removal reason and context entity are passed to the world-object store, which keeps
        /// the recent-removal list.
        /// </summary>
        public bool RemoveWorldPickup(
            int pickupId,
            WorldObjectRemovalReason reason,
            int contextEntityId = 0)
        {
            return _worldObjects.RemoveWorldPickup(pickupId, reason, contextEntityId);
        }

        public IReadOnlyList<WorldPickupState> GetAllWorldPickups()
        {
            return _worldObjects.GetAllWorldPickups();
        }

        public void ReadWorldPickups(List<WorldPickupState> buffer)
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

        // ========== Gold Drop Management ==========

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
            CombatCore.Damage.DamageImpactProfile impactProfile = default,
            float impactDirectionX = 0f,
            float impactDirectionZ = 0f,
            bool sourceIsHumanoid = true,
            byte goldPurseTier = 0)
        {
            // Every argument is forwarded as given. The defaults describe an unowned creature-loot
            // purse with no delay and no impact direction.
            return _worldObjects.CreateGoldDrop(
                position,
                amount,
                spawnTick,
                ownerPlayerId,
                protectedUntilTick,
                expireTick,
                origin,
                spawnDefinitionId,
                collectibleAfterTick,
                impactProfile,
                impactDirectionX,
                impactDirectionZ,
                sourceIsHumanoid,
                goldPurseTier);
        }

        public WorldGoldDropState? GetGoldDropIfExists(int goldDropId)
        {
            return _worldObjects.GetGoldDropIfExists(goldDropId);
        }

        public bool RemoveGoldDrop(
            int goldDropId,
            WorldObjectRemovalReason reason,
            int contextEntityId = 0)
        {
            return _worldObjects.RemoveGoldDrop(goldDropId, reason, contextEntityId);
        }

        public IReadOnlyList<WorldGoldDropState> GetAllGoldDrops()
        {
            return _worldObjects.GetAllGoldDrops();
        }

        public void ReadGoldDrops(List<WorldGoldDropState> buffer)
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

        public WorldLootContainerState CreateLootContainer(Vector3 position, int spawnTick, int expireTick, int ownerPlayerId, int protectedUntilTick, IEnumerable<LootStack> items)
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

        public bool RemoveLootContainer(
            int containerId,
            WorldObjectRemovalReason reason,
            int contextEntityId = 0)
        {
            return _worldObjects.RemoveLootContainer(containerId, reason, contextEntityId);
        }

        /// <summary>
        /// The tick is passed so the store can apply the retention window against simulation time.
        /// </summary>
        public IReadOnlyList<WorldObjectRemovalSnapshot> GetRecentWorldObjectRemovals(int currentTick)
        {
            return _worldObjects.GetRecentWorldObjectRemovals(currentTick);
        }

        public void ClearWorldObjectRemovals()
        {
            _worldObjects.ClearWorldObjectRemovals();
        }

        public IReadOnlyList<WorldLootContainerState> GetAllLootContainers() => _worldObjects.GetAllLootContainers();
        public void ClearLootContainers() => _worldObjects.ClearLootContainers();
        public IReadOnlyList<LootContainerSnapshot> GetLootContainerSnapshots() => _worldObjects.GetLootContainerSnapshots();

        // ========== Enemy/Agent Entity Management ==========

        public AIAgentState CreateAgent(
            Vector3 position,
            AIAgentComponent agentConfig,
            string displayName = "Enemy")
        {
            // Defaults to arena 0, no creature template, level 1, and the store's choice of
            // initial health.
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
        /// Moves the agent to another arena and X/Z position in one store call.
        /// </summary>
        public bool RelocateAgent(int agentId, int arenaIndex, float x, float z)
        {
            return _agentStore.RelocateAgent(agentId, arenaIndex, x, z);
        }

        /// <summary>
        /// Lifetime death counter for sim-thread systems that need to know
        /// "anything died this tick" — primarily the wave compositor's
        /// respawn-rate path which catches wildlife deaths that the
        /// WaveParticipation registry doesn't track. Incremented from
        /// the sim-thread agent lifecycle. Read-only externally.
        /// </summary>
        public long AgentDeathCount { get; private set; }

        /// <summary>Called by the agent lifecycle when an agent transitions to IsAlive=false.</summary>
        public void RegisterAgentDeath() => AgentDeathCount++;

        /// <summary>
        /// Get all agents.
        /// </summary>
        public IReadOnlyList<AIAgentState> GetAllAgents()
        {
            return _agentStore.GetAllAgents();
        }

        /// <summary>
        /// Write all agents into the given list (clears first, no allocation).
        /// Use this from simulation-thread systems to avoid contention with AI threads.
        /// </summary>
        public void ReadAgents(List<AIAgentState> buffer)
        {
            // Clears the buffer and fills it, so callers can reuse one list across ticks.
            _agentStore.ReadAgents(buffer);
        }

        /// <summary>
        /// Build agent snapshots for network replication.
        /// </summary>
        public IReadOnlyList<AIAgentSnapshot> GetAgentSnapshots()
        {
            // Dead and unspawned agents are dropped, and the rest are sorted by EntityId for a
            // stable order.
            var entities = _agentProjectionScratch;
            ReadAgents(entities);
            entities.RemoveAll(a => !a.IsSpawned || !a.IsAlive);
            entities.Sort((a, b) => a.EntityId.CompareTo(b.EntityId));

            if (entities.Count == 0)
                return Array.Empty<AIAgentSnapshot>();

            var results = new AIAgentSnapshot[entities.Count];
            for (int i = 0; i < entities.Count; i++)
            {
                var a = entities[i];
                int lockedTargetId = a.AttackPhase.CurrentPhase == AttackPhase.Steady
                    ? 0
                    : a.AttackPhase.LockedTargetId;

                var animationPreset = ResolveSnapshotAttackPreset(a.AttackPhase, isTower: false, isAgent: true);
                var weaponType = a.EquippedWeaponType;
                // Agents with no equipped weapon report their creature definition's weapon type,
                // when the template id is positive and known.
                if (weaponType == CombatCore.Attacks.WeaponType.None
                    && a.CreatureTemplateId > 0
                    && GameData.TryGetCreature(a.CreatureTemplateId, out var creatureDefinition))
                {
                    weaponType = creatureDefinition.WeaponType;
                }
                // The initializer adds running state, carried weapon, injuries, a bow frame and a
                // loot-bag flag. The bow frame is live only for bow wielders in Preparing or
                // Strike, and the loot bag shows when any planned drop uses the carried-bag style.
                results[i] = new AIAgentSnapshot(
                    a.EntityId,
                    a.DisplayName,
                    SnapshotValueSanitizer.Finite(a.X, "agent", a.EntityId),
                    SnapshotValueSanitizer.Finite(a.Z, "agent", a.EntityId),
                    a.State.CurrentState,
                    a.State.FacingDirection,
                    a.State.TargetEntityId,
                    a.TeamId,
                    a.Vitals.Health,
                    a.Vitals.MaxHealth,
                    a.IsAlive,
                    a.AttackPhase.CurrentPhase,
                    a.AttackPhase.PhaseStartTick,
                    a.AttackPhase.AttackDirection.X,
                    a.AttackPhase.AttackDirection.Z,
                    a.AttackPhase.WindupTicks,
                    a.AttackPhase.StrikeTicks,
                    a.AttackPhase.RecoveryTicks,
                    a.LastAttackCommitTick,
                    lockedTargetId,
                    animationPreset,
                    weaponType,
                    a.ArchetypeId,
                    a.CreatureTemplateId,
                    a.OwnerPlayerId,
                    a.IsCompanion,
                    a.Agent.BehaviorType,
                    a.PendingAbility,
                    a.GoldPurseTier,
                    a.SummonExpiryTick,
                    a.SummonLifetimeTicks)
                {
                    IsRunning = a.IsRunning,
                    CarriedWeaponTemplateId = a.CarriedWeaponTemplateId,
                    Combat = LimbInjuryRuntime.Capture(a),
                    BowFrame = weaponType == CombatCore.Attacks.WeaponType.Bow
                            && a.AttackPhase.CurrentPhase is AttackPhase.Preparing
                                or AttackPhase.Strike
                        ? BowReleaseResolver.CreaturePresentation(this, a, CurrentTick)
                        : a.AttackPhase.CurrentPhase == AttackPhase.Recovery
                            ? a.LastBowFrame
                            : null,
                    HasLootBag = a.PlannedLoot.Any(
                        drop => drop.Style == WorldDropPresentation.CarriedBag)
                };
            }

            return results;
        }

        /// <summary>
        /// Build compact pose stream entries from live render entity states.
        /// Pose comes from the separate fast-cadence stream, whose jitter budget
        /// is much stricter than low-cadence entity identity/health data.
        /// </summary>
        public IReadOnlyList<EntityPoseSnapshot> GetEntityPoseSnapshots()
        {
            // Holds each store's lock in turn, one at a time, and walks its entity dictionary
            // directly. Entries appear in dictionary enumeration order, not sorted by id.
            var poses = new List<EntityPoseSnapshot>(128);

            lock (_playerStore.Lock)
            {
                foreach (var player in _playerStore.Entities.Values)
                {
                    if (!player.IsSpawned)
                        continue;

                    // A velocity below the ResolveYaw threshold yields the fallback of zero.
                    var velocityYaw = ResolveYaw(new Vector3(player.VelocityX, 0f, player.VelocityY), fallbackYaw: 0f);
                    var attackYaw = ResolveYaw(new Vector3(player.LastAttackDirX, 0f, player.LastAttackDirY), fallbackYaw: 0f);
                    // A yaw near zero is replaced by the last attack direction. This also happens
                    // for movement straight along +Z, whose yaw is exactly zero.
                    if (MathF.Abs(velocityYaw) < 0.0001f)
                        velocityYaw = attackYaw;

                    // The stored FacingYaw is preferred. The velocity or attack yaw is used only
                    // when FacingYaw is not finite.
                    var playerYaw = NormalizeYaw(player.FacingYaw, velocityYaw);
                    poses.Add(new EntityPoseSnapshot(EntityPoseType.Player, player.PlayerId, playerYaw));
                }
            }

            lock (_towerStore.Lock)
            {
                foreach (var tower in _towerStore.Entities.Values)
                {
                    if (!tower.IsSpawned || !tower.IsAlive)
                        continue;

                    // Only the ballista component aims. A wall/ramp/gate TowerState
                    // keeps its random placement TurretDirection, which must never
                    // become a heading; those use their build rotation instead.
                    var towerYaw = tower.IsDefensiveTower
                        ? ResolveYaw(tower.Targeting.TurretDirection, fallbackYaw: 0f)
                        : NormalizeYaw(0.017453292f * tower.Rotation, fallbackYaw: 0f);
                    // For non-defensive pieces, the heading scales Rotation by the
                    // degree-to-radian factor and normalizes it. For example, a Rotation of 270
                    // becomes about 4.712 rad, then about -1.571.
                    poses.Add(new EntityPoseSnapshot(EntityPoseType.Tower, tower.TowerId, towerYaw));
                }
            }

            lock (_agentStore.Lock)
            {
                foreach (var agent in _agentStore.Entities.Values)
                {
                    if (!agent.IsSpawned || !agent.IsAlive)
                        continue;

                    // A zero-length facing vector yields yaw 0.
                    var agentYaw = ResolveYaw(agent.State.FacingDirection, fallbackYaw: 0f);
                    poses.Add(new EntityPoseSnapshot(EntityPoseType.Agent, agent.EntityId, agentYaw));
                }
            }

            lock (_npcStore.Lock)
            {
                // NPC pose carries zero yaw; the EntityType tag distinguishes
                // them from players.
                foreach (var npc in _npcStore.Entities.Values)
                {
                    // Every NPC in the store is included, with no spawn or alive filter.
                    poses.Add(new EntityPoseSnapshot(EntityPoseType.Npc, npc.NpcId, 0f));
                }
            }

            return poses;
        }

        /// <summary>
        /// Uses atan2(X, Z), so +Z is yaw 0 and +X is π/2. A squared length under 0.0001, meaning a
        /// length under 0.01, returns the fallback.
        /// </summary>
        private static float ResolveYaw(Vector3 direction, float fallbackYaw)
        {
            direction.Y = 0;
            if (direction.LengthSquared() < 0.0001f)
                return fallbackYaw;

            direction = Vector3.Normalize(direction);
            return MathF.Atan2(direction.X, direction.Z);
        }

        /// <summary>
        /// Wraps a finite yaw into [-π, π]. For example, 4 rad becomes about -2.283 and 7 rad
        /// becomes about 0.717. NaN or infinity returns the fallback.
        /// </summary>
        private static float NormalizeYaw(float yaw, float fallbackYaw)
        {
            if (!float.IsFinite(yaw))
                return fallbackYaw;

            float twoPi = MathF.PI * 2f;
            float normalized = yaw % twoPi;
            if (normalized > MathF.PI)
                normalized -= twoPi;
            else if (normalized < -MathF.PI)
                normalized += twoPi;
            return normalized;
        }

        /// <summary>
        /// Idle entities project their default preset; any other phase projects
        /// the active attack preset.
        /// </summary>
        private static CombatAnimationPreset ResolveSnapshotAttackPreset(
            AttackStateComponent attackPhase,
            bool isTower,
            bool isAgent = false)
        {
            // The isAgent flag matters only for the Steady default preset.
            return attackPhase.CurrentPhase switch
            {
                AttackPhase.Steady => CombatAnimationRegistry.ResolveDefaultPreset(isTower, isAgent),
                _ => attackPhase.ActiveAttackPreset
            };
        }

        /// <summary>
        /// Invalidates every grid, including towers. The dynamic variant below is used when only
        /// moving entities changed.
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
        /// Cumulative counters from the index, useful for spotting rebuild churn.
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
        /// Reallocates, and so zeroes, only when the length changes. A count of zero or less drops
        /// the array.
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

        // ========== Query Delegates to SpatialGridIndex ==========

        public void QueryPlayersInRadius(Vector3 position, float radius, List<(int, float)> results, int excludePlayerId = -1)
        {
            // The results list receives (id, distance) pairs. Pass excludePlayerId to skip the
            // querying player.
            _spatialIndex.QueryPlayersInRadius(position, radius, results, excludePlayerId);
        }

        public void QueryAgentsInRadius(Vector3 position, float radius, List<(int, float)> results, int excludeAgentId = -1)
        {
            _spatialIndex.QueryAgentsInRadius(position, radius, results, excludeAgentId);
        }

        public void QueryTowersInRadius(Vector3 position, float radius, List<(int, float)> results)
        {
            _spatialIndex.QueryTowersInRadius(position, radius, results);
        }

        /// <summary>
        /// Returns the nearest player within maxRange, as the index's (id, distance) tuple.
        /// </summary>
        public (int entityId, float distance) FindNearestPlayer(Vector3 position, float maxRange, int excludePlayerId = -1)
        {
            return _spatialIndex.FindNearestPlayer(position, maxRange, excludePlayerId);
        }

        public (int entityId, float distance) FindNearestAgent(Vector3 position, float maxRange, int excludeAgentId = -1)
        {
            return _spatialIndex.FindNearestAgent(position, maxRange, excludeAgentId);
        }

        public (int players, int agents, int cells) GetSpatialGridStats()
        {
            return _spatialIndex.GetSpatialGridStats();
        }

        // ========== Last Cart (escort defense) world integration ==========
        // The scene and cargo are null outside the minigame, which keeps every
        // hook below a cheap inert no-op for normal maps.
        internal LastCartSceneDirector? LastCartScene { get; set; }
        /// <summary>
        /// Stays null outside the minigame, which turns the cargo hooks into no-ops.
        /// </summary>
        internal LastCartLoomCargo? LastCartCargo { get; set; }
        public HealthOrbSystem? HealthOrbs { get; internal set; }

        /// <summary>
        /// Health orbs are pickups with template 0 and quantity 1, marked by the isHealthOrb flag.
        /// </summary>
        internal WorldPickupState CreateHealthOrbPickup(
            Vector3 position,
            int tick,
            float radius,
            WorldDropLifecycle lifecycle)
        {
            return _worldObjects.CreateWorldPickup(
                itemTemplateId: 0,
                quantity: 1,
                position: position,
                spawnTick: tick,
                collectionRadius: radius,
                announceOnSpawn: false,
                durability: -1,
                lifecycle: lifecycle,
                isHealthOrb: true);
        }

        /// <summary>
        /// Delegates installed by the minigame. Their semantics are defined by whoever assigns
        /// them.
        /// </summary>
        internal Func<PlayerState, int, Func<bool>, bool>? PlantLastCartLinkHead { get; set; }
        internal Action<int>? ClearLastCartLinks { get; set; }
        internal Action? ClearLastCartProjectiles { get; set; }

        /// <summary>
        /// Place the logical last-cart pair at an exact X/Z point and heading.
        /// </summary>
        internal void PlaceLastCartCollider(Vector2 point, float yaw, bool carrying)
        {
            // Requires both a layout and an active scene. Without either, the collider stays where
            // it was.
            var arena = ArenaLayout; var scene = LastCartScene;
            if (arena == null || scene == null) return;
            WorldObjectCollision.ApplyLastCartTransform(arena, point, yaw, GameData, carrying);
        }

        /// <summary>
        /// Folds dynamic placements into a copy as static ones, replacing any static entry with the
        /// same id, and rebuilds the composite grid at cell size 1 with 0.5 padding. The layout
        /// itself is not replaced.
        /// </summary>
        internal void RefreshLastCartNavigation()
        {
            var arena = ArenaLayout;
            if (arena == null || LastCartScene == null) return;
            var next = arena.CopyForSnapshot();
            foreach (var placement in arena.DynamicObjectPlacements)
            {
                next.ObjectPlacements.RemoveAll(p => p.Id == placement.Id);
                next.ObjectPlacements.Add(placement);
            }
            next.DynamicObjectPlacements.Clear();
            var rebuilt = new NavigationGrid(1f, next, 0.5f);
            var oldComposite = NavigationGrid;
            if (oldComposite != null)
            {
                // Reserved and occupied cells are mapped through world coordinates, because the
                // old grid's cell size can differ from the new 1-unit cells. Dynamic blocks are
                // not carried over.
                var oldCells = oldComposite.CreateSnapshot().DecodeCells();
                for (var x = 0; x < oldComposite.Width; x++)
                    for (var y = 0; y < oldComposite.Height; y++)
                    {
                        var state = oldCells[x, y];
                        if (state is not (CellState.ConstructionReserved or CellState.Occupied)) continue;
                        var p = oldComposite.GridToWorld(x, y);
                        // Every new cell overlapping the old cell's box takes that cell's state.
                        // For example, an old 2.5-unit occupied cell marks about three by three
                        // new cells.
                        foreach (var target in rebuilt.GetCellsOverlappingBox(p.Item1, p.Item2, oldComposite.CellSize, oldComposite.CellSize))
                            rebuilt.SetCell(target.Item1, target.Item2, oldCells[x, y]);
                    }
            }
            // Published without a per-arena grid update, since this path serves the single-arena
            // last-cart scene.
            NavigationGrid = rebuilt;
            InvalidateSpatialGrids();
        }

        internal void RemoveLastCartInteractionProp(int id)
        {
            if (LastCartScene == null) return;
            // The prop lives in the NPC store, so it is removed under that store's lock.
            lock (_npcStore.Lock) _npcStore.Entities.Remove(id);
        }

        /// <summary>
        /// Break only the targeted prop on the authoritative last-cart arena.
        /// Multi-arena worlds are rejected; the collider and navigation
        /// representations are kept synchronized.
        /// </summary>
        internal void BreakLastCartProp(int id)
        {
            // Only a single-arena last-cart scene is accepted, and unknown, unbreakable or already
            // broken props are ignored.
            if (LastCartScene == null || ArenaLayout == null || MultiArena != null)
            {
                return;
            }
            var index = ArenaLayout.ObjectPlacements.FindIndex(row => row.Id == id);
            if (index < 0)
            {
                return;
            }

            var source = ArenaLayout.ObjectPlacements[index];
            if (!source.Breakable || source.State == ObjectIntactState.Broken)
            {
                return;
            }

            var definition = GameData.WorldObjects[source.AssetId];
            // The broken copy has zero health and its colliders stop blocking movement,
            // projectiles and sight, which lets navigation treat the cells as open.
            var broken = source with
            {
                Health = 0,
                State = ObjectIntactState.Broken,
                Components = source.Components.Select(row => row with
                {
                    Solid = false,
                    BlocksProjectiles = false,
                    BlocksLineOfSight = false
                }).ToArray()
            };
            // The canonical hash is recomputed from the broken row and its definition before the
            // row replaces the original.
            broken = broken with { CanonicalHash = ObjectColliderMath.ComputeCanonicalHash(broken, definition) };
            ArenaLayout.ObjectPlacements[index] = broken;
            // The plan hash and revision change together, so clients can detect the new plan.
            ArenaLayout.ObjectPlanHash = ObjectColliderMath.ComputePlanHash(ArenaLayout.ObjectPlacements);
            var nextRevision = WorldObjectRevision + 1;
            WorldObjectRevision = nextRevision;
            ArenaLayout.ObjectPlanRevision = nextRevision;
            WorldObjectCollision.InvalidatePlanCache(ArenaLayout);
            // The grid is rebuilt at cell size 1 from the layout alone, with no dynamic cells
            // copied forward.
            NavigationGrid = new NavigationGrid(1f, ArenaLayout);
            InvalidateSpatialGrids();
        }

        // ========== Portable Combat Admission (exact ingress authority) ==========

        private Action<ICommand>? _portableIngress;
        /// <summary>
        /// Both this and the ingress delegate must be configured, or every portable reservation and
        /// import is refused.
        /// </summary>
        private StatsSystem? _portableStats;
        /// <summary>
        /// Set by StopPortableCombatImports. Once true, both queue methods refuse new work.
        /// </summary>
        private bool _portableImportsStopped;

        internal void ConfigurePortableImports(StatsSystem stats) => _portableStats = stats;

        /// <summary>
        /// Commands from the queue methods go through this delegate, so they reach the tick as
        /// ordinary commands.
        /// </summary>
        internal void ConfigurePortableCombatIngress(Action<ICommand> enqueue)
        {
            _portableIngress = enqueue;
        }

        /// <summary>
        /// First phase of portable admission. It validates the binding and evidence, consumes the
        /// precommit, records a pending reservation and enqueues a reserve command for a future
        /// tick. The returned task completes later, from apply and CompletePortableCombatImports,
        /// or from a refusal.
        /// </summary>
        public Task<PortableCombatActorReservationResult> QueuePortableCombatActorReservation(
            int playerId,
            int tick,
            Guid reservationId,
            int arenaIndex,
            int seatOrdinal,
            int teamId,
            PortableCombatImportBinding binding,
            PortableCombatJournalPrecommit evidence,
            IPortableCombatRecordedImportAuthority authority,
            int commandId = 0,
            CancellationToken cancellation = default)
        {
            // The command is built before validation so a repeat call can be compared with the
            // recorded one.
            var command = new ReservePortableCombatActorCommand(tick, playerId, reservationId, arenaIndex, seatOrdinal, teamId, commandId);
            PortableReservation? pending = null;
            // Refuses before touching state when admission is stopped, unconfigured, already
            // cancelled, missing an authority, badly bound, bound to a different id, or lacking
            // valid precommit evidence.
            if (_portableImportsStopped || _portableIngress == null || _portableStats == null
                || cancellation.IsCancellationRequested || authority == null || !ValidBinding(binding)
                || binding.ImportId != reservationId || !ValidPrecommit(evidence, binding))
            {
                return Refused("private_precommit_required");
            }

            try
            {
                // A repeat with the same command, binding and authority instance, while still
                // current and with an empty or absent actor, returns the original task. Any other
                // repeat is refused.
                if (_portableReservations.TryGetValue(reservationId, out var existing))
                {
                    return !existing.Retired && existing.Command == command && existing.Binding == binding
                        && ReferenceEquals(existing.Authority, authority) && ReservationCurrent(existing)
                        && (existing.Actor == null || EmptyPortableActor(existing.Actor))
                        ? existing.Completion.Task
                        : Refused("reservation_identity_refused");
                }

                // The tick must be in the future, the player id must be unused, no open
                // reservation may exist for that player, and the seat must be unclaimed and
                // walkable.
                if (playerId <= 0 || tick <= CurrentTick || reservationId == Guid.Empty || teamId < 0
                    || GetPlayerIfExists(playerId) != null
                    || _portableReservations.Values.Any(row => !row.Retired && row.Command.PlayerId == playerId)
                    || PortableSeatClaimed(arenaIndex, seatOrdinal, reservationId)
                    || !TryPortableSeat(arenaIndex, seatOrdinal, out _, out _))
                {
                    return Refused("reservation_admission_unavailable");
                }
                // The precommit is consumed only after every local check passes, so refusals above
                // leave the evidence unconsumed.
                if (!authority.IsCurrent(binding) || !authority.IsPrecommitCurrent(evidence, binding)
                    || !authority.TryConsumePrecommit(evidence, binding, command))
                {
                    return Refused("private_precommit_refused");
                }
                // Recorded before enqueuing, so the apply step can find it by reservation id.
                pending = new PortableReservation(command, binding, evidence, authority, cancellation);
                _portableReservations.Add(reservationId, pending);
                // Cancellation completes the task with a failure but does not retire the entry.
                // ReservationCurrent later sees the cancelled token and retires it.
                pending.CancellationRegistration = cancellation.Register(() =>
                    pending.Completion.TrySetResult(new PortableCombatActorReservationResult(
                        false, "reservation_cancelled", 0, playerId, reservationId)));
                // The command carries the reservation to the tick thread, where
                // ApplyPortableCombatActorReservation acts on it.
                _portableIngress(command);
                return pending.Completion.Task;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                if (pending != null)
                {
                    RefuseReservation(pending, "reservation_validation_refused");
                }
                return Refused("reservation_validation_refused");
            }

            // Builds an already-completed failed result that carries the requested player and
            // reservation ids.
            Task<PortableCombatActorReservationResult> Refused(string code)
                => Task.FromResult(new PortableCombatActorReservationResult(
                    false, code, 0, playerId, reservationId));
        }

        /// <summary>
        /// Runs on the tick thread. Unknown, mismatched, retired or already applied commands are
        /// ignored without completing the task.
        /// </summary>
        internal void ApplyPortableCombatActorReservation(
            ReservePortableCombatActorCommand command)
        {
            if (!_portableReservations.TryGetValue(command.ReservationId, out var pending)
                || pending.Command != command || pending.Retired || pending.Actor != null)
            {
                return;
            }
            try
            {
                // The command must apply exactly on its own tick, with its authority still current
                // and its seat still valid. Otherwise the reservation is refused.
                if (command.Tick != CurrentTick || !ReservationCurrent(pending)
                    || !TryPortableSeat(command.ArenaIndex, command.SeatOrdinal, out var x, out var z))
                {
                    RefuseReservation(pending, "reservation_authority_changed");
                    return;
                }
                // The placeholder actor is unspawned and dead at the seat position, so it takes no
                // part in play until an import succeeds.
                var actor = new PlayerState(command.PlayerId)
                {
                    ArenaIndex = command.ArenaIndex,
                    TeamId = command.TeamId,
                    X = x, Y = z, IsSpawned = false, IsAlive = false
                };
                // Fails when the id already exists, which can happen if a player joined with it
                // after admission.
                if (!_playerStore.TryAddPlayer(actor))
                {
                    RefuseReservation(pending, "reservation_actor_exists");
                    return;
                }
                // The placement is recorded so later checks can prove the actor has not moved
                // since it was placed.
                pending.Actor = actor;
                pending.X = x;
                pending.Z = z;
                pending.AppliedTick = CurrentTick;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                RefuseReservation(pending, "reservation_apply_refused");
            }
        }

        /// <summary>
        /// Seats exist only in multi-arena worlds. The seat ordinal indexes the arena's spawn
        /// points, and the point must be finite and walkable on that arena's grid.
        /// </summary>
        private bool TryPortableSeat(int arenaIndex, int seatOrdinal, out float x, out float z)
        {
            x = z = 0;
            if (MultiArena is not { } layout || arenaIndex < 0 || arenaIndex >= layout.Arenas.Length
                || layout.Arenas[arenaIndex] == null || seatOrdinal < 0)
            {
                return false;
            }
            var spawns = layout.GetSpawnPointsForArena(arenaIndex);
            if (seatOrdinal >= spawns.Count)
            {
                return false;
            }
            var point = spawns[seatOrdinal];
            x = point.X;
            z = point.Z;
            return float.IsFinite(point.X) && float.IsFinite(point.Y) && float.IsFinite(point.Z)
                && GetGridForArena(arenaIndex) is { } grid
                && grid.IsWalkable(x, z);
        }

        /// <summary>
        /// A seat stays claimed by a live reservation, or by a retired one whose actor is still the
        /// stored player, so an abandoned actor keeps blocking its seat.
        /// </summary>
        private bool PortableSeatClaimed(int arena, int seat, Guid except)
            => _portableReservations.Values.Any(row =>
                row.Command.ReservationId != except && row.ClaimActive
                && row.Command.ArenaIndex == arena && row.Command.SeatOrdinal == seat
                && (row.Actor == null ? !row.Retired
                    : ReferenceEquals(GetPlayerIfExists(row.Command.PlayerId), row.Actor)));

        /// <summary>
        /// Exact float equality is intended, because the actor must sit where it was placed,
        /// unspawned, in the same arena and team.
        /// </summary>
        private bool ReservedPlacementCurrent(PortableReservation pending)
        {
            var actor = pending.Actor;
            return actor is { IsSpawned: false }
                && ReferenceEquals(GetPlayerIfExists(actor.PlayerId), actor)
                && actor.ArenaIndex == pending.Command.ArenaIndex
                && actor.TeamId == pending.Command.TeamId
                && actor.X == pending.X && actor.Y == pending.Z
                && TryPortableSeat(pending.Command.ArenaIndex, pending.Command.SeatOrdinal, out var x, out var z)
                && x == pending.X && z == pending.Z;
        }

        /// <summary>
        /// Checks that the actor has no class, money, experience, skill points, items, skills,
        /// slotted ids or quests. Null slot arrays count as not empty.
        /// </summary>
        private static bool EmptyPortableActor(PlayerState actor)
            => !actor.IsSpawned && !actor.IsAlive
                && string.IsNullOrEmpty(actor.Progression.ClassId)
                && actor.Money == 0 && actor.Progression.Experience == 0 && actor.Progression.SkillPoints == 0
                && actor.InventoryState.Slots != null && actor.EquipmentState.Slots != null
                && actor.InventoryState.Slots.All(item => item.IsEmpty)
                && actor.EquipmentState.Slots.All(item => item.IsEmpty)
                && actor.SkillLoadout.SkillStates.Count == 0
                && actor.SkillLoadout.Slots.All(id => id == 0)
                && actor.SkillLoadout.PassiveSlots.All(id => id == 0)
                && actor.Quests.Active.Count == 0 && actor.Quests.Completed.Count == 0;

        /// <summary>
        /// Retires the entry, drops the cancellation hook, and removes the actor only when it is
        /// still untouched at its seat. ClaimActive stays true while any actor remains, so a
        /// lingering actor keeps the seat claimed.
        /// </summary>
        private void RefuseReservation(PortableReservation pending, string code)
        {
            pending.Retired = true;
            pending.CancellationRegistration.Dispose();
            if (ReservedPlacementCurrent(pending) && EmptyPortableActor(pending.Actor!))
            {
                RemovePlayer(pending.Command.PlayerId);
            }
            pending.ClaimActive = pending.Actor != null
                && ReferenceEquals(GetPlayerIfExists(pending.Command.PlayerId), pending.Actor);
            // TrySetResult leaves a task that already completed, for example through cancellation,
            // unchanged.
            pending.Completion.TrySetResult(new PortableCombatActorReservationResult(
                false, code, 0, pending.Command.PlayerId, pending.Command.ReservationId));
        }

        /// <summary>
        /// Requires schema 1, a non-empty commit id, the admission id equal to the import id, and
        /// three 64-character lowercase hex digests. Uppercase digits fail.
        /// </summary>
        private static bool ValidPrecommit(PortableCombatJournalPrecommit? evidence, PortableCombatImportBinding binding)
            => evidence != null && evidence.JournalSchema == 1
                && evidence.CommitId != Guid.Empty && evidence.AdmissionId == binding.ImportId
                && new[] { evidence.IntentSha256, evidence.EnrolledScopeSha256, evidence.DurableRecordSha256 }
                    .All(hash => hash is { Length: 64 } && hash.All(c => c is >= '0' and <= '9' or (>= 'a' and <= 'f')));

        /// <summary>
        /// Imports without a recorded journal precommit are always refused.
        /// </summary>
        public Task<PortableCombatImportResult> QueuePortableCombatImport(
            int playerId, int tick, ReadOnlyMemory<byte> body,
            PortableCombatImportBinding binding, IPortableCombatImportAuthority authority,
            CancellationToken cancellation = default)
            => Task.FromResult(new PortableCombatImportResult(
                false, "private_precommit_required", 0, binding?.PayloadSha256 ?? string.Empty));

        /// <summary>
        /// Queues a portable import through the authoritative tick. The supplied
        /// authority is retained and live-read again during command application
        /// and readback.
        /// </summary>
        public Task<PortableCombatImportResult> QueuePortableCombatImport(
            int playerId, int tick, ReadOnlyMemory<byte> body,
            PortableCombatImportBinding binding, PortableCombatJournalPrecommit evidence,
            IPortableCombatRecordedImportAuthority authority,
            CancellationToken cancellation = default)
        {
            // An import needs a completed, successful reservation with the same binding and
            // authority instance, a future tick, an unused import id, and no other pending import
            // for the player.
            if (_portableImportsStopped || _portableStats == null || _portableIngress == null || authority == null
                || cancellation.IsCancellationRequested || tick <= CurrentTick || !ValidBinding(binding)
                || _usedPortableImports.Contains(binding.ImportId)
                || !ValidPrecommit(evidence, binding)
                || !_portableReservations.TryGetValue(binding.ImportId, out var reservation) || reservation.Retired
                || reservation.AppliedTick == 0 || !reservation.Completion.Task.IsCompletedSuccessfully
                || !reservation.Completion.Task.Result.Reserved
                || reservation.Binding != binding || !ReferenceEquals(reservation.Authority, authority)
                || _portableImports.Values.Any(pending => pending.Actor.PlayerId == playerId))
            {
                return Task.FromResult(new PortableCombatImportResult(
                    false, "import_admission_unavailable", 0, binding?.PayloadSha256 ?? string.Empty));
            }
            // The target must be the reserved, still-empty, unspawned actor.
            var actor = GetPlayerIfExists(playerId);
            if (actor is not { IsSpawned: false } || !ReferenceEquals(reservation.Actor, actor)
                || !EmptyPortableActor(actor) || !string.IsNullOrEmpty(actor.Progression.ClassId)
                || actor.Money != 0 || actor.Progression.Experience != 0 || actor.Progression.SkillPoints != 0
                || actor.InventoryState.Slots == null || actor.EquipmentState.Slots == null
                || actor.InventoryState.Slots.Any(item => !item.IsEmpty)
                || actor.EquipmentState.Slots.Any(item => !item.IsEmpty))
            {
                return Task.FromResult(new PortableCombatImportResult(
                    false, "import_admission_unavailable", 0, binding?.PayloadSha256 ?? string.Empty));
            }

            PortableImport? pending = null;
            try
            {
                // Decoding is checked against the bound payload hash, so a body that does not
                // match the binding throws and is refused.
                var profile = PortableCombatProfileCodec.Decode(body.Span, binding.PayloadSha256);
                if (!ReservationCurrent(reservation) || !authority.IsCurrent(binding)
                    || !authority.TryResolve(binding, profile, out var vitals) || vitals is null)
                {
                    return Task.FromResult(new PortableCombatImportResult(
                        false, "import_policy_unavailable", 0, binding.PayloadSha256));
                }
                // Builds and discards a candidate purely to validate the profile and vitals. An
                // invalid class, item or skill throws into the catch.
                BuildPortableCandidate(profile, playerId, vitals);
                // The body is kept as text in the command and decoded again at apply and readback.
                var text = Encoding.UTF8.GetString(body.Span);
                var command = new ImportPortableCombatProfileCommand(
                    tick, playerId, binding.ImportId, text, binding.PayloadSha256, 0);
                // As with reservations, the precommit is consumed only after local validation
                // succeeds.
                if (!authority.IsPrecommitCurrent(evidence, binding)
                    || !authority.TryConsumePrecommit(evidence, binding, command))
                {
                    return Task.FromResult(new PortableCombatImportResult(
                        false, "private_precommit_refused", 0, binding.PayloadSha256));
                }
                pending = new PortableImport(binding, authority, evidence, reservation, actor, command, vitals, cancellation);
                // The id is marked used at the moment the import becomes pending, so even a later
                // failure cannot be retried under the same id.
                _portableImports.Add(binding.ImportId, pending);
                _usedPortableImports.Add(binding.ImportId);
                // Cancellation completes the task, and Current later notices the cancelled token
                // and refuses the import.
                pending.CancellationRegistration = cancellation.Register(() =>
                    pending.Completion.TrySetResult(new PortableCombatImportResult(
                        false, "import_cancelled", 0, binding.PayloadSha256)));
                _portableIngress(command);
                return pending.Completion.Task;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                if (pending != null)
                {
                    Refuse(pending, "import_validation_refused");
                }
                return Task.FromResult(new PortableCombatImportResult(
                    false, "import_validation_refused", 0, binding.PayloadSha256));
            }
        }

        internal void ApplyPortableCombatImport(ImportPortableCombatProfileCommand command)
        {
            // The command must match the pending one exactly, including actor, body, hash and
            // tick. Other commands are ignored silently.
            if (!_portableImports.TryGetValue(command.AdmissionId, out var pending)
                || command != pending.Command || command.SourceEntityId != pending.Actor.PlayerId
                || command.CanonicalBody != pending.Body
                || command.PayloadSha256 != pending.Binding.PayloadSha256
                || command.Tick != CurrentTick)
            {
                return;
            }
            try
            {
                // A non-zero AppliedTick means the import already applied, and applying twice is
                // refused.
                if (!Current(pending) || pending.AppliedTick != 0)
                {
                    Refuse(pending, "import_authority_changed");
                    return;
                }
                // The body is decoded again from the stored text rather than reused from the
                // admission step.
                var profile = PortableCombatProfileCodec.Decode(
                    Encoding.UTF8.GetBytes(pending.Body),
                    pending.Binding.PayloadSha256);
                // Re-read policy at the exact canonical apply point. A newer
                // manifest/public revision or stable import-history change
                // cancels here before validation, mutation, or readback.
                if (!pending.Authority.TryResolve(pending.Binding, profile, out var vitals)
                    || vitals != pending.Vitals)
                {
                    Refuse(pending, "import_policy_changed");
                    return;
                }
                // The candidate is rebuilt from the live catalog and templates. Content that
                // became invalid throws here and leads to a refusal.
                var candidate = BuildPortableCandidate(profile, pending.Actor.PlayerId, vitals);
                var target = pending.Actor;
                // Progress gained by the reserved actor since admission refuses the import rather
                // than being overwritten.
                if (!string.IsNullOrEmpty(target.Progression.ClassId) || target.Money != 0
                    || target.Progression.Experience != 0 || target.Progression.SkillPoints != 0
                    || target.InventoryState.Slots.Any(item => !item.IsEmpty)
                    || target.EquipmentState.Slots.Any(item => !item.IsEmpty))
                {
                    Refuse(pending, "import_reserved_actor_changed");
                    return;
                }

                // All dependent copied rows are already validated. Mark the
                // journaled transition only here, next to actual mutation.
                pending.AppliedTick = CurrentTick;
                // Copies the class, level, equipment and skills. The skill arrays are cleared and
                // refilled in place, while EquipmentState is replaced by the candidate's object.
                target.Progression.ClassId = candidate.Progression.ClassId;
                target.Progression.Level = candidate.Progression.Level;
                target.EquipmentState = candidate.EquipmentState;
                target.SkillLoadout.SkillStates.Clear();
                Array.Clear(target.SkillLoadout.Slots);
                Array.Clear(target.SkillLoadout.PassiveSlots);
                foreach (var row in candidate.SkillLoadout.SkillStates)
                {
                    target.SkillLoadout.SetState(row.Key, row.Value);
                }
                candidate.SkillLoadout.Slots.CopyTo(target.SkillLoadout.Slots, 0);
                candidate.SkillLoadout.PassiveSlots.CopyTo(target.SkillLoadout.PassiveSlots, 0);
                // Projects the new equipment into the actor's UI slots and recomputes stats, so
                // readback and vitals see the final maxima.
                target.ProjectEquipmentToUiSlots();
                _portableStats!.RecalculatePlayerStats(target, CurrentTick);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Refuse(pending, "import_apply_refused");
            }
        }

        /// <summary>
        /// Runs after the tick's commands. It settles reservations first, then imports, iterating
        /// arrays because the refuse paths mutate the collections.
        /// </summary>
        internal void CompletePortableCombatImports()
        {
            foreach (var pending in _portableReservations.Values
                .Where(row => !row.Retired).ToArray())
            {
                try
                {
                    // A reservation that lost currency is refused in any state, even if it was
                    // already reported as reserved.
                    if (!ReservationCurrent(pending))
                    {
                        RefuseReservation(pending, "reservation_authority_changed");
                    }
                    else if (pending.AppliedTick != 0 && !pending.Completion.Task.IsCompleted)
                    {
                        // An applied reservation succeeds only while its actor is still empty.
                        if (!EmptyPortableActor(pending.Actor!))
                        {
                            RefuseReservation(pending, "reservation_actor_changed");
                        }
                        else
                        {
                            pending.Completion.TrySetResult(new PortableCombatActorReservationResult(
                                true, "reserved", pending.AppliedTick,
                                pending.Command.PlayerId, pending.Command.ReservationId));
                        }
                    }
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    RefuseReservation(pending, "reservation_readback_refused");
                }
            }

            // The import loop walks a copy because both success and failure remove entries from
            // the dictionary.
            foreach (var pending in _portableImports.Values.ToArray())
            {
                try
                {
                    if (!Current(pending))
                    {
                        Refuse(pending, "import_authority_changed");
                        continue;
                    }
                    // An import whose command has not applied yet is left for a later pass.
                    if (pending.AppliedTick == 0)
                    {
                        continue;
                    }
                    // Readback must happen on the tick the import applied. An import applied on an
                    // earlier tick is refused.
                    if (pending.AppliedTick != CurrentTick)
                    {
                        Refuse(pending, "import_tick_incomplete");
                        continue;
                    }

                    var profile = PortableCombatProfileCodec.Decode(
                        Encoding.UTF8.GetBytes(pending.Body),
                        pending.Binding.PayloadSha256);
                    // The policy is read again at readback, and any change in the resolved vitals
                    // refuses.
                    if (!pending.Authority.TryResolve(pending.Binding, profile, out var live)
                        || live != pending.Vitals)
                    {
                        Refuse(pending, "import_policy_changed");
                        continue;
                    }
                    // Stats are recomputed before the vitals are set, so the health, energy and
                    // mana checks use the final maxima.
                    _portableStats!.RecalculatePlayerStats(pending.Actor, CurrentTick);
                    ApplyPortableVitals(pending.Actor, live);
                    // The actor is encoded back into a profile and compared byte for byte with the
                    // body. A mismatch, or a lost currency, refuses.
                    var readback = PortableCombatProfileCodec.Encode(
                        CapturePortableCombatProfile(pending.Actor));
                    if (!readback.AsSpan().SequenceEqual(Encoding.UTF8.GetBytes(pending.Body))
                        || !Current(pending))
                    {
                        Refuse(pending, "import_readback_mismatch");
                        continue;
                    }
                    // The actor spawns alive only with positive health. Zero health spawns it
                    // dead.
                    pending.Actor.IsAlive = live.Health > 0f;
                    pending.Actor.IsSpawned = true;
                    // Success retires the reservation, disposes both cancellation hooks and
                    // removes the import.
                    pending.Reservation.Retired = true;
                    pending.Reservation.CancellationRegistration.Dispose();
                    pending.Completion.TrySetResult(new PortableCombatImportResult(
                        true, "applied", CurrentTick, pending.Binding.PayloadSha256));
                    pending.CancellationRegistration.Dispose();
                    _portableImports.Remove(pending.Binding.ImportId);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    Refuse(pending, "import_readback_refused");
                }
            }
        }

        internal void StopPortableCombatImports()
        {
            // The flag is set before draining, so no queue call can add work in between.
            _portableImportsStopped = true;
            foreach (var pending in _portableImports.Values.ToArray())
            {
                Refuse(pending, "import_host_stopped");
            }
            foreach (var pending in _portableReservations.Values
                .Where(row => !row.Retired).ToArray())
            {
                RefuseReservation(pending, "reservation_host_stopped");
            }
        }

        private void Refuse(PortableImport pending, string code)
        {
            // The removal proof runs before the reservation refusal, so a successfully imported
            // actor that is still untouched is removed.
            pending.CancellationRegistration.Dispose();
            if (CanRemoveFailedPortableImport(pending))
            {
                RemovePlayer(pending.Actor.PlayerId);
            }
            // Refusing the reservation also sets the seat claim from whether the actor survived.
            RefuseReservation(pending.Reservation, code);
            pending.Completion.TrySetResult(new PortableCombatImportResult(
                false, code, 0, pending.Binding.PayloadSha256));
            _portableImports.Remove(pending.Binding.ImportId);
        }

        /// <summary>
        /// A failed import whose intent was already applied may be removed only
        /// while the reserved actor is still exactly the imported, untouched
        /// profile. Any failure to prove that keeps the actor.
        /// </summary>
        private bool CanRemoveFailedPortableImport(PortableImport pending)
        {
            try
            {
                // Removal requires the applied actor to still be in place, dead, moneyless,
                // inexperienced, itemless, without quests and still encoding to the exact body.
                // Any exception keeps the actor.
                return pending.AppliedTick != 0
                    && ReservedPlacementCurrent(pending.Reservation)
                    && pending.Actor is { IsAlive: false, Money: 0 }
                    && pending.Actor.Progression.Experience == 0 && pending.Actor.Progression.SkillPoints == 0
                    && pending.Actor.InventoryState.Slots != null
                    && pending.Actor.InventoryState.Slots.All(item => item.IsEmpty)
                    && pending.Actor.Quests.Active.Count == 0 && pending.Actor.Quests.Completed.Count == 0
                    && Encoding.UTF8.GetBytes(pending.Body).AsSpan().SequenceEqual(
                        PortableCombatProfileCodec.Encode(CapturePortableCombatProfile(pending.Actor)));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                return false;
            }
        }

        private PlayerState BuildPortableCandidate(PortableCombatProfile profile, int playerId, PortableCombatImportVitals vitals)
        {
            // Only known classes and active weapon slots 0 or 1 are accepted.
            if (!GameData.TryGetClass(profile.ClassId, out _) || profile.ActiveWeaponSlot is not (0 or 1))
            {
                throw new InvalidDataException("Unsupported portable class or active weapon.");
            }
            var actor = new PlayerState(playerId);
            actor.Progression.ClassId = profile.ClassId;
            actor.Progression.Level = profile.Level;
            // The candidate has nine equipment slots, and each imported row fills one of them.
            var equipment = EquipmentComponent.Create(9);
            equipment.ActiveWeaponSlot = (EquipmentSlot)profile.ActiveWeaponSlot;
            foreach (var row in profile.Equipment)
            {
                // Each row needs a defined slot within range, quantity 1, a known template that is
                // not admin-bound and can be equipped there, and durability within the template's
                // maximum.
                if (!Enum.IsDefined((EquipmentSlot)row.Slot) || row.Slot >= equipment.Slots.Length
                    || row.Quantity != 1 || !ItemTemplates.TryGet(row.TemplateId, out var template)
                    || template.AdminBound || !template.CanEquip((EquipmentSlot)row.Slot)
                    || row.Durability > template.MaxDurability)
                {
                    throw new InvalidDataException("Unsupported portable equipment.");
                }
                equipment.Slots[row.Slot] = new ItemInstance
                {
                    TemplateId = row.TemplateId,
                    Quantity = row.Quantity,
                    Durability = row.Durability,
                    OwnerEntityId = playerId
                };
            }
            actor.EquipmentState = equipment;
            foreach (var row in profile.Skills)
            {
                // Skills must be known, usable by players, active or passive, and have at least
                // one level. Progress may not exceed the mastery threshold at the lesser of
                // MaxLevel and 4. Active slots must be below 5, passive slots below 2, and each
                // must suit the skill kind.
                bool invalid = !GameData.TryGetSkill(row.TemplateId, out var skill)
                    || skill.EnemyOnly
                    || skill.Kind is not (SkillKind.Active or SkillKind.Passive)
                    || skill.MaxLevel < 1
                    || row.ProgressPoints > SkillProgressionCurve.GetMasteryThreshold(Math.Min(
                        skill.MaxLevel, 4))
                    || (row.ActiveSlot is { } active && (skill.Kind != SkillKind.Active
                        || active >= 5))
                    || (row.PassiveSlot is { } passive && (skill.Kind != SkillKind.Passive
                        || passive >= 2));
                if (invalid)
                {
                    throw new InvalidDataException("Unsupported portable skill or mastery.");
                }
                // The mastery progress is written through GetOrCreateState and SetState, and
                // slotted skills are then placed in the active or passive arrays.
                var state = actor.SkillLoadout.GetOrCreateState(row.TemplateId);
                state.MasteryPoints = row.ProgressPoints;
                actor.SkillLoadout.SetState(row.TemplateId, state);
                if (row.ActiveSlot is { } activeSlot)
                {
                    actor.SkillLoadout.Slots[activeSlot] = row.TemplateId;
                }
                if (row.PassiveSlot is { } passiveSlot)
                {
                    actor.SkillLoadout.PassiveSlots[passiveSlot] = row.TemplateId;
                }
            }
            // Stats are computed before vitals are applied, so health, energy and mana are checked
            // against the candidate's own maxima.
            _portableStats!.RecalculatePlayerStats(actor, CurrentTick);
            ApplyPortableVitals(actor, vitals);
            return actor;
        }

        private static void ApplyPortableVitals(PlayerState actor, PortableCombatImportVitals vitals)
        {
            // Accepts only finite values from zero up to a finite maximum.
            static bool InRange(float value, float maximum)
                => float.IsFinite(value) && float.IsFinite(maximum) && value >= 0f && value <= maximum;
            // Health, energy and mana are bounded by stat-derived maxima, while stamina and rage
            // use the maxima supplied with the vitals. DeviceCharge must be 0 to 2. Any failure
            // throws.
            if (!InRange(vitals.Health, actor.Vitals.MaxHealth)
                || !InRange(vitals.Energy, actor.Resources.MaxEnergy)
                || !InRange(vitals.Mana, actor.Resources.MaxMana)
                || !InRange(vitals.Stamina, vitals.MaxStamina)
                || !InRange(vitals.Rage, vitals.MaxRage)
                || vitals.DeviceCharge is < 0 or > 2
                || !float.IsFinite(vitals.DeviceRecoveryRemainingSeconds)
                || vitals.DeviceRecoveryRemainingSeconds < 0f)
            {
                throw new InvalidDataException("Approved portable vitals do not fit canonical stats.");
            }
            // A new vitals component keeps the current MaxHealth and sets health to the imported
            // value.
            actor.Vitals = new BrileTec.Simulation.Combat.VitalsComponent(
                actor.Vitals.MaxHealth, vitals.Health);
            actor.Resources.Energy = vitals.Energy;
            actor.Resources.Mana = vitals.Mana;
            actor.Resources.MaxStamina = vitals.MaxStamina;
            actor.Resources.Stamina = vitals.Stamina;
            actor.Resources.MaxRage = vitals.MaxRage;
            actor.Resources.Rage = vitals.Rage;
            actor.DeviceCharge = vitals.DeviceCharge;
            actor.DeviceRecoveryRemainingSeconds = vitals.DeviceRecoveryRemainingSeconds;
        }

        /// <summary>
        /// Copy committed inventory and skill state into exact canonical bytes.
        /// Skill rows are strictly ordered by template id; locked skills use
        /// null slots to distinguish retained mastery from equipped choices.
        /// </summary>
        public static PortableCombatProfile CapturePortableCombatProfile(PlayerState actor)
        {
            // Non-empty equipment becomes rows carrying their slot index, in slot order.
            var equipment = actor.EquipmentState.Slots
                .Select((item, slot) => (item, slot))
                .Where(row => !row.item.IsEmpty)
                .Select(row => new PortableEquipmentRow(
                    row.slot, row.item.TemplateId, row.item.Quantity, row.item.Durability))
                .ToArray();
            // Skills are ordered by template id. Each row records the skill's first active and
            // passive slot, or null when it is not slotted.
            var skills = actor.SkillLoadout.SkillStates.OrderBy(row => row.Key)
                .Select(row => new PortableSkillRow(
                    row.Key, row.Value.MasteryPoints,
                    IndexOf(actor.SkillLoadout.Slots, row.Key),
                    IndexOf(actor.SkillLoadout.PassiveSlots, row.Key)))
                .ToArray();
            // Returns the first matching slot, or null when the id is absent.
            static int? IndexOf(int[] slots, int id)
            {
                var index = Array.IndexOf(slots, id);
                return index >= 0 ? index : null;
            }
            // The profile version is written as 1. Codec encoding of this profile is what readback
            // compares.
            return new PortableCombatProfile(
                1, actor.Progression.ClassId, actor.Progression.Level,
                (int)actor.EquipmentState.ActiveWeaponSlot, equipment, skills);
        }

        /// <summary>
        /// Requires non-empty guids, positive generations, revisions and policy revision,
        /// non-negative epochs, a user id equal to the character id, environment "dev" or "prod",
        /// non-blank ids, and 64-character lowercase hex digests.
        /// </summary>
        private static bool ValidBinding(PortableCombatImportBinding? b)
            => b is not null && b.ImportId != Guid.Empty && b.LeaseOperationId != Guid.Empty
                && b.SessionGeneration != Guid.Empty && b.LeaseGeneration > 0
                && b.ControllerGeneration > 0 && b.CheckpointRevision > 0
                && b.WorldEpoch >= 0 && b.CharacterEpoch >= 0 && b.UserId == b.CharacterId
                && !string.IsNullOrWhiteSpace(b.UserId) && b.PolicyRevision > 0
                && b.Environment is "dev" or "prod"
                && new[] { b.TargetId, b.WorldId, b.WorldGeneration, b.PolicyId, b.EligibilityId, b.NormalizationId }
                    .All(s => !string.IsNullOrWhiteSpace(s))
                && new[] { b.PayloadSha256, b.ContentHash, b.PolicySha256, b.EligibilitySha256, b.NormalizationSha256 }
                    .All(s => s is { Length: 64 } && s.All(c => c is >= '0' and <= '9' or (>= 'a' and <= 'f')));

        /// <summary>Authority-only shared WorldLab state. Clients never retain this reference.</summary>
        public WorldLabWorld? WorldLab { get; internal set; }
        /// <summary>
        /// Set internally like WorldLab. Nothing here reads it.
        /// </summary>
        public PlayerWorkloadFixture? PlayerWorkload { get; internal set; }

        // ========== World Object Transitions ==========

        /// <summary>
        /// Monotonic object-transition counter. It advances once for each atomic
        /// damage, state change, destruction, or explosion impulse; broadcast can
        /// retain the latest without replaying every intermediate move.
        /// </summary>
        public long WorldObjectRevision { get; private set; }

        /// <summary>
        /// Immutable generation of the bounded sealed object inventory. It changes
        /// only when map/layout geometry is regenerated.
        /// </summary>
        public long WorldObjectBaseRevision { get; private set; }

        private void SealWorldObjectBaseline()
        {
            // The baseline is ordered by placement id, and each row's collider array is cloned so
            // later edits to live rows cannot reach it.
            var rows = ArenaLayout.ObjectPlacements.OrderBy(row => row.Id)
                .Select(row => row with { Components = (ResolvedObjectCollider[])row.Components.Clone() })
                .ToArray();
            // Called only for its checks. A plan the serializer cannot encode throws here, before
            // any revision changes.
            ResolvedObjectPlanSectionSerializer.GetEncodedSize(rows);
            // A fresh context may regenerate while its revision remains zero;
            // the object revision is raised to at least one so every sealed
            // generation carries a valid state revision.
            WorldObjectBaseRevision = checked(WorldObjectBaseRevision + 1);
            // Raising the revision to at least 1 ensures a sealed generation never carries
            // revision zero.
            if (WorldObjectRevision <= 0)
            {
                WorldObjectRevision = 1;
            }
            // The baseline is published only after the size check passes.
            WorldObjectBaseline = rows; // publish only after the whole plan is valid
            ArenaLayout.ObjectPlanRevision = WorldObjectRevision;
            WorldObjectCollision.InvalidatePlanCache(ArenaLayout);
            if (MultiArena != null)
            {
                // Each sub-arena receives the same plan revision, and its collision plan cache is
                // invalidated.
                foreach (var arena in MultiArena.Arenas)
                {
                    arena.ObjectPlanRevision = WorldObjectRevision;
                    WorldObjectCollision.InvalidatePlanCache(arena);
                }
            }
        }

        private void AdmitWorldObjectGeneration(
            ArenaLayout arena,
            MultiArenaLayout? world,
            NavigationGrid navigation,
            NavigationGrid[]? arenaGrids)
        {
            // The placement list is checked for encodability before a receipt is built.
            ResolvedObjectPlanSectionSerializer.GetEncodedSize(arena.ObjectPlacements);
            // The receipt uses the base revision that SealWorldObjectBaseline is about to assign,
            // so the dry run matches the generation that will be sealed.
            var receipt = new ObjectPlanReceipt(-1, checked(WorldObjectBaseRevision + 1), arena.ObjectPlanHash);
            // Without per-arena grids, the composite alone is encoded as grid 0 at version 1.
            var grids = arenaGrids == null
                ? new[] { ArenaGridSnapshot.FromNavigationGrid(0, 1, navigation.CreateSnapshot()) }
                : arenaGrids
                    .Select((grid, index) => (grid, index))
                    // An arena the generator left out has no grid; the static layout lists grids by
                    // arena id, so an absent one is simply not written.
                    .Where(entry => entry.grid != null)
                    .Select(entry => ArenaGridSnapshot.FromNavigationGrid(entry.index, 1, entry.grid.CreateSnapshot()))
                    .ToArray();
            // Exercises the exact transport encoder and contributes any view
            // budget/static metadata failure before this generation is sealed.
            WorldObjectStaticLayoutSerializer.Serialize(arena, world, receipt, navigation.CreateSnapshot(), grids);
        }

        private void AdmitChapterBarrierGeneration(
            ArenaLayout arena,
            MultiArenaLayout world,
            NavigationGrid navigation,
            NavigationGrid[] arenaGrids,
            long generation,
            long revision)
        {
            // The receipt carries the sealed baseline's plan hash; a transient
            // state is encoded for serializer validation of the candidate rows.
            var receipt = new ObjectPlanReceipt(
                -1,
                generation,
                ObjectColliderMath.ComputePlanHash(WorldObjectBaseline));
            // Encodes the candidate rows as a state delta against the sealed baseline at the
            // candidate revision. The baseline itself is not resealed.
            ObjectPlanStateProtocol.ToBytes(
                ObjectPlanStateProtocol.CreateState(
                    receipt,
                    WorldObjectBaseline,
                    arena.ObjectPlacements,
                    revision));
            // Candidate grids are encoded with their current stored versions, or at least 1.
            var grids = arenaGrids
                .Select((grid, index) => (grid, index))
                .Where(entry => entry.grid != null)
                .Select(entry => ArenaGridSnapshot.FromNavigationGrid(
                    entry.index,
                    Math.Max(1, ArenaGridVersions?[entry.index] ?? 1),
                    entry.grid.CreateSnapshot()))
                .ToArray();
            // Any exception from the serializers escapes to SetChapterBarrier before it publishes.
            WorldObjectStaticLayoutSerializer.Serialize(arena, world, receipt, navigation.CreateSnapshot(), grids);
        }

        private static MultiArenaLayout CopyWorldForChapterBarrier(
            MultiArenaLayout source,
            int changedArena,
            ArenaLayout arena)
        {
            // Copies the bounds and per-arena arrays so the source world stays unchanged while the
            // candidate differs in one arena.
            var world = new MultiArenaLayout
            {
                WorldMovementBounds = source.WorldMovementBounds,
                WorldNavigationBounds = source.WorldNavigationBounds
            };
            source.ArenaCenters.CopyTo(world.ArenaCenters, 0);
            source.ArenaSizes.CopyTo(world.ArenaSizes, 0);
            source.ArenaThemes.CopyTo(world.ArenaThemes, 0);
            // Arena references are copied shallowly, and only the changed slot then points to the
            // new arena.
            source.Arenas.CopyTo(world.Arenas, 0);
            world.Arenas[changedArena] = arena;
            world.TeleportPads.AddRange(source.TeleportPads);
            world.AllSpawnPoints.AddRange(source.AllSpawnPoints);
            // Aggregate walls and roles are rebuilt in arena order, which keeps them
            // index-parallel with each arena's lists.
            foreach (var declaredArena in world.Arenas)
            {
                world.AllWalls.AddRange(declaredArena.Walls);
                world.AllWallRoles.AddRange(declaredArena.WallRoles);
            }

            return world;
        }

        /// <summary>
        /// Adds the arena scenes and scene placements authored in game data to the generated
        /// world, in id order. Scene positions are authored relative to their arena's centre. The
        /// world's aggregate wall and spawn lists are rebuilt in arena order afterwards, so they
        /// stay index-parallel with each arena's lists. An asset or arena that does not exist
        /// throws rather than being skipped.
        /// </summary>
        private void ApplyAuthoredWorldScenes(MultiArenaLayout world)
        {
            // Copies the scene placements into a list so the scene loop can add to it without
            // changing the catalog.
            var placements = GameData.ScenePlacements.Values.ToList();
            bool changed = false;
            // Scenes are visited in ordinal id order, so the results are the same on every host.
            foreach (var scene in GameData.ArenaScenes.Values.OrderBy(s => s.Id, StringComparer.Ordinal))
            {
                var arena = AuthoredSceneArena(world, scene.ArenaIndex);
                var center = world.ArenaCenters[scene.ArenaIndex];
                foreach (var wall in scene.Walls)
                {
                    // The wall center is offset by the arena center, and the size is copied
                    // unchanged. Each added wall gets a matching role.
                    arena.Walls.Add(new WallSegment(
                        new Stride.Core.Mathematics.Vector3(wall.Position.X + center.X, wall.Position.Y + center.Y, wall.Position.Z + center.Z),
                        new Stride.Core.Mathematics.Vector3(wall.Size.X, wall.Size.Y, wall.Size.Z)));
                    arena.WallRoles.Add((ArenaWallRole)wall.Role);
                    changed = true;
                }
                foreach (var spawn in scene.SpawnPoints)
                {
                    // Spawn points are offset by the arena center in all three axes.
                    arena.SpawnPoints.Add(new Stride.Core.Mathematics.Vector3(spawn.X + center.X, spawn.Y + center.Y, spawn.Z + center.Z));
                    changed = true;
                }
                // Placements from a scene are forced into that scene's arena index.
                placements.AddRange(scene.Placements.Select(p => p with { ArenaIndex = scene.ArenaIndex }));
            }

            // Placements are resolved in id order and offset by their arena center. An unknown
            // asset or arena throws.
            foreach (var placement in placements.OrderBy(p => p.Id))
            {
                var arena = AuthoredSceneArena(world, placement.ArenaIndex);
                if (!GameData.WorldObjects.TryGetValue(placement.AssetId, out var definition))
                {
                    throw new InvalidOperationException($"Scene placement {placement.Id} names unknown asset '{placement.AssetId}'.");
                }
                var center = world.ArenaCenters[placement.ArenaIndex];
                arena.ObjectPlacements.Add(ObjectColliderMath.Resolve(
                    definition,
                    placement with { Position = placement.Position + new Vector3(center.X, center.Y, center.Z) },
                    ObjectIntactState.Intact));
            }

            // Only added walls or spawns trigger the rebuild below. Placements alone leave the
            // aggregate lists as they were.
            if (!changed)
            {
                return;
            }
            // The aggregates are cleared and refilled so they stay index-parallel with each arena
            // after the insertions.
            world.AllWalls.Clear();
            world.AllWallRoles.Clear();
            world.AllSpawnPoints.Clear();
            foreach (var arena in world.Arenas)
            {
                if (arena == null) continue;
                // Each arena's wall index is rebuilt after its scene walls were added.
                arena.BuildWallIndex(10f);
                world.AllWalls.AddRange(arena.Walls);
                world.AllWallRoles.AddRange(arena.WallRoles);
                world.AllSpawnPoints.AddRange(arena.SpawnPoints);
            }
        }

        /// <summary>
        /// Out-of-range or missing arenas throw instead of being skipped.
        /// </summary>
        private static ArenaLayout AuthoredSceneArena(MultiArenaLayout world, int arenaIndex)
            => (uint)arenaIndex < (uint)world.Arenas.Length && world.Arenas[arenaIndex] is { } arena
                ? arena
                : throw new InvalidOperationException($"Authored scene names arena {arenaIndex}, which does not exist.");

        /// <summary>
        /// A reservation stays current while its token is not cancelled, its authority still
        /// vouches for the binding and, once applied, its actor still stands where it was placed.
        /// </summary>
        private bool ReservationCurrent(PortableReservation pending)
            => !pending.Cancellation.IsCancellationRequested
                && pending.Authority.IsCurrent(pending.Binding)
                && (pending.Actor == null || ReservedPlacementCurrent(pending));

        /// <summary>
        /// An import stays current while its token is not cancelled, its authority still vouches
        /// for the binding, its actor is still the live player and its reservation is current.
        /// </summary>
        private bool Current(PortableImport pending)
            => !pending.Cancellation.IsCancellationRequested
                && pending.Authority.IsCurrent(pending.Binding)
                && ReferenceEquals(GetPlayerIfExists(pending.Actor.PlayerId), pending.Actor)
                && ReservationCurrent(pending.Reservation);

        private static void RequireNavigationDimensions(ArenaLayout arena, float cellSize)
        {
            // A non-finite or non-positive cell size or navigation bound throws.
            if (!float.IsFinite(cellSize) || cellSize <= 0f
                || !float.IsFinite(arena.NavigationBounds.X)
                || !float.IsFinite(arena.NavigationBounds.Y)
                || arena.NavigationBounds.X <= 0f || arena.NavigationBounds.Y <= 0f)
            {
                throw new ArgumentException("Navigation dimensions must be finite and positive.");
            }
            // The bounds are doubled before division. For example, bounds of 100 by 80 with
            // 2.5-unit cells give 80 by 64.
            var width = MathF.Ceiling(arena.NavigationBounds.X * 2f / cellSize);
            var height = MathF.Ceiling(arena.NavigationBounds.Y * 2f / cellSize);
            if (width > 1_048_576f || height > 1_048_576f)
            {
                throw new ArgumentException("Navigation dimensions exceed transport admission.");
            }
            // OR-ing with 1 rounds an even count up to the next odd number. For example, 80
            // becomes 81 and 64 becomes 65, for 5265 cells, well under the limit.
            var oddWidth = (long)width | 1L;
            var oddHeight = (long)height | 1L;
            // The product is computed in long, so large grids cannot overflow before the
            // comparison.
            if (oddWidth * oddHeight > 1_048_576L)
            {
                throw new ArgumentException("Navigation cell inventory exceeds transport admission.");
            }
        }

        // ========== World Object Querying & Damage ==========

        /// <summary>
        /// Fixed-point destructible object damage. Returns true only for the
        /// atomic revision transition performed by the authoritative caller.
        /// Any callable projectile/explosion route shares this single-reduction
        /// implementation, preserving the save-health and network invariants.
        /// </summary>
        public bool DamageWorldObject(int placementId, int damage)
        {
            // Non-positive damage, or a world that is not multi-arena, returns false without
            // changes.
            if (damage <= 0 || ArenaLayout == null || MultiArena == null)
            {
                return false;
            }

            var index = ArenaLayout.ObjectPlacements.FindIndex(value => value.Id == placementId);
            if (index < 0)
            {
                return false;
            }
            var source = ArenaLayout.ObjectPlacements[index];
            // Unbreakable and already broken objects cannot take damage.
            if (!source.Breakable || source.State == ObjectIntactState.Broken)
            {
                return false;
            }
            // Health floors at zero. For example, 30 health taking 50 damage becomes 0 and the
            // object breaks, while taking 10 leaves 20 and it stays intact.
            var health = Math.Max(0, source.Health - damage);
            // On breaking, the colliders stop blocking movement, projectiles and sight. Intact
            // objects keep their original colliders.
            var updated = source with
            {
                Health = health,
                State = health == 0 ? ObjectIntactState.Broken : ObjectIntactState.Intact,
                Components = health == 0 ? source.Components.Select(component => component with
                {
                    Solid = false,
                    BlocksProjectiles = false,
                    BlocksLineOfSight = false
                }).ToArray() : source.Components
            };
            // The canonical hash is recomputed without a definition, unlike BreakLastCartProp.
            updated = updated with { CanonicalHash = ObjectColliderMath.ComputeCanonicalHash(updated, null) };

            ArenaLayout.ObjectPlacements[index] = updated;
            // The composite row was already written. An arena lacking the id throws
            // InvalidOperationException at this point.
            var arena = MultiArena.Arenas[updated.ArenaIndex];
            var localIndex = arena.ObjectPlacements.FindIndex(value => value.Id == placementId);
            if (localIndex < 0)
            {
                throw new InvalidOperationException("Composite and arena object plans disagree.");
            }
            arena.ObjectPlacements[localIndex] = updated;
            // Both plan hashes are recomputed, and a single revision step stamps both layouts.
            arena.ObjectPlanHash = ObjectColliderMath.ComputePlanHash(arena.ObjectPlacements);
            ArenaLayout.ObjectPlanHash = ObjectColliderMath.ComputePlanHash(ArenaLayout.ObjectPlacements);
            WorldObjectRevision++;
            ArenaLayout.ObjectPlanRevision = arena.ObjectPlanRevision = WorldObjectRevision;
            WorldObjectCollision.InvalidatePlanCache(arena);
            WorldObjectCollision.InvalidatePlanCache(ArenaLayout);
            // Navigation changes only when an object breaks. Partial damage keeps the grids as
            // they are.
            if (health == 0)
            {
                RebuildWorldObjectNavigation(updated.ArenaIndex);
            }
            return true;
        }

        private void RebuildWorldObjectNavigation(int arenaIndex)
        {
            // Single-arena worlds return without rebuilding.
            if (MultiArena == null || ArenaLayout == null || ArenaGrids == null)
            {
                return;
            }
            var localPrevious = ArenaGrids[arenaIndex];
            var compositePrevious = NavigationGrid;
            // Both grids reuse the arena grid's cell size, or 2.5 when that slot has none.
            var cellSize = localPrevious?.CellSize ?? 2.5f;
            var localNext = new NavigationGrid(
                cellSize, MultiArena.Arenas[arenaIndex], 0f, MultiArena.ArenaCenters[arenaIndex]);
            localNext.SetRouteCatalog(
                GameData,
                arenaIndex,
                MultiArena.ArenaCenters[arenaIndex].X,
                MultiArena.ArenaCenters[arenaIndex].Z);
            ArenaGrids[arenaIndex] = localNext;
            NavigationGrid = new NavigationGrid(cellSize, ArenaLayout);
            // Dynamic cells are copied into the new grids without recalculating accessibility,
            // unlike PreserveDynamicCells.
            CopyDynamicCells(localPrevious, localNext);
            CopyDynamicCells(compositePrevious, NavigationGrid);
            InvalidateDynamicSpatialGrids();
        }

        internal static void PreserveDynamicCells(
            NavigationGrid? previous,
            NavigationGrid current)
        {
            // A missing previous grid leaves the new grid with static geometry only.
            if (previous is null)
            {
                return;
            }
            // Cells are copied by coordinate across the previous grid's full width and height.
            for (int x = 0; x < previous.Width; x++)
            for (int y = 0; y < previous.Height; y++)
            {
                var state = previous.GetCell(x, y);
                if (state is CellState.Occupied
                    or CellState.ConstructionReserved
                    or CellState.DynamicBlock)
                {
                    current.SetCell(x, y, state);
                }
            }
            // Accessibility is recalculated once after all the copies.
            current.RecalculateAccessibility();
        }

        internal static void RequireAuthoredArena(int index)
        {
            // Accepts arena indexes 0 to 9. The uint cast also rejects negative values.
            if ((uint)index >= 10u)
                throw new ArgumentException($"Authored arena {index} is outside the world.");
        }

        /// <summary>
        /// Copies the three components into a Stride vector with no axis swap.
        /// </summary>
        internal static Stride.Core.Mathematics.Vector3 ToStride(Vector3 value)
            => new(value.X, value.Y, value.Z);

        internal static void CopyDynamicCells(
            NavigationGrid? previous,
            NavigationGrid current)
        {
            if (previous is null)
            {
                return;
            }
            // Same copy as PreserveDynamicCells without the accessibility pass.
            for (int x = 0; x < previous.Width; x++)
            for (int y = 0; y < previous.Height; y++)
            {
                var state = previous.GetCell(x, y);
                if (state is CellState.Occupied or CellState.ConstructionReserved
                    or CellState.DynamicBlock)
                {
                    current.SetCell(x, y, state);
                }
            }
        }

        /// <summary>
        /// Pending import state. The readonly fields are fixed at admission, and only the
        /// cancellation hook and AppliedTick change afterwards.
        /// </summary>
        private sealed class PortableImport
        {
            /// <summary>
            /// The binding, authority and evidence are rechecked against live policy by Current and
            /// by the apply and readback steps.
            /// </summary>
            internal readonly PortableCombatImportBinding Binding;
            internal readonly IPortableCombatRecordedImportAuthority Authority;
            internal readonly PortableCombatJournalPrecommit Evidence;
            /// <summary>
            /// The reservation this import builds on. Success retires it, and failure refuses it.
            /// </summary>
            internal readonly PortableReservation Reservation;
            internal readonly PlayerState Actor;
            internal readonly ImportPortableCombatProfileCommand Command;
            /// <summary>
            /// Always equal to the command's canonical body. Apply and readback decode and compare
            /// this text.
            /// </summary>
            internal readonly string Body;
            /// <summary>
            /// The vitals approved at admission. Any later resolve must produce equal vitals.
            /// </summary>
            internal readonly PortableCombatImportVitals Vitals;
            internal readonly CancellationToken Cancellation;
            internal readonly TaskCompletionSource<PortableCombatImportResult> Completion;
            internal CancellationTokenRegistration CancellationRegistration;
            /// <summary>
            /// Zero until ApplyPortableCombatImport mutates the actor, then the tick of that
            /// mutation.
            /// </summary>
            internal int AppliedTick;

            public PortableImport(
                PortableCombatImportBinding binding,
                IPortableCombatRecordedImportAuthority authority,
                PortableCombatJournalPrecommit evidence,
                PortableReservation reservation,
                PlayerState actor,
                ImportPortableCombatProfileCommand command,
                PortableCombatImportVitals vitals,
                CancellationToken cancellation)
            {
                Binding = binding;
                Authority = authority;
                Evidence = evidence;
                Reservation = reservation;
                Actor = actor;
                Command = command;
                Body = command.CanonicalBody;
                Vitals = vitals;
                Cancellation = cancellation;
                // RunContinuationsAsynchronously keeps awaiting code from running inline when the
                // tick thread completes the task.
                Completion = new TaskCompletionSource<PortableCombatImportResult>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }

        /// <summary>
        /// Pending reservation state shared by admission, apply, completion and refusal. Retired
        /// and ClaimActive track its lifecycle.
        /// </summary>
        private sealed class PortableReservation
        {
            internal readonly ReservePortableCombatActorCommand Command;
            internal readonly PortableCombatImportBinding Binding;
            internal readonly PortableCombatJournalPrecommit Evidence;
            internal readonly IPortableCombatRecordedImportAuthority Authority;
            internal readonly CancellationToken Cancellation;
            internal readonly TaskCompletionSource<PortableCombatActorReservationResult> Completion;
            internal CancellationTokenRegistration CancellationRegistration;
            /// <summary>
            /// Null until the tick applies the reservation, then the placeholder actor added to the
            /// player store.
            /// </summary>
            internal PlayerState? Actor;
            internal float X;
            internal float Z;
            /// <summary>
            /// Zero until applied. Imports require this to be non-zero.
            /// </summary>
            internal int AppliedTick;
            /// <summary>
            /// Set by RefuseReservation and by a successful import. Retired entries stay in the
            /// dictionary.
            /// </summary>
            internal bool Retired;
            /// <summary>
            /// Whether this reservation still holds its seat. It starts true, and on refusal it is
            /// true only while the actor remains.
            /// </summary>
            internal bool ClaimActive;

            public PortableReservation(
                ReservePortableCombatActorCommand command,
                PortableCombatImportBinding binding,
                PortableCombatJournalPrecommit evidence,
                IPortableCombatRecordedImportAuthority authority,
                CancellationToken cancellation)
            {
                Command = command;
                Binding = binding;
                Evidence = evidence;
                Authority = authority;
                Cancellation = cancellation;
                Completion = new TaskCompletionSource<PortableCombatActorReservationResult>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                // A new reservation claims its seat immediately, before the tick applies it.
                ClaimActive = true;
            }
        }
    }
}
