/*
 * Holds the world state for one simulation tick as a set of read-only slots, and makes modified
 * copies of that state instead of changing it in place. Data enters through the public
 * constructors. The shorter constructors chain into the full one, and the full one replaces
 * missing collections and several state objects with empty defaults. Every With method builds a
 * copy through the private constructor, passing each slot in the public constructor's positional
 * order plus one trailing flag. That flag is the settlement membership receipt, which no public
 * constructor can set. The copy shares every untouched reference with the source. Because the
 * defaults are applied again on each copy, a null passed to a With method turns into the same
 * empty default a fresh snapshot would get.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using BrileTec.Shared.Contracts.Snapshot;
using BrileTec.Shared.Events;
using BrileTec.Shared.Navigation;
using BrileTec.Shared.Networking;
using BrileTec.Shared.Wave;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Spawning;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Snapshot
{
    /// <summary>
    /// Immutable, cloned view of the simulation world state (used for snapshot networking & rendering).
    /// </summary>
    public sealed class WorldStateSnapshot
    {
        /// <summary>
        /// Simulation tick number. Every copy made by the With methods passes this value through
        /// unchanged, and none of them accepts a new tick. A derived client view or filtered view
        /// therefore still reports the tick of the snapshot it came from.
        /// </summary>
        public int Tick { get; }

        /// <summary>
        /// Stored exactly as passed to the constructor, with no null fallback. Among the copy
        /// methods here, only WithVisibilityFilter supplies a different player list; every other
        /// copy shares this same list reference.
        /// </summary>
        public IReadOnlyList<PlayerSnapshot> Players { get; }

        /// <summary>
        /// Stored as passed, with no null fallback. The convenience constructors that omit towers
        /// pass Array.Empty instead. Only WithVisibilityFilter replaces this list in a copy.
        /// </summary>
        public IReadOnlyList<TowerSnapshot> Towers { get; }

        /// <summary>
        /// Stored as passed, with no null fallback. Constructors that take no agents pass an empty
        /// array. Only WithVisibilityFilter replaces this list in a copy.
        /// </summary>
        public IReadOnlyList<AIAgentSnapshot> Agents { get; }

        /// <summary>
        /// Stored as passed, with no null fallback. Only the full constructor accepts projectiles;
        /// every shorter overload supplies Array.Empty. Only WithVisibilityFilter replaces this
        /// list in a copy.
        /// </summary>
        public IReadOnlyList<ProjectileSnapshot> Projectiles { get; }

        /// <summary>
        /// Never null: a null argument becomes a shared empty array. The constructor sets it, and
        /// WithVisibilityFilter swaps it; every other copy keeps the current list.
        /// </summary>
        public IReadOnlyList<TowerDebrisSnapshot> TowerDebris { get; }

        /// <summary>
        /// Never null: a null argument allocates a new empty Dictionary. Each int key maps to an
        /// array of Vector3 points. Only WithVisibilityFilter supplies a different map to a copy;
        /// all other copies share this dictionary instance.
        /// </summary>
        public IReadOnlyDictionary<int, Vector3[]> AgentPaths { get; }

        /// <summary>
        /// Nullable, with no fallback. WithClientView and WithCachedWorldData both overwrite it
        /// with their argument as given. Passing null to either of them clears the layout in the
        /// copy rather than keeping this instance's value.
        /// </summary>
        public ArenaLayout? ArenaLayout { get; }

        /// <summary>Navigation walkability grid snapshot (null if grid not built).</summary>
        public NavigationGridSnapshot? GridSnapshot { get; }

        /// <summary>Wave/Spawner state snapshot.</summary>
        public WaveSnapshot? Wave { get; }

        /// <summary>Arena config approval state — null when not set.</summary>
        public ArenaConfigApprovalSnapshot? ArenaConfigApproval { get; }

        /// <summary>Game messages — empty when none.</summary>
        public IReadOnlyList<GameMessageEvent> GameMessages { get; }

        /// <summary>Server-side stats — null if server stats not available.</summary>
        public ServerStatsSnapshot? ServerStats { get; }

        /// <summary>Multi-arena layout info — null if no multi-arena is configured.</summary>
        public MultiArenaLayout? MultiArena { get; }

        /// <summary>Per-arena navigation grid snapshots (for multi-arena mode) — empty if no multi-arena.</summary>
        public IReadOnlyList<ArenaGridSnapshot> ArenaGridSnapshots { get; }

        /// <summary>
        /// Never null: a null argument becomes an empty array. Only WithEntityPoses replaces it.
        /// The client-view, visibility and cache merges all carry the current list forward.
        /// </summary>
        public IReadOnlyList<EntityPoseSnapshot> EntityPoses { get; }

        /// <summary>
        /// Nullable, and null means not set. WithPlayerUiState and WithCachedWorldData replace it.
        /// In WithCachedWorldData the cached argument wins even when it is null.
        /// </summary>
        public PlayerUiStateSnapshot? PlayerUiState { get; }

        /// <summary>
        /// Never null: a null argument becomes an empty array. It can be replaced through
        /// WithNpcState or WithVisibilityFilter, and both of those accept null and end up empty.
        /// </summary>
        public IReadOnlyList<NpcSnapshot> Npcs { get; }

        /// <summary>
        /// Nullable, with no default. It is replaced by WithQuestState or by the cached value in
        /// WithCachedWorldData.
        /// </summary>
        public QuestStateSnapshot? QuestState { get; }

        /// <summary>
        /// Nullable, with no default. It is replaced by WithShopState or by the cached value in
        /// WithCachedWorldData.
        /// </summary>
        public ShopStateSnapshot? ShopState { get; }

        /// <summary>
        /// Nullable, with no default. It is replaced by WithCraftingState or by the cached value in
        /// WithCachedWorldData.
        /// </summary>
        public CraftingStateSnapshot? CraftingState { get; }

        /// <summary>
        /// Never null: a null argument becomes an empty array. It is replaced through
        /// WithWorldPickups or WithVisibilityFilter.
        /// </summary>
        public IReadOnlyList<WorldPickupSnapshot> WorldPickups { get; }

        /// <summary>
        /// Nullable, with no default. Only WithPlayerResourceState changes it in a copy; none of
        /// the merge helpers touches it.
        /// </summary>
        public PlayerResourceStateSnapshot? PlayerResourceState { get; }

        /// <summary>
        /// Nullable, with no default. Only WithStatusEffectState changes it in a copy.
        /// </summary>
        public StatusEffectStateSnapshot? StatusEffectState { get; }

        /// <summary>
        /// Never null: a null argument becomes an empty array. It is replaced through WithGoldDrops
        /// or WithVisibilityFilter.
        /// </summary>
        public IReadOnlyList<GoldDropSnapshot> GoldDrops { get; }

        /// <summary>
        /// Never null: a null argument becomes an empty array. It is replaced through
        /// WithLootContainers or WithVisibilityFilter.
        /// </summary>
        public IReadOnlyList<LootContainerSnapshot> LootContainers { get; }

        /// <summary>Structure build environment for this snapshot — never null (empty stub when unavailable).</summary>
        public BuildEnvironmentSnapshot BuildEnvironment { get; }

        /// <summary>
        /// While false, receive/local pipelines use cached building tabs until a packet carries new data.
        /// </summary>
        public bool HasBuildEnvironmentPayload { get; }

        /// <summary>
        /// Never null: a null argument maps to SkillCastStateSnapshot.Empty. It can be swapped by
        /// WithSkillCastState or WithVisibilityFilter, and null passed to either yields Empty
        /// again.
        /// </summary>
        public SkillCastStateSnapshot SkillCastState { get; }

        /// <summary>Storm Link charge state per player-owned totem — empty if no storm links active.</summary>
        public StormLinkStateSnapshot StormLinkState { get; }

        /// <summary>Meteor Rain charge state per player — empty if no meteor rain active.</summary>
        public MeteorRainStateSnapshot MeteorRainState { get; }

        /// <summary>Server-authoritative projectile impact events since last snapshot.</summary>
        public IReadOnlyList<ProjectileImpactSnapshot> ProjectileImpacts { get; }

        /// <summary>Unified active dialog for the viewing player — null if no dialog active.</summary>
        public DialogStateSnapshot? DialogState { get; }

        /// <summary>World-object removals emitted by the simulation since the last snapshot.</summary>
        public IReadOnlyList<WorldObjectRemovalSnapshot> WorldObjectRemovals { get; }

        /// <summary>Per-party member roster — identity for the party HUD strip (null when not set).</summary>
        public IReadOnlyDictionary<int, PartyRosterView>? PartyRosters { get; }

        /// <summary>Settlement membership/contribution state per player — null when not set.</summary>
        public IReadOnlyDictionary<int, SettlementStateView>? SettlementStates { get; }
        /// <summary>
        /// False for every snapshot built through a public constructor. It becomes true only
        /// through the private constructor, which WithSettlementMembershipStatePayloadReceipt uses
        /// to flip it. Every other copy method forwards the current value as its last argument.
        /// </summary>
        public bool HasSettlementMembershipStatePayload { get; }

        /// <summary>Active trade sessions per player — null when not set.</summary>
        public IReadOnlyDictionary<int, TradeStateView>? TradeStates { get; }

        /// <summary>Market supply/demand state for display — null when not set.</summary>
        public MarketStateView? MarketState { get; }

        /// <summary>
        /// Smallest overload: players plus optional layout and grid. It fills towers, agents and
        /// projectiles with shared empty arrays. The trailing null, null fill the agentPaths and
        /// wave slots, so AgentPaths becomes a new empty dictionary and Wave stays null. Every
        /// later optional slot takes its default, so all collections are empty and the build,
        /// skill-cast, storm-link and meteor-rain slots hold their Empty instances.
        /// </summary>
        public WorldStateSnapshot(int tick, IReadOnlyList<PlayerSnapshot> players,
            ArenaLayout? arenaLayout = null,
            NavigationGridSnapshot? gridSnapshot = null)
            : this(tick, players, Array.Empty<TowerSnapshot>(), Array.Empty<AIAgentSnapshot>(), Array.Empty<ProjectileSnapshot>(), arenaLayout, gridSnapshot,
                null, null)
        {
        }

        /// <summary>
        /// Same as the players-only overload, but towers are supplied. Agents and projectiles
        /// default to empty arrays, and every later slot gets the full constructor's defaults.
        /// </summary>
        public WorldStateSnapshot(int tick, IReadOnlyList<PlayerSnapshot> players, IReadOnlyList<TowerSnapshot> towers,
            ArenaLayout? arenaLayout = null, NavigationGridSnapshot? gridSnapshot = null)
            : this(tick, players, towers, Array.Empty<AIAgentSnapshot>(), Array.Empty<ProjectileSnapshot>(), arenaLayout, gridSnapshot,
                null, null)
        {
        }

        /// <summary>
        /// Supplies players, towers and agents; projectiles become an empty array. With nine
        /// positional arguments this call cannot match the private constructor, which requires all
        /// of its parameters. It binds to the full public one, so the settlement receipt flag
        /// starts false.
        /// </summary>
        public WorldStateSnapshot(int tick, IReadOnlyList<PlayerSnapshot> players, IReadOnlyList<TowerSnapshot> towers,
            IReadOnlyList<AIAgentSnapshot> agents, ArenaLayout? arenaLayout = null, NavigationGridSnapshot? gridSnapshot = null)
            : this(tick, players, towers, agents, Array.Empty<ProjectileSnapshot>(), arenaLayout, gridSnapshot,
                null, null)
        {
        }

        /// <summary>
        /// Full public constructor. Its parameter order is the positional contract that every With
        /// method follows through the private constructor. Note that hasBuildEnvironmentPayload
        /// sits between arenaConfigApproval and skillCastState, so inserting or reordering a
        /// parameter here shifts every positional call below. Only tick and the first four lists
        /// are required.
        /// </summary>
        public WorldStateSnapshot(
            int tick,
            IReadOnlyList<PlayerSnapshot> players,
            IReadOnlyList<TowerSnapshot> towers,
            IReadOnlyList<AIAgentSnapshot> agents,
            IReadOnlyList<ProjectileSnapshot> projectiles,
            ArenaLayout? arenaLayout = null,
            NavigationGridSnapshot? gridSnapshot = null,
            IReadOnlyDictionary<int, Vector3[]>? agentPaths = null,
            WaveSnapshot? wave = null,
            IReadOnlyList<GameMessageEvent>? gameMessages = null,
            ServerStatsSnapshot? serverStats = null,
            MultiArenaLayout? multiArena = null,
            IReadOnlyList<ArenaGridSnapshot>? arenaGridSnapshots = null,
            IReadOnlyList<EntityPoseSnapshot>? entityPoses = null,
            PlayerUiStateSnapshot? playerUiState = null,
            IReadOnlyList<TowerDebrisSnapshot>? towerDebris = null,
            IReadOnlyList<NpcSnapshot>? npcs = null,
            QuestStateSnapshot? questState = null,
            ShopStateSnapshot? shopState = null,
            CraftingStateSnapshot? craftingState = null,
            IReadOnlyList<WorldPickupSnapshot>? worldPickups = null,
            PlayerResourceStateSnapshot? playerResourceState = null,
            StatusEffectStateSnapshot? statusEffectState = null,
            IReadOnlyList<GoldDropSnapshot>? goldDrops = null,
            IReadOnlyList<LootContainerSnapshot>? lootContainers = null,
            BuildEnvironmentSnapshot? buildEnvironment = null,
            ArenaConfigApprovalSnapshot? arenaConfigApproval = null,
            bool hasBuildEnvironmentPayload = false,
            SkillCastStateSnapshot? skillCastState = null,
            IReadOnlyList<ProjectileImpactSnapshot>? projectileImpacts = null,
            DialogStateSnapshot? dialogState = null,
            IReadOnlyList<WorldObjectRemovalSnapshot>? worldObjectRemovals = null,
            IReadOnlyDictionary<int, PartyRosterView>? partyRosters = null,
            StormLinkStateSnapshot? stormLinkState = null,
            MeteorRainStateSnapshot? meteorRainState = null,
            IReadOnlyDictionary<int, SettlementStateView>? settlementStates = null,
            IReadOnlyDictionary<int, TradeStateView>? tradeStates = null,
            MarketStateView? marketState = null)
        {
            // Tick and the four core entity lists are stored exactly as given. Unlike the optional
            // collections further down, none of them is given an empty fallback here.
            Tick = tick;
            Players = players;
            Towers = towers;
            Agents = agents;
            Projectiles = projectiles;
            // From here on, each optional list that arrives as null is replaced by the shared
            // Array.Empty instance, so readers can enumerate without null checks. For example,
            // towerDebris: null gives TowerDebris.Count == 0.
            TowerDebris = towerDebris ?? Array.Empty<TowerDebrisSnapshot>();
            ArenaLayout = arenaLayout;
            GridSnapshot = gridSnapshot;
            // No shared empty dictionary is used here, so a fresh Dictionary is allocated for each
            // snapshot built without paths. That includes every convenience constructor, because
            // each passes null for this slot.
            AgentPaths = agentPaths ?? new Dictionary<int, Vector3[]>();
            Wave = wave;
            // Messages fall back to an empty array, whereas Wave and ServerStats above and below
            // keep null to mean absent.
            GameMessages = gameMessages ?? Array.Empty<GameMessageEvent>();
            ServerStats = serverStats;
            MultiArena = multiArena;
            ArenaGridSnapshots = arenaGridSnapshots ?? Array.Empty<ArenaGridSnapshot>();
            EntityPoses = entityPoses ?? Array.Empty<EntityPoseSnapshot>();
            // Single-object states such as UI, resource, quest, shop, crafting and status-effect
            // are left null when not supplied. Only the collections and the four Empty-backed
            // states get defaults.
            PlayerUiState = playerUiState;
            PlayerResourceState = playerResourceState;
            Npcs = npcs ?? Array.Empty<NpcSnapshot>();
            QuestState = questState;
            ShopState = shopState;
            CraftingState = craftingState;
            WorldPickups = worldPickups ?? Array.Empty<WorldPickupSnapshot>();
            StatusEffectState = statusEffectState;
            GoldDrops = goldDrops ?? Array.Empty<GoldDropSnapshot>();
            LootContainers = lootContainers ?? Array.Empty<LootContainerSnapshot>();
            // A null build environment maps to BuildEnvironmentSnapshot.Empty, so this property is
            // never null. The payload flag on the next assignment is stored independently and is
            // not inferred from which value arrived. A caller can therefore produce Empty together
            // with a true flag.
            BuildEnvironment = buildEnvironment ?? BuildEnvironmentSnapshot.Empty;
            ArenaConfigApproval = arenaConfigApproval;
            HasBuildEnvironmentPayload = hasBuildEnvironmentPayload;
            // A null skill-cast state maps to SkillCastStateSnapshot.Empty, matching the
            // non-nullable property type.
            SkillCastState = skillCastState ?? SkillCastStateSnapshot.Empty;
            ProjectileImpacts = projectileImpacts ?? Array.Empty<ProjectileImpactSnapshot>();
            DialogState = dialogState;
            WorldObjectRemovals = worldObjectRemovals ?? Array.Empty<WorldObjectRemovalSnapshot>();
            // Party rosters, like the settlement, trade and market views below, keep null as the
            // not-set marker; no empty dictionary is substituted.
            PartyRosters = partyRosters;
            // A null storm-link or meteor-rain state maps to that type's Empty instance, so both
            // properties are non-null.
            StormLinkState = stormLinkState ?? StormLinkStateSnapshot.Empty;
            MeteorRainState = meteorRainState ?? MeteorRainStateSnapshot.Empty;
            SettlementStates = settlementStates;
            TradeStates = tradeStates;
            MarketState = marketState;
            // Always false at this point. When the private constructor chains here, it overwrites
            // this value only after this body finishes, so the final value comes from that
            // constructor's own argument.
            HasSettlementMembershipStatePayload = false;
        }

        /// <summary>
        /// Takes exactly the public constructor's parameters plus a trailing bool, all required.
        /// Every With method passes all of those arguments positionally, and only this overload
        /// accepts that count, so each copy routes here and preserves the settlement receipt flag.
        /// If a call dropped the final argument, it would bind to the public constructor and
        /// silently reset the flag to false. Chaining also reapplies every null fallback.
        /// </summary>
        private WorldStateSnapshot(
            int tick,
            IReadOnlyList<PlayerSnapshot> players,
            IReadOnlyList<TowerSnapshot> towers,
            IReadOnlyList<AIAgentSnapshot> agents,
            IReadOnlyList<ProjectileSnapshot> projectiles,
            ArenaLayout? arenaLayout,
            NavigationGridSnapshot? gridSnapshot,
            IReadOnlyDictionary<int, Vector3[]>? agentPaths,
            WaveSnapshot? wave,
            IReadOnlyList<GameMessageEvent>? gameMessages,
            ServerStatsSnapshot? serverStats,
            MultiArenaLayout? multiArena,
            IReadOnlyList<ArenaGridSnapshot>? arenaGridSnapshots,
            IReadOnlyList<EntityPoseSnapshot>? entityPoses,
            PlayerUiStateSnapshot? playerUiState,
            IReadOnlyList<TowerDebrisSnapshot>? towerDebris,
            IReadOnlyList<NpcSnapshot>? npcs,
            QuestStateSnapshot? questState,
            ShopStateSnapshot? shopState,
            CraftingStateSnapshot? craftingState,
            IReadOnlyList<WorldPickupSnapshot>? worldPickups,
            PlayerResourceStateSnapshot? playerResourceState,
            StatusEffectStateSnapshot? statusEffectState,
            IReadOnlyList<GoldDropSnapshot>? goldDrops,
            IReadOnlyList<LootContainerSnapshot>? lootContainers,
            BuildEnvironmentSnapshot? buildEnvironment,
            ArenaConfigApprovalSnapshot? arenaConfigApproval,
            bool hasBuildEnvironmentPayload,
            SkillCastStateSnapshot? skillCastState,
            IReadOnlyList<ProjectileImpactSnapshot>? projectileImpacts,
            DialogStateSnapshot? dialogState,
            IReadOnlyList<WorldObjectRemovalSnapshot>? worldObjectRemovals,
            IReadOnlyDictionary<int, PartyRosterView>? partyRosters,
            StormLinkStateSnapshot? stormLinkState,
            MeteorRainStateSnapshot? meteorRainState,
            IReadOnlyDictionary<int, SettlementStateView>? settlementStates,
            IReadOnlyDictionary<int, TradeStateView>? tradeStates,
            MarketStateView? marketState,
            bool hasSettlementMembershipStatePayload)
            : this(
                tick,
                players,
                towers,
                agents,
                projectiles,
                arenaLayout,
                gridSnapshot,
                agentPaths,
                wave,
                gameMessages,
                serverStats,
                multiArena,
                arenaGridSnapshots,
                entityPoses,
                playerUiState,
                towerDebris,
                npcs,
                questState,
                shopState,
                craftingState,
                worldPickups,
                playerResourceState,
                statusEffectState,
                goldDrops,
                lootContainers,
                buildEnvironment,
                arenaConfigApproval,
                hasBuildEnvironmentPayload,
                skillCastState,
                projectileImpacts,
                dialogState,
                worldObjectRemovals,
                partyRosters,
                stormLinkState,
                meteorRainState,
                settlementStates,
                tradeStates,
                marketState)
        {
            // In C# the chained constructor body runs first, so this assignment replaces the false
            // value written there. That is why the flag is applied here rather than passed through
            // the chain.
            HasSettlementMembershipStatePayload = hasSettlementMembershipStatePayload;
        }

        /// <summary>
        /// Snapshot for the client: arena layout, nav grid, multi-arena context, wave/chat, and approval flags
        /// are merged from the local cache on WorldState packets (not re-sent every tick).
        /// </summary>
        public WorldStateSnapshot WithClientView(
            ArenaLayout? arenaLayout,
            NavigationGridSnapshot? gridSnapshot,
            WaveSnapshot? wave,
            IReadOnlyList<GameMessageEvent> gameMessages,
            MultiArenaLayout? multiArena,
            IReadOnlyList<ArenaGridSnapshot>? arenaGridSnapshots,
            ArenaConfigApprovalSnapshot? arenaConfigApproval)
            => new WorldStateSnapshot(
                Tick,
                Players,
                Towers,
                Agents,
                Projectiles,
                arenaLayout,
                gridSnapshot,
                AgentPaths,
                wave,
                gameMessages,
                ServerStats,
                multiArena,
                arenaGridSnapshots,
                EntityPoses,
                PlayerUiState,
                TowerDebris,
                Npcs,
                QuestState,
                ShopState,
                CraftingState,
                WorldPickups,
                PlayerResourceState,
                StatusEffectState,
                GoldDrops,
                LootContainers,
                BuildEnvironment,
                arenaConfigApproval,
                HasBuildEnvironmentPayload,
                SkillCastState,
                ProjectileImpacts,
                DialogState,
                WorldObjectRemovals,
                PartyRosters,
                StormLinkState,
                MeteorRainState,
                SettlementStates,
                TradeStates,
                MarketState,
                HasSettlementMembershipStatePayload);

        /// <summary>
        /// Client snapshot with visibility-filtered entity lists.
        /// </summary>
        public WorldStateSnapshot WithVisibilityFilter(
            IReadOnlyList<PlayerSnapshot> players,
            IReadOnlyList<TowerSnapshot> towers,
            IReadOnlyList<AIAgentSnapshot> agents,
            IReadOnlyList<ProjectileSnapshot> projectiles,
            IReadOnlyDictionary<int, Vector3[]> agentPaths,
            IReadOnlyList<TowerDebrisSnapshot> towerDebris,
            IReadOnlyList<NpcSnapshot>? npcs,
            IReadOnlyList<WorldPickupSnapshot> worldPickups,
            IReadOnlyList<GoldDropSnapshot> goldDrops,
            IReadOnlyList<LootContainerSnapshot> lootContainers,
            BuildEnvironmentSnapshot buildEnvironment,
            SkillCastStateSnapshot skillCastState,
            IReadOnlyList<ProjectileImpactSnapshot> projectileImpacts,
            IReadOnlyList<WorldObjectRemovalSnapshot> worldObjectRemovals,
            StormLinkStateSnapshot? stormLinkState)
            => new WorldStateSnapshot(
                Tick,
                players,
                towers,
                agents,
                projectiles,
                ArenaLayout,
                GridSnapshot,
                agentPaths,
                Wave,
                GameMessages,
                ServerStats,
                MultiArena,
                ArenaGridSnapshots,
                EntityPoses,
                PlayerUiState,
                towerDebris,
                npcs,
                QuestState,
                ShopState,
                CraftingState,
                worldPickups,
                PlayerResourceState,
                StatusEffectState,
                goldDrops,
                lootContainers,
                buildEnvironment,
                ArenaConfigApproval,
                HasBuildEnvironmentPayload,
                skillCastState,
                projectileImpacts,
                DialogState,
                worldObjectRemovals,
                PartyRosters,
                stormLinkState,
                MeteorRainState,
                SettlementStates,
                TradeStates,
                MarketState,
                HasSettlementMembershipStatePayload);

        /// <summary>
        /// Client cache merge for heavy resync: reuse cached views for
        /// navigation, multi-arena metadata, build environment, and shop/quest/crafting state.
        /// </summary>
        public WorldStateSnapshot WithCachedWorldData(
            ArenaLayout? arenaLayout,
            NavigationGridSnapshot? gridSnapshot,
            MultiArenaLayout? multiArena,
            IReadOnlyList<ArenaGridSnapshot>? arenaGridSnapshots,
            BuildEnvironmentSnapshot buildEnvironment,
            bool hasBuildEnvironmentPayload,
            PlayerUiStateSnapshot? playerUiState,
            MarketStateView? marketState,
            QuestStateSnapshot? questState,
            ShopStateSnapshot? shopState,
            CraftingStateSnapshot? craftingState)
            => WithCachedWorldData(
                arenaLayout,
                gridSnapshot,
                multiArena,
                arenaGridSnapshots,
                buildEnvironment,
                hasBuildEnvironmentPayload,
                playerUiState,
                marketState,
                questState,
                shopState,
                craftingState,
                settlementDisplayNameState: null);

        /// <summary>
        /// Client cache merge for heavy resync: optional <paramref name="settlementDisplayNameState"/>
        /// merges into the viewer's <see cref="SettlementStateView"/> when present.
        /// Packet replacement supplies member display strings; hash re-checks key order/count.
        /// </summary>
        public WorldStateSnapshot WithCachedWorldData(
            ArenaLayout? arenaLayout,
            NavigationGridSnapshot? gridSnapshot,
            MultiArenaLayout? multiArena,
            IReadOnlyList<ArenaGridSnapshot>? arenaGridSnapshots,
            BuildEnvironmentSnapshot buildEnvironment,
            bool hasBuildEnvironmentPayload,
            PlayerUiStateSnapshot? playerUiState,
            MarketStateView? marketState,
            QuestStateSnapshot? questState,
            ShopStateSnapshot? shopState,
            CraftingStateSnapshot? craftingState,
            SettlementDisplayNameStateView? settlementDisplayNameState)
        {
            // Settlement display names are merged into the current SettlementStates rather than
            // substituted. The viewer's entry gains the cached names only when it still matches
            // them. In every other case the existing map, or null, passes through unchanged. The
            // shorter overload passes null here, which always keeps the current map.
            var mergedSettlements = AttachCachedSettlementDisplayNames(
                SettlementStates,
                settlementDisplayNameState);
            // Each cache-backed slot is taken straight from the arguments, even when an argument
            // is null. Those slots are arena layout, grid, multi-arena, per-arena grids, build
            // environment with its flag, UI, market, quest, shop and crafting. A null argument
            // therefore clears the slot, or maps it to its empty default, instead of keeping this
            // snapshot's value. Tick, entity lists and the settlement receipt flag come from this
            // instance.
            return new WorldStateSnapshot(
                Tick,
                Players,
                Towers,
                Agents,
                Projectiles,
                arenaLayout,
                gridSnapshot,
                AgentPaths,
                Wave,
                GameMessages,
                ServerStats,
                multiArena,
                arenaGridSnapshots,
                EntityPoses,
                playerUiState,
                TowerDebris,
                Npcs,
                questState,
                shopState,
                craftingState,
                WorldPickups,
                PlayerResourceState,
                StatusEffectState,
                GoldDrops,
                LootContainers,
                buildEnvironment,
                ArenaConfigApproval,
                hasBuildEnvironmentPayload,
                SkillCastState,
                ProjectileImpacts,
                DialogState,
                WorldObjectRemovals,
                PartyRosters,
                StormLinkState,
                MeteorRainState,
                mergedSettlements,
                TradeStates,
                marketState,
                HasSettlementMembershipStatePayload);
        }

        /// <summary>
        /// Returns either the original dictionary reference or a new dictionary whose viewer entry
        /// carries the cached display names. It never modifies the dictionary it was given.
        /// </summary>
        private static IReadOnlyDictionary<int, SettlementStateView>? AttachCachedSettlementDisplayNames(
            IReadOnlyDictionary<int, SettlementStateView>? existing,
            SettlementDisplayNameStateView? displayNames)
        {
            // Every check must pass before names are attached. The cached view must have content,
            // the map must be non-empty and contain the viewer's id, the settlement id must match,
            // and both name counts must match. For example, a viewer entry with 4 members and 2
            // active incidents needs 4 member names and 2 incident names. A missing IncidentState
            // counts as 0 incidents, so it matches only when there are zero incident names.
            if (displayNames is not { HasContent: true } ||
                existing is not { Count: > 0 } ||
                !existing.TryGetValue(displayNames.ViewerPlayerId, out var v) ||
                v.SettlementId != displayNames.SettlementId ||
                v.Members.Count != displayNames.MemberDisplayNames.Count ||
                (v.IncidentState?.ActiveIncidents.Count ?? 0) != displayNames.IncidentDisplayNames.Count)
            {
                // The same reference is returned. Callers can detect that no merge happened by
                // reference comparison, and a null input stays null.
                return existing;
            }

            // Equal counts are not enough: the member list is hashed by
            // SettlementDisplayNameIdentity and compared with the hash stored in the cache. This
            // catches members that were reordered or replaced, so names are never attached to the
            // wrong members.
            if (SettlementDisplayNameIdentity.ComputeMemberKeyOrderHash(v.Members) != displayNames.MemberKeyOrderHash)
                return existing;

            // A null incident state is hashed as an empty incident array, which keeps this check
            // consistent with the zero count used in the earlier guard.
            var incidents = v.IncidentState?.ActiveIncidents ?? Array.Empty<SettlementIncidentEntry>();
            // Same key-order check for incidents. A mismatch leaves the map untouched.
            if (SettlementDisplayNameIdentity.ComputeIncidentKeyOrderHash(incidents) != displayNames.IncidentKeyOrderHash)
                return existing;

            // A new dictionary is built, sized to the source count, so the source map stays
            // unchanged. Other snapshots that share that map still see the old entry.
            var merged = new Dictionary<int, SettlementStateView>(existing.Count);
            // Every entry is copied first, including other players' entries, so only the viewer's
            // slot differs from the source.
            foreach (var (k, vw) in existing)
                merged[k] = vw;
            // The with-expression produces a copy of the viewer's view with DisplayNameState set
            // to the cached names. The original view object is left as it was.
            merged[displayNames.ViewerPlayerId] = v with { DisplayNameState = displayNames };
            return merged;
        }

        /// <summary>
        /// Copies every slot and swaps in the given removal list. WithVisibilityFilter is the only
        /// other method that sets it. A null argument would still reach the constructor's fallback
        /// and become an empty array.
        /// </summary>
        public WorldStateSnapshot WithWorldObjectRemovals(
            IReadOnlyList<WorldObjectRemovalSnapshot> worldObjectRemovals)
            => new WorldStateSnapshot(
                Tick,
                Players,
                Towers,
                Agents,
                Projectiles,
                ArenaLayout,
                GridSnapshot,
                AgentPaths,
                Wave,
                GameMessages,
                ServerStats,
                MultiArena,
                ArenaGridSnapshots,
                EntityPoses,
                PlayerUiState,
                TowerDebris,
                Npcs,
                QuestState,
                ShopState,
                CraftingState,
                WorldPickups,
                PlayerResourceState,
                StatusEffectState,
                GoldDrops,
                LootContainers,
                BuildEnvironment,
                ArenaConfigApproval,
                HasBuildEnvironmentPayload,
                SkillCastState,
                ProjectileImpacts,
                DialogState,
                worldObjectRemovals,
                PartyRosters,
                StormLinkState,
                MeteorRainState,
                SettlementStates,
                TradeStates,
                MarketState,
                HasSettlementMembershipStatePayload);

        /// <summary>
        /// Replaces only the dialog state. Null is kept as null, which means no dialog for the
        /// viewer; no empty default applies to this slot.
        /// </summary>
        public WorldStateSnapshot WithDialogState(DialogStateSnapshot? dialogState)
            => new WorldStateSnapshot(
                Tick,
                Players,
                Towers,
                Agents,
                Projectiles,
                ArenaLayout,
                GridSnapshot,
                AgentPaths,
                Wave,
                GameMessages,
                ServerStats,
                MultiArena,
                ArenaGridSnapshots,
                EntityPoses,
                PlayerUiState,
                TowerDebris,
                Npcs,
                QuestState,
                ShopState,
                CraftingState,
                WorldPickups,
                PlayerResourceState,
                StatusEffectState,
                GoldDrops,
                LootContainers,
                BuildEnvironment,
                ArenaConfigApproval,
                HasBuildEnvironmentPayload,
                SkillCastState,
                ProjectileImpacts,
                dialogState,
                WorldObjectRemovals,
                PartyRosters,
                StormLinkState,
                MeteorRainState,
                SettlementStates,
                TradeStates,
                MarketState,
                HasSettlementMembershipStatePayload);

        /// <summary>
        /// Replaces only the party rosters. Null is stored as null, and the map passed in is stored
        /// by reference.
        /// </summary>
        public WorldStateSnapshot WithPartyRosters(IReadOnlyDictionary<int, PartyRosterView>? partyRosters)
            => new WorldStateSnapshot(
                Tick,
                Players,
                Towers,
                Agents,
                Projectiles,
                ArenaLayout,
                GridSnapshot,
                AgentPaths,
                Wave,
                GameMessages,
                ServerStats,
                MultiArena,
                ArenaGridSnapshots,
                EntityPoses,
                PlayerUiState,
                TowerDebris,
                Npcs,
                QuestState,
                ShopState,
                CraftingState,
                WorldPickups,
                PlayerResourceState,
                StatusEffectState,
                GoldDrops,
                LootContainers,
                BuildEnvironment,
                ArenaConfigApproval,
                HasBuildEnvironmentPayload,
                SkillCastState,
                ProjectileImpacts,
                DialogState,
                WorldObjectRemovals,
                partyRosters,
                StormLinkState,
                MeteorRainState,
                SettlementStates,
                TradeStates,
                MarketState,
                HasSettlementMembershipStatePayload);

        /// <summary>
        /// Replaces only the per-arena grid list. A null would become an empty array in the
        /// constructor. WithClientView and WithCachedWorldData also overwrite this slot.
        /// </summary>
        public WorldStateSnapshot WithArenaGridSnapshots(IReadOnlyList<ArenaGridSnapshot> arenaGridSnapshots)
            => new WorldStateSnapshot(
                Tick,
                Players,
                Towers,
                Agents,
                Projectiles,
                ArenaLayout,
                GridSnapshot,
                AgentPaths,
                Wave,
                GameMessages,
                ServerStats,
                MultiArena,
                arenaGridSnapshots,
                EntityPoses,
                PlayerUiState,
                TowerDebris,
                Npcs,
                QuestState,
                ShopState,
                CraftingState,
                WorldPickups,
                PlayerResourceState,
                StatusEffectState,
                GoldDrops,
                LootContainers,
                BuildEnvironment,
                ArenaConfigApproval,
                HasBuildEnvironmentPayload,
                SkillCastState,
                ProjectileImpacts,
                DialogState,
                WorldObjectRemovals,
                PartyRosters,
                StormLinkState,
                MeteorRainState,
                SettlementStates,
                TradeStates,
                MarketState,
                HasSettlementMembershipStatePayload);

        /// <summary>
        /// Replaces only the entity pose list. It is the only method that changes EntityPoses after
        /// construction.
        /// </summary>
        public WorldStateSnapshot WithEntityPoses(IReadOnlyList<EntityPoseSnapshot> entityPoses)
            => new WorldStateSnapshot(
                Tick,
                Players,
                Towers,
                Agents,
                Projectiles,
                ArenaLayout,
                GridSnapshot,
                AgentPaths,
                Wave,
                GameMessages,
                ServerStats,
                MultiArena,
                ArenaGridSnapshots,
                entityPoses,
                PlayerUiState,
                TowerDebris,
                Npcs,
                QuestState,
                ShopState,
                CraftingState,
                WorldPickups,
                PlayerResourceState,
                StatusEffectState,
                GoldDrops,
                LootContainers,
                BuildEnvironment,
                ArenaConfigApproval,
                HasBuildEnvironmentPayload,
                SkillCastState,
                ProjectileImpacts,
                DialogState,
                WorldObjectRemovals,
                PartyRosters,
                StormLinkState,
                MeteorRainState,
                SettlementStates,
                TradeStates,
                MarketState,
                HasSettlementMembershipStatePayload);

        /// <summary>
        /// Replaces only the UI state, and null clears it. WithCachedWorldData is the other method
        /// that sets this slot.
        /// </summary>
        public WorldStateSnapshot WithPlayerUiState(PlayerUiStateSnapshot? playerUiState)
            => new WorldStateSnapshot(
                Tick,
                Players,
                Towers,
                Agents,
                Projectiles,
                ArenaLayout,
                GridSnapshot,
                AgentPaths,
                Wave,
                GameMessages,
                ServerStats,
                MultiArena,
                ArenaGridSnapshots,
                EntityPoses,
                playerUiState,
                TowerDebris,
                Npcs,
                QuestState,
                ShopState,
                CraftingState,
                WorldPickups,
                PlayerResourceState,
                StatusEffectState,
                GoldDrops,
                LootContainers,
                BuildEnvironment,
                ArenaConfigApproval,
                HasBuildEnvironmentPayload,
                SkillCastState,
                ProjectileImpacts,
                DialogState,
                WorldObjectRemovals,
                PartyRosters,
                StormLinkState,
                MeteorRainState,
                SettlementStates,
                TradeStates,
                MarketState,
                HasSettlementMembershipStatePayload);

        /// <summary>
        /// Replaces only the player resource state. It is the only path that changes this slot
        /// after construction, and null clears it.
        /// </summary>
        public WorldStateSnapshot WithPlayerResourceState(PlayerResourceStateSnapshot? playerResourceState)
            => new WorldStateSnapshot(
                Tick,
                Players,
                Towers,
                Agents,
                Projectiles,
                ArenaLayout,
                GridSnapshot,
                AgentPaths,
                Wave,
                GameMessages,
                ServerStats,
                MultiArena,
                ArenaGridSnapshots,
                EntityPoses,
                PlayerUiState,
                TowerDebris,
                Npcs,
                QuestState,
                ShopState,
                CraftingState,
                WorldPickups,
                playerResourceState,
                StatusEffectState,
                GoldDrops,
                LootContainers,
                BuildEnvironment,
                ArenaConfigApproval,
                HasBuildEnvironmentPayload,
                SkillCastState,
                ProjectileImpacts,
                DialogState,
                WorldObjectRemovals,
                PartyRosters,
                StormLinkState,
                MeteorRainState,
                SettlementStates,
                TradeStates,
                MarketState,
                HasSettlementMembershipStatePayload);

        /// <summary>
        /// Replaces only the NPC list. Passing null does not keep the old list: the constructor
        /// turns it into an empty array.
        /// </summary>
        public WorldStateSnapshot WithNpcState(IReadOnlyList<NpcSnapshot>? npcs)
            => new WorldStateSnapshot(
                Tick,
                Players,
                Towers,
                Agents,
                Projectiles,
                ArenaLayout,
                GridSnapshot,
                AgentPaths,
                Wave,
                GameMessages,
                ServerStats,
                MultiArena,
                ArenaGridSnapshots,
                EntityPoses,
                PlayerUiState,
                TowerDebris,
                npcs,
                QuestState,
                ShopState,
                CraftingState,
                WorldPickups,
                PlayerResourceState,
                StatusEffectState,
                GoldDrops,
                LootContainers,
                BuildEnvironment,
                ArenaConfigApproval,
                HasBuildEnvironmentPayload,
                SkillCastState,
                ProjectileImpacts,
                DialogState,
                WorldObjectRemovals,
                PartyRosters,
                StormLinkState,
                MeteorRainState,
                SettlementStates,
                TradeStates,
                MarketState,
                HasSettlementMembershipStatePayload);

        /// <summary>
        /// Replaces only the quest state. Null clears it, because this slot has no default.
        /// </summary>
        public WorldStateSnapshot WithQuestState(QuestStateSnapshot? questState)
            => new WorldStateSnapshot(
                Tick,
                Players,
                Towers,
                Agents,
                Projectiles,
                ArenaLayout,
                GridSnapshot,
                AgentPaths,
                Wave,
                GameMessages,
                ServerStats,
                MultiArena,
                ArenaGridSnapshots,
                EntityPoses,
                PlayerUiState,
                TowerDebris,
                Npcs,
                questState,
                ShopState,
                CraftingState,
                WorldPickups,
                PlayerResourceState,
                StatusEffectState,
                GoldDrops,
                LootContainers,
                BuildEnvironment,
                ArenaConfigApproval,
                HasBuildEnvironmentPayload,
                SkillCastState,
                ProjectileImpacts,
                DialogState,
                WorldObjectRemovals,
                PartyRosters,
                StormLinkState,
                MeteorRainState,
                SettlementStates,
                TradeStates,
                MarketState,
                HasSettlementMembershipStatePayload);

        /// <summary>
        /// Replaces only the shop state. Null clears it, because this slot has no default.
        /// </summary>
        public WorldStateSnapshot WithShopState(ShopStateSnapshot? shopState)
            => new WorldStateSnapshot(
                Tick,
                Players,
                Towers,
                Agents,
                Projectiles,
                ArenaLayout,
                GridSnapshot,
                AgentPaths,
                Wave,
                GameMessages,
                ServerStats,
                MultiArena,
                ArenaGridSnapshots,
                EntityPoses,
                PlayerUiState,
                TowerDebris,
                Npcs,
                QuestState,
                shopState,
                CraftingState,
                WorldPickups,
                PlayerResourceState,
                StatusEffectState,
                GoldDrops,
                LootContainers,
                BuildEnvironment,
                ArenaConfigApproval,
                HasBuildEnvironmentPayload,
                SkillCastState,
                ProjectileImpacts,
                DialogState,
                WorldObjectRemovals,
                PartyRosters,
                StormLinkState,
                MeteorRainState,
                SettlementStates,
                TradeStates,
                MarketState,
                HasSettlementMembershipStatePayload);

        /// <summary>
        /// Replaces only the crafting state. Null clears it, because this slot has no default.
        /// </summary>
        public WorldStateSnapshot WithCraftingState(CraftingStateSnapshot? craftingState)
            => new WorldStateSnapshot(
                Tick,
                Players,
                Towers,
                Agents,
                Projectiles,
                ArenaLayout,
                GridSnapshot,
                AgentPaths,
                Wave,
                GameMessages,
                ServerStats,
                MultiArena,
                ArenaGridSnapshots,
                EntityPoses,
                PlayerUiState,
                TowerDebris,
                Npcs,
                QuestState,
                ShopState,
                craftingState,
                WorldPickups,
                PlayerResourceState,
                StatusEffectState,
                GoldDrops,
                LootContainers,
                BuildEnvironment,
                ArenaConfigApproval,
                HasBuildEnvironmentPayload,
                SkillCastState,
                ProjectileImpacts,
                DialogState,
                WorldObjectRemovals,
                PartyRosters,
                StormLinkState,
                MeteorRainState,
                SettlementStates,
                TradeStates,
                MarketState,
                HasSettlementMembershipStatePayload);

        /// <summary>
        /// Replaces only the world pickup list. Null becomes an empty array rather than keeping the
        /// current pickups.
        /// </summary>
        public WorldStateSnapshot WithWorldPickups(IReadOnlyList<WorldPickupSnapshot>? worldPickups)
            => new WorldStateSnapshot(
                Tick,
                Players,
                Towers,
                Agents,
                Projectiles,
                ArenaLayout,
                GridSnapshot,
                AgentPaths,
                Wave,
                GameMessages,
                ServerStats,
                MultiArena,
                ArenaGridSnapshots,
                EntityPoses,
                PlayerUiState,
                TowerDebris,
                Npcs,
                QuestState,
                ShopState,
                CraftingState,
                worldPickups,
                PlayerResourceState,
                StatusEffectState,
                GoldDrops,
                LootContainers,
                BuildEnvironment,
                ArenaConfigApproval,
                HasBuildEnvironmentPayload,
                SkillCastState,
                ProjectileImpacts,
                DialogState,
                WorldObjectRemovals,
                PartyRosters,
                StormLinkState,
                MeteorRainState,
                SettlementStates,
                TradeStates,
                MarketState,
                HasSettlementMembershipStatePayload);

        /// <summary>
        /// Replaces only the status-effect state. It is the only copy method that touches this
        /// slot, and null clears it.
        /// </summary>
        public WorldStateSnapshot WithStatusEffectState(StatusEffectStateSnapshot? statusEffectState)
            => new WorldStateSnapshot(
                Tick,
                Players,
                Towers,
                Agents,
                Projectiles,
                ArenaLayout,
                GridSnapshot,
                AgentPaths,
                Wave,
                GameMessages,
                ServerStats,
                MultiArena,
                ArenaGridSnapshots,
                EntityPoses,
                PlayerUiState,
                TowerDebris,
                Npcs,
                QuestState,
                ShopState,
                CraftingState,
                WorldPickups,
                PlayerResourceState,
                statusEffectState,
                GoldDrops,
                LootContainers,
                BuildEnvironment,
                ArenaConfigApproval,
                HasBuildEnvironmentPayload,
                SkillCastState,
                ProjectileImpacts,
                DialogState,
                WorldObjectRemovals,
                PartyRosters,
                StormLinkState,
                MeteorRainState,
                SettlementStates,
                TradeStates,
                MarketState,
                HasSettlementMembershipStatePayload);

        /// <summary>
        /// Replaces only the gold drop list. Null becomes an empty array.
        /// </summary>
        public WorldStateSnapshot WithGoldDrops(IReadOnlyList<GoldDropSnapshot>? goldDrops)
            => new WorldStateSnapshot(
                Tick,
                Players,
                Towers,
                Agents,
                Projectiles,
                ArenaLayout,
                GridSnapshot,
                AgentPaths,
                Wave,
                GameMessages,
                ServerStats,
                MultiArena,
                ArenaGridSnapshots,
                EntityPoses,
                PlayerUiState,
                TowerDebris,
                Npcs,
                QuestState,
                ShopState,
                CraftingState,
                WorldPickups,
                PlayerResourceState,
                StatusEffectState,
                goldDrops,
                LootContainers,
                BuildEnvironment,
                ArenaConfigApproval,
                HasBuildEnvironmentPayload,
                SkillCastState,
                ProjectileImpacts,
                DialogState,
                WorldObjectRemovals,
                PartyRosters,
                StormLinkState,
                MeteorRainState,
                SettlementStates,
                TradeStates,
                MarketState,
                HasSettlementMembershipStatePayload);

        /// <summary>
        /// Replaces only the loot container list. Null becomes an empty array.
        /// </summary>
        public WorldStateSnapshot WithLootContainers(IReadOnlyList<LootContainerSnapshot>? lootContainers)
            => new WorldStateSnapshot(
                Tick,
                Players,
                Towers,
                Agents,
                Projectiles,
                ArenaLayout,
                GridSnapshot,
                AgentPaths,
                Wave,
                GameMessages,
                ServerStats,
                MultiArena,
                ArenaGridSnapshots,
                EntityPoses,
                PlayerUiState,
                TowerDebris,
                Npcs,
                QuestState,
                ShopState,
                CraftingState,
                WorldPickups,
                PlayerResourceState,
                StatusEffectState,
                GoldDrops,
                lootContainers,
                BuildEnvironment,
                ArenaConfigApproval,
                HasBuildEnvironmentPayload,
                SkillCastState,
                ProjectileImpacts,
                DialogState,
                WorldObjectRemovals,
                PartyRosters,
                StormLinkState,
                MeteorRainState,
                SettlementStates,
                TradeStates,
                MarketState,
                HasSettlementMembershipStatePayload);

        /// <summary>
        /// Returns a copy carrying the given <see cref="ArenaConfigApprovalSnapshot"/>.
        /// </summary>
        public WorldStateSnapshot WithArenaConfigApproval(ArenaConfigApprovalSnapshot? arenaConfigApproval)
            => new WorldStateSnapshot(
                Tick,
                Players,
                Towers,
                Agents,
                Projectiles,
                ArenaLayout,
                GridSnapshot,
                AgentPaths,
                Wave,
                GameMessages,
                ServerStats,
                MultiArena,
                ArenaGridSnapshots,
                EntityPoses,
                PlayerUiState,
                TowerDebris,
                Npcs,
                QuestState,
                ShopState,
                CraftingState,
                WorldPickups,
                PlayerResourceState,
                StatusEffectState,
                GoldDrops,
                LootContainers,
                BuildEnvironment,
                arenaConfigApproval,
                HasBuildEnvironmentPayload,
                SkillCastState,
                ProjectileImpacts,
                DialogState,
                WorldObjectRemovals,
                PartyRosters,
                StormLinkState,
                MeteorRainState,
                SettlementStates,
                TradeStates,
                MarketState,
                HasSettlementMembershipStatePayload);

        /// <summary>
        /// Replaces the build environment and its payload flag together; the flag defaults to true.
        /// For example, WithBuildEnvironment(null) yields BuildEnvironment == Empty with
        /// HasBuildEnvironmentPayload == true. Pass false explicitly to mark the environment as not
        /// carried by this packet.
        /// </summary>
        public WorldStateSnapshot WithBuildEnvironment(BuildEnvironmentSnapshot? buildEnvironment, bool hasBuildEnvironmentPayload = true)
            => new WorldStateSnapshot(
                Tick,
                Players,
                Towers,
                Agents,
                Projectiles,
                ArenaLayout,
                GridSnapshot,
                AgentPaths,
                Wave,
                GameMessages,
                ServerStats,
                MultiArena,
                ArenaGridSnapshots,
                EntityPoses,
                PlayerUiState,
                TowerDebris,
                Npcs,
                QuestState,
                ShopState,
                CraftingState,
                WorldPickups,
                PlayerResourceState,
                StatusEffectState,
                GoldDrops,
                LootContainers,
                buildEnvironment,
                ArenaConfigApproval,
                hasBuildEnvironmentPayload,
                SkillCastState,
                ProjectileImpacts,
                DialogState,
                WorldObjectRemovals,
                PartyRosters,
                StormLinkState,
                MeteorRainState,
                SettlementStates,
                TradeStates,
                MarketState,
                HasSettlementMembershipStatePayload);

        /// <summary>
        /// Replaces only the skill-cast state. Null maps to SkillCastStateSnapshot.Empty.
        /// </summary>
        public WorldStateSnapshot WithSkillCastState(SkillCastStateSnapshot? skillCastState)
            => new WorldStateSnapshot(
                Tick,
                Players,
                Towers,
                Agents,
                Projectiles,
                ArenaLayout,
                GridSnapshot,
                AgentPaths,
                Wave,
                GameMessages,
                ServerStats,
                MultiArena,
                ArenaGridSnapshots,
                EntityPoses,
                PlayerUiState,
                TowerDebris,
                Npcs,
                QuestState,
                ShopState,
                CraftingState,
                WorldPickups,
                PlayerResourceState,
                StatusEffectState,
                GoldDrops,
                LootContainers,
                BuildEnvironment,
                ArenaConfigApproval,
                HasBuildEnvironmentPayload,
                skillCastState,
                ProjectileImpacts,
                DialogState,
                WorldObjectRemovals,
                PartyRosters,
                StormLinkState,
                MeteorRainState,
                SettlementStates,
                TradeStates,
                MarketState,
                HasSettlementMembershipStatePayload);

        /// <summary>
        /// Replaces only the projectile impact list. Null becomes an empty array.
        /// </summary>
        public WorldStateSnapshot WithProjectileImpacts(IReadOnlyList<ProjectileImpactSnapshot>? projectileImpacts)
            => new WorldStateSnapshot(
                Tick,
                Players,
                Towers,
                Agents,
                Projectiles,
                ArenaLayout,
                GridSnapshot,
                AgentPaths,
                Wave,
                GameMessages,
                ServerStats,
                MultiArena,
                ArenaGridSnapshots,
                EntityPoses,
                PlayerUiState,
                TowerDebris,
                Npcs,
                QuestState,
                ShopState,
                CraftingState,
                WorldPickups,
                PlayerResourceState,
                StatusEffectState,
                GoldDrops,
                LootContainers,
                BuildEnvironment,
                ArenaConfigApproval,
                HasBuildEnvironmentPayload,
                SkillCastState,
                projectileImpacts,
                DialogState,
                WorldObjectRemovals,
                PartyRosters,
                StormLinkState,
                MeteorRainState,
                SettlementStates,
                TradeStates,
                MarketState,
                HasSettlementMembershipStatePayload);

        /// <summary>
        /// Replaces only the storm-link state. Null maps to StormLinkStateSnapshot.Empty, so this
        /// slot stays non-null.
        /// </summary>
        public WorldStateSnapshot WithStormLinkState(StormLinkStateSnapshot? stormLinkState)
            => new WorldStateSnapshot(
                Tick,
                Players,
                Towers,
                Agents,
                Projectiles,
                ArenaLayout,
                GridSnapshot,
                AgentPaths,
                Wave,
                GameMessages,
                ServerStats,
                MultiArena,
                ArenaGridSnapshots,
                EntityPoses,
                PlayerUiState,
                TowerDebris,
                Npcs,
                QuestState,
                ShopState,
                CraftingState,
                WorldPickups,
                PlayerResourceState,
                StatusEffectState,
                GoldDrops,
                LootContainers,
                BuildEnvironment,
                ArenaConfigApproval,
                HasBuildEnvironmentPayload,
                SkillCastState,
                ProjectileImpacts,
                DialogState,
                WorldObjectRemovals,
                PartyRosters,
                stormLinkState,
                MeteorRainState,
                SettlementStates,
                TradeStates,
                MarketState,
                HasSettlementMembershipStatePayload);

        /// <summary>
        /// Replaces only the meteor-rain state. Null maps to MeteorRainStateSnapshot.Empty. This is
        /// the only method that changes the slot, since WithVisibilityFilter carries it forward.
        /// </summary>
        public WorldStateSnapshot WithMeteorRainState(MeteorRainStateSnapshot? meteorRainState)
            => new WorldStateSnapshot(
                Tick,
                Players,
                Towers,
                Agents,
                Projectiles,
                ArenaLayout,
                GridSnapshot,
                AgentPaths,
                Wave,
                GameMessages,
                ServerStats,
                MultiArena,
                ArenaGridSnapshots,
                EntityPoses,
                PlayerUiState,
                TowerDebris,
                Npcs,
                QuestState,
                ShopState,
                CraftingState,
                WorldPickups,
                PlayerResourceState,
                StatusEffectState,
                GoldDrops,
                LootContainers,
                BuildEnvironment,
                ArenaConfigApproval,
                HasBuildEnvironmentPayload,
                SkillCastState,
                ProjectileImpacts,
                DialogState,
                WorldObjectRemovals,
                PartyRosters,
                StormLinkState,
                meteorRainState,
                SettlementStates,
                TradeStates,
                MarketState,
                HasSettlementMembershipStatePayload);

        /// <summary>
        /// Replaces the settlement map wholesale, with no display-name merging. Null clears it. The
        /// receipt flag is forwarded unchanged and is not set by this call.
        /// </summary>
        public WorldStateSnapshot WithSettlementStates(IReadOnlyDictionary<int, SettlementStateView>? settlementStates)
            => new WorldStateSnapshot(
                Tick,
                Players,
                Towers,
                Agents,
                Projectiles,
                ArenaLayout,
                GridSnapshot,
                AgentPaths,
                Wave,
                GameMessages,
                ServerStats,
                MultiArena,
                ArenaGridSnapshots,
                EntityPoses,
                PlayerUiState,
                TowerDebris,
                Npcs,
                QuestState,
                ShopState,
                CraftingState,
                WorldPickups,
                PlayerResourceState,
                StatusEffectState,
                GoldDrops,
                LootContainers,
                BuildEnvironment,
                ArenaConfigApproval,
                HasBuildEnvironmentPayload,
                SkillCastState,
                ProjectileImpacts,
                DialogState,
                WorldObjectRemovals,
                PartyRosters,
                StormLinkState,
                MeteorRainState,
                settlementStates,
                TradeStates,
                MarketState,
                HasSettlementMembershipStatePayload);

        /// <summary>
        /// Sets the settlement membership receipt flag. It is the only route by which
        /// HasSettlementMembershipStatePayload can become true after construction.
        /// </summary>
        public WorldStateSnapshot WithSettlementMembershipStatePayloadReceipt(bool hasSettlementMembershipStatePayload)
        {
            // When the flag already has the requested value, this same instance is returned and
            // nothing is allocated. Callers can use reference equality to see that nothing
            // changed.
            if (HasSettlementMembershipStatePayload == hasSettlementMembershipStatePayload)
                return this;
            // Builds a copy identical in every slot except the trailing flag, which the private
            // constructor assigns after the chained defaults run.
            return new WorldStateSnapshot(
                Tick,
                Players,
                Towers,
                Agents,
                Projectiles,
                ArenaLayout,
                GridSnapshot,
                AgentPaths,
                Wave,
                GameMessages,
                ServerStats,
                MultiArena,
                ArenaGridSnapshots,
                EntityPoses,
                PlayerUiState,
                TowerDebris,
                Npcs,
                QuestState,
                ShopState,
                CraftingState,
                WorldPickups,
                PlayerResourceState,
                StatusEffectState,
                GoldDrops,
                LootContainers,
                BuildEnvironment,
                ArenaConfigApproval,
                HasBuildEnvironmentPayload,
                SkillCastState,
                ProjectileImpacts,
                DialogState,
                WorldObjectRemovals,
                PartyRosters,
                StormLinkState,
                MeteorRainState,
                SettlementStates,
                TradeStates,
                MarketState,
                hasSettlementMembershipStatePayload);
        }

        /// <summary>
        /// Replaces only the trade state map. Null clears it, and the given map is stored by
        /// reference.
        /// </summary>
        public WorldStateSnapshot WithTradeStates(IReadOnlyDictionary<int, TradeStateView>? tradeStates)
            => new WorldStateSnapshot(
                Tick,
                Players,
                Towers,
                Agents,
                Projectiles,
                ArenaLayout,
                GridSnapshot,
                AgentPaths,
                Wave,
                GameMessages,
                ServerStats,
                MultiArena,
                ArenaGridSnapshots,
                EntityPoses,
                PlayerUiState,
                TowerDebris,
                Npcs,
                QuestState,
                ShopState,
                CraftingState,
                WorldPickups,
                PlayerResourceState,
                StatusEffectState,
                GoldDrops,
                LootContainers,
                BuildEnvironment,
                ArenaConfigApproval,
                HasBuildEnvironmentPayload,
                SkillCastState,
                ProjectileImpacts,
                DialogState,
                WorldObjectRemovals,
                PartyRosters,
                StormLinkState,
                MeteorRainState,
                SettlementStates,
                tradeStates,
                MarketState,
                HasSettlementMembershipStatePayload);

        /// <summary>
        /// Replaces only the market view, and null clears it. WithCachedWorldData also sets this
        /// slot, taking its cached market argument as is.
        /// </summary>
        public WorldStateSnapshot WithMarketState(MarketStateView? marketState)
            => new WorldStateSnapshot(
                Tick,
                Players,
                Towers,
                Agents,
                Projectiles,
                ArenaLayout,
                GridSnapshot,
                AgentPaths,
                Wave,
                GameMessages,
                ServerStats,
                MultiArena,
                ArenaGridSnapshots,
                EntityPoses,
                PlayerUiState,
                TowerDebris,
                Npcs,
                QuestState,
                ShopState,
                CraftingState,
                WorldPickups,
                PlayerResourceState,
                StatusEffectState,
                GoldDrops,
                LootContainers,
                BuildEnvironment,
                ArenaConfigApproval,
                HasBuildEnvironmentPayload,
                SkillCastState,
                ProjectileImpacts,
                DialogState,
                WorldObjectRemovals,
                PartyRosters,
                StormLinkState,
                MeteorRainState,
                SettlementStates,
                TradeStates,
                marketState,
                HasSettlementMembershipStatePayload);
    }
}
