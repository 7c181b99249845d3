/*
 * Holds one immutable, tick-stamped view of the simulation world: entity lists, arena and
 * navigation data, per-player UI, economy and social views, and skill-effect state. Every
 * constructor funnels into the public all-argument constructor. That constructor turns null lists
 * into empty arrays and null effect states into their Empty values. The internal and private
 * constructors then set the last-cart scene, the squad view and the settlement receipt flag on top
 * of it. Each With method builds a new instance through the private constructor: it swaps one or a
 * few members and copies the rest, including the three init-only members that no constructor
 * takes. ToHashCanonicalForm produces an id-ordered copy with transient and per-viewer data
 * removed, and WithDropOwner and WithVisibilityFilter produce per-viewer filtered copies.
 */
using System.Numerics;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Spawning;
using BrileTec.Simulation.World;
using BrileTec.Shared.AI;
using BrileTec.Shared.Contracts.Snapshot;
using BrileTec.Shared.Events;
using BrileTec.Shared.Networking;
using BrileTec.Shared.Navigation;
using BrileTec.Shared.UI;
using BrileTec.Shared.Wave;

namespace BrileTec.Simulation.Snapshot;

/// <summary>
/// No member changes after construction, so callers that need a variant get a new instance. Several
/// With methods return this when the new value is the same reference, or the same flag, as the
/// current one. Callers can therefore compare the result by reference to spot a call that changed
/// nothing.
/// </summary>
public sealed class WorldStateSnapshot
{
    /// <summary>
    /// Simulation tick the snapshot was taken at. Every With method and the hash form carry it over
    /// unchanged, and CreateStaticLayout uses 0.
    /// </summary>
    public int Tick { get; }
    /// <summary>
    /// Stored exactly as passed, with none of the null-to-empty fallback the optional lists get.
    /// ToHashCanonicalForm orders it by PlayerId, and only sorts when the incoming order has a
    /// descent.
    /// </summary>
    public IReadOnlyList<PlayerSnapshot> Players { get; }
    /// <summary>
    /// Stored as passed, like Players. The static layout and the player-only constructor supply an
    /// empty array, and the hash form orders by TowerId.
    /// </summary>
    public IReadOnlyList<TowerSnapshot> Towers { get; }
    /// <summary>
    /// The player-only and tower constructors fill it with an empty array. The hash form orders it
    /// by EntityId.
    /// </summary>
    public IReadOnlyList<AIAgentSnapshot> Agents { get; }
    /// <summary>
    /// Every constructor except the all-argument ones supplies an empty array. The hash form orders
    /// it by ProjectileId, sorting only when the incoming order is not already non-decreasing.
    /// </summary>
    public IReadOnlyList<ProjectileSnapshot> Projectiles { get; }
    /// <summary>
    /// Never null, because a null argument becomes an empty array. The hash form sorts it by
    /// DebrisId, and WithVisibilityFilter can replace it with a per-viewer list.
    /// </summary>
    public IReadOnlyList<TowerDebrisSnapshot> TowerDebris { get; }
    /// <summary>
    /// Point lists keyed by int. A null argument becomes a new empty Dictionary. The hash form
    /// always replaces it with an empty one, so paths never reach that form.
    /// </summary>
    public IReadOnlyDictionary<int, Vector3[]> AgentPaths { get; }
    /// <summary>
    /// Replaced by WithClientView and WithCachedWorldData. Every other With method copies the
    /// current value, and the hash form keeps it.
    /// </summary>
    public ArenaLayout ArenaLayout { get; }
    /// <summary>
    /// Current obstacle-informed grid for A* pathfinding.
    /// Contains per-cell flags for walkability (IsBlocked),
    /// auto-vault (IsVaultable), and agent-jump (IsJumpable).
    /// </summary>
    public NavigationGridSnapshot? GridSnapshot { get; }
    /// <summary>
    /// Nullable. Only WithClientView swaps it, and the hash form keeps it as is.
    /// </summary>
    public WaveSnapshot? Wave { get; }
    /// <summary>
    /// A null argument becomes an empty array. WithClientView replaces it, and the hash form always
    /// empties it.
    /// </summary>
    public IReadOnlyList<GameMessageEvent> GameMessages { get; }
    /// <summary>
    /// All With methods pass it through untouched. The hash form forces it to null.
    /// </summary>
    public ServerStatsSnapshot? ServerStats { get; }
    /// <summary>
    /// Replaced by WithClientView and WithCachedWorldData. The player-only, tower and agent
    /// constructors leave it null, while CreateStaticLayout sets it.
    /// </summary>
    public MultiArenaLayout MultiArena { get; }
    /// <summary>
    /// A null argument becomes an empty array. The hash form sorts by ArenaId and then by Version,
    /// so two entries for the same arena still come out in a fixed order.
    /// </summary>
    public IReadOnlyList<ArenaGridSnapshot> ArenaGridSnapshots { get; }
    /// <summary>
    /// A null argument becomes an empty array. The hash form sorts by EntityType first and EntityId
    /// second, so the order is fixed even when two types hold the same EntityId.
    /// </summary>
    public IReadOnlyList<EntityPoseSnapshot> EntityPoses { get; }
    /// <summary>
    /// Nullable. It is set through WithPlayerUiState or WithCachedWorldData and kept in the hash
    /// form.
    /// </summary>
    public PlayerUiStateSnapshot? PlayerUiState { get; }
    /// <summary>
    /// A null argument becomes an empty array. WithVisibilityFilter may cut it down for a viewer,
    /// and the hash form sorts it by NpcId.
    /// </summary>
    public IReadOnlyList<NpcSnapshot> Npcs { get; }
    /// <summary>
    /// Nullable. It is swapped by WithQuestState or WithCachedWorldData and kept in the hash form.
    /// </summary>
    public QuestStateSnapshot? QuestState { get; }
    /// <summary>
    /// Nullable. It is swapped by WithShopState or WithCachedWorldData and kept in the hash form.
    /// </summary>
    public ShopStateSnapshot? ShopState { get; }
    /// <summary>
    /// Nullable. It is swapped by WithCraftingState or WithCachedWorldData and kept in the hash
    /// form.
    /// </summary>
    public CraftingStateSnapshot? CraftingState { get; }
    /// <summary>
    /// Nullable and stored as passed. Only WithPlayerResourceState replaces it, and the hash form
    /// keeps it.
    /// </summary>
    public PlayerResourceStateSnapshot? PlayerResourceState { get; }
    /// <summary>
    /// Nullable. Only WithStatusEffectState replaces it, and the hash form keeps it.
    /// </summary>
    public StatusEffectStateSnapshot? StatusEffectState { get; }
    /// <summary>
    /// A null argument becomes an empty array. WithDropOwner keeps only entries whose Presentation
    /// is null or eligible for the given player, and the hash form sorts by PickupId.
    /// </summary>
    public IReadOnlyList<WorldPickupSnapshot> WorldPickups { get; }
    /// <summary>
    /// A null argument becomes an empty array. WithVisibilityFilter can replace it, and the hash
    /// form sorts it by GoldDropId.
    /// </summary>
    public IReadOnlyList<GoldDropSnapshot> GoldDrops { get; }
    /// <summary>
    /// WithDropOwner filters it with the same eligibility rule as WorldPickups. The hash form sorts
    /// it by ContainerId.
    /// </summary>
    public IReadOnlyList<LootContainerSnapshot> LootContainers { get; }
    /// <summary>
    /// Never null, because it falls back to BuildEnvironmentSnapshot.Empty.
    /// HasBuildEnvironmentPayload is passed separately and is not derived from this value.
    /// </summary>
    public BuildEnvironmentSnapshot BuildEnvironment { get; }
    /// <summary>
    /// Nullable. It is replaced by WithClientView and WithArenaConfigApproval and kept in the hash
    /// form.
    /// </summary>
    public ArenaConfigApprovalSnapshot? ArenaConfigApproval { get; }
    /// <summary>
    /// Taken only from a constructor argument that defaults to false. WithBuildEnvironment sets it
    /// to true unless told otherwise, and WithCachedWorldData takes it from its caller.
    /// </summary>
    public bool HasBuildEnvironmentPayload { get; }
    /// <summary>
    /// Never null, because a null argument becomes SkillCastStateSnapshot.Empty. WithBeamPathState
    /// and WithBirds go through the same private helper, and that helper copies this value forward.
    /// </summary>
    public SkillCastStateSnapshot SkillCastState { get; }
    /// <summary>
    /// Never null, because it falls back to Empty. The hash form passes null here, so it ends up
    /// with Empty rather than the current state.
    /// </summary>
    public StormLinkStateSnapshot StormLinkState { get; }
    /// <summary>
    /// Never null, because it falls back to MeteorRainStateSnapshot.Empty. The hash form passes
    /// null here, so it holds Empty there.
    /// </summary>
    public MeteorRainStateSnapshot MeteorRainState { get; }
    /// <summary>
    /// Init-only and absent from every constructor, so each With method copies it in an object
    /// initializer. A new path that skips the initializer would reset it to an empty array. The
    /// hash form sorts it by PickupId.
    /// </summary>
    public IReadOnlyList<HealthOrbHealingSnapshot> HealthOrbHealing { get; init; } = Array.Empty<HealthOrbHealingSnapshot>();
    /// <summary>
    /// Init-only, with a default of Empty. The hash form does not set it, so it always holds Empty
    /// there. WithBeamPathState is the only method that replaces it.
    /// </summary>
    public BeamPathStateSnapshot BeamPathState { get; init; } = BeamPathStateSnapshot.Empty;
    /// <summary>
    /// A null argument becomes an empty array. It may be replaced by WithVisibilityFilter or
    /// WithProjectileImpacts, and it is always empty in the hash form.
    /// </summary>
    public IReadOnlyList<ProjectileImpactSnapshot> ProjectileImpacts { get; }
    /// <summary>
    /// Nullable. WithDialogState replaces it, and the hash form keeps it.
    /// </summary>
    public DialogStateSnapshot? DialogState { get; }
    /// <summary>
    /// A null argument becomes an empty array. It is replaced by WithWorldObjectRemovals or
    /// WithVisibilityFilter and emptied in the hash form.
    /// </summary>
    public IReadOnlyList<WorldObjectRemovalSnapshot> WorldObjectRemovals { get; }
    /// <summary>
    /// Keyed by int. Null is kept as null and not swapped for an empty map. The hash form drops it
    /// to null.
    /// </summary>
    public IReadOnlyDictionary<int, PartyRosterView>? PartyRosters { get; }
    /// <summary>
    /// Keyed by int and left null when absent. WithCachedWorldData may store a copied map in which
    /// the viewer's entry carries attached display names.
    /// </summary>
    public IReadOnlyDictionary<int, SettlementStateView>? SettlementStates { get; }
    /// <summary>
    /// Only the private constructor sets it, and the With methods use that constructor to carry it
    /// over. WithSettlementMembershipStatePayloadReceipt changes it. The public and internal
    /// constructors leave it false, and so does the hash form built through them.
    /// </summary>
    public bool HasSettlementMembershipStatePayload { get; }
    /// <summary>
    /// Keyed by int and nullable. WithTradeStates replaces it, and the hash form drops it to null.
    /// </summary>
    public IReadOnlyDictionary<int, TradeStateView>? TradeStates { get; }
    /// <summary>
    /// Nullable. It is replaced by WithMarketState or WithCachedWorldData and set to null in the
    /// hash form.
    /// </summary>
    public MarketStateView? MarketState { get; }
    /// <summary>
    /// Keyed by int. WithCombatReadouts returns this when given the same reference, including null
    /// when the current value is null.
    /// </summary>
    public IReadOnlyDictionary<int, ActorCombatReadout>? CombatReadouts { get; }
    /// <summary>
    /// Keyed by int. WithActorWorldReadouts returns this for the same reference, and the hash form
    /// sets it to null.
    /// </summary>
    public IReadOnlyDictionary<int, ActorWorldReadout>? ActorWorldReadouts { get; }
    /// <summary>
    /// Nullable. The shorter WithCachedWorldData overload forwards the current value, so only the
    /// longer overload or WithWorldEnvironment changes it. The hash form sets it to null.
    /// </summary>
    public WorldEnvironmentView? WorldEnvironment { get; }
    /// <summary>
    /// Init-only like HealthOrbHealing, with an empty default. WithBirds replaces it, and the hash
    /// form leaves it empty.
    /// </summary>
    public IReadOnlyList<BirdSnapshot> Birds { get; init; } = Array.Empty<BirdSnapshot>();
    /// <summary>
    /// Never null. The public constructor sets Empty, and only the private constructor, reached
    /// from the With methods, stores a given value. The hash form goes through the internal
    /// constructor, so there it is reset to Empty.
    /// </summary>
    public PlayerSquadView PlayerSquads { get; }
    /// <summary>
    /// Last cart scene snapshot.
    /// </summary>
    public LastCartSceneSnapshot? LastCartScene { get; }

