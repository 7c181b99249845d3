/*
 * Builds a WorldStateSnapshot from the SimulationContext and whichever optional subsystems were
 * supplied, and hands it to SnapshotGenerated subscribers. Update decides whether a tick
 * publishes. It includes the arena layout once per session, refreshes the build environment and
 * then calls BuildSnapshot. BuildSnapshot gathers each part, adds per-player party, settlement and
 * trade views, and can layer on combat and actor-world readouts. It timestamps its stages so that
 * a slow non-layout build can log a breakdown. Settlement rosters and presentation data are cached
 * per settlement id across builds, checked against charter version counters and copied authority
 * dictionaries, and pruned when a charter disappears.
 */
using System.Diagnostics;
using System.Numerics;
using BrileTec.Shared.Diagnostics;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Skills;
using BrileTec.Simulation.Social;
using BrileTec.Simulation.Spawning;
using BrileTec.Simulation.Scenario;
using BrileTec.Simulation.Trade;
using BrileTec.Simulation.Economy;
using BrileTec.Simulation.Settlement;
using BrileTec.Simulation.World;
using BrileTec.Shared.Contracts.Snapshot;
using BrileTec.Shared.Events;
using BrileTec.Shared.Networking;
using BrileTec.Shared.Social;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Navigation;
using BrileTec.Shared.Settlement;
using BrileTec.Shared.UI;
using BrileTec.Shared.Wave;
using BrileTec.Simulation.Systems;

namespace BrileTec.Simulation.Snapshot;

/// <summary>
/// Instance state persists between Update calls: the bootstrap-layout flag, the first-snapshot
/// flag, the slow-log throttle and both settlement caches. ResetForArenaSession clears the flags
/// and caches.
/// </summary>
public class SnapshotSystem
{
    private readonly SimulationContext _context;
    /// <summary>
    /// Assigned from an optional constructor argument and only used through ?., so when no builder
    /// is given the combat readout map in the snapshot is null.
    /// </summary>
    private readonly CombatReadoutBuilder _combatReadouts;
    /// <summary>
    /// Created by the constructor from the context instead of being injected, so actor-world
    /// readouts are available whenever detailed readouts are on.
    /// </summary>
    private readonly ActorWorldReadoutBuilder _actorWorldReadouts;
    private readonly ProjectileSystem? _projectileSystem;
    private readonly AISystem? _aiSystem;

    /// <summary>
    /// Its result is passed straight to the combat readout builder's Capture. When the property is
    /// unset, Capture receives null.
    /// </summary>
    public Func<IReadOnlyCollection<int>?>? ObservedActorProvider { get; set; }

    /// <summary>
    /// Unset counts as true. When it returns false, both the combat readouts and the actor-world
    /// readouts are skipped for that build.
    /// </summary>
    public Func<bool>? DetailedReadoutsRequested { get; set; }

    /// <summary>
    /// Forwarded unchanged to the actor-world readout builder together with the snapshot.
    /// </summary>
    public Func<int, bool>? FullActorReadoutsRequested { get; set; }
    /// <summary>
    /// Raised only from Update, synchronously, after the build. Calling BuildSnapshot directly does
    /// not raise it.
    /// </summary>
    public event Action<WorldStateSnapshot>? SnapshotGenerated;
    private readonly WaveSystem? _waveSystem;
    private readonly SkillSystem? _skillSystem;
    private readonly PlayerDangerTracker? _playerDangerTracker;
    private readonly DecisionPointSystem? _decisionPointSystem;
    private readonly MarketSystem? _marketSystem;
    /// <summary>
    /// Invoked once per build. When it is absent, the snapshot's server stats slot is null.
    /// </summary>
    private readonly Func<ServerStatsSnapshot>? _serverStatsProvider;
    /// <summary>
    /// Set once a published snapshot has carried the arena layout, so later ticks omit the layout.
    /// ResetForArenaSession clears it.
    /// </summary>
    private bool _bootstrapLayoutIncluded;
    /// <summary>
    /// Until this is set, Update ignores both the interval and PublicationRequested, so the first
    /// call after construction or reset always publishes.
    /// </summary>
    private bool _hasGeneratedSnapshot;
    /// <summary>
    /// Only 1 or 2 are accepted, as enforced in the constructor.
    /// </summary>
    private readonly int _snapshotIntervalTicks;

    /// <summary>
    /// Passed as-is to the actor-world readout capture on each detailed build.
    /// </summary>
    public bool DutyReadoutsOnly { get; set; }

    /// <summary>
    /// A false result suppresses publication, but only after the first snapshot. Null or true lets
    /// the tick publish.
    /// </summary>
    public Func<bool>? PublicationRequested { get; set; }

    public SnapshotSystem(
        SimulationContext context,
        PlayerDangerTracker? playerDangerTracker = null,
        int snapshotIntervalTicks = 1,
        ProjectileSystem? projectileSystem = null,
        AISystem? aiSystem = null,
        WaveSystem? waveSystem = null,
        SkillSystem? skillSystem = null,
        CombatReadoutBuilder? combatReadoutBuilder = null,
        Func<ServerStatsSnapshot>? serverStatsProvider = null,
        DecisionPointSystem? decisionPointSystem = null,
        MarketSystem? marketSystem = null)
    {
        // A null context throws before any other field is assigned.
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _actorWorldReadouts = new ActorWorldReadoutBuilder(context);
        _playerDangerTracker = playerDangerTracker;
        _projectileSystem = projectileSystem;
        _aiSystem = aiSystem;
        _waveSystem = waveSystem;
        _skillSystem = skillSystem;
        _combatReadouts = combatReadoutBuilder;
        _serverStatsProvider = serverStatsProvider;
        _decisionPointSystem = decisionPointSystem;
        _marketSystem = marketSystem;

        // Any value other than 1 or 2 throws here. With 2, Update publishes only on ticks where
        // CurrentTick is even, apart from the always-published first snapshot.
        if (snapshotIntervalTicks is < 1 or > 2)
        {
            throw new ArgumentOutOfRangeException(nameof(snapshotIntervalTicks));
        }

        _snapshotIntervalTicks = snapshotIntervalTicks;
    }

    public int SnapshotIntervalTicks => _snapshotIntervalTicks;

