/*
 * Builds read-only WorldStateSnapshot objects from the shared SimulationContext on a throttled
 * tick cadence and publishes each one through the SnapshotGenerated event. Update decides whether
 * the current tick emits and whether the full arena layout goes out. It creates the arena grid
 * snapshots once and hands them to BuildSnapshot. BuildSnapshot collects each projection; optional
 * subsystems are injected through setters and yield empty values or null when absent. Party,
 * settlement and trade views are derived per viewer from the same player list. Settlement rosters,
 * display names and incidents are cached per settlement id across calls, invalidated by version
 * counters and dictionary comparison, and wiped together with the cadence flags by
 * ResetForArenaSession.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using BrileTec.Shared.Contracts;
using BrileTec.Shared.Events;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Navigation;
using BrileTec.Shared.Networking;
using BrileTec.Shared.Settlement;
using BrileTec.Shared.Social;
using BrileTec.Shared.Wave;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Economy;
using BrileTec.Simulation.Scenario;
using BrileTec.Simulation.Skills;
using BrileTec.Simulation.Settlement;
using BrileTec.Simulation.Spawning;
using BrileTec.Simulation.Systems;
using BrileTec.Simulation.World;
using BrileTec.Simulation.Trade;

namespace BrileTec.Simulation.Snapshot
{
    /// <summary>
    /// 只负责: 每隔指定 tick 间隔从 SimulationContext 采集一次当前世界数据, 并生成统一的 WorldStateSnapshot.
    /// 不推进游戏逻辑, 只做只读采集.
    ///
    /// 调用示例:
    /// snapshotSystem.SnapshotGenerated += snapshot => handle(snapshot);
    ///
    /// 不负责: 推进实体移动/塔战斗/AI决策/创建或销毁实体/网络协议封装.
    /// </summary>
    public class SnapshotSystem
    {
        /// <summary>
        /// Required source of every collected value; the constructor rejects null, so no read below
        /// checks it.
        /// </summary>
        private readonly SimulationContext _context;
        /// <summary>
        /// Optional collaborators from here down to the market system are wired through setters
        /// after construction; while one is null its part of the snapshot becomes an empty value or
        /// null instead of failing.
        /// </summary>
        private ProjectileSystem? _projectileSystem;
        private AISystem? _aiSystem;
        private WaveSystem? _waveSystem;
        private SkillSystem? _skillSystem;
        private PlayerDangerTracker? _playerDangerTracker;
        private DecisionPointSystem? _decisionPointSystem;
        private MarketSystem? _marketSystem;
        /// <summary>
        /// Invoked once per built snapshot; when unset, the snapshot's server stats slot is null.
        /// </summary>
        private Func<ServerStatsSnapshot>? _serverStatsProvider;
        /// <summary>
        /// Becomes true only after a snapshot that carried the arena layout. If ArenaLayout is
        /// still null, this stays false, so the layout is sent on the first Update after it
        /// appears.
        /// </summary>
        private bool _firstSnapshotSent;
        /// <summary>
        /// Until the first snapshot is emitted, Update ignores the interval check, so the first
        /// Update after construction or reset always emits whatever the tick number.
        /// </summary>
        private bool _hasGeneratedSnapshot;
        /// <summary>
        /// Validated to 1 or 2 in the constructor; used as the modulus against the current tick.
        /// </summary>
        private readonly int _snapshotIntervalTicks;

        /// <summary>
        /// Per-settlement cache of the sorted member roster. Generation counts rebuilds, so the
        /// presentation cache can tell that the entries array it indexed against has been replaced.
        /// </summary>
        private sealed class SettlementRosterCache
        {
            public int Generation;
            /// <summary>
            /// With the initial -1, any charter whose version is not -1 forces a rebuild the first
            /// time it is seen. An empty MemberAuthority also forces one for any charter that has
            /// members.
            /// </summary>
            public int MembershipVersion = -1;
            /// <summary>
            /// Sorted ordinally by member key. Array positions are the indices that
            /// MemberDisplayNames aligns with.
            /// </summary>
            public SettlementMemberEntry[] Entries = Array.Empty<SettlementMemberEntry>();
            /// <summary>
            /// Copy of the charter's key-to-role map taken at the last rebuild. It lets a role
            /// change force a rebuild even when MembershipVersion did not move.
            /// </summary>
            public readonly Dictionary<string, SettlementRole> MemberAuthority = new(StringComparer.Ordinal);
        }

        /// <summary>
        /// Per-settlement cache of display names and the capped incident list. It is rebuilt
        /// independently of the roster when versions, roster generation or incident contents
        /// change.
        /// </summary>
        private sealed class SettlementPresentationCache
        {
            public int MembershipVersion = -1;
            public int DisplayNameVersion = -1;
            public int RosterGeneration = -1;
            /// <summary>
            /// Hashes produced by SettlementDisplayNameIdentity from the entry arrays at rebuild
            /// time; they are sent alongside the name arrays they describe.
            /// </summary>
            public ulong MemberKeyOrderHash;
            public ulong IncidentKeyOrderHash;
            /// <summary>
            /// Parallel to the roster entries it was built from: same length, same order, with an
            /// empty string where no display name exists.
            /// </summary>
            public string[] MemberDisplayNames = Array.Empty<string>();
            /// <summary>
            /// IncidentEntries and IncidentDisplayNames are parallel arrays of at most 64 active
            /// incidents, ordered by aggressor key.
            /// </summary>
            public SettlementIncidentEntry[] IncidentEntries = Array.Empty<SettlementIncidentEntry>();
            public string[] IncidentDisplayNames = Array.Empty<string>();
            /// <summary>
            /// Copy of every incident in the charter, active or not, compared value by value so
            /// that any status or counter change triggers a rebuild.
            /// </summary>
            public readonly Dictionary<string, SettlementIncident> IncidentAuthority = new(StringComparer.Ordinal);
        }

        /// <summary>
        /// Both dictionaries are keyed by settlement id and pruned after each settlement build of
        /// ids no longer returned by GetChartersOrdered.
        /// </summary>
        private readonly Dictionary<int, SettlementRosterCache> _settlementRosterCache = new();
        private readonly Dictionary<int, SettlementPresentationCache> _settlementPresentationCache = new();

        /// <summary>
        /// 快照执行顺序优先级。
        /// 固定为 int.MaxValue, 保证 SnapshotSystem 始终排在最后执行。
        /// </summary>
        public int Priority => int.MaxValue;

        /// <summary>整个系统唯一对外广播通道, WorldStateSnapshot 一次生成后广播到此事件。</summary>
        public event Action<WorldStateSnapshot>? SnapshotGenerated;

        /// <summary>
        /// 构造快照系统。
        /// 参数说明: context 为共享只读数据上下文; snapshotIntervalTicks 表示每隔多少 tick 生成一次快照 (1 或 2).
        /// 调用示例: new SnapshotSystem(context, snapshotIntervalTicks: 2).
        /// </summary>
        public SnapshotSystem(
            SimulationContext context,
            PlayerDangerTracker? playerDangerTracker = null,
            int snapshotIntervalTicks = 1)
        {
            // Fails fast so that every later _context access can assume a value.
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _playerDangerTracker = playerDangerTracker;
            // Only intervals of 1 or 2 ticks are accepted; 0 would make the modulus in Update
            // divide by zero.
            if (snapshotIntervalTicks is < 1 or > 2)
            {
                throw new ArgumentOutOfRangeException(nameof(snapshotIntervalTicks));
            }

            _snapshotIntervalTicks = snapshotIntervalTicks;
        }

        /// <summary>快照节流间隔 (tick 数)。</summary>
        public int SnapshotIntervalTicks => _snapshotIntervalTicks;

        /// <summary>
        /// 测试态补局会重建 arena-scoped 仿真对象（地形/出生点/波次定义）。
        /// 快照系统必须重新安排一次全量状态下发，并彻底清空旧
        /// session 的 snapshot cadence / roster cache，不能沿用上一
        /// 局的 tick 节拍或 settlement presentation identity。
        ///
        /// 调用示例：<c>snapshotSystem.ResetForArenaSession();</c>。
        /// </summary>
        public void ResetForArenaSession()
        {
            // Clearing both flags makes the next Update skip the interval gate and include the
            // arena layout again. Clearing the caches means every roster is rebuilt with
            // Generation restarting from zero.
            _firstSnapshotSent = false;
            _hasGeneratedSnapshot = false;
            _settlementRosterCache.Clear();
            _settlementPresentationCache.Clear();
        }

        /// <summary>
        /// 参数说明: projectileSystem 提供当前飞行中的弹体与最近命中.
        /// 调用示例: snapshotSystem.SetProjectileSystem(projectileSystem).
        /// 不负责伤害、飞行模拟和命中结算.
        /// </summary>
        public void SetProjectileSystem(ProjectileSystem? projectileSystem)
        {
            // Setters may be called at any time, including with null to detach; the change takes
            // effect at the next BuildSnapshot.
            _projectileSystem = projectileSystem;
        }

        /// <summary>参数说明: aiSystem 为寻路缓存来源; 调用后 cachedPaths 才能进入快照.</summary>
        public void SetAISystem(AISystem? aiSystem)
        {
            _aiSystem = aiSystem;
        }

        /// <summary>参数说明: waveSystem 提供当前波次状态; 用于调试或表现层 UI 展示.</summary>
        public void SetWaveSystem(WaveSystem? waveSystem)
        {
            _waveSystem = waveSystem;
        }

        /// <summary>参数说明: skillSystem 提供当前技能读条状态.</summary>
        public void SetSkillSystem(SkillSystem? skillSystem)
        {
            _skillSystem = skillSystem;
        }

        /// <summary>参数说明: playerDangerTracker 缓存附近 NPC 数量和威胁估算; 用于 UI 危险指标.</summary>
        public void SetPlayerDangerTracker(PlayerDangerTracker? playerDangerTracker)
        {
            // Replaces the tracker passed to the constructor; BuildSnapshot force-refreshes
            // whichever tracker is set at that moment.
            _playerDangerTracker = playerDangerTracker;
        }

        /// <summary>参数说明: decisionPointSystem 提供玩家选择对话状态.</summary>
        public void SetDecisionPointSystem(DecisionPointSystem? decisionPointSystem)
        {
            _decisionPointSystem = decisionPointSystem;
        }

        /// <summary>参数说明: marketSystem 提供商店/交易/制作只读投影内容; 不执行购买或配方校验.</summary>
        public void SetMarketSystem(MarketSystem? marketSystem)
        {
            _marketSystem = marketSystem;
        }

        /// <summary>参数说明: serverStatsProvider 由宿主注入服务器统计来源.</summary>
        public void SetServerStatsProvider(Func<ServerStatsSnapshot>? serverStatsProvider)
        {
            // The delegate runs synchronously inside BuildSnapshot, so whatever it does counts
            // toward snapshot build time.
            _serverStatsProvider = serverStatsProvider;
        }

        /// <summary>
        /// 参数说明: gameTime 提供当前帧信息; 按配置的固定间隔读取一次上下文生成 WorldStateSnapshot.
        /// 调用示例: snapshotSystem.Update(gameTime).
        /// 不负责创建或修改世界数据.
        /// </summary>
        public void Update(SimulationGameTime gameTime)
        {
            // Example with interval 2: after the first emit, ticks 10 and 12 emit and tick 11
            // returns early. With interval 1 every tick passes, because any tick modulo 1 is 0.
            if (_hasGeneratedSnapshot && _context.CurrentTick % _snapshotIntervalTicks != 0)
            {
                return;
            }

            // True only while the layout has not been sent yet and a layout exists; it decides
            // both the full-versus-changes grid mode and the layout fields.
            var includeArenaLayout = !_firstSnapshotSent && _context.ArenaLayout is not null;
            // arena 轮廓仅在首个快照中完整序列化；
            // 普通增量只携带发生变化的 arena 网格快照.
            IReadOnlyList<ArenaGridSnapshot> changedArenaGridSnapshots =
                _context.CreateArenaGridSnapshots(changesOnly: !includeArenaLayout);
            // The single-arena navigation grid goes out with the layout snapshot, or later
            // whenever any arena grid changed while MultiArena is null. In multi-arena mode,
            // changes travel only in the arena grid list.
            var includeGridSnapshot = includeArenaLayout
                || (_context.MultiArena is null && changedArenaGridSnapshots.Count > 0);

            // The grid list is created before the build because includeGridSnapshot depends on its
            // count; passing it in keeps BuildSnapshot from creating a second one.
            var snapshot = BuildSnapshot(
                includeArenaLayout,
                includeGridSnapshot,
                changedArenaGridSnapshots);

            // Set only after the build returns, so a build that throws leaves the layout pending
            // for the next Update.
            if (includeArenaLayout)
            {
                _firstSnapshotSent = true;
            }

            SnapshotGenerated?.Invoke(snapshot);
            // From here on, the interval gate in the first check applies.
            _hasGeneratedSnapshot = true;
        }

        /// <summary>
        /// 参数说明: arenaGridSnapshots 可选参数 — 传入预先创建的多场景网格快照,
        ///   避免 Update() 中被 CreateArenaGridSnapshots 重建第二份副本.
        /// includeGridSnapshot 仅在存在 NavigationGrid 时生成单竞技场网格快照.
        /// 调用示例: snapshotSystem.BuildSnapshot(true, true).
        /// 不负责改变游戏状态.
        /// </summary>
        public WorldStateSnapshot BuildSnapshot(
            bool includeArenaLayout,
            bool includeGridSnapshot,
            IReadOnlyList<ArenaGridSnapshot>? arenaGridSnapshots = null)
        {
            // Refreshed before GetPlayerSnapshots, which receives the tracker, so the values read
            // into player snapshots are current for this build.
            _playerDangerTracker?.Refresh(forceRefresh: true);

            // Read once and shared by the party and settlement builders below, so all three views
            // describe the same set of players.
            var playerSnapshots = _context.GetPlayerSnapshots(_playerDangerTracker);
            var buildEnvironmentSnapshot = _context.GetBuildEnvironmentSnapshot(includeArenaLayout);
            var towerSnapshots = _context.GetTowerSnapshots();
            var agentSnapshots = _context.GetAgentSnapshots();
            // An absent projectile system yields an empty array rather than null, unlike the wave,
            // AI and dialog fields below.
            var projectileSnapshots = _projectileSystem?.GetActiveProjectileSnapshots() ?? Array.Empty<ProjectileSnapshot>();
            var towerDebrisSnapshots = _context.GetTowerDebrisSnapshots();
            var entityPoseSnapshots = _context.GetEntityPoseSnapshots();
            var npcSnapshots = _context.GetNpcSnapshots();
            var worldPickupSnapshots = _context.GetWorldPickupSnapshots();
            var goldDropSnapshots = _context.GetGoldDropSnapshots();
            var lootContainerSnapshots = _context.GetLootContainerSnapshots();
            // The current tick is passed so the context can select which recent removals still
            // belong in this snapshot.
            var worldObjectRemovalSnapshots = _context.GetRecentWorldObjectRemovals(_context.CurrentTick);
            // Both layouts are sent only on the full snapshot; incremental snapshots carry null
            // for them.
            var arenaLayout = includeArenaLayout ? _context.ArenaLayout : null;
            var multiArenaLayout = includeArenaLayout ? _context.MultiArena : null;
            // Requires both the caller's flag and an existing NavigationGrid; otherwise the slot
            // is null.
            var navigationGridSnapshot = includeGridSnapshot && _context.NavigationGrid is not null
                ? _context.CreateNavigationGridSnapshot()
                : null;
            // Only a direct caller that passed no list reaches this creation, using the same
            // changesOnly rule as Update.
            arenaGridSnapshots ??= _context.CreateArenaGridSnapshots(changesOnly: !includeArenaLayout);
            var cachedPaths = _aiSystem?.GetCachedPathsSnapshot();
            var waveSnapshot = _waveSystem?.GetSnapshot();
            // Always queries arena index 0.
            var waveArenaConfigSnapshot = _waveSystem?.GetArenaConfigSnapshotForArena(0);
            // ToArray materializes the message sequence at this moment, so the snapshot does not
            // enumerate the wave system later.
            var gameMessages = _waveSystem?.GetGameMessageEvents().ToArray();
            var serverStats = _serverStatsProvider?.Invoke();
            // The three skill states default to their Empty instances rather than null when no
            // skill system is set.
            var skillCastState = _skillSystem?.BuildSkillCastStateSnapshot(_context.CurrentTick)
                ?? SkillCastStateSnapshot.Empty;
            var stormLinkState = _skillSystem?.BuildStormLinkStateSnapshot()
                ?? StormLinkStateSnapshot.Empty;
            var meteorRainState = _skillSystem?.BuildMeteorRainStateSnapshot()
                ?? MeteorRainStateSnapshot.Empty;
            // Copied into an array so later impacts recorded by the projectile system do not
            // appear in this snapshot.
            var projectileImpacts = _projectileSystem?.RecentImpacts.ToArray() ?? Array.Empty<ProjectileImpactSnapshot>();
            var dialogState = _decisionPointSystem?.BuildGlobalSnapshot();

            // The arguments map positionally onto the WorldStateSnapshot constructor; the literal
            // nulls and the true value fill slots this system does not populate. The party,
            // settlement and trade builders run during argument evaluation, after all values above
            // are collected.
            return new WorldStateSnapshot(
                _context.CurrentTick,
                playerSnapshots,
                towerSnapshots,
                agentSnapshots,
                projectileSnapshots,
                arenaLayout,
                navigationGridSnapshot,
                cachedPaths,
                waveSnapshot,
                gameMessages,
                serverStats,
                multiArenaLayout,
                arenaGridSnapshots,
                entityPoseSnapshots,
                null,
                towerDebrisSnapshots,
                npcSnapshots,
                null,
                null,
                null,
                worldPickupSnapshots,
                null,
                null,
                goldDropSnapshots,
                lootContainerSnapshots,
                buildEnvironmentSnapshot,
                waveArenaConfigSnapshot,
                true,
                skillCastState,
                projectileImpacts,
                dialogState,
                worldObjectRemovalSnapshots,
                BuildPartyRosters(playerSnapshots),
                stormLinkState,
                meteorRainState,
                BuildSettlementStates(towerSnapshots, playerSnapshots),
                BuildTradeStates(),
                _marketSystem?.BuildCatalogSnapshot());
        }

        /// <summary>投影每个在线派对的成员花名册与待接受邀请; null 表示没有任何派对存在.</summary>
        private IReadOnlyDictionary<int, PartyRosterView>? BuildPartyRosters(
            IReadOnlyList<PlayerSnapshot> playerSnapshots)
        {
            // Parties and pending invites come from the context's party service; invites are
            // filtered against the current tick by the service.
            var partyService = _context.PartyService;
            var parties = partyService.AllParties();
            var pendingInvites = partyService.SnapshotPendingInvites(_context.CurrentTick);
            // Returns null rather than an empty dictionary when there is nothing to show, so the
            // snapshot slot is absent.
            if (parties.Count == 0 && pendingInvites.Count == 0)
            {
                return null;
            }

            // Indexes player snapshots by id; if an id appeared twice, the later snapshot would
            // win.
            var players = new Dictionary<int, PlayerSnapshot>(playerSnapshots.Count);
            foreach (var player in playerSnapshots)
            {
                players[player.PlayerId] = player;
            }

            // Falls back when the player is missing or the username is blank; for example, id 7
            // with a whitespace name becomes "Player 7".
            static string ResolveName(Dictionary<int, PlayerSnapshot> players, int playerId)
            {
                return players.TryGetValue(playerId, out var player) && !string.IsNullOrWhiteSpace(player.Username)
                    ? player.Username
                    : $"Player {playerId}";
            }

            var rosters = new Dictionary<int, PartyRosterView>();
            foreach (var party in parties)
            {
                // One member array per party, in the party's member order, shared by every
                // member's view of that party.
                var memberEntries = new PartyRosterMemberEntry[party.MemberPlayerIds.Count];
                for (var index = 0; index < party.MemberPlayerIds.Count; index++)
                {
                    var memberPlayerId = party.MemberPlayerIds[index];
                    var hasSnapshot = players.TryGetValue(memberPlayerId, out var memberSnapshot);
                    // Members without a snapshot still get an entry, with color slot 0 and zero
                    // health and max health.
                    memberEntries[index] = new PartyRosterMemberEntry(
                        memberPlayerId,
                        ResolveName(players, memberPlayerId),
                        isLeader: party.LeaderPlayerId == memberPlayerId,
                        partyColorSlot: hasSnapshot ? memberSnapshot!.PartyColorSlot : (byte)0,
                        health: hasSnapshot ? memberSnapshot!.Health : 0f,
                        maxHealth: hasSnapshot ? memberSnapshot!.MaxHealth : 0f);
                }

                // Every member gets a view keyed by their own id; if an id appeared in more than
                // one party, the later party's view would replace the earlier one.
                foreach (var memberPlayerId in party.MemberPlayerIds)
                {
                    rosters[memberPlayerId] = new PartyRosterView(
                        memberPlayerId,
                        party.Id.Value,
                        party.LeaderPlayerId,
                        memberEntries,
                        Array.Empty<PartyRosterInviteEntry>());
                }
            }

            // Invites are attached to the invitee's view, whether or not the invitee already
            // belongs to a party.
            foreach (var pending in pendingInvites)
            {
                var inviteEntry = new PartyRosterInviteEntry(
                    pending.PartyId,
                    ResolveName(players, pending.InviterPlayerId),
                    pending.ExpiresTick);

                // The with-expression copies the roster and swaps in a new list containing the old
                // invites plus this one, so the shared member array is left untouched.
                if (rosters.TryGetValue(pending.InviteePlayerId, out var existingRoster))
                {
                    var invites = new List<PartyRosterInviteEntry>(existingRoster.Invites) { inviteEntry };
                    rosters[pending.InviteePlayerId] = existingRoster with { Invites = invites };
                }
                else
                {
                    // An invitee with no party gets a view with party id 0, leader 0 and no
                    // members, carrying only the invite.
                    rosters[pending.InviteePlayerId] = new PartyRosterView(
                        pending.InviteePlayerId,
                        0,
                        0,
                        Array.Empty<PartyRosterMemberEntry>(),
                        new[] { inviteEntry });
                }
            }

            return rosters;
        }

        private IReadOnlyDictionary<int, SettlementStateView>? BuildSettlementStates(
            IReadOnlyList<TowerSnapshot> towerSnapshots,
            IReadOnlyList<PlayerSnapshot> playerSnapshots)
        {
            // Names come from the normalized map built below; an inviter or invitee without a
            // snapshot is shown as "Player N".
            static string ResolvePlayerName(Dictionary<int, string> names, int playerId)
            {
                return names.TryGetValue(playerId, out var name) ? name : $"Player {playerId}";
            }

            var settlements = _context.Settlements;
            var charters = settlements.GetChartersOrdered();
            var pendingInvitations = settlements.SnapshotPendingInvitations(_context.CurrentTick);
            // Display names are normalized by SettlementDisplayNamePolicy; if Normalize returns
            // null, the plain "Player N" form is used instead.
            var playerNames = new Dictionary<int, string>(playerSnapshots.Count);
            // Only players whose settler key resolves are recorded; invitations to anyone else are
            // dropped below.
            var settlerKeysByPlayerId = new Dictionary<int, string>(playerSnapshots.Count);
            foreach (var player in playerSnapshots)
            {
                var displayName = !string.IsNullOrWhiteSpace(player.Username) ? player.Username : $"Player {player.PlayerId}";
                playerNames[player.PlayerId] = SettlementDisplayNamePolicy.Normalize(displayName) ?? $"Player {player.PlayerId}";
                if (settlements.TryResolveSettlerKey(player.PlayerId, out var settlerKey))
                {
                    settlerKeysByPlayerId[player.PlayerId] = settlerKey;
                }
            }

            // Both maps stay null until a usable invitation exists, so no allocation happens when
            // there are none.
            Dictionary<int, List<SettlementIncomingInvitationEntry>>? incomingByPlayer = null;
            Dictionary<int, List<SettlementOutgoingInvitationEntry>>? outgoingByCharter = null;
            // Matches when both maps have the same count and every key in current exists in cached
            // with a value equal under the type's != operator; equal counts plus full containment
            // mean the key sets are identical.
            static bool IncidentAuthorityMatches(
                Dictionary<string, SettlementIncident> current,
                Dictionary<string, SettlementIncident> cached)
            {
                if (current.Count != cached.Count)
                {
                    return false;
                }

                foreach (var entry in current)
                {
                    if (!cached.TryGetValue(entry.Key, out var cachedIncident) || cachedIncident != entry.Value)
                    {
                        return false;
                    }
                }

                return true;
            }

            // Same containment test as the incident comparison, applied to member roles.
            static bool MemberAuthorityMatches(
                Dictionary<string, SettlementRole> current,
                Dictionary<string, SettlementRole> cached)
            {
                if (current.Count != cached.Count)
                {
                    return false;
                }

                foreach (var entry in current)
                {
                    if (!cached.TryGetValue(entry.Key, out var cachedRole) || cachedRole != entry.Value)
                    {
                        return false;
                    }
                }

                return true;
            }

            // An invitation is skipped when its charter no longer exists, the invitee has no
            // resolved settler key, or the acceptance state cannot be resolved; a skipped
            // invitation appears on neither side.
            foreach (var invitation in pendingInvitations)
            {
                if (!settlements.TryGetCharter(invitation.SettlementId, out var charter) ||
                    !settlerKeysByPlayerId.TryGetValue(invitation.InviteePlayerId, out var inviteeKey) ||
                    !settlements.TryResolveInvitationAcceptanceState(
                        invitation.SettlementId,
                        inviteeKey,
                        invitation.InviteePlayerId,
                        _context.CurrentTick,
                        out var acceptanceState))
                {
                    continue;
                }

                // Incoming entries are grouped by invitee player id and carry the resolved
                // acceptance state.
                incomingByPlayer ??= new Dictionary<int, List<SettlementIncomingInvitationEntry>>();
                if (!incomingByPlayer.TryGetValue(invitation.InviteePlayerId, out var incoming))
                {
                    incomingByPlayer[invitation.InviteePlayerId] = incoming = new List<SettlementIncomingInvitationEntry>();
                }

                incoming.Add(new SettlementIncomingInvitationEntry(
                    invitation.SettlementId,
                    charter.Name,
                    ResolvePlayerName(playerNames, invitation.InviterPlayerId),
                    (byte)invitation.EntryRole,
                    invitation.ExpiresTick)
                {
                    AcceptanceState = acceptanceState
                });

                // Outgoing entries are grouped by settlement; later they are shown only to viewers
                // of that settlement whose role grants InviteMember.
                outgoingByCharter ??= new Dictionary<int, List<SettlementOutgoingInvitationEntry>>();
                if (!outgoingByCharter.TryGetValue(invitation.SettlementId, out var outgoing))
                {
                    outgoingByCharter[invitation.SettlementId] = outgoing = new List<SettlementOutgoingInvitationEntry>();
                }

                outgoing.Add(new SettlementOutgoingInvitationEntry(
                    invitation.SettlementId,
                    invitation.InviteePlayerId,
                    ResolvePlayerName(playerNames, invitation.InviteePlayerId),
                    (byte)invitation.EntryRole,
                    invitation.ExpiresTick));
            }

            // 把属于定居点的门按定居点分组, 保持塔快照中的原有顺序。
            Dictionary<int, List<SettlementGateEntry>>? gatesBySettlement = null;
            // Pieces with settlement id 0 are skipped, as are pieces that are not gates; only gate
            // open state is projected.
            foreach (var tower in towerSnapshots)
            {
                if (tower.SettlementId == 0 || tower.BuildPieceKind != BuildPieceKind.Gate)
                {
                    continue;
                }

                gatesBySettlement ??= new Dictionary<int, List<SettlementGateEntry>>();
                if (!gatesBySettlement.TryGetValue(tower.SettlementId, out var gates))
                {
                    gatesBySettlement[tower.SettlementId] = gates = new List<SettlementGateEntry>();
                }

                gates.Add(new SettlementGateEntry(tower.StructureId, tower.GateOpen));
            }

            // Also serves as the set of settlement ids seen in this call, which the pruning step
            // below relies on.
            var membersByCharter = new Dictionary<int, SettlementMemberEntry[]>(charters.Count);
            foreach (var charter in charters)
            {
                // Caches are created lazily the first time a settlement id is seen.
                if (!_settlementRosterCache.TryGetValue(charter.SettlementId, out var rosterCache))
                {
                    rosterCache = new SettlementRosterCache();
                    _settlementRosterCache[charter.SettlementId] = rosterCache;
                }

                // Rebuilds on a membership version change, or when any member's role differs from
                // the recorded authority.
                if (rosterCache.MembershipVersion != charter.MembershipVersion ||
                    !MemberAuthorityMatches(charter.Members, rosterCache.MemberAuthority))
                {
                    var refreshed = new SettlementMemberEntry[charter.Members.Count];
                    var memberIndex = 0;
                    // Ordinal key order keeps the roster order stable regardless of dictionary
                    // enumeration order; IsOnline starts false and is corrected by the loop below.
                    foreach (var member in charter.Members.OrderBy(static m => m.Key, StringComparer.Ordinal))
                    {
                        refreshed[memberIndex++] = new SettlementMemberEntry(
                            member.Key,
                            (byte)member.Value,
                            false);
                    }

                    // Records the roles used for this rebuild so the next call can detect
                    // role-only changes.
                    rosterCache.MemberAuthority.Clear();
                    foreach (var member in charter.Members)
                    {
                        rosterCache.MemberAuthority[member.Key] = member.Value;
                    }
                    rosterCache.MembershipVersion = charter.MembershipVersion;
                    // Incrementing Generation forces the presentation cache to rebuild its names
                    // against the new entries array.
                    rosterCache.Generation++;
                    rosterCache.Entries = refreshed;
                }

                // 在线状态每次重新解析；只替换在线标志变化的条目，并写回缓存。
                var entries = rosterCache.Entries;
                // Copy-on-write: if no online flag changed, the cached array is reused as is. For
                // example, with [a online, b offline] and b now online, the array is cloned once
                // and index 1 is replaced.
                SettlementMemberEntry[]? liveEntries = null;
                for (var memberIndex = 0; memberIndex < entries.Length; memberIndex++)
                {
                    var online = settlements.TryResolveLivePlayer(
                        entries[memberIndex].MemberKey,
                        out _);
                    if (entries[memberIndex].IsOnline != online)
                    {
                        // The clone happens on the first mismatch only, so every later flip in the
                        // same pass writes to the same copy.
                        liveEntries ??= (SettlementMemberEntry[])entries.Clone();
                        liveEntries[memberIndex] = entries[memberIndex] with { IsOnline = online };
                    }
                }
                if (liveEntries is not null)
                {
                    entries = liveEntries;
                    // Writing back means the next call compares against the latest flags; this
                    // does not bump Generation.
                    rosterCache.Entries = entries;
                }
                membersByCharter[charter.SettlementId] = entries;

                if (!_settlementPresentationCache.TryGetValue(charter.SettlementId, out var presentationCache))
                {
                    presentationCache = new SettlementPresentationCache();
                    _settlementPresentationCache[charter.SettlementId] = presentationCache;
                }

                // Names are rebuilt when the membership version, display name version or roster
                // generation changes; online flag changes alone do not trigger a rebuild.
                if (presentationCache.MembershipVersion != charter.MembershipVersion ||
                    presentationCache.DisplayNameVersion != charter.DisplayNameVersion ||
                    presentationCache.RosterGeneration != rosterCache.Generation)
                {
                    var memberDisplayNames = new string[entries.Length];
                    for (var memberIndex = 0; memberIndex < entries.Length; memberIndex++)
                    {
                        // A missing display name becomes an empty string so the array keeps one
                        // slot per roster entry.
                        memberDisplayNames[memberIndex] = charter.TryGetMemberDisplayName(
                            entries[memberIndex].MemberKey,
                            out var displayName)
                            ? displayName!
                            : string.Empty;
                    }

                    presentationCache.MembershipVersion = charter.MembershipVersion;
                    presentationCache.DisplayNameVersion = charter.DisplayNameVersion;
                    presentationCache.RosterGeneration = rosterCache.Generation;
                    // Computed from the same entries array the names were aligned to in this
                    // rebuild.
                    presentationCache.MemberKeyOrderHash = SettlementDisplayNameIdentity.ComputeMemberKeyOrderHash(entries);
                    presentationCache.MemberDisplayNames = memberDisplayNames;
                }

                // Incidents are rebuilt whenever the charter's incident map differs in any key or
                // value from the last copy.
                if (!IncidentAuthorityMatches(charter.Incidents, presentationCache.IncidentAuthority))
                {
                    // Keeps only active incidents, takes the 64 with the latest hostile tick (ties
                    // broken by aggressor key), then re-sorts the kept ones by aggressor key. With
                    // 70 active incidents, the 6 with the oldest last hostile tick are dropped.
                    var incidents = charter.Incidents.Values
                        .Where(static incident => incident.Status == SettlementIncidentStatus.Active)
                        .OrderByDescending(static incident => incident.LastHostileWorldTick)
                        .ThenBy(static incident => incident.AggressorKey, StringComparer.Ordinal)
                        .Take(64)
                        .OrderBy(static incident => incident.AggressorKey, StringComparer.Ordinal)
                        .ToArray();
                    var refreshedEntries = new SettlementIncidentEntry[incidents.Length];
                    var refreshedDisplayNames = new string[incidents.Length];
                    for (var incidentIndex = 0; incidentIndex < incidents.Length; incidentIndex++)
                    {
                        var incident = incidents[incidentIndex];
                        refreshedEntries[incidentIndex] = new SettlementIncidentEntry(
                            incident.AggressorKey,
                            incident.FirstHostileWorldTick,
                            incident.LastHostileWorldTick,
                            incident.HostileHits);
                        // A null aggressor display name becomes an empty string so both arrays
                        // stay the same length.
                        refreshedDisplayNames[incidentIndex] = incident.AggressorDisplayName ?? string.Empty;
                    }

                    // Copies every incident, including inactive ones, so that a status change on
                    // any incident triggers a rebuild next time.
                    presentationCache.IncidentAuthority.Clear();
                    foreach (var entry in charter.Incidents)
                    {
                        presentationCache.IncidentAuthority[entry.Key] = entry.Value;
                    }
                    presentationCache.IncidentEntries = refreshedEntries;
                    presentationCache.IncidentDisplayNames = refreshedDisplayNames;
                    presentationCache.IncidentKeyOrderHash = SettlementDisplayNameIdentity.ComputeIncidentKeyOrderHash(refreshedEntries);
                }
            }

            // 清理已不存在的定居点对应的缓存。
            if (_settlementRosterCache.Count > membersByCharter.Count)
            {
                // Every charter in this call added a cache entry, so a larger cache count means
                // stale settlement ids exist; only those ids are removed.
                foreach (var settlementId in _settlementRosterCache.Keys
                    .Where(id => !membersByCharter.ContainsKey(id))
                    .ToArray())
                {
                    _settlementRosterCache.Remove(settlementId);
                }
            }

            // Same pruning for presentation caches, which were also created for every charter
            // above.
            if (_settlementPresentationCache.Count > membersByCharter.Count)
            {
                foreach (var settlementId in _settlementPresentationCache.Keys
                    .Where(id => !membersByCharter.ContainsKey(id))
                    .ToArray())
                {
                    _settlementPresentationCache.Remove(settlementId);
                }
            }

            // Full player states are read here because spawn state, arena index and position are
            // needed, which the per-player snapshots used above are not relied on for.
            var players = new List<PlayerState>();
            _context.ReadPlayers(players);
            Dictionary<int, SettlementStateView>? result = null;
            PlayerSnapshot[]? invitationCandidates = null;

            foreach (var player in players)
            {
                // Unspawned players get no settlement view at all.
                if (!player.IsSpawned)
                {
                    continue;
                }

                // A player without a resolvable settler key passes null to
                // ResolveViewerMembership.
                var settlerKey = settlements.TryResolveSettlerKey(player.PlayerId, out var resolvedSettlerKey)
                    ? resolvedSettlerKey
                    : null;
                // Two charters come back: viewerCharter feeds the home build context and invite
                // permissions, while viewerMembership feeds the roster, treasury, gates, incidents
                // and names.
                var settlementResolution = settlements.ResolveViewerMembership(
                    settlerKey,
                    out var viewerCharter,
                    out var viewerMembership);

                SettlementHomeResolutionState homeState;
                // Any resolution other than Sole or Ambiguous maps to None.
                switch (settlementResolution)
                {
                    case SettlementHomeResolution.Sole:
                        homeState = SettlementHomeResolutionState.Resolved;
                        break;
                    case SettlementHomeResolution.Ambiguous:
                        homeState = SettlementHomeResolutionState.Ambiguous;
                        break;
                    default:
                        homeState = SettlementHomeResolutionState.None;
                        break;
                }

                SettlementHomeBuildContext? homeBuildContext = null;
                var viewerRole = default(SettlementRole);
                if (viewerCharter is not null)
                {
                    // Assumes the settler key is non-null whenever a home charter resolved.
                    viewerRole = viewerCharter.ResolveRole(settlerKey!);
                    var navigationGrid = _context.GetGridForArena(viewerCharter.ArenaIndex);
                    // Without a navigation grid for the arena, the anchor grid coordinates are
                    // used directly as world coordinates.
                    var (anchorWorldX, anchorWorldZ) = navigationGrid is null
                        ? (viewerCharter.AnchorGridX, viewerCharter.AnchorGridZ)
                        : navigationGrid.GridToWorld(viewerCharter.AnchorGridX, viewerCharter.AnchorGridZ);
                    homeBuildContext = new SettlementHomeBuildContext(
                        viewerCharter.SettlementId,
                        viewerCharter.Name,
                        viewerCharter.ArenaIndex,
                        anchorWorldX,
                        anchorWorldZ,
                        (byte)viewerRole,
                        (byte)viewerCharter.UpkeepState);
                }

                // Defaults to the zero role when there is no membership charter.
                var viewerMembershipRole = viewerMembership?.ResolveRole(settlerKey!) ?? default(SettlementRole);

                // Invitations addressed to this player, or an empty list.
                IReadOnlyList<SettlementIncomingInvitationEntry> incoming =
                    incomingByPlayer is not null && incomingByPlayer.TryGetValue(player.PlayerId, out var inviteList)
                    ? inviteList
                    : Array.Empty<SettlementIncomingInvitationEntry>();

                // Outgoing invitations are visible only with a home charter, a role that grants
                // InviteMember, and at least one invitation recorded for that settlement.
                IReadOnlyList<SettlementOutgoingInvitationEntry> outgoing =
                    viewerCharter is not null &&
                    SettlementRoleGrants.Grants(viewerRole, SettlementPermissions.InviteMember) &&
                    outgoingByCharter is not null &&
                    outgoingByCharter.TryGetValue(viewerCharter.SettlementId, out var outList)
                    ? outList
                    : Array.Empty<SettlementOutgoingInvitationEntry>();

                IReadOnlyList<SettlementInvitationCreationEntry> invitationCreationCandidates =
                    Array.Empty<SettlementInvitationCreationEntry>();
                if (viewerCharter is not null &&
                    settlerKey is not null &&
                    SettlementRoleGrants.Grants(viewerRole, SettlementPermissions.InviteMember))
                {
                    // At most 64 candidates per viewer; the id-sorted candidate array is built
                    // once per call and shared by all viewers who may invite.
                    var creationEntries = new List<SettlementInvitationCreationEntry>(
                        Math.Min(playerSnapshots.Count, 64));
                    invitationCandidates ??= playerSnapshots.OrderBy(static p => p.PlayerId).ToArray();
                    foreach (var candidate in invitationCandidates)
                    {
                        // Skips the viewer; once 64 entries exist, the remaining candidates are
                        // passed over.
                        if (candidate.PlayerId == player.PlayerId ||
                            creationEntries.Count >= 64)
                        {
                            continue;
                        }

                        // candidateKey stays null when the candidate's settler key was not
                        // resolved; the settlement service decides what that means.
                        settlerKeysByPlayerId.TryGetValue(candidate.PlayerId, out var candidateKey);
                        // Each candidate is evaluated twice, once for a Member invitation and once
                        // for an Officer invitation, so the client can show both options.
                        var hostState = settlements.ResolveInvitationCreationState(
                            viewerCharter.SettlementId,
                            settlerKey,
                            player.PlayerId,
                            candidateKey,
                            candidate.PlayerId,
                            SettlementRole.Member,
                            _context.CurrentTick);
                        var operatorState = settlements.ResolveInvitationCreationState(
                            viewerCharter.SettlementId,
                            settlerKey,
                            player.PlayerId,
                            candidateKey,
                            candidate.PlayerId,
                            SettlementRole.Officer,
                            _context.CurrentTick);
                        creationEntries.Add(new SettlementInvitationCreationEntry(
                            candidate.PlayerId,
                            hostState,
                            operatorState));
                    }

                    invitationCreationCandidates = creationEntries;
                }

                // Ownership, local selection and candidate cardinality are
                // one server-owned authority. Clients must not reconstruct
                // this combined bundle from primitive fields or list order.
                SettlementInvitationCreationAuthorityView? invitationCreationAuthority = null;
                // Built for every player with a settler key, even without a home; the membership
                // settlement id falls back to 0.
                if (settlerKey is not null)
                {
                    var founding = settlements.ResolveFoundingEligibility(settlerKey, out var existingFounderCharter);
                    SettlementFoundingState foundingState;
                    switch (founding)
                    {
                        case SettlementFoundingEligibility.Available:
                            foundingState = SettlementFoundingState.Available;
                            break;
                        case SettlementFoundingEligibility.AlreadyHasHome:
                            foundingState = SettlementFoundingState.AlreadyHasHome;
                            break;
                        case SettlementFoundingEligibility.AmbiguousMembership:
                            foundingState = SettlementFoundingState.AmbiguousMembership;
                            break;
                        case SettlementFoundingEligibility.ExistingFounderCharter:
                            foundingState = SettlementFoundingState.ExistingFounderCharter;
                            break;
                        default:
                            // Any eligibility value not mapped above throws rather than sending an
                            // unmapped state.
                            throw new InvalidOperationException("Unknown settlement founding eligibility.");
                    }

                    invitationCreationAuthority = new SettlementInvitationCreationAuthorityView(
                        player.PlayerId,
                        viewerMembership?.SettlementId ?? 0,
                        invitationCreationCandidates,
                        foundingState);
                }

                // The membership view is attached only when there is an ambiguous home, a home
                // context, invitations either way, or a creation authority; otherwise it stays
                // null.
                var membershipState = homeState == SettlementHomeResolutionState.Ambiguous ||
                                      homeBuildContext is not null ||
                                      incoming.Count > 0 ||
                                      outgoing.Count > 0 ||
                                      invitationCreationAuthority is not null
                    ? new SettlementMembershipStateView(
                        player.PlayerId,
                        homeState,
                        homeBuildContext,
                        incoming,
                        outgoing)
                    {
                        InvitationCreationAuthority = invitationCreationAuthority
                    }
                    : null;

                // Candidates are charters in the player's arena, excluding the membership charter
                // by reference.
                List<(double DistanceSq, int SettlementId, NearbySettlementEntry Entry)>? candidates = null;
                foreach (var nearby in charters)
                {
                    if (nearby.ArenaIndex != player.ArenaIndex || ReferenceEquals(nearby, viewerMembership))
                    {
                        continue;
                    }

                    var navigationGrid = _context.GetGridForArena(nearby.ArenaIndex);
                    var (worldX, worldZ) = navigationGrid is null
                        ? (nearby.AnchorGridX, nearby.AnchorGridZ)
                        : navigationGrid.GridToWorld(nearby.AnchorGridX, nearby.AnchorGridZ);
                    double deltaX = worldX - player.X;
                    // The player's Y coordinate is paired with the anchor's Z for this horizontal
                    // distance.
                    double deltaZ = worldZ - player.Y;
                    candidates ??= new List<(double, int, NearbySettlementEntry)>();
                    candidates.Add((
                        deltaX * deltaX + deltaZ * deltaZ,
                        nearby.SettlementId,
                        new NearbySettlementEntry(
                            nearby.SettlementId,
                            nearby.Name,
                            (byte)nearby.UpkeepState)));
                }

                IReadOnlyList<NearbySettlementEntry>? nearbySettlements = null;
                if (candidates is not null)
                {
                    // Sorted by squared distance, with ties broken by settlement id; only the 64
                    // nearest are kept.
                    candidates.Sort(static (left, right) =>
                    {
                        var order = left.DistanceSq.CompareTo(right.DistanceSq);
                        return order != 0 ? order : left.SettlementId.CompareTo(right.SettlementId);
                    });
                    var count = Math.Min(candidates.Count, 64);
                    var nearby = new List<NearbySettlementEntry>(count);
                    for (var index = 0; index < count; index++)
                    {
                        nearby.Add(candidates[index].Entry);
                    }

                    nearbySettlements = nearby;
                }

                // Players with no membership, no nearby settlements and no membership state get no
                // entry.
                if (viewerMembership is null && nearbySettlements is null && membershipState is null)
                {
                    continue;
                }

                // The indexer assumes the membership charter was among the charters cached above
                // in this call.
                var viewerPresentationCache = viewerMembership is null
                    ? null
                    : _settlementPresentationCache[viewerMembership.SettlementId];
                var incidentLocalDisplayNames = viewerPresentationCache?.IncidentDisplayNames;
                var incidents = viewerPresentationCache?.IncidentEntries
                    ?? Array.Empty<SettlementIncidentEntry>();
                // Stays null when no player qualifies, so the snapshot slot is null rather than an
                // empty map.
                result ??= new Dictionary<int, SettlementStateView>();
                // Roster, gates and nearby lists fall back to empty arrays when there is no
                // membership; incident and display-name views are set only for members.
                result[player.PlayerId] = new SettlementStateView(
                    player.PlayerId,
                    viewerMembership?.SettlementId ?? 0,
                    viewerMembership?.Name ?? string.Empty,
                    (byte)viewerMembershipRole,
                    viewerMembership?.TreasuryBalance ?? 0L,
                    (byte)(viewerMembership?.UpkeepState ?? SettlementUpkeepState.Current),
                    viewerMembership?.UpkeepDebtPeriods ?? 0,
                    viewerMembership is not null
                        ? membersByCharter[viewerMembership.SettlementId]
                        : Array.Empty<SettlementMemberEntry>(),
                    viewerMembership is not null &&
                    gatesBySettlement is not null &&
                    gatesBySettlement.TryGetValue(viewerMembership.SettlementId, out var viewerGates)
                        ? viewerGates
                        : Array.Empty<SettlementGateEntry>(),
                    nearbySettlements ?? Array.Empty<NearbySettlementEntry>())
                {
                    IncidentState = viewerMembership is null
                        ? null
                        : new SettlementIncidentStateView(
                            player.PlayerId,
                            viewerMembership.SettlementId,
                            incidents),
                    MembershipState = membershipState,
                    DisplayNameState = viewerMembership is null
                        ? null
                        : new SettlementDisplayNameStateView(
                            player.PlayerId,
                            viewerMembership.SettlementId,
                            viewerPresentationCache!.MemberKeyOrderHash,
                            viewerPresentationCache.IncidentKeyOrderHash,
                            viewerPresentationCache.MemberDisplayNames,
                            incidentLocalDisplayNames!),
                };
            }

            return result;
        }

        /// <summary>
        /// 投影权威交易会话：每条会话展开为两个视图（发起方与目标方），分别携带
        /// 对方报价与各自的锁定旗标，便于客户端本地渲染双栏带锁定的交易窗。
        /// 调用示例: 交易开始/出价/锁定/取消后由下一帧快照下发给双方。
        /// </summary>
        private IReadOnlyDictionary<int, TradeStateView>? BuildTradeStates()
        {
            var trades = _context.Trades;
            // Returns null when there are no sessions.
            if (trades.Count == 0)
            {
                return null;
            }

            Dictionary<int, TradeStateView>? views = null;
            // Each session yields one view per side; a player appearing in several sessions keeps
            // the view of the last one in the ordered enumeration.
            foreach (var session in trades.GetSessionsOrdered())
            {
                // Each offer view is built once and used as the own offer on one side and the
                // counterpart offer on the other.
                var proposerOfferView = BuildOfferView(session.ProposerOffer, session.ProposerConfirmed);
                var targetOfferView = BuildOfferView(session.TargetOffer, session.TargetConfirmed);

                views ??= new Dictionary<int, TradeStateView>();
                views[session.ProposerPlayerId] = new TradeStateView(
                    session.ProposerPlayerId,
                    session.SessionId,
                    (byte)session.State,
                    isProposer: true,
                    counterpartPlayerId: session.TargetPlayerId,
                    counterpartName: ResolvePlayerName(session.TargetPlayerId),
                    ownOffer: proposerOfferView,
                    counterpartOffer: targetOfferView);
                views[session.TargetPlayerId] = new TradeStateView(
                    session.TargetPlayerId,
                    session.SessionId,
                    (byte)session.State,
                    isProposer: false,
                    counterpartPlayerId: session.ProposerPlayerId,
                    counterpartName: ResolvePlayerName(session.ProposerPlayerId),
                    ownOffer: targetOfferView,
                    counterpartOffer: proposerOfferView);
            }

            return views;
        }

        private static TradeOfferView BuildOfferView(TradeOffer offer, bool confirmed)
        {
            // An empty offer shares the empty entries array instead of allocating one.
            if (offer.Items.Count == 0)
            {
                return new TradeOfferView(offer.Gold, Array.Empty<TradeOfferEntry>(), confirmed);
            }

            // Copies only template id and quantity for each offered item, in offer order.
            var items = new TradeOfferEntry[offer.Items.Count];
            for (var index = 0; index < offer.Items.Count; index++)
            {
                items[index] = new TradeOfferEntry(offer.Items[index].TemplateId, offer.Items[index].Quantity);
            }

            return new TradeOfferView(offer.Gold, items, confirmed);
        }

        /// <summary>解析玩家显示名；会话建立时已校验在场，这里仅作兜底。</summary>
        private string ResolvePlayerName(int playerId)
        {
            // Falls back to "Player N" when the entity is gone or its display name is blank.
            var playerEntity = _context.GetPlayerIfExists(playerId);
            return playerEntity is not null && !string.IsNullOrWhiteSpace(playerEntity.DisplayName)
                ? playerEntity.DisplayName
                : $"Player {playerId}";
        }
    }
}