    /// <summary>
    /// Builds a tick-0 snapshot that holds only the arena and multi-arena layouts, with empty
    /// entity lists and no grid, paths, wave, messages or stats. Its 12 positional arguments bind
    /// to the public all-argument constructor, whose twelfth parameter is multiArena.
    /// </summary>
    internal static WorldStateSnapshot CreateStaticLayout(ArenaLayout arena, MultiArenaLayout multiArena)
    {
        // Every member not listed here gets its fallback from that constructor: empty arrays for
        // lists, Empty for effect and build states, and false for both flags.
        return new WorldStateSnapshot(
            0,
            Array.Empty<PlayerSnapshot>(),
            Array.Empty<TowerSnapshot>(),
            Array.Empty<AIAgentSnapshot>(),
            Array.Empty<ProjectileSnapshot>(),
            arena,
            null,
            null,
            null,
            null,
            null,
            multiArena);
    }

    /// <summary>
    /// Player-only form. Towers, agents and projectiles become empty arrays, every optional member
    /// falls back to its default, and multiArena stays null.
    /// </summary>
    public WorldStateSnapshot(
        int tick,
        IReadOnlyList<PlayerSnapshot> players,
        ArenaLayout? arenaLayout = null,
        NavigationGridSnapshot? gridSnapshot = null)
        : this(
            tick,
            players,
            Array.Empty<TowerSnapshot>(),
            Array.Empty<AIAgentSnapshot>(),
            Array.Empty<ProjectileSnapshot>(),
            arenaLayout,
            gridSnapshot,
            null,
            null,
            null,
            null,
            null)
    {
    }