    /// <summary>
    /// The next Update after this call publishes regardless of interval or callback, and includes
    /// the layout again. The settlement caches are emptied, so every roster and presentation is
    /// rebuilt on the next build.
    /// </summary>
    public void ResetForArenaSession()
    {
        _context.AdvanceCombatSceneEpoch();
        _bootstrapLayoutIncluded = false;
        _hasGeneratedSnapshot = false;
        _settlementRosterCache.Clear();
        _settlementPresentationCache.Clear();
    }

    public void Update(SimulationGameTime gameTime)
    {
        // Example with an interval of 2: at tick 7, 7 % 2 is 1 and the tick is skipped; at tick 8
        // it publishes unless PublicationRequested returns false. Before the first snapshot
        // neither check applies.
        if (_hasGeneratedSnapshot &&
            (PublicationRequested?.Invoke() == false ||
             _context.CurrentTick % _snapshotIntervalTicks != 0))
            return;

        // The layout goes out only when the context has one and it has not yet been included this
        // session.
        bool includeArenaLayout = _context.ArenaLayout != null && !_bootstrapLayoutIncluded;
        // The argument is the inverse of includeArenaLayout. The resulting list is passed to
        // BuildSnapshot, so BuildSnapshot does not capture arena grids a second time.
        IReadOnlyList<ArenaGridSnapshot> arenaGridSnapshots = _context.CreateArenaGridSnapshots(!includeArenaLayout);
        // && binds tighter than ||. The navigation grid goes out with the layout, or on any tick
        // in single-arena mode (MultiArena null) when at least one arena grid snapshot exists.
        bool includeGridSnapshot = includeArenaLayout ||
            _context.MultiArena == null && arenaGridSnapshots.Count > 0;
        // Runs before the build because BuildSnapshot reads PublishedBuildEnvironment instead of
        // refreshing it itself.
        _context.RefreshBuildEnvironment(includeArenaLayout);
        WorldStateSnapshot snapshot;
        using (PerformanceSpikeRecorder.Measure("snapshot.build"))
            snapshot = BuildSnapshot(includeArenaLayout, includeGridSnapshot, arenaGridSnapshots);
        // Set only after the build returns. If BuildSnapshot throws, the flag stays false and the
        // next Update retries with the layout.
        _bootstrapLayoutIncluded = _bootstrapLayoutIncluded || includeArenaLayout;
        using (PerformanceSpikeRecorder.Measure("snapshot.subscribers"))
            SnapshotGenerated?.Invoke(snapshot);
        _hasGeneratedSnapshot = true;
    }

    /// <summary>
    /// Can be called directly. It does not raise SnapshotGenerated, does not touch the bootstrap or
    /// first-snapshot flags, and relies on the caller having refreshed the build environment.
    /// </summary>
    public WorldStateSnapshot BuildSnapshot(
        bool includeArenaLayout,
        bool includeGridSnapshot,
        IReadOnlyList<ArenaGridSnapshot>? arenaGridSnapshots = null)
    {
        // Stage timestamps follow. Only the differences used in the slow-build breakdown below are
        // reported as named stages; everything else falls into "other".
        var buildStart = SimulationPerfClock.Timestamp();
        // Refreshed before player snapshots because the tracker is passed into GetPlayerSnapshots.
        _playerDangerTracker?.Refresh();
        IReadOnlyList<PlayerSnapshot> playerSnapshots = _context.GetPlayerSnapshots(_playerDangerTracker);
        long afterPlayers = SimulationPerfClock.Timestamp();
        BuildEnvironmentSnapshot build = _context.PublishedBuildEnvironment;
        IReadOnlyList<TowerSnapshot> towerSnapshots = _context.GetTowerSnapshots();
        long afterTowers = SimulationPerfClock.Timestamp();
        IReadOnlyList<AIAgentSnapshot> agentSnapshots = _context.GetAgentSnapshots();
        long afterAgents = SimulationPerfClock.Timestamp();
        // Without a projectile system an empty array is used instead of null; impacts are handled
        // the same way.
        ProjectileSnapshot[] projectileSnapshots = _projectileSystem?.GetActiveProjectileSnapshots() ?? [];
        IReadOnlyList<TowerDebrisSnapshot> towerDebrisSnapshots = _context.GetTowerDebrisSnapshots();
        IReadOnlyList<EntityPoseSnapshot> poseSnapshots = _context.GetEntityPoseSnapshots();
        IReadOnlyList<NpcSnapshot> npcSnapshots = _context.GetNpcSnapshots();
        IReadOnlyList<WorldPickupSnapshot> pickupSnapshots = _context.GetWorldPickupSnapshots();
        IReadOnlyList<GoldDropSnapshot> goldDropSnapshots = _context.GetGoldDropSnapshots();
        IReadOnlyList<LootContainerSnapshot> lootContainerSnapshots = _context.GetLootContainerSnapshots();
        // Removals are queried against the current tick.
        IReadOnlyList<WorldObjectRemovalSnapshot> worldObjectRemovals = _context.GetRecentWorldObjectRemovals(_context.CurrentTick);
        // The layout is copied through CopyForSnapshot and sent only on layout builds; multi-arena
        // data follows the same flag.
        ArenaLayout? arenaLayout = includeArenaLayout ? _context.ArenaLayout?.CopyForSnapshot() : null;
        MultiArenaLayout? multiArena = includeArenaLayout ? _context.MultiArena : null;
        NavigationGridSnapshot? gridSnapshot = null;
        // The navigation grid is captured only when requested and the context has one; otherwise
        // the slot stays null.
        if (includeGridSnapshot && _context.NavigationGrid != null)
            gridSnapshot = _context.CreateNavigationGridSnapshot();
        // When the caller supplied no arena grid list, it is captured here.
        arenaGridSnapshots ??= _context.CaptureArenaGridSnapshots();
        long afterLegacyGrid = SimulationPerfClock.Timestamp();
        IReadOnlyDictionary<int, Vector3[]>? cachedPathsSnapshot = _aiSystem?.GetCachedPathsSnapshot();
        long afterPaths = SimulationPerfClock.Timestamp();
        WaveSnapshot? waveSnapshot = _waveSystem?.GetSnapshot();
        // Arena config approval is read for arena index 0 only.
        ArenaConfigApprovalSnapshot? waveArenaConfigSnapshot = _waveSystem?.GetArenaConfigSnapshotForArena(0);
        // Messages are materialised into an array, so the snapshot holds its own copy of the
        // sequence.
        GameMessageEvent[]? gameMessageEvents = _waveSystem?.GetGameMessageEvents().ToArray();
        ServerStatsSnapshot? serverStatsSnapshot = _serverStatsProvider?.Invoke();
        // Each skill state falls back to its Empty value when there is no skill system, so these
        // slots are never null.
        SkillCastStateSnapshot skillCastStateSnapshot = _skillSystem?.BuildSkillCastStateSnapshot(_context.CurrentTick) ?? SkillCastStateSnapshot.Empty;
        BeamPathStateSnapshot beamPathStateSnapshot = _skillSystem?.BuildBeamPathStateSnapshot() ?? BeamPathStateSnapshot.Empty;
        StormLinkStateSnapshot stormLinkStateSnapshot = _skillSystem?.BuildStormLinkStateSnapshot() ?? StormLinkStateSnapshot.Empty;
        MeteorRainStateSnapshot meteorRainStateSnapshot = _skillSystem?.BuildMeteorRainStateSnapshot() ?? MeteorRainStateSnapshot.Empty;
        ProjectileImpactSnapshot[] projectileImpactSnapshots = _projectileSystem?.RecentImpacts.ToArray() ?? [];
        DialogStateSnapshot? dialogSnapshot = _decisionPointSystem?.BuildGlobalSnapshot();
        // Null when there are no parties and no pending invites.
        IReadOnlyDictionary<int, PartyRosterView>? partyRosters = BuildPartyRosters(playerSnapshots);
        long afterSocial = SimulationPerfClock.Timestamp();
        // Tower snapshots are passed in so that door pieces can be reported as settlement gates.
        IReadOnlyDictionary<int, SettlementStateView>? settlementStates =
            BuildSettlementStates(towerSnapshots, playerSnapshots);
        long afterSettlement = SimulationPerfClock.Timestamp();
        IReadOnlyDictionary<int, TradeStateView>? tradeStates = BuildTradeStates();
        MarketStateView? marketCatalog = _marketSystem?.BuildCatalogSnapshot();
        long afterTrade = SimulationPerfClock.Timestamp();
        bool detailedReadouts = DetailedReadoutsRequested?.Invoke() ?? true;
        // Null when detailed readouts are off or no combat readout builder exists.
        IReadOnlyDictionary<int, ActorCombatReadout>? actorCombatReadouts = detailedReadouts
            ? _combatReadouts?.Capture(ObservedActorProvider?.Invoke())
            : null;
        long afterCombatReadouts = SimulationPerfClock.Timestamp();

        // The environment view is derived from the settlements' world age ticks.
        WorldEnvironmentView worldEnvironment = _context.WorldEnvironment.BuildView(
            _context.Settlements.WorldAgeTicks());
        // Positional construction, with null for slots this system does not fill. The build
        // environment payload is always flagged as present. Health-orb healing and birds fall back
        // to empty arrays.
        WorldStateSnapshot snapshot = new(
            _context.LastCartScene?.Capture(),
            _context.CurrentTick,
            playerSnapshots,
            towerSnapshots,
            agentSnapshots,
            projectileSnapshots,
            arenaLayout,
            gridSnapshot,
            cachedPathsSnapshot,
            waveSnapshot,
            gameMessageEvents,
            serverStatsSnapshot,
            multiArena,
            arenaGridSnapshots,
            poseSnapshots,
            null,
            towerDebrisSnapshots,
            npcSnapshots,
            null,
            null,
            null,
            pickupSnapshots,
            null,
            null,
            goldDropSnapshots,
            lootContainerSnapshots,
            build,
            waveArenaConfigSnapshot,
            hasBuildEnvironmentPayload: true,
            skillCastStateSnapshot,
            projectileImpactSnapshots,
            dialogSnapshot,
            worldObjectRemovals,
            partyRosters,
            stormLinkStateSnapshot,
            meteorRainStateSnapshot,
            settlementStates,
            tradeStates,
            marketCatalog,
            actorCombatReadouts,
            null,
            worldEnvironment)
        {
            HealthOrbHealing = _context.HealthOrbs?.CaptureHealing() ?? [],
            BeamPathState = beamPathStateSnapshot,
            Birds = _context.Birds?.Capture() ?? [],
        };
        long afterCoreSnapshot = SimulationPerfClock.Timestamp();
        WorldStateSnapshot result;
        long finish;
        double totalMs;
        // When detailed readouts are on, actor-world readouts are computed from the finished core
        // snapshot and attached through WithActorWorldReadouts. Otherwise the core snapshot is
        // returned unchanged.
        using (PerformanceSpikeRecorder.Measure("snapshot.actorWorld"))
            result = !detailedReadouts
                ? snapshot
                : snapshot.WithActorWorldReadouts(
                    _actorWorldReadouts.Capture(
                        snapshot,
                        DutyReadoutsOnly,
                        FullActorReadoutsRequested));
        finish = SimulationPerfClock.Timestamp();
        totalMs = Stopwatch.GetElapsedTime(buildStart, finish).TotalMilliseconds;
        // Only builds without the layout, taking at least 25 ms, are logged, and at most once per
        // 600 ticks. Example: after a log at tick 1000, the next one is possible from tick 1600.
        // The int.MinValue sentinel allows the first log, and the long cast keeps the subtraction
        // out of int range.
        if (!includeArenaLayout && totalMs >= 25.0 &&
            (_lastSlowBuildBreakdownTick == int.MinValue ||
             (long)_context.CurrentTick - _lastSlowBuildBreakdownTick >= 600))
        {
            _lastSlowBuildBreakdownTick = _context.CurrentTick;
            var players = Stopwatch.GetElapsedTime(buildStart, afterPlayers).TotalMilliseconds;
            var towers = Stopwatch.GetElapsedTime(afterPlayers, afterTowers).TotalMilliseconds;
            var agents = Stopwatch.GetElapsedTime(afterTowers, afterAgents).TotalMilliseconds;
            var paths = Stopwatch.GetElapsedTime(afterLegacyGrid, afterPaths).TotalMilliseconds;
            var settlement = Stopwatch.GetElapsedTime(afterSocial, afterSettlement).TotalMilliseconds;
            var combat = Stopwatch.GetElapsedTime(afterTrade, afterCombatReadouts).TotalMilliseconds;
            var actorWorld = Stopwatch.GetElapsedTime(afterCoreSnapshot, finish).TotalMilliseconds;
            // "other" covers the unnamed intervals: projectiles through the arena grids, wave,
            // skill, dialog and party work, trade and market, and environment plus snapshot
            // construction. Example: total 30 with named stages summing to 22 gives other=8.0.
            var other = totalMs - players - towers - agents - paths - settlement - combat - actorWorld;
            SimLogger.Warn($"Slow snapshot build tick={_context.CurrentTick} total={totalMs:F1}ms " +
                $"players={players:F1} towers={towers:F1} agents={agents:F1} paths={paths:F1} " +
                $"settlement={settlement:F1} combat={combat:F1} actorWorld={actorWorld:F1} other={other:F1}");
        }
        return result;
    }