    /// <summary>
    /// Adds towers to the player-only form, while agents and projectiles stay empty arrays. The
    /// arena layout and grid remain optional.
    /// </summary>
    public WorldStateSnapshot(
        int tick,
        IReadOnlyList<PlayerSnapshot> players,
        IReadOnlyList<TowerSnapshot> towers,
        ArenaLayout? arenaLayout = null,
        NavigationGridSnapshot? gridSnapshot = null)
        : this(
            tick,
            players,
            towers,
            Array.Empty<AIAgentSnapshot>(),
            Array.Empty<ProjectileSnapshot>(),
            arenaLayout,
            gridSnapshot,
            null,
            null,
            null,
            null,
            null)
    {
    }

    /// <summary>
    /// Adds agents, so only projectiles are filled with an empty array. The call binds to the
    /// all-argument constructor with multiArena and everything after it left null.
    /// </summary>
    public WorldStateSnapshot(
        int tick,
        IReadOnlyList<PlayerSnapshot> players,
        IReadOnlyList<TowerSnapshot> towers,
        IReadOnlyList<AIAgentSnapshot> agents,
        ArenaLayout? arenaLayout = null,
        NavigationGridSnapshot? gridSnapshot = null)
        : this(
            tick,
            players,
            towers,
            agents,
            Array.Empty<ProjectileSnapshot>(),
            arenaLayout,
            gridSnapshot,
            null,
            null,
            null,
            null,
            null)
    {
    }