    /// <summary>
    /// int.MinValue means no slow-build breakdown has been logged yet.
    /// </summary>
    private int _lastSlowBuildBreakdownTick = int.MinValue;
    /// <summary>
    /// Both caches are keyed by settlement id, filled as charters are seen, and pruned once a
    /// charter is no longer listed.
    /// </summary>
    private readonly Dictionary<int, SettlementRosterCache> _settlementRosterCache = new();
    private readonly Dictionary<int, SettlementPresentationCache> _settlementPresentationCache = new();

    /// <summary>
    /// Generation increases on every rebuild of Entries and lets the presentation cache notice
    /// roster changes. MemberAuthority is a copy of the charter's member-to-role map at the last
    /// rebuild. MembershipVersion starts at -1 as a not-yet-built marker.
    /// </summary>
    private sealed class SettlementRosterCache
    {
        public int Generation;
        public int MembershipVersion = -1;
        public SettlementMemberEntry[] Entries = [];
        public readonly Dictionary<string, SettlementRole> MemberAuthority =
            new(StringComparer.Ordinal);
    }

    /// <summary>
    /// The hashes, version counters and arrays describe the member and incident data last derived
    /// for one settlement. IncidentAuthority is a copy of the charter's full incident map, used to
    /// detect change.
    /// </summary>
    private sealed class SettlementPresentationCache
    {
        public ulong MemberKeyOrderHash;
        public ulong IncidentKeyOrderHash;
        public int MembershipVersion = -1;
        public int DisplayNameVersion = -1;
        public int RosterGeneration = -1;
        public string[] MemberDisplayNames = [];
        public SettlementIncidentEntry[] IncidentEntries = [];
        public string[] IncidentDisplayNames = [];
        public readonly Dictionary<string, SettlementIncident> IncidentAuthority =
            new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Returns a map keyed by player id. Each party member gets a view of their party, and each
    /// invitee gets the invite appended to their existing view or placed in a new view that has no
    /// party.
    /// </summary>
    private IReadOnlyDictionary<int, PartyRosterView>? BuildPartyRosters(
        IReadOnlyList<PlayerSnapshot> playerSnapshots)
    {
        PartyService parties = _context.PartyService;
        IReadOnlyList<PartyState> allParties = parties.AllParties();
        IReadOnlyList<PartyPendingInviteState> pendingInvites =
            parties.SnapshotPendingInvites(_context.CurrentTick);
        // Absence is the common production case. Defer the model and player
        // lookup work until a real party or invite exists.
        if (allParties.Count == 0 && pendingInvites.Count == 0)
            return null;
        // Indexer assignment means a duplicate player id keeps its last snapshot.
        var playersById = new Dictionary<int, PlayerSnapshot>(playerSnapshots.Count);
        foreach (PlayerSnapshot player in playerSnapshots) playersById[player.PlayerId] = player;
        var result = new Dictionary<int, PartyRosterView>();
        foreach (PartyState party in allParties)
        {
            // A single member array is built per party and shared by every member's view.
            var members = new PartyRosterMemberEntry[party.MemberPlayerIds.Count];
            for (int i = 0; i < party.MemberPlayerIds.Count; i++)
            {
                int playerId = party.MemberPlayerIds[i];
                // Members without a player snapshot still get an entry, with colour slot 0 and
                // zero health and max health.
                bool known = playersById.TryGetValue(playerId, out PlayerSnapshot player);
                members[i] = new PartyRosterMemberEntry(
                    playerId,
                    ResolveUserName(playersById, playerId),
                    party.LeaderPlayerId == playerId,
                    known ? player.PartyColorSlot : (byte)0,
                    known ? player.Health : 0f,
                    known ? player.MaxHealth : 0f)
                {
                    ArenaIndex = _context.GetPlayerIfExists(playerId)?.ArenaIndex ?? -1,
                };
            }
            // If a player id appears in more than one party, the party processed last owns that
            // player's view.
            foreach (int memberId in party.MemberPlayerIds)
            {
                result[memberId] = new PartyRosterView(
                    memberId,
                    party.Id.Value,
                    party.LeaderPlayerId,
                    members,
                    Array.Empty<PartyRosterInviteEntry>());
            }
        }
        foreach (PartyPendingInviteState invite in pendingInvites)
        {
            var entry = new PartyRosterInviteEntry(
                invite.PartyId,
                ResolveUserName(playersById, invite.InviterPlayerId),
                invite.ExpiresTick);
            // An invitee who already has a view gets a copy with the invite appended. Example: a
            // party member with one invite who receives another ends with a list of two.
            if (result.TryGetValue(invite.InviteePlayerId, out PartyRosterView? existing))
            {
                var invites = new List<PartyRosterInviteEntry>(existing.Invites) { entry };
                result[invite.InviteePlayerId] = existing with { Invites = invites };
            }
            else
            {
                // An invitee outside any party gets party id 0, leader 0 and no members.
                result[invite.InviteePlayerId] = new PartyRosterView(
                    invite.InviteePlayerId,
                    0,
                    0,
                    Array.Empty<PartyRosterMemberEntry>(),
                    new[] { entry });
            }
        }
        return result;
    }

    /// <summary>
    /// The name is used only when the snapshot exists and its Username is not blank. Otherwise, for
    /// example, id 7 becomes "Player 7".
    /// </summary>
    internal static string ResolveUserName(
        Dictionary<int, PlayerSnapshot> players,
        int playerId)
    {
        return players.TryGetValue(playerId, out PlayerSnapshot player) &&
            !string.IsNullOrWhiteSpace(player.Username)
            ? player.Username!
            : $"Player {playerId}";
    }

    /// <summary>
    /// Unlike ResolveUserName there is no blank check, because the settlement name map already
    /// holds normalised names with a fallback.
    /// </summary>
    internal static string ResolveDiagnosticName(
        Dictionary<int, string> names,
        int playerId)
    {
        return names.TryGetValue(playerId, out string? name)
            ? name
            : $"Player {playerId}";
    }

    /// <summary>
    /// Equal counts, plus every current key present in the cache with an equal value, means both
    /// maps hold the same entries. Values are compared with the type's != operator.
    /// </summary>
    internal static bool SameIncidentAuthority(
        Dictionary<string, SettlementIncident> current,
        Dictionary<string, SettlementIncident> cached)
    {
        if (current.Count != cached.Count) return false;
        foreach (KeyValuePair<string, SettlementIncident> pair in current)
            if (!cached.TryGetValue(pair.Key, out SettlementIncident oldIncident) ||
                oldIncident != pair.Value)
                return false;
        return true;
    }

    /// <summary>
    /// Same count-then-lookup comparison as for incidents, applied to member roles.
    /// </summary>
    internal static bool SameMemberAuthority(
        Dictionary<string, SettlementRole> current,
        Dictionary<string, SettlementRole> cached)
    {
        if (current.Count != cached.Count) return false;
        foreach (KeyValuePair<string, SettlementRole> pair in current)
            if (!cached.TryGetValue(pair.Key, out SettlementRole oldRole) || oldRole != pair.Value)
                return false;
        return true;
    }