    /// <summary>
    /// The only constructor that assigns the core members, and all others chain here. Required
    /// lists are stored as given. Optional lists turn null into empty arrays, and effect and build
    /// states turn null into their Empty values. Nullable views and maps stay null. PlayerSquads
    /// and the settlement receipt flag are reset here and can only be overwritten by a chaining
    /// constructor, whose body runs afterward.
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
        MarketStateView? marketState = null,
        IReadOnlyDictionary<int, ActorCombatReadout>? combatReadouts = null,
        IReadOnlyDictionary<int, ActorWorldReadout>? actorWorldReadouts = null,
        WorldEnvironmentView? worldEnvironment = null)
    {
        // These are plain auto-property assignments with no effect on each other, so their order
        // does not matter. The two defaults at the end must stay, because chaining constructors
        // rely on overwriting them after this body returns.
        Tick = tick;
        Players = players;
        Towers = towers;
        Agents = agents;
        Projectiles = projectiles;
        // Lists a caller may omit fall back to the cached empty array, so readers never need a
        // null check on these members.
        TowerDebris = towerDebris ?? Array.Empty<TowerDebrisSnapshot>();
        ArenaLayout = arenaLayout;
        GridSnapshot = gridSnapshot;
        // A new Dictionary is allocated for each snapshot here, unlike the cached empty arrays
        // used for lists.
        AgentPaths = agentPaths ?? new Dictionary<int, Vector3[]>();
        Wave = wave;
        GameMessages = gameMessages ?? Array.Empty<GameMessageEvent>();
        ServerStats = serverStats;
        MultiArena = multiArena;
        ArenaGridSnapshots = arenaGridSnapshots ?? Array.Empty<ArenaGridSnapshot>();
        EntityPoses = entityPoses ?? Array.Empty<EntityPoseSnapshot>();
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
        // These fallback Empty values keep the members non-null even though the parameters accept
        // null.
        BuildEnvironment = buildEnvironment ?? BuildEnvironmentSnapshot.Empty;
        ArenaConfigApproval = arenaConfigApproval;
        HasBuildEnvironmentPayload = hasBuildEnvironmentPayload;
        SkillCastState = skillCastState ?? SkillCastStateSnapshot.Empty;
        ProjectileImpacts = projectileImpacts ?? Array.Empty<ProjectileImpactSnapshot>();
        DialogState = dialogState;
        WorldObjectRemovals = worldObjectRemovals ?? Array.Empty<WorldObjectRemovalSnapshot>();
        PartyRosters = partyRosters;
        StormLinkState = stormLinkState ?? StormLinkStateSnapshot.Empty;
        MeteorRainState = meteorRainState ?? MeteorRainStateSnapshot.Empty;
        SettlementStates = settlementStates;
        TradeStates = tradeStates;
        MarketState = marketState;
        CombatReadouts = combatReadouts;
        ActorWorldReadouts = actorWorldReadouts;
        WorldEnvironment = worldEnvironment;
        // Default squad view. The private constructor replaces it after this body runs.
        PlayerSquads = PlayerSquadView.Empty;
        // Default to false. SettlementStates == null is NOT receipt;
        // only the explicit settlement_membership_state constructor flips this.
        HasSettlementMembershipStatePayload = false;
    }

    /// <summary>
    /// Takes the same parameters as the public all-argument constructor with the last-cart scene
    /// placed first, which keeps the two overloads apart. ToHashCanonicalForm uses it. It cannot
    /// pass the receipt flag or the squad view, so those keep the defaults false and Empty.
    /// </summary>
    internal WorldStateSnapshot(
        LastCartSceneSnapshot? lastCartScene,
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
        MarketStateView? marketState = null,
        IReadOnlyDictionary<int, ActorCombatReadout>? combatReadouts = null,
        IReadOnlyDictionary<int, ActorWorldReadout>? actorWorldReadouts = null,
        WorldEnvironmentView? worldEnvironment = null)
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
            marketState,
            combatReadouts,
            actorWorldReadouts,
            worldEnvironment)
    {
        // Runs after the chained constructor's body, so it overwrites the null left there.
        LastCartScene = lastCartScene;
    }

    /// <summary>
    /// Full-state constructor used by every With method. It takes 44 parameters, and the bool
    /// placed after marketState makes a positional call bind here rather than to the public
    /// constructor, whose parameter at that position is a dictionary. It chains to the public
    /// constructor for all fallbacks, then sets the three members that constructor cannot take.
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
        bool hasSettlementMembershipStatePayload,
        IReadOnlyDictionary<int, ActorCombatReadout>? combatReadouts = null,
        IReadOnlyDictionary<int, ActorWorldReadout>? actorWorldReadouts = null,
        WorldEnvironmentView? worldEnvironment = null,
        PlayerSquadView? playerSquads = null,
        LastCartSceneSnapshot? lastCartScene = null)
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
            marketState,
            combatReadouts,
            actorWorldReadouts,
            worldEnvironment)
    {
        // Overwrites the false left by the public constructor, so copies keep the receipt state of
        // their source.
        HasSettlementMembershipStatePayload = hasSettlementMembershipStatePayload;
        // A null argument falls back to Empty, so the member stays non-null even when a caller
        // passes null.
        PlayerSquads = playerSquads ?? PlayerSquadView.Empty;
        LastCartScene = lastCartScene;
    }

    /// <summary>
    /// Replaces the arena layout, grid, wave, messages, multi-arena layout, per-arena grids and
    /// config approval, and carries every other member forward unchanged, both flags included. A
    /// null wave or approval clears that member in the copy.
    /// </summary>
    public WorldStateSnapshot WithClientView(
        ArenaLayout arenaLayout,
        NavigationGridSnapshot gridSnapshot,
        WaveSnapshot? wave,
        IReadOnlyList<GameMessageEvent> gameMessages,
        MultiArenaLayout multiArena,
        IReadOnlyList<ArenaGridSnapshot> arenaGridSnapshots,
        ArenaConfigApprovalSnapshot? arenaConfigApproval)
    {
        // The object initializer is needed because HealthOrbHealing, BeamPathState and Birds are
        // init-only and never reach a constructor. Without it the copy would fall back to their
        // empty defaults.
        return new WorldStateSnapshot(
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
            HasSettlementMembershipStatePayload,
            CombatReadouts,
            ActorWorldReadouts,
            WorldEnvironment,
            PlayerSquads,
            LastCartScene)
        {
            HealthOrbHealing = HealthOrbHealing,
            BeamPathState = BeamPathState,
            Birds = Birds,
        };
    }

    /// <summary>
    /// Returns a copy without the pickups and loot containers whose presentation is not eligible
    /// for playerId, and entries with no presentation always stay. For example, with pickups that
    /// are eligible, ineligible and without a presentation for player 7, the copy keeps the first
    /// and third.
    /// </summary>
    public WorldStateSnapshot WithDropOwner(int playerId)
    {
        // Scans first, so the usual case with nothing to hide allocates no arrays and returns this
        // instance.
        var hasIneligiblePickup = WorldPickups.Any(p => p.Presentation is not null && !p.Presentation.IsEligible(playerId));
        var hasIneligibleContainer = LootContainers.Any(p => p.Presentation is not null && !p.Presentation.IsEligible(playerId));
        if (!hasIneligiblePickup && !hasIneligibleContainer)
        {
            return this;
        }

        // Where keeps source order, so the filtered arrays list the surviving entries in the same
        // relative order as before.
        var worldPickups = WorldPickups.Where(p => p.Presentation is null || p.Presentation.IsEligible(playerId)).ToArray();
        var lootContainers = LootContainers.Where(p => p.Presentation is null || p.Presentation.IsEligible(playerId)).ToArray();
        // Second guard: if filtering removed nothing, the original instance is still returned, so
        // callers can detect no change by reference.
        if (worldPickups.Length == WorldPickups.Count && lootContainers.Length == LootContainers.Count)
        {
            return this;
        }

        // Routes through WithVisibilityFilter, passing every other filterable member back as it
        // stands so only the two filtered lists differ.
        return WithVisibilityFilter(
            Players,
            Towers,
            Agents,
            Projectiles,
            AgentPaths,
            TowerDebris,
            Npcs,
            worldPickups,
            GoldDrops,
            lootContainers,
            BuildEnvironment,
            SkillCastState,
            ProjectileImpacts,
            WorldObjectRemovals,
            StormLinkState);
    }

    /// <summary>
    /// Swaps in per-viewer versions of the entity lists, agent paths, build environment, skill cast
    /// state, impacts, removals and storm link state. All other members, both flags and the
    /// init-only members are copied. A null list argument becomes an empty array through the
    /// constructor fallback.
    /// </summary>
    public WorldStateSnapshot WithVisibilityFilter(
        IReadOnlyList<PlayerSnapshot> players,
        IReadOnlyList<TowerSnapshot> towers,
        IReadOnlyList<AIAgentSnapshot> agents,
        IReadOnlyList<ProjectileSnapshot> projectiles,
        IReadOnlyDictionary<int, Vector3[]> agentPaths,
        IReadOnlyList<TowerDebrisSnapshot> towerDebris,
        IReadOnlyList<NpcSnapshot> npcs,
        IReadOnlyList<WorldPickupSnapshot> worldPickups,
        IReadOnlyList<GoldDropSnapshot> goldDrops,
        IReadOnlyList<LootContainerSnapshot> lootContainers,
        BuildEnvironmentSnapshot buildEnvironment,
        SkillCastStateSnapshot skillCastState,
        IReadOnlyList<ProjectileImpactSnapshot> projectileImpacts,
        IReadOnlyList<WorldObjectRemovalSnapshot> worldObjectRemovals,
        StormLinkStateSnapshot stormLinkState)
    {
        // Goes through the private constructor so the settlement receipt flag, the squad view and
        // the last-cart scene survive the filter.
        return new WorldStateSnapshot(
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
            HasSettlementMembershipStatePayload,
            CombatReadouts,
            ActorWorldReadouts,
            WorldEnvironment,
            PlayerSquads,
            LastCartScene)
        {
            HealthOrbHealing = HealthOrbHealing,
            BeamPathState = BeamPathState,
            Birds = Birds,
        };
    }

    /// <summary>
    /// Produces a copy for hashing. Entity lists are put in id order. Paths, messages, stats,
    /// impacts, removals, social and economy views, readouts and environment are emptied or nulled,
    /// and storm link and meteor rain states become Empty. Because the copy is built through the
    /// internal constructor, the receipt flag becomes false and PlayerSquads becomes Empty.
    /// BeamPathState and Birds are not set, so they hold their Empty defaults.
    /// </summary>
    internal WorldStateSnapshot ToHashCanonicalForm()
    {
        // Named arguments such as serverStats: null sit in their own positions, so the call still
        // binds to the internal constructor whose first parameter is the last-cart scene.
        return new WorldStateSnapshot(
            LastCartScene,
            Tick,
            OrderedForHash(Players, item => item.PlayerId),
            OrderedForHash(Towers, item => item.TowerId),
            OrderedForHash(Agents, item => item.EntityId),
            OrderedForHash(Projectiles, item => item.ProjectileId),
            ArenaLayout,
            GridSnapshot,
            new Dictionary<int, Vector3[]>(),
            Wave,
            Array.Empty<GameMessageEvent>(),
            serverStats: null,
            MultiArena,
            ArenaGridSnapshots
                .OrderBy(item => item.ArenaId)
                .ThenBy(item => item.Version)
                .ToArray(),
            EntityPoses
                .OrderBy(item => item.EntityType)
                .ThenBy(item => item.EntityId)
                .ToArray(),
            PlayerUiState,
            TowerDebris
                .OrderBy(item => item.DebrisId)
                .ToArray(),
            Npcs
                .OrderBy(item => item.NpcId)
                .ToArray(),
            QuestState,
            ShopState,
            CraftingState,
            WorldPickups
                .OrderBy(item => item.PickupId)
                .ToArray(),
            PlayerResourceState,
            StatusEffectState,
            GoldDrops
                .OrderBy(item => item.GoldDropId)
                .ToArray(),
            LootContainers
                .OrderBy(item => item.ContainerId)
                .ToArray(),
            BuildEnvironment,
            ArenaConfigApproval,
            HasBuildEnvironmentPayload,
            SkillCastState,
            Array.Empty<ProjectileImpactSnapshot>(),
            DialogState,
            Array.Empty<WorldObjectRemovalSnapshot>(),
            partyRosters: null,
            stormLinkState: null,
            meteorRainState: null,
            settlementStates: null,
            tradeStates: null,
            marketState: null,
            combatReadouts: null,
            actorWorldReadouts: null,
            worldEnvironment: null)
        {
            // HealthOrbHealing is the only init-only member carried into this form, sorted by
            // PickupId.
            HealthOrbHealing = HealthOrbHealing
                .OrderBy(h => h.PickupId)
                .ToArray(),
        };
    }

    /// <summary>
    /// Returns the source instance when keys never decrease from one item to the next, and a new
    /// sorted array otherwise. For example, keys 1, 1, 4 return the source. Keys 2, 5, 3 stop at
    /// index 2 because 5 &gt; 3 and return the items ordered 2, 3, 5. Lists with zero or one item
    /// skip the loop and return the source.
    /// </summary>
    private static IReadOnlyList<T> OrderedForHash<T>(IReadOnlyList<T> source, Func<T, int> key)
    {
        // Starts at 1 so each pass compares an item with the one before it. Equal keys count as
        // ordered.
        for (var i = 1; i < source.Count; i++)
        {
            if (key(source[i - 1]) > key(source[i]))
            {
                // OrderBy is a stable sort, so items with equal keys keep their incoming order.
                return source.OrderBy(key).ToArray();
            }
        }

        return source;
    }

    /// <summary>
    /// Applies cached world data without settlement display names and keeps the current
    /// WorldEnvironment. It forwards to the longer overload with a null name state, and that null
    /// leaves SettlementStates exactly as it is.
    /// </summary>
    public WorldStateSnapshot WithCachedWorldData(
        ArenaLayout arenaLayout,
        NavigationGridSnapshot gridSnapshot,
        MultiArenaLayout multiArena,
        IReadOnlyList<ArenaGridSnapshot> arenaGridSnapshots,
        BuildEnvironmentSnapshot buildEnvironment,
        bool hasBuildEnvironmentPayload,
        PlayerUiStateSnapshot? playerUiState,
        MarketStateView? marketState,
        QuestStateSnapshot? questState,
        ShopStateSnapshot? shopState,
        CraftingStateSnapshot? craftingState)
    {
        return WithCachedWorldData(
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
            settlementDisplayNameState: null,
            WorldEnvironment);
    }

    /// <summary>
    /// Replaces the arena layout, grid, multi-arena layout, per-arena grids, build environment and
    /// its payload flag, player UI, market, quest, shop, crafting and world environment. It may
    /// also rewrite the viewer's settlement entry with cached display names. Tick, entities, paths
    /// and all other members are copied.
    /// </summary>
    public WorldStateSnapshot WithCachedWorldData(
        ArenaLayout arenaLayout,
        NavigationGridSnapshot gridSnapshot,
        MultiArenaLayout multiArena,
        IReadOnlyList<ArenaGridSnapshot> arenaGridSnapshots,
        BuildEnvironmentSnapshot buildEnvironment,
        bool hasBuildEnvironmentPayload,
        PlayerUiStateSnapshot? playerUiState,
        MarketStateView? marketState,
        QuestStateSnapshot? questState,
        ShopStateSnapshot? shopState,
        CraftingStateSnapshot? craftingState,
        SettlementDisplayNameStateView? settlementDisplayNameState,
        WorldEnvironmentView? worldEnvironment)
    {
        // Attaching runs first, so the copy gets either the original map or a new map with one
        // entry replaced. The source snapshot's map is never modified.
        var settlementStates = AttachCachedSettlementDisplayNames(SettlementStates, settlementDisplayNameState);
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
            settlementStates,
            TradeStates,
            marketState,
            HasSettlementMembershipStatePayload,
            CombatReadouts,
            ActorWorldReadouts,
            worldEnvironment,
            PlayerSquads,
            LastCartScene)
        {
            HealthOrbHealing = HealthOrbHealing,
            BeamPathState = BeamPathState,
            Birds = Birds,
        };
    }

    /// <summary>
    /// Returns this only when handed the very same environment object. A different object with
    /// equal contents still produces a new snapshot, because only reference identity is checked.
    /// </summary>
    public WorldStateSnapshot WithWorldEnvironment(WorldEnvironmentView worldEnvironment)
    {
        if (ReferenceEquals(WorldEnvironment, worldEnvironment))
        {
            return this;
        }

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
            HasSettlementMembershipStatePayload,
            CombatReadouts,
            ActorWorldReadouts,
            worldEnvironment,
            PlayerSquads,
            LastCartScene)
        {
            HealthOrbHealing = HealthOrbHealing,
            BeamPathState = BeamPathState,
            Birds = Birds,
        };
    }

    /// <summary>
    /// Uses the same reference check as WithWorldEnvironment. Otherwise only PlayerSquads changes,
    /// and it reaches the private constructor, where a null would become Empty.
    /// </summary>
    public WorldStateSnapshot WithPlayerSquads(PlayerSquadView playerSquads)
    {
        if (ReferenceEquals(PlayerSquads, playerSquads))
        {
            return this;
        }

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
            HasSettlementMembershipStatePayload,
            CombatReadouts,
            ActorWorldReadouts,
            WorldEnvironment,
            playerSquads,
            LastCartScene)
        {
            HealthOrbHealing = HealthOrbHealing,
            BeamPathState = BeamPathState,
            Birds = Birds,
        };
    }

    /// <summary>
    /// Attaches cached display names to the viewer's settlement view only when they line up with
    /// that view's members and incidents. Any mismatch returns the existing map unchanged, so names
    /// are never placed onto a view they were not computed for.
    /// </summary>
    private static IReadOnlyDictionary<int, SettlementStateView>? AttachCachedSettlementDisplayNames(
        IReadOnlyDictionary<int, SettlementStateView>? existing,
        SettlementDisplayNameStateView? displayNames)
    {
        // Checked left to right: names present with content; a non-empty map holding the viewer's
        // id; the same settlement id; equal member and incident counts, where a view without
        // incident state counts as 0 incidents; equal key-order hashes for members and incidents.
        // For example, a view with 3 members and names for 4 fails the count check, and the map
        // comes back as is.
        if (displayNames is null ||
            !displayNames.HasContent ||
            existing is null ||
            existing.Count <= 0 ||
            !existing.TryGetValue(displayNames.ViewerPlayerId, out var view) ||
            view.SettlementId != displayNames.SettlementId ||
            view.Members.Count != displayNames.MemberDisplayNames.Count ||
            (view.IncidentState?.ActiveIncidents.Count ?? 0) != displayNames.IncidentDisplayNames.Count ||
            SettlementDisplayNameIdentity.ComputeMemberKeyOrderHash(view.Members) != displayNames.MemberKeyOrderHash ||
            SettlementDisplayNameIdentity.ComputeIncidentKeyOrderHash(view.IncidentState?.ActiveIncidents ??
                                                                       Array.Empty<SettlementIncidentEntry>()) !=
            displayNames.IncidentKeyOrderHash)
        {
            // Returns the same reference, null included, so the caller stores the map it already
            // had.
            return existing;
        }

        // Copies every pair into a new Dictionary sized to the existing count, so the source
        // snapshot's map is never mutated.
        var clone = new Dictionary<int, SettlementStateView>(existing.Count);
        foreach (var pair in existing)
        {
            clone[pair.Key] = pair.Value;
        }

        // The with-expression copies the view found by TryGetValue, changing only
        // DisplayNameState. Every other entry in the clone is the original value.
        clone[displayNames.ViewerPlayerId] = view with { DisplayNameState = displayNames };
        return clone;
    }

    /// <summary>
    /// Swaps only the removal list. There is no reference check, so each call allocates a new
    /// snapshot even for the same list.
    /// </summary>
    public WorldStateSnapshot WithWorldObjectRemovals(IReadOnlyList<WorldObjectRemovalSnapshot> worldObjectRemovals)
    {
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
            worldObjectRemovals,
            PartyRosters,
            StormLinkState,
            MeteorRainState,
            SettlementStates,
            TradeStates,
            MarketState,
            HasSettlementMembershipStatePayload,
            CombatReadouts,
            ActorWorldReadouts,
            WorldEnvironment,
            PlayerSquads,
            LastCartScene)
        {
            HealthOrbHealing = HealthOrbHealing,
            BeamPathState = BeamPathState,
            Birds = Birds,
        };
    }

    /// <summary>
    /// The argument is stored as given, so null clears the dialog state in the copy.
    /// </summary>
    public WorldStateSnapshot WithDialogState(DialogStateSnapshot? dialogState)
    {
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
            dialogState,
            WorldObjectRemovals,
            PartyRosters,
            StormLinkState,
            MeteorRainState,
            SettlementStates,
            TradeStates,
            MarketState,
            HasSettlementMembershipStatePayload,
            CombatReadouts,
            ActorWorldReadouts,
            WorldEnvironment,
            PlayerSquads,
            LastCartScene)
        {
            HealthOrbHealing = HealthOrbHealing,
            BeamPathState = BeamPathState,
            Birds = Birds,
        };
    }

    /// <summary>
    /// Null clears the roster map. Unlike the constructor's list fallbacks, no empty map is
    /// substituted.
    /// </summary>
    public WorldStateSnapshot WithPartyRosters(IReadOnlyDictionary<int, PartyRosterView>? partyRosters)
    {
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
            partyRosters,
            StormLinkState,
            MeteorRainState,
            SettlementStates,
            TradeStates,
            MarketState,
            HasSettlementMembershipStatePayload,
            CombatReadouts,
            ActorWorldReadouts,
            WorldEnvironment,
            PlayerSquads,
            LastCartScene)
        {
            HealthOrbHealing = HealthOrbHealing,
            BeamPathState = BeamPathState,
            Birds = Birds,
        };
    }

    /// <summary>
    /// Stores the list as passed, and a null argument becomes an empty array through the
    /// constructor. No sorting happens here.
    /// </summary>
    public WorldStateSnapshot WithArenaGridSnapshots(IReadOnlyList<ArenaGridSnapshot> arenaGridSnapshots)
    {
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
            HasSettlementMembershipStatePayload,
            CombatReadouts,
            ActorWorldReadouts,
            WorldEnvironment,
            PlayerSquads,
            LastCartScene)
        {
            HealthOrbHealing = HealthOrbHealing,
            BeamPathState = BeamPathState,
            Birds = Birds,
        };
    }

    /// <summary>
    /// Replaces only the poses and always allocates. The hash form's sort by type and id is not
    /// applied here.
    /// </summary>
    public WorldStateSnapshot WithEntityPoses(IReadOnlyList<EntityPoseSnapshot> entityPoses)
    {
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
            HasSettlementMembershipStatePayload,
            CombatReadouts,
            ActorWorldReadouts,
            WorldEnvironment,
            PlayerSquads,
            LastCartScene)
        {
            HealthOrbHealing = HealthOrbHealing,
            BeamPathState = BeamPathState,
            Birds = Birds,
        };
    }

    /// <summary>
    /// Replaces only the player UI state. Every other member keeps the same instance as the source.
    /// </summary>
    public WorldStateSnapshot WithPlayerUiState(PlayerUiStateSnapshot playerUiState)
    {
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
            HasSettlementMembershipStatePayload,
            CombatReadouts,
            ActorWorldReadouts,
            WorldEnvironment,
            PlayerSquads,
            LastCartScene)
        {
            HealthOrbHealing = HealthOrbHealing,
            BeamPathState = BeamPathState,
            Birds = Birds,
        };
    }

    /// <summary>
    /// Null clears the resource state in the copy.
    /// </summary>
    public WorldStateSnapshot WithPlayerResourceState(PlayerResourceStateSnapshot? playerResourceState)
    {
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
            HasSettlementMembershipStatePayload,
            CombatReadouts,
            ActorWorldReadouts,
            WorldEnvironment,
            PlayerSquads,
            LastCartScene)
        {
            HealthOrbHealing = HealthOrbHealing,
            BeamPathState = BeamPathState,
            Birds = Birds,
        };
    }

    /// <summary>
    /// Replaces the NPC list, and a null argument becomes an empty array through the constructor
    /// fallback.
    /// </summary>
    public WorldStateSnapshot WithNpcState(IReadOnlyList<NpcSnapshot> npcs)
    {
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
            HasSettlementMembershipStatePayload,
            CombatReadouts,
            ActorWorldReadouts,
            WorldEnvironment,
            PlayerSquads,
            LastCartScene)
        {
            HealthOrbHealing = HealthOrbHealing,
            BeamPathState = BeamPathState,
            Birds = Birds,
        };
    }

    /// <summary>
    /// Null clears the quest state, and the other cached states stay as they were.
    /// </summary>
    public WorldStateSnapshot WithQuestState(QuestStateSnapshot? questState)
    {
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
            HasSettlementMembershipStatePayload,
            CombatReadouts,
            ActorWorldReadouts,
            WorldEnvironment,
            PlayerSquads,
            LastCartScene)
        {
            HealthOrbHealing = HealthOrbHealing,
            BeamPathState = BeamPathState,
            Birds = Birds,
        };
    }

    /// <summary>
    /// Null clears the shop state in the copy.
    /// </summary>
    public WorldStateSnapshot WithShopState(ShopStateSnapshot? shopState)
    {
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
            HasSettlementMembershipStatePayload,
            CombatReadouts,
            ActorWorldReadouts,
            WorldEnvironment,
            PlayerSquads,
            LastCartScene)
        {
            HealthOrbHealing = HealthOrbHealing,
            BeamPathState = BeamPathState,
            Birds = Birds,
        };
    }

    /// <summary>
    /// Null clears the crafting state in the copy.
    /// </summary>
    public WorldStateSnapshot WithCraftingState(CraftingStateSnapshot? craftingState)
    {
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
            HasSettlementMembershipStatePayload,
            CombatReadouts,
            ActorWorldReadouts,
            WorldEnvironment,
            PlayerSquads,
            LastCartScene)
        {
            HealthOrbHealing = HealthOrbHealing,
            BeamPathState = BeamPathState,
            Birds = Birds,
        };
    }

    /// <summary>
    /// Replaces pickups without the eligibility filtering that WithDropOwner applies.
    /// </summary>
    public WorldStateSnapshot WithWorldPickups(IReadOnlyList<WorldPickupSnapshot> worldPickups)
    {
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
            HasSettlementMembershipStatePayload,
            CombatReadouts,
            ActorWorldReadouts,
            WorldEnvironment,
            PlayerSquads,
            LastCartScene)
        {
            HealthOrbHealing = HealthOrbHealing,
            BeamPathState = BeamPathState,
            Birds = Birds,
        };
    }

    /// <summary>
    /// Null clears the status effect state in the copy.
    /// </summary>
    public WorldStateSnapshot WithStatusEffectState(StatusEffectStateSnapshot? statusEffectState)
    {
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
            HasSettlementMembershipStatePayload,
            CombatReadouts,
            ActorWorldReadouts,
            WorldEnvironment,
            PlayerSquads,
            LastCartScene)
        {
            HealthOrbHealing = HealthOrbHealing,
            BeamPathState = BeamPathState,
            Birds = Birds,
        };
    }

    /// <summary>
    /// Replaces gold drops, and a null argument becomes an empty array.
    /// </summary>
    public WorldStateSnapshot WithGoldDrops(IReadOnlyList<GoldDropSnapshot> goldDrops)
    {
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
            HasSettlementMembershipStatePayload,
            CombatReadouts,
            ActorWorldReadouts,
            WorldEnvironment,
            PlayerSquads,
            LastCartScene)
        {
            HealthOrbHealing = HealthOrbHealing,
            BeamPathState = BeamPathState,
            Birds = Birds,
        };
    }

    /// <summary>
    /// Replaces loot containers without any eligibility filtering.
    /// </summary>
    public WorldStateSnapshot WithLootContainers(IReadOnlyList<LootContainerSnapshot> lootContainers)
    {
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
            HasSettlementMembershipStatePayload,
            CombatReadouts,
            ActorWorldReadouts,
            WorldEnvironment,
            PlayerSquads,
            LastCartScene)
        {
            HealthOrbHealing = HealthOrbHealing,
            BeamPathState = BeamPathState,
            Birds = Birds,
        };
    }

    /// <summary>
    /// Null clears the approval in the copy.
    /// </summary>
    public WorldStateSnapshot WithArenaConfigApproval(ArenaConfigApprovalSnapshot? arenaConfigApproval)
    {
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
            HasSettlementMembershipStatePayload,
            CombatReadouts,
            ActorWorldReadouts,
            WorldEnvironment,
            PlayerSquads,
            LastCartScene)
        {
            HealthOrbHealing = HealthOrbHealing,
            BeamPathState = BeamPathState,
            Birds = Birds,
        };
    }

    /// <summary>
    /// The payload flag defaults to true, so a plain call marks the payload as received. Pass false
    /// to swap the environment without that mark. A null environment would become
    /// BuildEnvironmentSnapshot.Empty.
    /// </summary>
    public WorldStateSnapshot WithBuildEnvironment(
        BuildEnvironmentSnapshot buildEnvironment,
        bool hasBuildEnvironmentPayload = true)
    {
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
            HasSettlementMembershipStatePayload,
            CombatReadouts,
            ActorWorldReadouts,
            WorldEnvironment,
            PlayerSquads,
            LastCartScene)
        {
            HealthOrbHealing = HealthOrbHealing,
            BeamPathState = BeamPathState,
            Birds = Birds,
        };
    }

    /// <summary>
    /// Returns this for the same reference. Otherwise it rebuilds through the private skill-cast
    /// helper with the current SkillCastState, so only the beam path changes.
    /// </summary>
    public WorldStateSnapshot WithBeamPathState(BeamPathStateSnapshot beamPathState)
    {
        return ReferenceEquals(BeamPathState, beamPathState)
            ? this
            : WithSkillCastState(SkillCastState, beamPathState);
    }

    /// <summary>
    /// Passes null for the beam path, so the helper keeps the current BeamPathState and swaps only
    /// the bird list.
    /// </summary>
    public WorldStateSnapshot WithBirds(IReadOnlyList<BirdSnapshot> birds)
    {
        return ReferenceEquals(Birds, birds)
            ? this
            : WithSkillCastState(SkillCastState, null, birds);
    }

    /// <summary>
    /// Passes null for the beam path and omits birds, so both keep their current values and only
    /// the skill cast state changes. A null argument becomes SkillCastStateSnapshot.Empty.
    /// </summary>
    public WorldStateSnapshot WithSkillCastState(SkillCastStateSnapshot skillCastState)
    {
        return WithSkillCastState(skillCastState, null);
    }

    /// <summary>
    /// Shared by the three methods above. A null beam path or bird list means keep the current
    /// value, so this helper cannot set either member to null.
    /// </summary>
    private WorldStateSnapshot WithSkillCastState(
        SkillCastStateSnapshot skillCastState,
        BeamPathStateSnapshot? beamPathState,
        IReadOnlyList<BirdSnapshot>? birds = null)
    {
        // Unlike the other With methods, the initializer here takes the beam path and birds from
        // the arguments when they are given.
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
            HasSettlementMembershipStatePayload,
            CombatReadouts,
            ActorWorldReadouts,
            WorldEnvironment,
            PlayerSquads,
            LastCartScene)
        {
            HealthOrbHealing = HealthOrbHealing,
            BeamPathState = beamPathState ?? BeamPathState,
            Birds = birds ?? Birds,
        };
    }

    /// <summary>
    /// Replaces the impact list and always allocates. The hash form still drops impacts entirely.
    /// </summary>
    public WorldStateSnapshot WithProjectileImpacts(IReadOnlyList<ProjectileImpactSnapshot> projectileImpacts)
    {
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
            projectileImpacts,
            DialogState,
            WorldObjectRemovals,
            PartyRosters,
            StormLinkState,
            MeteorRainState,
            SettlementStates,
            TradeStates,
            MarketState,
            HasSettlementMembershipStatePayload,
            CombatReadouts,
            ActorWorldReadouts,
            WorldEnvironment,
            PlayerSquads,
            LastCartScene)
        {
            HealthOrbHealing = HealthOrbHealing,
            BeamPathState = BeamPathState,
            Birds = Birds,
        };
    }

    /// <summary>
    /// A null argument would fall back to StormLinkStateSnapshot.Empty through the constructor.
    /// </summary>
    public WorldStateSnapshot WithStormLinkState(StormLinkStateSnapshot stormLinkState)
    {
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
            stormLinkState,
            MeteorRainState,
            SettlementStates,
            TradeStates,
            MarketState,
            HasSettlementMembershipStatePayload,
            CombatReadouts,
            ActorWorldReadouts,
            WorldEnvironment,
            PlayerSquads,
            LastCartScene)
        {
            HealthOrbHealing = HealthOrbHealing,
            BeamPathState = BeamPathState,
            Birds = Birds,
        };
    }

    /// <summary>
    /// A null argument would fall back to MeteorRainStateSnapshot.Empty through the constructor.
    /// </summary>
    public WorldStateSnapshot WithMeteorRainState(MeteorRainStateSnapshot meteorRainState)
    {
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
            meteorRainState,
            SettlementStates,
            TradeStates,
            MarketState,
            HasSettlementMembershipStatePayload,
            CombatReadouts,
            ActorWorldReadouts,
            WorldEnvironment,
            PlayerSquads,
            LastCartScene)
        {
            HealthOrbHealing = HealthOrbHealing,
            BeamPathState = BeamPathState,
            Birds = Birds,
        };
    }

    /// <summary>
    /// Changes only the map and carries the receipt flag over as is. The flag is set separately
    /// through WithSettlementMembershipStatePayloadReceipt.
    /// </summary>
    public WorldStateSnapshot WithSettlementStates(IReadOnlyDictionary<int, SettlementStateView>? settlementStates)
    {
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
            settlementStates,
            TradeStates,
            MarketState,
            HasSettlementMembershipStatePayload,
            CombatReadouts,
            ActorWorldReadouts,
            WorldEnvironment,
            PlayerSquads,
            LastCartScene)
        {
            HealthOrbHealing = HealthOrbHealing,
            BeamPathState = BeamPathState,
            Birds = Birds,
        };
    }

    /// <summary>
    /// Returns this when the flag already has the requested value, so repeated calls allocate
    /// nothing. Otherwise only the flag differs in the copy.
    /// </summary>
    public WorldStateSnapshot WithSettlementMembershipStatePayloadReceipt(bool hasSettlementMembershipStatePayload)
    {
        if (HasSettlementMembershipStatePayload == hasSettlementMembershipStatePayload)
            return this;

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
            hasSettlementMembershipStatePayload,
            CombatReadouts,
            ActorWorldReadouts,
            WorldEnvironment,
            PlayerSquads,
            LastCartScene)
        {
            HealthOrbHealing = HealthOrbHealing,
            BeamPathState = BeamPathState,
            Birds = Birds,
        };
    }

    /// <summary>
    /// Null clears the trade map, and the hash form also drops it.
    /// </summary>
    public WorldStateSnapshot WithTradeStates(IReadOnlyDictionary<int, TradeStateView>? tradeStates)
    {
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
            tradeStates,
            MarketState,
            HasSettlementMembershipStatePayload,
            CombatReadouts,
            ActorWorldReadouts,
            WorldEnvironment,
            PlayerSquads,
            LastCartScene)
        {
            HealthOrbHealing = HealthOrbHealing,
            BeamPathState = BeamPathState,
            Birds = Birds,
        };
    }

    /// <summary>
    /// Null clears the market view in the copy.
    /// </summary>
    public WorldStateSnapshot WithMarketState(MarketStateView? marketState)
    {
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
            marketState,
            HasSettlementMembershipStatePayload,
            CombatReadouts,
            ActorWorldReadouts,
            WorldEnvironment,
            PlayerSquads,
            LastCartScene)
        {
            HealthOrbHealing = HealthOrbHealing,
            BeamPathState = BeamPathState,
            Birds = Birds,
        };
    }

    /// <summary>
    /// Because the check is by reference, passing the same map, or null when the current value is
    /// already null, returns this. A rebuilt map with equal contents still makes a new snapshot.
    /// </summary>
    public WorldStateSnapshot WithCombatReadouts(IReadOnlyDictionary<int, ActorCombatReadout>? combatReadouts)
    {
        if (ReferenceEquals(CombatReadouts, combatReadouts))
            return this;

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
            HasSettlementMembershipStatePayload,
            combatReadouts,
            ActorWorldReadouts,
            WorldEnvironment,
            PlayerSquads,
            LastCartScene)
        {
            HealthOrbHealing = HealthOrbHealing,
            BeamPathState = BeamPathState,
            Birds = Birds,
        };
    }

    /// <summary>
    /// Same reference rule as WithCombatReadouts. Only ActorWorldReadouts differs in the copy.
    /// </summary>
    public WorldStateSnapshot WithActorWorldReadouts(
        IReadOnlyDictionary<int, ActorWorldReadout>? actorWorldReadouts)
    {
        if (ReferenceEquals(ActorWorldReadouts, actorWorldReadouts))
            return this;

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
            HasSettlementMembershipStatePayload,
            CombatReadouts,
            actorWorldReadouts,
            WorldEnvironment,
            PlayerSquads,
            LastCartScene)
        {
            HealthOrbHealing = HealthOrbHealing,
            BeamPathState = BeamPathState,
            Birds = Birds,
        };
    }
}