    // Deterministic settlement state from the canonical service.
    private IReadOnlyDictionary<int, SettlementStateView>? BuildSettlementStates(
        IReadOnlyList<TowerSnapshot> towerSnapshots,
        IReadOnlyList<PlayerSnapshot> playerSnapshots)
    {
        SettlementService service = _context.Settlements;
        IReadOnlyList<SettlementCharter> charters = service.GetChartersOrdered();
        IReadOnlyList<PendingSettlementInvitation> invitations = service.SnapshotPendingInvitations(_context.CurrentTick);
        // Both maps are keyed by snapshot player id. Tokens exist only for players with a settler
        // key, and invitations to anyone else are dropped below.
        var names = new Dictionary<int, string>(playerSnapshots.Count);
        var viewerTokens = new Dictionary<int, string>(playerSnapshots.Count);
        foreach (PlayerSnapshot player in playerSnapshots)
        {
            // Name order: snapshot Username, then the live player's DisplayName, then "Player N".
            string diagnosticName =
                !string.IsNullOrWhiteSpace(player.Username) ? player.Username!
                : !string.IsNullOrWhiteSpace(_context.GetPlayerIfExists(player.PlayerId)?.DisplayName)
                    ? _context.GetPlayerIfExists(player.PlayerId)!.DisplayName
                    : $"Player {player.PlayerId}";
            // If normalisation yields null, the "Player N" form is used instead.
            names[player.PlayerId] = SettlementDisplayNamePolicy.Normalize(diagnosticName) ??
                $"Player {player.PlayerId}";
            if (service.TryResolveSettlerKey(player.PlayerId, out string? key))
                viewerTokens[player.PlayerId] = key;
        }

        Dictionary<int, List<SettlementIncomingInvitationEntry>>? incomingByViewer = null;
        Dictionary<int, List<SettlementOutgoingInvitationEntry>>? outgoingBySettlement = null;
        foreach (PendingSettlementInvitation invitation in invitations)
        {
            // An invitation is skipped when its charter is gone, the invitee has no settler key,
            // or the acceptance state cannot be resolved.
            if (!service.TryGetCharter(invitation.SettlementId, out SettlementCharter? charter) ||
                !viewerTokens.TryGetValue(invitation.InviteePlayerId, out string? inviteeToken) ||
                !service.TryResolveInvitationAcceptanceState(
                    invitation.SettlementId,
                    inviteeToken,
                    invitation.InviteePlayerId,
                    _context.CurrentTick,
                    out SettlementInvitationAcceptanceState acceptanceState))
                continue;
            // Maps are allocated only when the first usable invitation appears, so a build with
            // none allocates nothing.
            incomingByViewer ??= new Dictionary<int, List<SettlementIncomingInvitationEntry>>();
            if (!incomingByViewer.TryGetValue(invitation.InviteePlayerId,
                    out List<SettlementIncomingInvitationEntry>? incoming))
                incomingByViewer[invitation.InviteePlayerId] = incoming = [];
            incoming.Add(
                new SettlementIncomingInvitationEntry(
                    invitation.SettlementId,
                    charter.Name,
                    ResolveDiagnosticName(names, invitation.InviterPlayerId),
                    (byte)invitation.EntryRole,
                    invitation.ExpiresTick)
                {
                    AcceptanceState = acceptanceState,
                });
            // The same invitation is also listed under its settlement as outgoing. It is shown to
            // viewers whose home role grants ManageRoles.
            outgoingBySettlement ??= new Dictionary<int, List<SettlementOutgoingInvitationEntry>>();
            if (!outgoingBySettlement.TryGetValue(invitation.SettlementId,
                    out List<SettlementOutgoingInvitationEntry>? outgoing))
                outgoingBySettlement[invitation.SettlementId] = outgoing = [];
            outgoing.Add(
                new SettlementOutgoingInvitationEntry(
                    invitation.SettlementId,
                    invitation.InviteePlayerId,
                    ResolveDiagnosticName(names, invitation.InviteePlayerId),
                    (byte)invitation.EntryRole,
                    invitation.ExpiresTick));
        }

        Dictionary<int, List<SettlementGateEntry>>? gatesBySettlement = null;
        foreach (TowerSnapshot tower in towerSnapshots)
        {
            // Only door pieces that belong to a settlement (non-zero id) count as gates.
            if (tower.SettlementId == 0 || tower.BuildPieceKind != BuildPieceKind.Door)
                continue;
            gatesBySettlement ??= new Dictionary<int, List<SettlementGateEntry>>();
            if (!gatesBySettlement.TryGetValue(tower.SettlementId, out List<SettlementGateEntry>? gates))
                gatesBySettlement[tower.SettlementId] = gates = [];
            // At most 1024 gates are kept per settlement; further doors are ignored.
            if (gates.Count < 1024)
                gates.Add(new SettlementGateEntry(tower.StructureId, tower.GateOpen));
        }

        // Besides holding each settlement's member array, this map serves as the set of current
        // charter ids for cache pruning.
        var membersByCharter = new Dictionary<int, SettlementMemberEntry[]>(charters.Count);
        foreach (SettlementCharter charter in charters)
        {
            if (!_settlementRosterCache.TryGetValue(charter.SettlementId, out SettlementRosterCache? roster))
                _settlementRosterCache[charter.SettlementId] = roster = new SettlementRosterCache();

            // The roster is rebuilt when the charter's membership version changed or its member
            // map differs from the cached copy, which also catches role changes that leave the
            // version unchanged.
            if (roster.MembershipVersion != charter.MembershipVersion ||
                !SameMemberAuthority(charter.Members, roster.MemberAuthority))
            {
                var rebuilt = new SettlementMemberEntry[charter.Members.Count];
                int count = 0;
                // Sorting by key with ordinal comparison gives the same order on every rebuild.
                // IsOnline starts false and is corrected by the pass below.
                foreach (KeyValuePair<string, SettlementRole> member in charter.Members
                             .OrderBy(m => m.Key, StringComparer.Ordinal))
                    rebuilt[count++] = new SettlementMemberEntry(member.Key, (byte)member.Value, false);
                roster.MemberAuthority.Clear();
                foreach (KeyValuePair<string, SettlementRole> member in charter.Members)
                    roster.MemberAuthority[member.Key] = member.Value;
                roster.MembershipVersion = charter.MembershipVersion;
                // Bumping Generation forces the presentation cache to rebuild its display names.
                roster.Generation++;
                roster.Entries = rebuilt;
            }

            SettlementMemberEntry[] entries = roster.Entries;
            SettlementMemberEntry[]? patched = null;
            // Online status is checked on every build. The array is cloned only on the first
            // difference, so arrays already handed out are never modified. Example: three entries
            // where only index 1 changed produce one clone with one patched entry.
            for (int i = 0; i < entries.Length; i++)
            {
                bool online = service.TryResolveLivePlayer(
                    entries[i].MemberKey,
                    out _);
                if (entries[i].IsOnline != online)
                {
                    patched ??= (SettlementMemberEntry[])entries.Clone();
                    patched[i] = entries[i] with { IsOnline = online };
                }
            }
            if (patched != null)
            {
                entries = patched;
                // Stored back so the next build compares against the latest online flags, and so
                // an unchanged build reuses the same array.
                roster.Entries = entries;
            }
            membersByCharter[charter.SettlementId] = entries;

            if (!_settlementPresentationCache.TryGetValue(charter.SettlementId,
                    out SettlementPresentationCache? presentation))
                _settlementPresentationCache[charter.SettlementId] = presentation = new SettlementPresentationCache();
            // Display names are recomputed when the membership version, display-name version or
            // roster generation changes. Online patches do not change the generation, so they do
            // not trigger this.
            if (presentation.MembershipVersion != charter.MembershipVersion ||
                presentation.DisplayNameVersion != charter.DisplayNameVersion ||
                presentation.RosterGeneration != roster.Generation)
            {
                var memberNames = new string[entries.Length];
                for (int i = 0; i < entries.Length; i++)
                    memberNames[i] = charter.TryGetMemberDisplayName(
                                         entries[i].MemberKey,
                                         out string? displayName)
                                     ? displayName!
                                     : string.Empty;
                presentation.MembershipVersion = charter.MembershipVersion;
                presentation.DisplayNameVersion = charter.DisplayNameVersion;
                presentation.RosterGeneration = roster.Generation;
                // The hash is computed over the same ordered entries the names follow.
                presentation.MemberKeyOrderHash = SettlementDisplayNameIdentity
                    .ComputeMemberKeyOrderHash(entries);
                presentation.MemberDisplayNames = memberNames;
            }
            // Incidents are rebuilt whenever the charter's incident map differs from the cached
            // copy.
            if (!SameIncidentAuthority(charter.Incidents, presentation.IncidentAuthority))
            {
                // Only active incidents are kept. The 64 with the latest LastHostileWorldTick are
                // taken, with ties broken by aggressor key, and then reordered by aggressor key.
                // Example: 70 active incidents give the 64 newest, listed alphabetically by key.
                SettlementIncident[] sourceIncidents = charter.Incidents.Values
                    .Where(incident => incident.Status == SettlementIncidentStatus.Active)
                    .OrderByDescending(incident => incident.LastHostileWorldTick)
                    .ThenBy(incident => incident.AggressorKey, StringComparer.Ordinal)
                    .Take(64)
                    .OrderBy(incident => incident.AggressorKey, StringComparer.Ordinal)
                    .ToArray();
                var incidentEntries = new SettlementIncidentEntry[sourceIncidents.Length];
                var incidentNames = new string[sourceIncidents.Length];
                for (int i = 0; i < sourceIncidents.Length; i++)
                {
                    SettlementIncident incident = sourceIncidents[i];
                    incidentEntries[i] = new SettlementIncidentEntry(
                        incident.AggressorKey,
                        incident.FirstHostileWorldTick,
                        incident.LastHostileWorldTick,
                        incident.HostileHits);
                    incidentNames[i] = incident.AggressorDisplayName ?? string.Empty;
                }
                // The cached authority copies every incident, including inactive ones, so a status
                // change alone also triggers a rebuild.
                presentation.IncidentAuthority.Clear();
                foreach (KeyValuePair<string, SettlementIncident> incident in charter.Incidents)
                    presentation.IncidentAuthority[incident.Key] = incident.Value;
                presentation.IncidentEntries = incidentEntries;
                presentation.IncidentDisplayNames = incidentNames;
                presentation.IncidentKeyOrderHash =
                    SettlementDisplayNameIdentity.ComputeIncidentKeyOrderHash(incidentEntries);
            }
        }

        // Every listed charter now has an entry in both caches, so a cache holds stale ids exactly
        // when it is larger than membersByCharter.
        if (_settlementRosterCache.Count > membersByCharter.Count)
            foreach (int id in _settlementRosterCache.Keys
                         .Where(id => !membersByCharter.ContainsKey(id))
                         .ToArray())
                _settlementRosterCache.Remove(id);
        if (_settlementPresentationCache.Count > membersByCharter.Count)
            foreach (int id in _settlementPresentationCache.Keys
                         .Where(id => !membersByCharter.ContainsKey(id))
                         .ToArray())
                _settlementPresentationCache.Remove(id);

        // Live player states are read here, and players that are not spawned get no settlement
        // view.
        var players = new List<PlayerState>();
        _context.ReadPlayers(players);
        Dictionary<int, SettlementStateView>? result = null;
        // Sorted by player id only once per build, and only if some viewer needs invitation
        // candidates.
        PlayerSnapshot[]? invitationViewerOrder = null;
        foreach (PlayerState player in players)
        {
            if (!player.IsSpawned) continue;
            // Null when the player has no settler key; membership, role and eligibility lookups
            // below receive that null.
            string? viewerToken = service.TryResolveSettlerKey(
                    player.PlayerId,
                    out string? viewerKey)
                ? viewerKey
                : null;
            SettlementHomeResolution resolution = service.ResolveViewerMembership(
                viewerToken,
                out SettlementCharter? home,
                out SettlementCharter? foreign);
            // Any resolution other than Sole or Ambiguous is reported as None.
            SettlementHomeResolutionState state = resolution switch
            {
                SettlementHomeResolution.Sole => SettlementHomeResolutionState.Sole,
                SettlementHomeResolution.Ambiguous => SettlementHomeResolutionState.Ambiguous,
                _ => SettlementHomeResolutionState.None,
            };
            SettlementHomeBuildContext? context = null;
            SettlementRole homeRole = default;
            // The anchor is converted to world coordinates through the arena's grid. Without a
            // grid the raw grid coordinates are used as is.
            if (home != null)
            {
                homeRole = home.ResolveRole(viewerToken);
                NavigationGrid? grid = _context.GetGridForArena(home.ArenaIndex);
                float anchorX = grid?.GridToWorld(home.AnchorGridX, home.AnchorGridZ).Item1 ?? home.AnchorGridX;
                float anchorZ = grid?.GridToWorld(home.AnchorGridX, home.AnchorGridZ).Item2 ?? home.AnchorGridZ;
                context = new SettlementHomeBuildContext(
                    home.SettlementId,
                    home.Name,
                    home.ArenaIndex,
                    anchorX,
                    anchorZ,
                    (byte)homeRole,
                    (byte)home.UpkeepState);
            }
            // The default role is used when there is no foreign charter; the view then reports
            // role 0.
            SettlementRole foreignRole = foreign?.ResolveRole(viewerToken) ?? default;
            IReadOnlyList<SettlementIncomingInvitationEntry> incoming =
                incomingByViewer?.TryGetValue(player.PlayerId, out List<SettlementIncomingInvitationEntry>? found) == true
                    ? found
                    : Array.Empty<SettlementIncomingInvitationEntry>();
            // Outgoing invitations are shown only to a viewer whose home role grants ManageRoles.
            IReadOnlyList<SettlementOutgoingInvitationEntry> outgoing =
                home != null &&
                    SettlementRoleGrants.Grants(
                        homeRole,
                        SettlementPermissions.ManageRoles) &&
                    outgoingBySettlement?.TryGetValue(home.SettlementId, out List<SettlementOutgoingInvitationEntry>? sent) == true
                        ? sent
                        : Array.Empty<SettlementOutgoingInvitationEntry>();
            IReadOnlyList<SettlementInvitationCreationEntry> creationCandidates =
                Array.Empty<SettlementInvitationCreationEntry>();
            // Candidates are other players from the snapshots in id order, capped at 64. Each gets
            // its creation state for both the Resident and Steward roles.
            if (home != null && viewerToken != null && SettlementRoleGrants.Grants(
                    homeRole,
                    SettlementPermissions.ManageRoles))
            {
                var candidates = new List<SettlementInvitationCreationEntry>(
                    Math.Min(playerSnapshots.Count, 64));
                invitationViewerOrder ??= playerSnapshots.OrderBy(p => p.PlayerId).ToArray();
                foreach (PlayerSnapshot other in invitationViewerOrder)
                {
                    // Once 64 candidates exist the loop keeps iterating but adds nothing more.
                    if (other.PlayerId == player.PlayerId || candidates.Count >= 64)
                        continue;
                    // otherToken stays null for players without a settler key and is passed as
                    // null.
                    viewerTokens.TryGetValue(other.PlayerId, out string? otherToken);
                    candidates.Add(new SettlementInvitationCreationEntry(
                        other.PlayerId,
                        service.ResolveInvitationCreationState(
                            home.SettlementId,
                            viewerToken,
                            player.PlayerId,
                            otherToken,
                            other.PlayerId,
                            SettlementRole.Resident,
                            _context.CurrentTick),
                        service.ResolveInvitationCreationState(
                            home.SettlementId,
                            viewerToken,
                            player.PlayerId,
                            otherToken,
                            other.PlayerId,
                            SettlementRole.Steward,
                            _context.CurrentTick)));
                }
                creationCandidates = candidates;
            }
            SettlementInvitationCreationAuthorityView? creationAuthority = null;
            // Every viewer with a settler key gets a creation-authority view, even with no
            // candidates. An eligibility value outside the four mapped ones throws.
            if (viewerToken != null)
            {
                SettlementFoundingEligibility foundingEligibility =
                    service.ResolveFoundingEligibility(viewerToken, out _);
                SettlementFoundingState foundingState = foundingEligibility switch
                {
                    SettlementFoundingEligibility.Available => SettlementFoundingState.Available,
                    SettlementFoundingEligibility.AlreadyHasHome => SettlementFoundingState.AlreadyHasHome,
                    SettlementFoundingEligibility.AmbiguousMembership => SettlementFoundingState.AmbiguousMembership,
                    SettlementFoundingEligibility.ExistingFounderCharter => SettlementFoundingState.ExistingFounderCharter,
                    _ => throw new InvalidOperationException("Unknown settlement founding eligibility."),
                };
                creationAuthority = new SettlementInvitationCreationAuthorityView(
                    player.PlayerId,
                    foreign?.SettlementId ?? 0,
                    creationCandidates,
                    foundingState);
            }
            // The membership view is created only when there is something to show: ambiguity, a
            // home, invitations, or creation authority.
            var membership = state == SettlementHomeResolutionState.Ambiguous ||
                context != null ||
                incoming.Count > 0 ||
                outgoing.Count > 0 ||
                creationAuthority != null
                ? new SettlementMembershipStateView(
                    player.PlayerId,
                    state,
                    context,
                    incoming,
                    outgoing)
                {
                    InvitationCreationAuthority = creationAuthority,
                }
                : null;
            // Nearby charters are those in the player's arena, excluding the foreign one, measured
            // by squared distance from the anchor's world position to the player's X and Y.
            List<(double DistanceSq, int SettlementId, NearbySettlementEntry Entry)>? nearby = null;
            foreach (SettlementCharter candidate in charters)
            {
                if (candidate.ArenaIndex != player.ArenaIndex || ReferenceEquals(candidate, foreign))
                    continue;
                NavigationGrid? grid = _context.GetGridForArena(candidate.ArenaIndex);
                float worldX = grid?.GridToWorld(candidate.AnchorGridX, candidate.AnchorGridZ).Item1 ?? candidate.AnchorGridX;
                float worldY = grid?.GridToWorld(candidate.AnchorGridX, candidate.AnchorGridZ).Item2 ?? candidate.AnchorGridZ;
                double dx = worldX - player.X;
                double dy = worldY - player.Y;
                (nearby ??= []).Add(
                    (dx * dx + dy * dy, candidate.SettlementId,
                     new NearbySettlementEntry(
                         candidate.SettlementId,
                         candidate.Name,
                         (byte)candidate.UpkeepState)));
            }
            NearbySettlementEntry[]? nearbyArray = null;
            if (nearby != null)
            {
                // Ordered by squared distance and then by id, and capped at 64. Example: two
                // charters both at 25 with ids 9 and 4 list id 4 first.
                nearby.Sort(static (left, right) =>
                {
                    int distance = left.DistanceSq.CompareTo(right.DistanceSq);
                    return distance != 0 ? distance : left.SettlementId.CompareTo(right.SettlementId);
                });
                int emitted = Math.Min(nearby.Count, 64);
                nearbyArray = new NearbySettlementEntry[emitted];
                for (int i = 0; i < emitted; i++) nearbyArray[i] = nearby[i].Entry;
            }
            // A player with no foreign charter, no nearby charters and no membership view gets no
            // entry.
            if (foreign != null || nearbyArray != null || membership != null)
            {
                SettlementPresentationCache? foreignPresentation =
                    foreign == null ? null : _settlementPresentationCache[foreign.SettlementId];
                SettlementIncidentEntry[] incidents = foreignPresentation?.IncidentEntries ?? Array.Empty<SettlementIncidentEntry>();
                result ??= new Dictionary<int, SettlementStateView>();
                result[player.PlayerId] = new SettlementStateView(
                    player.PlayerId,
                    foreign?.SettlementId ?? 0,
                    foreign?.Name ?? string.Empty,
                    foreign != null ? (byte)foreignRole : (byte)0,
                    foreign?.TreasuryBalance ?? 0,
                    foreign != null ? (byte)foreign.UpkeepState : (byte)0,
                    foreign?.UpkeepDebtPeriods ?? 0,
                    foreign != null ? membersByCharter[foreign.SettlementId] : Array.Empty<SettlementMemberEntry>(),
                    foreign != null && gatesBySettlement != null &&
                    gatesBySettlement.TryGetValue(foreign.SettlementId, out List<SettlementGateEntry>? gateEntries)
                        ? gateEntries
                        : Array.Empty<SettlementGateEntry>(),
                    nearbyArray ?? Array.Empty<NearbySettlementEntry>())
                {
                    IncidentState = foreign == null ? null :
                        new SettlementIncidentStateView(player.PlayerId, foreign.SettlementId, incidents),
                    MembershipState = membership,
                    DisplayNameState = foreign == null ? null :
                        new SettlementDisplayNameStateView(
                            player.PlayerId,
                            foreign.SettlementId,
                            foreignPresentation!.MemberKeyOrderHash,
                            foreignPresentation.IncidentKeyOrderHash,
                            foreignPresentation.MemberDisplayNames,
                            foreignPresentation.IncidentDisplayNames),
                };
            }
        }
        // Null when no spawned player produced a view.
        return result;
    }

    /// <summary>
    /// Returns null when there are no sessions. Each session writes a view for both sides, with the
    /// viewer's own offer first and the proposer flagged true. A player appearing in several
    /// sessions keeps the view from the last one in order.
    /// </summary>
    private IReadOnlyDictionary<int, TradeStateView>? BuildTradeStates()
    {
        TradeStore trades = _context.Trades;
        if (trades.Count == 0)
            return null;
        Dictionary<int, TradeStateView>? views = null;
        foreach (TradeSession session in trades.GetSessionsOrdered())
        {
            TradeOfferView proposerOffer = BuildOfferView(session.ProposerOffer, session.ProposerConfirmed);
            TradeOfferView targetOffer = BuildOfferView(session.TargetOffer, session.TargetConfirmed);
            (views ??= new Dictionary<int, TradeStateView>())[session.ProposerPlayerId] =
                new TradeStateView(
                    session.ProposerPlayerId,
                    session.SessionId,
                    (byte)session.State,
                    true,
                    session.TargetPlayerId,
                    ResolvePlayerName(session.TargetPlayerId),
                    proposerOffer,
                    targetOffer);
            views[session.TargetPlayerId] = new TradeStateView(
                session.TargetPlayerId,
                session.SessionId,
                (byte)session.State,
                false,
                session.ProposerPlayerId,
                ResolvePlayerName(session.ProposerPlayerId),
                targetOffer,
                proposerOffer);
        }
        return views;
    }

    /// <summary>
    /// An offer without items uses the shared empty array. Otherwise each item becomes a template
    /// id and quantity pair.
    /// </summary>
    private static TradeOfferView BuildOfferView(TradeOffer offer, bool confirmed)
    {
        if (offer.Items.Count == 0)
            return new TradeOfferView(offer.Gold, Array.Empty<TradeOfferEntry>(), confirmed);
        var entries = new TradeOfferEntry[offer.Items.Count];
        for (int i = 0; i < offer.Items.Count; i++)
            entries[i] = new TradeOfferEntry(offer.Items[i].TemplateId, offer.Items[i].Quantity);
        return new TradeOfferView(offer.Gold, entries, confirmed);
    }

    /// <summary>
    /// Uses the live player's DisplayName, not the snapshot Username that ResolveUserName reads,
    /// and falls back to "Player N" when the player is missing or the name is blank.
    /// </summary>
    private string ResolvePlayerName(int playerId)
    {
        PlayerState? player = _context.GetPlayerIfExists(playerId);
        return player is not null && !string.IsNullOrWhiteSpace(player.DisplayName)
            ? player.DisplayName
            : $"Player {playerId}";
    }
}
