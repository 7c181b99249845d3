/*
 * Drains the commands that are due at the current tick from the context's input router and hands
 * each one, through a registry keyed by command type, to a handler method here or to a handler
 * object built around an optional domain system. Handlers change player, agent and tower state in
 * the shared SimulationContext directly. Refusals go through NotifyCommandRejected, which
 * throttles messages per player and reason and also keeps the latest message so a build batch can
 * read each item's outcome. Construction has two paths. Per-piece and per-line placement stops at
 * the first failure. Plan evaluation collects every issue, caches approved plans per plan id and
 * raises BuildPlanEvaluated. Each Update recomputes the locomotion intent lifetime, revalidates
 * NPC interactions, runs the due commands, then replays latched locomotion actions and pending
 * apex plunges, in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using CombatCore.Animation;
using CombatCore.Attacks;
using BrileTec.Shared.AI;
using BrileTec.Shared.Building;
using BrileTec.Shared.Commands;
using BrileTec.Shared.Diplomacy;
using BrileTec.Shared.Events;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Navigation;
using BrileTec.Shared.Networking;
using BrileTec.Shared.Settlement;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Diplomacy;
using BrileTec.Simulation.Economy;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Movement;
using BrileTec.Simulation.Npcs;
using BrileTec.Simulation.Progression;
using BrileTec.Simulation.Quests;
using BrileTec.Simulation.Scenario;
using BrileTec.Simulation.Settlement;
using BrileTec.Simulation.Skills;
using BrileTec.Simulation.Social;
using BrileTec.Simulation.Spawning;
using BrileTec.Simulation.Systems;
using BrileTec.Simulation.Trade;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Input;

/// <summary>
/// Processes validated commands by dispatching to domain systems.
/// </summary>
public class InputSystem
{
    /// <summary>
    /// Set by NotifyCommandRejected before any throttling or early return. ProcessBuildBatch clears
    /// it before each item and reads it right after, so a non-null value means that item's
    /// placement was refused. Outside that window the value is leftover and carries no meaning.
    /// </summary>
    private string? _batchRejection;
    private const string PartyCommandPrefix = "/party";
    private readonly SimulationContext _context;
    private readonly WaveSystem? _waveSystem;
    private readonly TeleportSystem? _teleportSystem;
    private readonly GroupTravelSystem? _groupTravelSystem;
    private readonly AttackSystem? _attackSystem;
    private readonly DamageSystem? _damageSystem;
    private readonly StatusEffectSystem? _statusEffectSystem;
    private readonly RespawnSystem? _respawnSystem;
    private readonly SkillSystem? _skillSystem;
    private readonly StatsSystem? _statsSystem;
    private readonly EquipmentSystem? _equipmentSystem;
    private readonly NpcSystem? _npcSystem;
    private readonly ShopSystem? _shopSystem;
    private readonly QuestSystem? _questSystem;
    private readonly CraftingSystem? _craftingSystem;
    private readonly CompanionSpawnSystem? _companionSpawnSystem;
    private readonly ChatSystem? _chatSystem;
    private readonly DecisionPointSystem? _decisionPointSystem;
    private readonly ProgressionSystem? _progressionSystem;
    private readonly AISystem? _aiSystem;
    private readonly TradeSystem? _tradeSystem;
    private readonly MarketSystem? _marketSystem;
    /// <summary>
    /// When non-null, CreateCommandRegistry registers HostSeatPlayerCommand with this delegate.
    /// When null, that command type gets no handler.
    /// </summary>
    private readonly Func<int, string, bool>? _ensureHostPlayer;
    private readonly InventorySystem _inventorySystem;
    private readonly IWalletService _walletService;
    /// <summary>
    /// Built once at the end of the constructor, because the handler objects capture the system
    /// references that are assigned before it.
    /// </summary>
    private readonly SimulationCommandRegistry _commandRegistry;
    /// <summary>
    /// Holds NotifyCommandRejected as a delegate created once, so every SimulationCommandContext is
    /// given the same instance instead of a new method-group conversion per command.
    /// </summary>
    private readonly Action<int, CommandRejectionReason, string, GameMessageType> _rejectFeedback;
    private readonly Action<int, string, GameMessageType> _notifyPlayer;
    /// <summary>
    /// Raised by ProcessResetServerCommand and cleared by ConsumePendingArenaReset, which reports
    /// it once.
    /// </summary>
    private bool _pendingArenaReset;

    public event Action? ResetRequested;

    /// <summary>
    /// Highest RequestId accepted per source entity on the legacy batch path. An item whose
    /// RequestId is not above this value is reported as already processed. A missing entry reads as
    /// 0, so a RequestId of 0 or below is never accepted.
    /// </summary>
    private readonly Dictionary<int, long> _lastBuildRequest = new();
    /// <summary>
    /// Fast build divides a piece's build ticks by this value. For example, 300 ticks become 20 and
    /// 100 ticks become 7 after rounding.
    /// </summary>
    private const int AdminBuildSpeedDivisor = 15;
    /// <summary>
    /// The only template outside the Floor, Wall and DefensiveTower kinds that may be placed by
    /// hand. It is also the piece treated as a settlement gate, which needs a resolved Home
    /// settlement.
    /// </summary>
    private const int SettlementGateTemplateId = 4006;
    /// <summary>
    /// Maximum builder-to-placement distance passed to the placement evaluators. It is replaced by
    /// 0 when BuildPlacementPrivilegePolicy lets the player ignore distance.
    /// </summary>
    private const float BuildInteractionRange = 14f;
    /// <summary>
    /// A preview arriving fewer than this many ticks after the last accepted preview for the same
    /// source is rejected. For example, a last preview at tick 100 refuses previews until tick 112.
    /// </summary>
    private const int PreviewMinimumIntervalTicks = 12;
    /// <summary>
    /// Upper bound on Door-kind structures counted per settlement, both in plan evaluation and in
    /// HasReachedSettlementGateLimit, unless the placer may ignore quotas.
    /// </summary>
    private const int MaximumSettlementGates = 1024;

    /// <summary>Optimistic build-plan receipts and preview throttles.</summary>
    private readonly Dictionary<int, PlanReceipts> _planReceipts = new();
    /// <summary>
    /// Raised exactly once per ProcessBuildPlan call on every exit path, with the source entity id
    /// and the accepted, rejected or cached result.
    /// </summary>
    public event Action<int, BuildPlanResult>? BuildPlanEvaluated;
    /// <summary>
    /// Per-source plan state: the highest committed revision, the preview throttle tick and the
    /// cache of committed plan results.
    /// </summary>
    private sealed class PlanReceipts
    {
        /// <summary>
        /// Revision of the last non-preview plan processed for this source. A later approval must
        /// carry a strictly greater revision.
        /// </summary>
        public int HighestRevision;
        /// <summary>
        /// Starts far in the past, so the first preview's tick difference easily exceeds
        /// PreviewMinimumIntervalTicks.
        /// </summary>
        public int LastPreviewTick = -1 << 30;
        /// <summary>
        /// Committed results keyed by plan id, stored with the item list normalised to RequestId 0.
        /// A resubmitted approval is compared against it instead of being run again.
        /// ProcessBuildPlan keeps at most 32 entries.
        /// </summary>
        public readonly Dictionary<Guid, (BuildBatchItem[] Items, BuildPlanResult Result)> Entries = new();

        public PlanReceipts(object owner)
        {
            // The PlayerState this record was made for. ProcessBuildPlan compares it by reference,
            // so a new PlayerState under the same entity id starts with fresh receipts.
            Owner = owner;
        }

        public object Owner { get; }
    }

    /// <summary>
    /// A placement that passed all per-cell checks inside a plan. It is held with its resolved
    /// settlement id until the whole plan is known to succeed.
    /// </summary>
    private sealed record PreparedPiece(BuildPieceDefinition Piece, BuildPlacementResult Placement, int SettlementId);

    /// <summary>Placement grid that treats cells reserved by earlier plan items as occupied.</summary>
    private sealed class DraftPlacementGrid : IBuildPlacementGrid
    {
        /// <summary>
        /// The live grid. Geometry and unreserved cell states are read through from it unchanged.
        /// </summary>
        private readonly IBuildPlacementGrid _source;
        /// <summary>
        /// Cells claimed by earlier items of the plan being evaluated. GetCell reports them as
        /// ConstructionReserved, so a later item cannot overlap an earlier one even though nothing
        /// is written to the real grid.
        /// </summary>
        public readonly HashSet<(int, int)> Reserved = new();

        public DraftPlacementGrid(IBuildPlacementGrid source)
        {
            _source = source;
        }

        public float CellSize => _source.CellSize;
        public float OriginX => _source.OriginX;
        public float OriginZ => _source.OriginZ;
        public int Width => _source.Width;
        public int Height => _source.Height;

        /// <summary>
        /// Only cell state is overlaid. Coordinate conversions and box queries below go straight to
        /// the source grid.
        /// </summary>
        public CellState GetCell(int x, int z) =>
            Reserved.Contains((x, z)) ? CellState.ConstructionReserved : _source.GetCell(x, z);

        public (int, int) WorldToGrid(float x, float z) => _source.WorldToGrid(x, z);

        public (float, float) GridToWorld(int x, int z) => _source.GridToWorld(x, z);

        /// <summary>
        /// Passes the query through without consulting Reserved. Reservations therefore take effect
        /// only through GetCell.
        /// </summary>
        public IReadOnlyList<(int, int)> GetCellsOverlappingBox(float x, float z, float width, float depth, float padding = 0f) =>
            _source.GetCellsOverlappingBox(x, z, width, depth, padding);
    }

    /// <summary>
    /// Evaluates a whole construction plan against draft copies of the grid and tower list, so
    /// items see each other's reservations, and gathers every issue instead of stopping at the
    /// first. A preview only reports issues, costs and the interior spans. An approval also
    /// reserves structure ids, takes the materials and creates every piece, but only when no issue
    /// at all was found. Approvals are idempotent per plan id through PlanReceipts.
    /// </summary>
    private void ProcessBuildPlan(PlaceBuildBatchCommand command)
    {
        var player = _context.GetPlayerIfExists(command.SourceEntityId);
        // A dead, despawned or missing builder is refused before any receipt state is touched.
        if (player is null || !player.IsAlive || !player.IsSpawned)
        {
            BuildPlanEvaluated?.Invoke(command.SourceEntityId,
                BuildPlanResult.Rejected(command.PlanId, command.Revision, !command.PreviewOnly, "The builder is unavailable."));
            return;
        }
        // Structural validation is borrowed from BuildPlanCommand. Only ArgumentException is
        // treated as an invalid plan; any other exception type propagates.
        try { new BuildPlanCommand(command.SourceEntityId, command.PlanId, command.Revision, command.Items).Validate(); }
        catch (ArgumentException)
        {
            BuildPlanEvaluated?.Invoke(command.SourceEntityId,
                BuildPlanResult.Rejected(command.PlanId, command.Revision, !command.PreviewOnly, "Invalid construction plan."));
            return;
        }
        // Receipts are replaced when none exist or when they belong to an earlier PlayerState.
        // While doing that, entries whose player no longer exists are removed, which keeps the
        // dictionary from growing with departed sources.
        if (!_planReceipts.TryGetValue(command.SourceEntityId, out var receipts) || receipts.Owner != player)
        {
            foreach (var staleSource in _planReceipts.Keys.Where(id => _context.GetPlayerIfExists(id) is null).ToArray())
                _planReceipts.Remove(staleSource);
            _planReceipts[command.SourceEntityId] = receipts = new PlanReceipts(player);
        }
        // RequestId is zeroed in the copy so that a resubmitted approval matches its cached entry
        // even if the client renumbered requests.
        var itemCopy = command.Items.Select(i => i with { RequestId = 0 }).ToArray();
        // A repeated approval with the same plan id is never run again. If the revision and the
        // normalised items match, the cached result is sent back. Otherwise the approval is
        // refused, because the id cannot be reused for a different plan.
        if (!command.PreviewOnly && receipts.Entries.TryGetValue(command.PlanId, out var cached))
        {
            BuildPlanEvaluated?.Invoke(command.SourceEntityId,
                cached.Result.Revision == command.Revision && cached.Items.SequenceEqual(itemCopy)
                    ? cached.Result
                    : BuildPlanResult.Rejected(command.PlanId, command.Revision, true, "An approval identity cannot be reused for a changed plan."));
            return;
        }
        // With HighestRevision 5, an approval at revision 5 or lower is refused. A preview is not
        // subject to this check.
        if (!command.PreviewOnly && command.Revision <= receipts.HighestRevision)
        {
            BuildPlanEvaluated?.Invoke(command.SourceEntityId,
                BuildPlanResult.Rejected(command.PlanId, command.Revision, true, "This approval is older than a processed plan. Refresh the draft."));
            return;
        }
        if (command.PreviewOnly)
        {
            // Math.Max keeps the interval at one tick or more. For example, with the last preview
            // at tick 200, a preview at 207 is refused and one at 212 passes.
            if (_context.CurrentTick - receipts.LastPreviewTick < Math.Max(1, PreviewMinimumIntervalTicks))
            {
                BuildPlanEvaluated?.Invoke(command.SourceEntityId,
                    BuildPlanResult.Rejected(command.PlanId, command.Revision, false, "Preview is updating. Please wait."));
                return;
            }
            // Only previews that pass the throttle move the timestamp, so refused previews do not
            // extend the wait.
            receipts.LastPreviewTick = _context.CurrentTick;
        }
        var arena = player.ArenaIndex;
        // In a single-arena world the one navigation grid is used. Otherwise the grid belongs to
        // the builder's arena.
        var grid = _context.MultiArena is null ? _context.NavigationGrid : _context.GetGridForArena(arena);
        if (grid is null)
        {
            BuildPlanEvaluated?.Invoke(command.SourceEntityId,
                BuildPlanResult.Rejected(command.PlanId, command.Revision, !command.PreviewOnly, "The construction grid is unavailable."));
            return;
        }
        // The buffer is copied into arrays at once. TryResolvePlacementAffiliation can refill
        // _towerReadBuffer through HasReachedSettlementGateLimit partway through the loop.
        _context.ReadTowers(_towerReadBuffer);
        // Living towers from every arena feed the per-player quota. sameArenaTowers feeds
        // placement collision, the gate count and the roof analysis.
        var towers = _towerReadBuffer.Where(t => t.IsAlive).ToArray();
        var sameArenaTowers = towers.Where(t => t.ArenaIndex == arena).ToArray();
        var draftGrid = new DraftPlacementGrid(new SimulationBuildPlacementGrid(grid));
        // The draft tower list grows as items are accepted, so spacing rules in the evaluator also
        // apply between pieces of the same plan.
        var draftTowers = sameArenaTowers.Select(t => new BuildPlacementTower(t.Position.X, t.Position.Z, t.BuildPieceKind, t.IsAlive)).ToList();
        var prepared = new List<PreparedPiece>();
        var issues = new List<BuildPlanIssue>();
        // Keyed by item template id, so cost rows come out ordered by id.
        var costs = new SortedDictionary<int, int>();
        bool costWaived = BuildMaterialPolicy.IsCostWaived(player.GodModeActive, player.StaffRole, player.IsHostOperator);
        bool ignoreQuota = BuildPlacementPrivilegePolicy.CanIgnoreQuota(player.StaffRole, player.IsHostOperator);
        bool ignoreDistance = BuildPlacementPrivilegePolicy.CanIgnoreDistance(player.StaffRole, player.IsHostOperator);
        // Items are checked in order, and each accepted cell reserves grid space, so an earlier
        // item wins any overlap with a later one.
        for (int itemIndex = 0; itemIndex < command.Items.Length; itemIndex++)
        {
            var item = command.Items[itemIndex];
            // Records an issue against the current item index. The caller then decides whether to
            // skip the cell, the item or the rest of the line.
            bool Fail(string message)
            {
                issues.Add(new BuildPlanIssue(itemIndex, message));
                return false;
            }
            // Only menu-visible, non-generated-gate floors, walls and defensive towers, plus the
            // settlement gate template, may be placed. Line items must be walls.
            if (!_context.GameData.TryGetBuildPiece(item.TemplateId, out var piece) || !piece.BuildMenuVisible || BuildPieceTemplateIds.IsGeneratedCastleGate(piece.Id) ||
                (piece.Kind is not (BuildPieceKind.Floor or BuildPieceKind.Wall or BuildPieceKind.DefensiveTower) && piece.Id != SettlementGateTemplateId) ||
                (item.IsLine && piece.Kind != BuildPieceKind.Wall))
                { Fail("This piece cannot be placed manually."); continue; }
            var cells = new List<BuildLineCell>();
            if (item.IsLine)
            {
                // A line item is expanded into the grid cells it covers. A single item becomes one
                // cell at its own grid coordinates.
                if (!BuildLinePlanner.TryPlanCells(item.GridX, item.GridZ, item.EndGridX, item.EndGridZ, cells)) { Fail("The wall line is invalid or too long."); continue; }
            }
            else cells.Add(new BuildLineCell(item.GridX, item.GridZ));
            // Adds this item's materials, at quantity times cell count, to the plan totals unless
            // the cost is waived. For example, 2 stone per piece on a 5-cell wall line adds 10
            // stone. The sum is kept in long and clamped to int.MaxValue after an issue is
            // recorded.
            void AddCost()
            {
                if (costWaived) return;
                foreach (var material in piece.Materials)
                {
                    long required = costs.GetValueOrDefault(material.ItemTemplateId) + (long)Math.Max(1, material.Quantity) * cells.Count;
                    if (required > int.MaxValue) Fail("The combined material cost is too large.");
                    costs[material.ItemTemplateId] = (int)Math.Min(int.MaxValue, required);
                }
            }
            // Costs are added from the planned cell count before any cell is validated.
            AddCost();
            bool gate = piece.Id == SettlementGateTemplateId;
            // The Home settlement is resolved once per item. Only gate items require one.
            if (!TryResolvePlacementHome(command.SourceEntityId, gate, out string settlerKey, out SettlementCharter? home, out string? homeReason))
            { Fail(homeReason ?? "Construction is not permitted here."); continue; }
            int? lineSettlement = null;
            foreach (var linePosition in cells)
            {
                // Counts living towers of this template owned by the player in any arena, plus
                // pieces of the same template already accepted in this plan. With MaxPerPlayer 3,
                // 2 owned and 1 prepared, the check fails, and the remaining cells of the item are
                // skipped.
                if (!ignoreQuota && piece.MaxPerPlayer > 0 &&
                    towers.Count(t => t.OwnerPlayerId == player.PlayerId && t.BuildTemplateId == piece.Id) +
                    prepared.Count(p => p.Piece.Id == piece.Id) >= piece.MaxPerPlayer)
                { Fail($"Build limit reached: {piece.MaxPerPlayer} {piece.Name}."); break; }
                var world = grid.GridToWorld(linePosition.GridX, linePosition.GridZ);
                // Line cells are placed at the world centre of their grid cell. A single item
                // keeps the client's world position. Both pass an explicit grid cell.
                var request = new BuildPlacementRequest(piece, item.IsLine ? world.Item1 : item.X, item.IsLine ? world.Item2 : item.Z, item.Rotation,
                    true, linePosition.GridX, linePosition.GridZ, true, player.X, player.Y, ignoreDistance ? 0f : BuildInteractionRange);
                // Evaluated against the draft grid and draft towers, so cells and spacing taken by
                // earlier accepted items count as occupied.
                var placement = BuildPlacementEvaluator.Evaluate(ref request, draftGrid, draftTowers, ResolveLevelGroundProbe());
                if (!placement.IsValid) { Fail(placement.FailureMessage); continue; }
                // Tests whether a circle of the given radius overlaps any footprint cell by
                // measuring the distance from the centre to the nearest point of each cell's
                // square. For example, with cell size 2 and an actor 1.5 units from a cell centre
                // along X, the excess is 0.5; a radius of 0.6 gives 0.25 < 0.36, so the cell is
                // blocked.
                bool Blocked(float x, float z, float radius) => placement.FootprintCells.Any(c =>
                {
                    var p = grid.GridToWorld(c.GridX, c.GridZ);
                    float excessX = MathF.Max(0f, MathF.Abs(x - p.Item1) - grid.CellSize * 0.5f), excessZ = MathF.Max(0f, MathF.Abs(z - p.Item2) - grid.CellSize * 0.5f);
                    return excessX * excessX + excessZ * excessZ < radius * radius;
                });
                // Players are tested with their X and Y fields as ground coordinates and agents
                // with X and Z. Only living, spawned actors in the same arena can block.
                if (_context.GetAllPlayers().Any(p => p.IsAlive && p.IsSpawned && p.ArenaIndex == arena && Blocked(p.X, p.Y, p.Radius)) ||
                    _context.GetAllAgents().Any(a => a.IsAlive && a.IsSpawned && a.ArenaIndex == arena && Blocked(a.X, a.Z, a.Radius))) { Fail("An actor is blocking this placement."); continue; }
                if (SettlementAreaCatalog.TryGetPlacementFailure(arena, placement.FootprintCells, out var areaFailure)) { Fail(BuildPlacementEvaluator.DescribeFailure(areaFailure)); continue; }
                // Resolves which settlement, if any, the cell belongs to and enforces role
                // permissions and the gate limit on existing structures.
                if (!TryResolvePlacementAffiliation(settlerKey, home, gate, grid, arena, placement, out int settlement, out string? affiliationReason, ignoreQuota)) { Fail(affiliationReason ?? "Construction is not permitted here."); continue; }
                if (item.IsLine)
                {
                    // Every cell of one wall line must resolve to the same settlement id as the
                    // first accepted cell, 0 included.
                    if (lineSettlement is { } expected && settlement != expected) { Fail("A wall line cannot cross your Home settlement boundary."); continue; }
                    lineSettlement = settlement;
                }
                // Adds gates prepared earlier in this plan to the existing Door-kind structures of
                // the same arena and settlement, so one plan cannot exceed the gate limit.
                if (gate && !ignoreQuota &&
                    sameArenaTowers.Count(t => t.SettlementId == settlement && t.BuildPieceKind == BuildPieceKind.Door) +
                    prepared.Count(p => p.SettlementId == settlement && p.Piece.Kind == BuildPieceKind.Door) >= MaximumSettlementGates)
                { Fail(SettlementTuning.GateLimitReachedMessage); continue; }
                // The accepted cell's footprint is reserved in the draft grid and it joins the
                // draft towers, so it constrains every later cell.
                prepared.Add(new PreparedPiece(piece, placement, settlement));
                foreach (var position in placement.FootprintCells) draftGrid.Reserved.Add((position.GridX, position.GridZ));
                draftTowers.Add(new BuildPlacementTower(placement.SnappedWorldX, placement.SnappedWorldZ, piece.Kind, true));
            }
        }
        // Captured before material issues are added, so the interior preview below still runs when
        // only materials are short.
        bool placementsValid = issues.Count == 0;
        // Materials are checked and removed on a copy. The player's inventory is replaced only
        // when an approval commits.
        var inventory = CloneInventoryState(player.InventoryState);
        var requiredCosts = costs.Select(c => new BuildPlanCost(c.Key, c.Value, CountItem(inventory, c.Key))).ToArray();
        // The shortfall is a plan-wide issue with index -1 rather than an issue tied to any one
        // item.
        if (requiredCosts.Any(c => c.Available < c.Required)) issues.Add(new BuildPlanIssue(-1, "Not enough materials for the whole plan."));
        // Trial removal on the copy proves that every required amount can actually be taken,
        // beyond the simple count above.
        if (issues.Count == 0)
            foreach (var cost in requiredCosts)
                if (_inventorySystem.RemoveItem(ref inventory, cost.ItemTemplateId, cost.Required, _context.CurrentTick) != cost.Required)
                {
                    issues.Add(new BuildPlanIssue(-1, "The material inventory changed. Review the plan.")); break;
                }
        var interiorSpans = Array.Empty<BuildInteriorSpan>();
        if (placementsValid)
        {
            // Drafts enter the roof analysis as TowerStates with ids -1, -2 and so on. The
            // negative ids let the code below pick out roofs held up by a planned wall instead of
            // by existing walls alone.
            var roofSources = new List<TowerState>(sameArenaTowers);
            for (int draftIndex = 0; draftIndex < prepared.Count; draftIndex++)
            {
                var draft = prepared[draftIndex];
                var draftPiece = new TowerState(-draftIndex - 1, player.PlayerId, new System.Numerics.Vector3(draft.Placement.SnappedWorldX, 0f, draft.Placement.SnappedWorldZ))
                {
                    ArenaIndex = arena,
                    BuildTemplateId = draft.Piece.Id,
                    BuildPieceKind = draft.Piece.Kind,
                    GridX = draft.Placement.GridX,
                    GridZ = draft.Placement.GridZ,
                    Vitals = BrileTec.Simulation.Combat.VitalsComponent.Create(Math.Max(1f, draft.Piece.MaxHealth)),
                };
                draftPiece.BlockedCells.AddRange(draft.Placement.FootprintCells.Select(c => (c.GridX, c.GridZ)));
                roofSources.Add(draftPiece);
            }
            var map = _context.MultiArena is null ? _context.ArenaLayout : _context.MultiArena.Arenas[arena];
            // The roof topology uses the arena map's walls, wall roles and doors. Wall height
            // falls back to 5.5 when no ArenaLayout exists.
            var roofs = BuildRoofTopology.Analyze(arena, grid, roofSources, map?.Walls, map?.HasWallRoles==true ? map.WallRoles : null, map?.Doors, _context.MultiArena is not null, _context.ArenaLayout?.WallHeight ?? 5.5f);
            var spans = new List<BuildInteriorSpan>();
            // Collects the distinct cells of every roof that has at least one built-wall support
            // from this plan, groups them by row Z in ascending order, and turns each row into
            // runs of consecutive X.
            foreach (var run in roofs.Where(r => r.Supports.Any(s => s.Kind == RoofSupportKind.BuiltWall && s.Id < 0)).SelectMany(r => r.Cells).Distinct()
                .GroupBy(c => c.Z).OrderBy(g => g.Key))
            {
                // Run-length encoding over sorted X values. For example, X = 3, 4, 5, 8 yields
                // spans 3..5 and 8..8.
                int start = -1, end = -1;
                foreach (int x in run.Select(c => c.X).Order())
                {
                    if (start >= 0 && x != end + 1) { spans.Add(new BuildInteriorSpan(run.Key, start, end)); start = -1; }
                    if (start < 0) start = x;
                    end = x;
                }
                if (start >= 0) spans.Add(new BuildInteriorSpan(run.Key, start, end));
            }
            // An interior preview with more than 1024 spans or more than 4096 covered cells
            // becomes an issue instead of a result, which also blocks the commit.
            if (spans.Count > 1024 || spans.Sum(s => s.EndX - s.StartX + 1) > 4096) issues.Add(new BuildPlanIssue(-1, "The interior preview is too large. Use a smaller construction plan."));
            else interiorSpans = spans.ToArray();
        }
        long[] structureIds = Array.Empty<long>();
        // Structures are created only for an approval with no issues. Previews and failed
        // approvals change no world state beyond the receipts.
        if (issues.Count == 0 && !command.PreviewOnly)
        {
            // Structure ids are reserved as one contiguous block. With 3 pieces and a first id of
            // 100, the pieces get 100, 101 and 102.
            if (!_context.Settlements.TryReserveStructureIds(prepared.Count, out var firstStructureId))
            {
                issues.Add(new BuildPlanIssue(-1, "World structure identity space is exhausted."));
            }
            else
            {
                // Materials are committed only after id reservation succeeds, so an exhausted id
                // space costs the player nothing.
                CommitBuildMaterials(player, inventory);
                structureIds = new long[prepared.Count];
                for (int creationIndex = 0; creationIndex < prepared.Count; creationIndex++)
                {
                    var draft = prepared[creationIndex];
                    var placedItem = draft.Placement;
                    structureIds[creationIndex] = firstStructureId + creationIndex;
                    CreateStructureFromPlacement(player, player.PlayerId, draft.Piece, grid, in placedItem, arena, draft.SettlementId,
                        command.UseFastBuild, firstStructureId + creationIndex);
                }
            }
        }
        // The summary reason is the first issue's text. Issues are de-duplicated and at most 128
        // are sent.
        var planResult = new BuildPlanResult(command.PlanId, command.Revision, !command.PreviewOnly, issues.Count == 0,
            issues.Count == 0 ? string.Empty : issues[0].Reason, issues.Distinct().Take(128).ToArray(), requiredCosts,
            grid.OriginX, grid.OriginZ, grid.CellSize, interiorSpans, structureIds);
        // Failed approvals are recorded too. Resending the same plan id, revision and items
        // replays the refusal instead of re-evaluating it.
        if (!command.PreviewOnly)
        {
            receipts.HighestRevision = command.Revision;
            // At 32 cached entries, the first key the dictionary enumerates is dropped before the
            // new one is stored.
            if (receipts.Entries.Count >= 32) receipts.Entries.Remove(receipts.Entries.Keys.First());
            receipts.Entries[command.PlanId] = (itemCopy, planResult);
        }
        BuildPlanEvaluated?.Invoke(command.SourceEntityId, planResult);
    }
    /// <summary>
    /// Scratch lists filled by the context's ReadPlayers and ReadTowers calls and shared by several
    /// methods. Any method that reads into one can invalidate what another method was iterating.
    /// </summary>
    private readonly List<PlayerState> _playerReadBuffer = new();
    private readonly List<TowerState> _towerReadBuffer = new();
    private readonly List<BuildLineCell> _buildLineCellBuffer = new();
    /// <summary>
    /// Tick of the last message shown per player and rejection reason, for the
    /// NotifyCommandRejected cooldown.
    /// </summary>
    private readonly Dictionary<(int PlayerId, CommandRejectionReason Reason), int> _lastRejectionMessageTick = new();

    /// <summary>
    /// Lifetime of a latched locomotion intent, recomputed each update as half a second of ticks.
    /// </summary>
    private int _locomotionIntentLifetimeTicks = 25;
    /// <summary>
    /// For example, a rejection shown at tick 100 suppresses the same reason for that player at
    /// tick 150, and the message is shown again from tick 175.
    /// </summary>
    private const int RejectionMessageCooldownTicks = 75;

    /// <summary>Constructs input system.</summary>
    public InputSystem(
        SimulationContext context,
        IWalletService walletService,
        InventorySystem? inventorySystem = null,
        WaveSystem? waveSystem = null,
        TeleportSystem? teleportSystem = null,
        GroupTravelSystem? groupTravelSystem = null,
        AttackSystem? attackSystem = null,
        DamageSystem? damageSystem = null,
        StatusEffectSystem? statusEffectSystem = null,
        RespawnSystem? respawnSystem = null,
        SkillSystem? skillSystem = null,
        StatsSystem? statsSystem = null,
        EquipmentSystem? equipmentSystem = null,
        NpcSystem? npcSystem = null,
        ShopSystem? shopSystem = null,
        QuestSystem? questSystem = null,
        CraftingSystem? craftingSystem = null,
        CompanionSpawnSystem? companionSpawnSystem = null,
        ChatSystem? chatSystem = null,
        DecisionPointSystem? decisionPointSystem = null,
        ProgressionSystem? progressionSystem = null,
        AISystem? aiSystem = null,
        TradeSystem? tradeSystem = null,
        MarketSystem? marketSystem = null,
        Func<int, string, bool>? ensureHostPlayer = null)
    {
        // Context and wallet service are required. Every other system is optional, and handlers
        // skip or refuse work when theirs is null.
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _walletService = walletService ?? throw new ArgumentNullException(nameof(walletService));
        // A missing inventory system is replaced by a local instance, so build materials and
        // inventory handlers always have one.
        _inventorySystem = inventorySystem ?? new InventorySystem();
        _waveSystem = waveSystem;
        _teleportSystem = teleportSystem;
        _groupTravelSystem = groupTravelSystem;
        _attackSystem = attackSystem;
        _damageSystem = damageSystem;
        _statusEffectSystem = statusEffectSystem;
        _respawnSystem = respawnSystem;
        _skillSystem = skillSystem;
        _statsSystem = statsSystem;
        _equipmentSystem = equipmentSystem;
        _npcSystem = npcSystem;
        _shopSystem = shopSystem;
        _questSystem = questSystem;
        _craftingSystem = craftingSystem;
        _companionSpawnSystem = companionSpawnSystem;
        _chatSystem = chatSystem;
        _decisionPointSystem = decisionPointSystem;
        _progressionSystem = progressionSystem;
        _aiSystem = aiSystem;
        _tradeSystem = tradeSystem;
        _marketSystem = marketSystem;
        _ensureHostPlayer = ensureHostPlayer;
        // Cached once, so every SimulationCommandContext is handed the same delegate instances.
        _rejectFeedback = NotifyCommandRejected;
        _notifyPlayer = NotifyPlayer;
        // Must stay last. CreateCommandRegistry reads the system fields assigned above when
        // constructing handlers.
        _commandRegistry = CreateCommandRegistry();
    }

    /// <summary>Processes commands due at or before current tick.</summary>
    public void Update(SimulationGameTime gameTime)
    {
        double seconds = gameTime.Elapsed.TotalSeconds;
        if (double.IsFinite(seconds) && seconds > 0)
        {
            // Half a second expressed in ticks. At 0.02 s per tick this is 25, and at 0.016 s it
            // is ceil(31.25) = 32. The value is clamped to 1..500. A zero, negative or non-finite
            // elapsed time keeps the previous value.
            _locomotionIntentLifetimeTicks = Math.Clamp((int)Math.Ceiling(0.5d / seconds), 1, 500);
        }
        // Runs before commands, so handlers see NPC, shop and crafting contexts that are current
        // for this tick.
        ValidateInteractionContexts();

        // Only commands scheduled at or before the current tick are returned. Later ones stay
        // queued.
        IReadOnlyList<ICommand> dueCommands = _context.InputRouter.DequeueDue(_context.CurrentTick);

        foreach (ICommand command in dueCommands)
        {
            ProcessCommand(command);
        }

        // Runs after the command loop, so an action latched this tick is retried in the same tick
        // once locomotion no longer blocks it.
        ProcessPendingLocomotionActions();

        // Runs last, so an airborne attack queued this tick fires as soon as the jump reaches its
        // apex window.
        ProcessPendingApexPlunges();
    }

    /// <summary>Returns true once after a server reset was requested.</summary>
    public bool ConsumePendingArenaReset()
    {
        // One-shot flag: the first call after a reset request returns true and clears it, and
        // later calls return false.
        if (!_pendingArenaReset)
        {
            return false;
        }

        _pendingArenaReset = false;
        return true;
    }

    private void ProcessCommand(ICommand command)
    {
        // While a last-cart scene is running, commands the scene director does not allow are
        // dropped with no feedback.
        if (_context.LastCartScene is not null && !LastCartSceneDirector.AllowsCommand(command)) return;
        // A fresh context per command carries the shared rejection and notification delegates to
        // registry handlers.
        var commandContext = new SimulationCommandContext(
            _context,
            _rejectFeedback,
            _notifyPlayer);
        _commandRegistry.TryApply(command, commandContext);
    }

    internal bool HandlesCommand(Type commandType) => _commandRegistry.Handles(commandType);

    private void ProcessConversationGuardedCommand(ConversationGuardedInputCommand guarded)
    {
        // The inner command runs only while the conversation guard is still current. The receipt
        // is emitted only after it has run.
        if (!guarded.IsCurrent(_context)) return;
        ProcessCommand(guarded.Inner);
        guarded.EmitReceipt(_context, _chatSystem);
    }

    private void ProcessGuideProgressCommand(GuideProgressInputCommand guide)
    {
        // A payload naming a different player than the command is ignored.
        if (guide.Payload.PlayerId != guide.PlayerId) return;
        var player = _context.GetPlayerIfExists(guide.PlayerId);
        if (player is not null && player.IsSpawned)
        {
            player.GuideProgress.Apply(guide.Payload.TopicId, guide.Payload.LessonRevision, guide.Payload.Action, guide.Payload.Answer);
        }
    }

    /// <summary>
    /// Maps each command type to its handler. Host damage, host status, host seating and persistent
    /// companion spawns are registered only when their dependency exists. The other handler objects
    /// receive possibly-null systems and deal with absence themselves.
    /// </summary>
    private SimulationCommandRegistry CreateCommandRegistry()
    {
        var registry = new SimulationCommandRegistry();
        registry.Register<PlaceBuildBatchCommand>(ProcessBuildBatch);
        registry.Register<MoveCommand>(ProcessMoveCommand);
        registry.Register<MeleeAttackCommand>(ProcessMeleeAttackCommand);
        registry.Register<MeleeAttackModifierCommand>(ProcessMeleeAttackModifierCommand);
        registry.Register<PlaceTowerCommand>(ProcessPlaceTowerCommand);
        registry.Register<PlaceBuildLineCommand>(ProcessPlaceBuildLineCommand);
        registry.Register<DemolishTowerCommand>(ProcessDemolishTowerCommand);
        registry.Register<ResetServerCommand>(ProcessResetServerCommand);
        registry.Register<ArenaConfigProposeInputCommand>(ProcessArenaConfigProposeCommand);
        registry.Register<ArenaConfigVoteInputCommand>(ProcessArenaConfigVoteCommand);
        registry.Register<ArenaConfigStaffActionInputCommand>(ProcessArenaConfigStaffActionCommand);
        registry.Register<RespawnCommand>(ProcessRespawnCommand);
        registry.Register<CastSkillInputCommand>(ProcessCastSkillCommand);
        registry.Register<SkillChannelAimCommand>(ProcessSkillChannelAimCommand);
        registry.Register<GodModeInputCommand>(ProcessGodModeCommand);
        registry.Register<AdminVisionInputCommand>(ProcessAdminVisionCommand);
        registry.Register<RangedReleaseCommand>(ProcessRangedReleaseCommand);
        // These lambdas capture the context and systems, so the handlers always act on the current
        // simulation.
        registry.Register<ConversationDeliveryInputCommand>(delivery => delivery.Apply(_context, _chatSystem));
        registry.Register<ConversationGenerationInputCommand>(generation => generation.Apply(_context));
        registry.Register<ConversationGuardedInputCommand>(ProcessConversationGuardedCommand);
        registry.Register<AgentCooperationInputCommand>(cooperation => cooperation.Apply(_context));
        registry.Register<ChatMessageInputCommand>(ProcessChatMessageCommand);
        registry.Register<CompanionSpawnInputCommand>(ProcessCompanionSpawnCommand);
        registry.Register<CompanionDespawnInputCommand>(ProcessCompanionDespawnCommand);
        registry.Register<CompanionControlInputCommand>(ProcessCompanionControlCommand);
        registry.Register<PlayerSquadInputCommand>(ProcessPlayerSquad);
        registry.Register<CommanderDecisionInputCommand>(command => command.Apply(_context, _chatSystem));
        registry.Register<CommanderConfigurationInputCommand>(command => command.Apply(_context));
        registry.Register<CommanderIdentityInputCommand>(command => command.Apply(_context));
        registry.Register<AdminAgentTravelInputCommand>(command => command.Apply(_context, _teleportSystem, _chatSystem));
        registry.Register<GuideProgressInputCommand>(ProcessGuideProgressCommand);
        registry.Register<SquadOrderInputCommand>(ProcessSquadOrderCommand);
        registry.Register<SelectedUnitOrderInputCommand>(ProcessSelectedUnitOrder);
        registry.Register<AgentChatInputCommand>(ProcessAgentChatCommand);
        registry.Register<SetDiplomacyInputCommand>(ProcessSetDiplomacyCommand);
        registry.Register<SelectTargetInputCommand>(ProcessSelectTargetCommand);
        registry.Register<AgentControlCommand>(ProcessAgentControlCommand);
        registry.Register<SetSquadDoctrineCommand>(ProcessSetSquadDoctrineCommand);
        registry.Register<BotSpawnInputCommand>(ProcessBotSpawnCommand);
        registry.Register<BotDespawnInputCommand>(ProcessBotDespawnCommand);
        registry.Register<FleetBotSpawnInputCommand>(ProcessFleetBotSpawnCommand);
        registry.Register<FleetBotChatInputCommand>(ProcessFleetBotChatCommand);
        // Handler objects are created once here and reused for every command of their type.
        registry.Register<TeleportCommand>(new TeleportCommandHandler(_teleportSystem));
        registry.Register<SpawnCreatureCommand>(new SpawnCreatureCommandHandler());
        registry.Register<SetAgentMoraleCommand>(new SetAgentMoraleCommandHandler());
        registry.Register<HostAttackTimingCommand>(new HostAttackTimingCommandHandler());
        registry.Register<HostRepositionPlayerCommand>(new HostRepositionPlayerCommandHandler());
        if (_ensureHostPlayer is not null) registry.Register<HostSeatPlayerCommand>(new HostSeatPlayerCommandHandler(_ensureHostPlayer));
        if (_damageSystem is not null) registry.Register<HostDamageCommand>(new HostDamageCommandHandler(_damageSystem));
        if (_statusEffectSystem is not null) registry.Register<HostStatusCommand>(new HostStatusCommandHandler(_statusEffectSystem));
        registry.Register<SetDiplomacyRelationCommand>(new SetDiplomacyRelationCommandHandler());
        registry.Register<RecordClanMembershipCommand>(new RecordClanMembershipCommandHandler());
        registry.Register<WorldLabStrategyInputCommand>(new WorldLabStrategyInputCommandHandler());
        registry.Register<BindSettlerIdentityCommand>(new BindSettlerIdentityCommandHandler());
        registry.Register<UnbindSettlerIdentityCommand>(new UnbindSettlerIdentityCommandHandler());
        registry.Register<WorldPropertyRestoreCommand>(new WorldPropertyRestoreCommandHandler());
        registry.Register<DepartureTruceRestoreCommand>(new DepartureTruceRestoreCommandHandler());
        registry.Register<SettlementRestoreCommand>(new SettlementRestoreCommandHandler());
        registry.Register<ImportPortableCombatProfileCommand>(new ImportPortableCombatProfileCommandHandler());
        registry.Register<ReservePortableCombatActorCommand>(new ReservePortableCombatActorCommandHandler());
        if (_companionSpawnSystem is not null) registry.Register<PersistentCompanionSpawnInputCommand>(new PersistentCompanionSpawnInputCommandHandler(_companionSpawnSystem));
        registry.Register<StartWaveCommand>(new StartWaveCommandHandler(_waveSystem));
        registry.Register<WaveParticipationInputCommand>(new WaveParticipationInputCommandHandler(_waveSystem));
        registry.Register<ResetArenaWaveCommand>(new ResetArenaWaveCommandHandler(_waveSystem));
        registry.Register<AssignSkillSlotInputCommand>(new AssignSkillSlotInputCommandHandler(_skillSystem));
        registry.Register<AssignPassiveSkillSlotInputCommand>(new AssignPassiveSkillSlotInputCommandHandler(_skillSystem));
        registry.Register<UpgradeSkillInputCommand>(new UpgradeSkillInputCommandHandler(_skillSystem));
        registry.Register<InventorySwapSlotsInputCommand>(new InventorySwapSlotsInputCommandHandler(_inventorySystem, _tradeSystem));
        registry.Register<InventorySplitStackInputCommand>(new InventorySplitStackInputCommandHandler(_inventorySystem, _tradeSystem));
        registry.Register<InventoryDropItemInputCommand>(new InventoryDropItemInputCommandHandler(_inventorySystem, _tradeSystem));
        registry.Register<EquipItemInputCommand>(new EquipItemInputCommandHandler(_equipmentSystem, _tradeSystem));
        registry.Register<UnequipItemInputCommand>(new UnequipItemInputCommandHandler(_equipmentSystem));
        registry.Register<GrantAdminBoundSetInputCommand>(new GrantAdminBoundSetInputCommandHandler(_inventorySystem, _equipmentSystem, _statsSystem, _context.ItemTemplates));
        // Weapon switching reuses this class's skill-cast path.
        registry.Register<SwitchWeaponInputCommand>(new SwitchWeaponInputCommandHandler(ProcessCastSkillCommand));
        registry.Register<UseInventoryItemInputCommand>(new UseInventoryItemInputCommandHandler(_inventorySystem, _damageSystem, _statsSystem, _tradeSystem));
        registry.Register<NpcInteractInputCommand>(new NpcInteractInputCommandHandler(_npcSystem));
        registry.Register<DialogChoiceInputCommand>(new DialogChoiceInputCommandHandler(_decisionPointSystem));
        registry.Register<EdgeWalkCrossInputCommand>(new EdgeWalkCrossInputCommandHandler(_teleportSystem));
        registry.Register<TravelInputCommand>(new TravelInputCommandHandler(_teleportSystem, _groupTravelSystem));
        registry.Register<WorldPickupClaimInputCommand>(new WorldPickupClaimInputCommandHandler(_inventorySystem));
        registry.Register<GoldClaimInputCommand>(new GoldClaimInputCommandHandler(_walletService));
        registry.Register<LootTakeItemInputCommand>(new LootTakeItemInputCommandHandler(_inventorySystem));
        registry.Register<LootTakeAllInputCommand>(new LootTakeAllInputCommandHandler(_inventorySystem));
        registry.Register<ShopBuyInputCommand>(new ShopBuyInputCommandHandler(_shopSystem));
        registry.Register<ShopSellInputCommand>(new ShopSellInputCommandHandler(_shopSystem));
        registry.Register<QuestAcceptInputCommand>(new QuestAcceptInputCommandHandler(_questSystem, _waveSystem));
        registry.Register<QuestClaimInputCommand>(new QuestClaimInputCommandHandler(_questSystem));
        registry.Register<CraftRecipeInputCommand>(new CraftRecipeInputCommandHandler(_craftingSystem));
        registry.Register<SelectClassInputCommand>(new SelectClassInputCommandHandler(_progressionSystem));
        registry.Register<SetAppearanceInputCommand>(new SetAppearanceInputCommandHandler());
        registry.Register<PartyInviteInputCommand>(new PartyInviteInputCommandHandler(_chatSystem));
        registry.Register<PartyAcceptInputCommand>(new PartyAcceptInputCommandHandler(_chatSystem));
        registry.Register<PartyDeclineInputCommand>(new PartyDeclineInputCommandHandler());
        registry.Register<PartyLeaveInputCommand>(new PartyLeaveInputCommandHandler(_chatSystem));
        registry.Register<PartyKickInputCommand>(new PartyKickInputCommandHandler(_chatSystem));
        registry.Register<SetWeatherInputCommand>(new SetWeatherInputCommandHandler(_chatSystem));
        registry.Register<SettlementFoundInputCommand>(new SettlementFoundInputCommandHandler(_walletService, _chatSystem));
        registry.Register<SettlementSetRoleInputCommand>(new SettlementSetRoleInputCommandHandler());
        registry.Register<SettlementMembershipInputCommand>(new SettlementMembershipInputCommandHandler());
        registry.Register<SettlementGateSetOpenInputCommand>(new SettlementGateSetOpenInputCommandHandler());
        // The damage system is passed as a lambda that reads the field when called, not when the
        // handler is built.
        registry.Register<SettlementRepairInputCommand>(new SettlementRepairInputCommandHandler(_inventorySystem, () => _damageSystem));
        registry.Register<SettlementDepositInputCommand>(new SettlementDepositInputCommandHandler(_walletService));
        registry.Register<SettlementLeaveInputCommand>(new SettlementLeaveInputCommandHandler());
        registry.Register<SettlementDisbandInputCommand>(new SettlementDisbandInputCommandHandler(_walletService, _chatSystem));
        registry.Register<SettlementPardonInputCommand>(new SettlementPardonInputCommandHandler());
        registry.Register<TradeProposeInputCommand>(new TradeProposeInputCommandHandler(_tradeSystem));
        registry.Register<TradeRespondInputCommand>(new TradeRespondInputCommandHandler(_tradeSystem));
        registry.Register<TradeUpdateOfferInputCommand>(new TradeUpdateOfferInputCommandHandler(_tradeSystem));
        registry.Register<TradeConfirmInputCommand>(new TradeConfirmInputCommandHandler(_tradeSystem));
        registry.Register<TradeCancelInputCommand>(new TradeCancelInputCommandHandler(_tradeSystem));
        registry.Register<MarketCreateListingInputCommand>(new MarketCreateListingInputCommandHandler(_marketSystem));
        registry.Register<MarketBuyListingInputCommand>(new MarketBuyListingInputCommandHandler(_marketSystem));
        registry.Register<MarketCancelListingInputCommand>(new MarketCancelListingInputCommandHandler(_marketSystem));
        registry.Register<MarketRestoreCommand>(new MarketRestoreCommandHandler(_marketSystem));
        registry.Register<MarketDeliveryGrantInputCommand>(new MarketDeliveryGrantInputCommandHandler(_marketSystem));
        return registry;
    }

    /// <summary>
    /// Untargeted feedback without throttling. It needs a wave system to carry the message, a
    /// positive player id and non-blank text, and shows for 2.6 seconds.
    /// </summary>
    private void NotifyPlayer(int playerId, string message, GameMessageType messageType)
    {
        if (_waveSystem is null || playerId <= 0 || string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        _waveSystem.SendGameMessage(new GameMessageEvent(
            messageType,
            message,
            DurationSeconds: 2.6f,
            Tick: _context.CurrentTick,
            TargetPlayerId: playerId));
    }

    /// <summary>
    /// Records the rejection for build batches and WorldLab before any early return, so batch
    /// results stay correct without a wave system and when a shown message is throttled.
    /// </summary>
    private void NotifyCommandRejected(
        int playerId,
        CommandRejectionReason reason,
        string message,
        GameMessageType messageType = GameMessageType.Fail)
    {
        _batchRejection = message;
        _context.WorldLab?.RecordCommandFailure(playerId, message);
        if (_waveSystem is null || playerId <= 0 || string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        int tick = _context.CurrentTick;
        var key = (playerId, reason);
        // Throttle keyed by player and reason. A different reason for the same player is shown
        // immediately.
        if (_lastRejectionMessageTick.TryGetValue(key, out int lastTick)
            && tick - lastTick < RejectionMessageCooldownTicks)
        {
            return;
        }

        _lastRejectionMessageTick[key] = tick;

        _waveSystem.SendGameMessage(new GameMessageEvent(
            messageType,
            message,
            DurationSeconds: 2.6f,
            Tick: tick,
            TargetPlayerId: playerId));
    }

    /// <summary>
    /// Rechecks each player's NPC interaction every tick and clears shop and crafting contexts that
    /// no longer hold. It does nothing when there is no NPC system.
    /// </summary>
    private void ValidateInteractionContexts()
    {
        if (_npcSystem is null)
        {
            return;
        }

        _context.ReadPlayers(_playerReadBuffer);
        List<PlayerState> players = _playerReadBuffer;
        for (int playerIndex = 0; playerIndex < players.Count; playerIndex++)
        {
            PlayerState player = players[playerIndex];
            // Dead or despawned players lose any open NPC, shop or crafting context. The clear
            // runs only when one is actually set.
            if (!player.IsSpawned || !player.IsAlive)
            {
                if (player.ActiveNpcId != 0 ||
                    player.ActiveShopId != 0 ||
                    player.ActiveCraftingStationId != 0)
                {
                    player.ClearInteractionContext();
                }

                continue;
            }

            // Without an active NPC the other context ids are left as they are.
            if (player.ActiveNpcId <= 0)
            {
                continue;
            }

            // A failed TryInteract, for example because the NPC is out of range or gone, clears
            // the whole interaction context.
            if (!_npcSystem.TryInteract(
                    player.PlayerId,
                    player.ActiveNpcId,
                    _context.CurrentTick,
                    out NpcInteractionEvent interaction,
                    out _))
            {
                player.ClearInteractionContext();
                continue;
            }

            player.ActiveNpcId = interaction.NpcId;
            // Negative shop or crafting station ids from the interaction are stored as 0, meaning
            // none.
            player.ActiveShopId = Math.Max(0, interaction.ShopId);
            player.ActiveCraftingStationId = Math.Max(0, interaction.CraftingStationId);
        }
    }

    private void ProcessSetDiplomacyCommand(SetDiplomacyInputCommand cmd)
    {
        PlayerState? player = _context.GetPlayerIfExists(cmd.PlayerId);
        if (player is null || !player.IsSpawned)
        {
            return;
        }

        // Undefined team or stance values are ignored silently, leaving both unchanged.
        bool teamValid = Enum.IsDefined(cmd.Team);
        bool stanceValid = Enum.IsDefined(cmd.Stance);
        if (!teamValid || !stanceValid)
        {
            return;
        }

        player.Team = cmd.Team;
        player.Stance = cmd.Stance;

        // The new team may make the current target allied, so the selection is checked again and
        // dropped if it is no longer valid.
        if (player.SelectedTargetId > 0 &&
            !IsValidDiplomacyTarget(player, player.SelectedTargetId))
        {
            player.SelectedTargetId = 0;
        }
    }

    private void ProcessSelectTargetCommand(SelectTargetInputCommand cmd)
    {
        PlayerState? player = _context.GetPlayerIfExists(cmd.PlayerId);
        if (player is null || !player.IsSpawned)
        {
            return;
        }

        // Requests for an invalid target clear the selection rather than keeping the old one.
        int requestedTargetId = cmd.TargetId;

        // Clearing selection is always allowed.
        if (requestedTargetId <= 0)
        {
            player.SelectedTargetId = 0;
            return;
        }

        if (IsValidDiplomacyTarget(player, requestedTargetId))
        {
            player.SelectedTargetId = requestedTargetId;
        }
        else
        {
            player.SelectedTargetId = 0;
        }
    }

    /// <summary>
    /// True for a live same-arena bird within range, or a spawned, alive, same-arena player or agent
    /// which the requester may select under the diplomacy rules.
    /// </summary>
    private bool IsValidDiplomacyTarget(PlayerState player, int targetId)
    {
        // Lookup order is bird, then player, then agent. A live bird with the id decides the
        // result alone, within 45 units on the ground plane. A dead bird falls through to the
        // player and agent lookups.
        if (targetId <= 0 || targetId == player.PlayerId)
            return false;

        BirdState? bird = _context.Birds?.Find(targetId);
        if (bird is not null && bird.IsAlive)
            return bird.ArenaIndex == player.ArenaIndex &&
                   Vector2.DistanceSquared(new Vector2(player.X, player.Y), new Vector2(bird.Position.X, bird.Position.Z)) <= 45f * 45f;

        var targetPlayer = _context.GetPlayerIfExists(targetId);
        if (targetPlayer is not null)
        {
            // Players are refused when they are friends under HardFriendRules or when the
            // diplomacy relation between the two teams is Allied, as well as when despawned, dead
            // or in another arena.
            return targetPlayer.IsSpawned &&
                   targetPlayer.IsAlive &&
                   targetPlayer.ArenaIndex == player.ArenaIndex &&
                   !HardFriendRules.ArePlayers(_context, player.PlayerId, targetPlayer.PlayerId) &&
                   _context.Diplomacy.Relate(player.Team, targetPlayer.Team) != DiplomacyRelation.Allied;
        }

        var targetAgent = _context.GetAgentIfExists(targetId);
        return targetAgent is not null &&
               targetAgent.IsAlive &&
               targetAgent.ArenaIndex == player.ArenaIndex &&
               DiplomacyResolver.IsSelectableAgentTarget(_context, player, targetAgent);
    }

    /// <summary>
    /// Returns true when the command has been consumed: latched for later, or dropped because the
    /// actor cannot act. Returns false when locomotion does not block attacks, and clears any
    /// latched action in that case so the caller handles the command immediately.
    /// </summary>
    private bool DeferForLocomotion(PlayerState player, ICommand command)
    {
        if (!ActorLocomotionPolicy.BlocksAttack(player))
        {
            player.PendingLocomotionAction = null;
            return false;
        }
        // Stop the actor and latch the command until locomotion no longer blocks attacks.
        ActorLocomotionPolicy.BrakeForAttack(player);
        // When attacks or movement are blocked, or the player is dead or despawned, the command is
        // dropped instead of latched, yet still reported as consumed.
        if (player.StatusEffects.IsAttackBlocked() || player.StatusEffects.IsMovementBlocked()
            || !player.IsAlive || !player.IsSpawned)
        {
            player.PendingLocomotionAction = null;
            return true;
        }
        // The deadline is set only when nothing is latched, so swapping latched commands does not
        // extend it. With a 25-tick lifetime latched at tick 100, the action expires after tick
        // 125 even if it is replaced at tick 120.
        if (player.PendingLocomotionAction is null)
        {
            player.PendingLocomotionActionUntilTick = _context.CurrentTick + _locomotionIntentLifetimeTicks;
        }
        // A pending skill cast is only replaced by another skill cast.
        if (player.PendingLocomotionAction is not CastSkillInputCommand || command is CastSkillInputCommand)
        {
            player.PendingLocomotionAction = command;
        }
        return true;
    }

    /// <summary>
    /// Applies a latched locomotion intent once locomotion no longer blocks attacks.
    /// Expired intents are discarded instead of resurfacing during a later unrelated stop.
    /// </summary>
    private void ProcessPendingLocomotionActions()
    {
        _context.ReadPlayers(_playerReadBuffer);
        foreach (PlayerState player in _playerReadBuffer)
        {
            // Only melee attacks and skill casts are ever latched, because DeferForLocomotion is
            // called only from their two handlers.
            ICommand? pending = player.PendingLocomotionAction;
            if (pending is null)
            {
                continue;
            }
            // Expired or no-longer-possible intents are dropped. A dropped skill cast also emits a
            // cast-cancelled event so the client can reset.
            if (!player.IsAlive || !player.IsSpawned || player.StatusEffects.IsAttackBlocked()
                || player.StatusEffects.IsMovementBlocked()
                || _context.CurrentTick > player.PendingLocomotionActionUntilTick)
            {
                player.PendingLocomotionAction = null;
                if (pending is CastSkillInputCommand) _skillSystem?.EmitCastCancelled(player.PlayerId);
                continue;
            }
            // Still blocked: the intent stays latched until it can run or its deadline passes.
            if (ActorLocomotionPolicy.BlocksAttack(player))
            {
                continue;
            }
            // Cleared before replay. The handler's own DeferForLocomotion call now sees no
            // blocking and lets the command through.
            player.PendingLocomotionAction = null;
            switch (pending)
            {
                case MeleeAttackCommand attack:
                    ProcessMeleeAttackCommand(attack);
                    break;
                case CastSkillInputCommand skill:
                    ProcessCastSkillCommand(skill);
                    break;
            }
        }
    }

    /// <summary>
    /// Applies a player's squad instruction to a set of owned units after strict checks. Every
    /// refusal produces a receipt carrying the reason and a unit count of 0. The revision must be
    /// newer than both the registry's and each unit's last order. The registry is maintained before
    /// and after the change, and the final receipt reports the number of units affected.
    /// </summary>
    private void ProcessPlayerSquad(PlayerSquadInputCommand command)
    {
        PlayerState? player = _context.GetPlayerIfExists(command.PlayerId);
        if (player is null) return;
        var registry = player.PlayerSquads;
        var c = command.Payload;
        void Reject(SquadCommandResult reason) => registry.Receipt(c.Revision, reason, 0);
        try { c.Validate(); } catch (ArgumentException) { Reject(SquadCommandResult.InvalidSelection); return; }
        if (c.PlayerId != command.PlayerId || !player.IsAlive || !player.IsSpawned) { Reject(SquadCommandResult.Unavailable); return; }
        if (c.Revision <= registry.Revision) { Reject(SquadCommandResult.Stale); return; }
        registry.Maintain(_context, player, _context.GetAllAgents());
        var units = new List<AIAgentState>(c.UnitIds.Length);
        foreach (int id in c.UnitIds)
        {
            AIAgentState? unit = _context.GetAgentIfExists(id);
            // Every listed unit must be alive, spawned, owned by the player, in the same arena and
            // battle, and a summoned, companion or battle unit. One failure refuses the whole
            // command.
            if (unit is not { IsAlive: true, IsSpawned: true } || unit.OwnerPlayerId != player.PlayerId ||
                unit.ArenaIndex != player.ArenaIndex || unit.BattleId != c.BattleId ||
                (!unit.IsSummonedUnit && !unit.IsCompanion && !unit.IsBattleUnit)) { Reject(SquadCommandResult.Ownership); return; }
            // A live control lease held by any owner other than this player's lease string marks
            // the unit as possessed.
            if (unit.ControlOverride is { } lease && lease.ExpiresAtTick > _context.CurrentTick &&
                lease.OwnerSessionId != PlayerLeaseOwner(player.PlayerId)) { Reject(SquadCommandResult.Possessed); return; }
            if (c.Revision <= unit.TacticalOrderRevision) { Reject(SquadCommandResult.Stale); return; }
            units.Add(unit);
        }
        // Commander actions are handled entirely by the registry. The unit checks above still
        // apply first.
        if (PlayerSquadRegistry.IsCommanderAction(c.Action))
        {
            SquadCommandResult result = registry.ControlCommander(_context, player, c);
            registry.Receipt(c.Revision, result, result == SquadCommandResult.Accepted ? units.Count : 0);
            return;
        }
        // Parameters are checked against the action's expected range. Extend accepts 0 (stance) or
        // 1 (regroup). CancelTemporary accepts 0 (stance), 1 (regroup) or 2 (both).
        bool validAction = c.Action switch
        {
            PlayerSquadAction.Stance or PlayerSquadAction.TemporaryStance => Enum.IsDefined(typeof(SquadStance), (SquadStance)c.Param),
            PlayerSquadAction.Position => Enum.IsDefined(typeof(SquadPositionMode), (SquadPositionMode)c.Param),
            PlayerSquadAction.Tactical => Enum.IsDefined(typeof(TacticalOrderKind), (TacticalOrderKind)c.Param),
            PlayerSquadAction.Extend => c.Param <= 1,
            PlayerSquadAction.CancelTemporary => c.Param <= 2,
            _ => true
        };
        if (!validAction) { Reject(SquadCommandResult.InvalidSelection); return; }
        // Protect and Focus need a live target in the player's arena. The != focus test requires
        // every unit to be able to damage a focus target and no unit to be able to damage a
        // protect target.
        bool selfProtect = c.Action == PlayerSquadAction.Position && c.Param == (byte)SquadPositionMode.ProtectAlly ||
                           c.Action == PlayerSquadAction.Tactical && c.Param == (byte)TacticalOrderKind.Protect;
        bool focus = c.Action == PlayerSquadAction.Tactical && c.Param == (byte)TacticalOrderKind.Focus;
        if (selfProtect || focus)
        {
            if (c.TargetId == 0 || !_context.TryGetLiveEntityPosition(c.TargetId, out Vector3 anchor, player.ArenaIndex) ||
                units.Any(a => DiplomacyResolver.CanAgentDamageEntity(_context, a, c.TargetId) != focus))
            { Reject(SquadCommandResult.Target); return; }
            var targetUnit = _context.GetAgentIfExists(c.TargetId);
            // A target agent must belong to the same battle, lie within 116 units of the player,
            // and have a visible footprint from the player's position when an arena layout exists.
            if (targetUnit is not null && targetUnit.BattleId != c.BattleId ||
                Vector2.DistanceSquared(new Vector2(player.X, player.Y), new Vector2(anchor.X, anchor.Z)) > 116f * 116f ||
                _context.ArenaLayout is { } layout && !VisibilityOcclusionPolicy.IsFootprintVisible(layout, _context.MultiArena, player.X, player.Y, anchor.X, anchor.Z, 0.55f))
            { Reject(SquadCommandResult.Target); return; }
        }
        bool persistentTactical = c.Action == PlayerSquadAction.Tactical &&
            (TacticalOrderKind)c.Param is TacticalOrderKind.Move or TacticalOrderKind.AttackMove;
        // Hold positions and Move or AttackMove orders need a walkable destination inside the
        // player's arena.
        if (c.Action == PlayerSquadAction.Position && c.Param == (byte)SquadPositionMode.Hold || persistentTactical)
        {
            var grid = _context.MultiArena is null ? _context.NavigationGrid : _context.GetGridForArena(player.ArenaIndex);
            if (_context.MultiArena is { } multiArena && multiArena.GetArenaIndex(c.X, c.Z) != player.ArenaIndex ||
                grid is not null && !grid.IsWalkable(c.X, c.Z)) { Reject(SquadCommandResult.Destination); return; }
        }
        // A temporary stance is a tactical state rather than a durable formation change, so short
        // combat pauses cannot erase the player's real standing instruction.
        int expiry = c.Action is PlayerSquadAction.TemporaryStance or PlayerSquadAction.Regroup or PlayerSquadAction.Extend
            ? _context.CurrentTick + Math.Clamp(c.DurationTicks, 250, 6000)
            : c.Action == PlayerSquadAction.CancelTemporary ? _context.CurrentTick
            : persistentTactical ? -1 : 0;
        registry.NotePlayerOrder(units, expiry);
        // Register and ReleaseGroup act on the whole unit set through the registry. Every other
        // action is applied unit by unit below.
        if (c.Action == PlayerSquadAction.Register) registry.Register(c.GroupId, units, c.Param == 1);
        else if (c.Action == PlayerSquadAction.ReleaseGroup) registry.Release(units);
        else foreach (AIAgentState unit in units)
        {
            // The clamped duration and the tick are read per unit, so every unit in one command
            // gets the same values.
            int duration = Math.Clamp(c.DurationTicks, 250, 6000), now = _context.CurrentTick;
            switch (c.Action)
            {
                case PlayerSquadAction.Stance: unit.SquadStance = (SquadStance)c.Param; break;
                case PlayerSquadAction.Position:
                    // A position change ends any regroup and drops the tactical order and lease.
                    // FollowOwner records the unit's own position as home, while other modes use
                    // the commanded point.
                    CancelRegroup(unit);
                    unit.TacticalOrder = null;
                    unit.ControlOverride = null;
                    unit.SquadPositionMode = (SquadPositionMode)c.Param;
                    unit.SquadProtectTargetId = selfProtect ? c.TargetId : 0;
                    unit.SquadHomeX = unit.SquadPositionMode == SquadPositionMode.FollowOwner ? unit.X : c.X;
                    unit.SquadHomeZ = unit.SquadPositionMode == SquadPositionMode.FollowOwner ? unit.Z : c.Z;
                    break;
                case PlayerSquadAction.TemporaryStance:
                    unit.TempSquadStance = (SquadStance)c.Param;
                    unit.TempSquadStanceExpiryTick = now + duration;
                    break;
                case PlayerSquadAction.Regroup:
                    // The order to restore is saved only when no regroup is running. A repeated
                    // regroup therefore keeps the original order rather than saving the regroup
                    // move itself.
                    if (unit.SquadRegroupExpiryTick <= now) unit.SuspendedSquadOrder = unit.TacticalOrder;
                    unit.SquadRegroupExpiryTick = now + duration;
                    unit.TacticalOrder = new TacticalOrderState(new TacticalOrder(unit.BattleId, c.Revision, TacticalOrderKind.Move, player.X, player.Y, 0), player.PlayerId, new Vector2(player.X, player.Y));
                    break;
                case PlayerSquadAction.Extend:
                    // Extension is capped at 6000 ticks from now and applies only to a timer still
                    // running. With now 1000, expiry 5000 and duration 3000, the expiry becomes
                    // min(7000, 8000) = 7000.
                    if (c.Param == 0 && unit.TempSquadStanceExpiryTick > now) unit.TempSquadStanceExpiryTick = (int)Math.Min(now + 6000L, unit.TempSquadStanceExpiryTick + (long)duration);
                    if (c.Param == 1 && unit.SquadRegroupExpiryTick > now) unit.SquadRegroupExpiryTick = (int)Math.Min(now + 6000L, unit.SquadRegroupExpiryTick + (long)duration);
                    break;
                case PlayerSquadAction.CancelTemporary:
                    if (c.Param is 0 or 2) unit.TempSquadStanceExpiryTick = 0;
                    if (c.Param is 1 or 2) CancelRegroup(unit);
                    break;
                case PlayerSquadAction.Tactical:
                    CancelRegroup(unit);
                    // Route through the player's validated per-unit order path, not a second host path.
                    ProcessSelectedUnitOrder(new SelectedUnitOrderInputCommand(
                        command.Tick,
                        player.PlayerId,
                        new TacticalOrder(unit.BattleId, c.Revision, (TacticalOrderKind)c.Param, c.X, c.Z, c.TargetId),
                        new[] { unit.EntityId }, command.CommandId));
                    break;
            }
            // The unit's revision is raised for every action. The tactical path already passed
            // ProcessSelectedUnitOrder's newer-revision check, because the value was checked
            // against c.Revision above.
            unit.TacticalOrderRevision = c.Revision;
        }
        // Standing instructions are remembered only for stance and position changes, not for
        // group, regroup or tactical actions.
        if (c.Action is PlayerSquadAction.Stance or PlayerSquadAction.Position or PlayerSquadAction.TemporaryStance
            or PlayerSquadAction.Extend or PlayerSquadAction.CancelTemporary) registry.RememberStanding(units);
        registry.Maintain(_context, player, _context.GetAllAgents());
        registry.Receipt(c.Revision, SquadCommandResult.Accepted, units.Count);
    }

    /// <summary>
    /// Puts back the order saved when a regroup began. It restores whenever an expiry was ever set,
    /// even one that has run out, then clears both regroup fields.
    /// </summary>
    private static void CancelRegroup(AIAgentState unit)
    {
        if (unit.SquadRegroupExpiryTick > 0) unit.TacticalOrder = unit.SuspendedSquadOrder;
        unit.SuspendedSquadOrder = null;
        unit.SquadRegroupExpiryTick = 0;
    }

    /// <summary>
    /// All-or-nothing: every unit is validated before any is changed, and any failure returns
    /// silently with no receipt. At most 50 unique positive ids are accepted; duplicates are found
    /// with a pairwise scan.
    /// </summary>
    private void ProcessSelectedUnitOrder(SelectedUnitOrderInputCommand command)
    {
        TacticalOrder order = command.Order;
        if (!order.IsValid || command.UnitIds is not { Length: > 0 and <= 50 } ||
            _context.GetPlayerIfExists(command.PlayerId) is not { IsAlive: true, IsSpawned: true } player) return;
        for (int i = 0; i < command.UnitIds.Length; i++)
        {
            int id = command.UnitIds[i];
            if (id <= 0) return;
            for (int j = 0; j < i; j++) if (command.UnitIds[j] == id) return;
            AIAgentState? unit = _context.GetAgentIfExists(id);
            if (unit?.IsAlive != true || !unit.IsSpawned || unit.OwnerPlayerId != command.PlayerId ||
                !unit.IsSummonedUnit && !unit.IsCompanion && !unit.IsBattleUnit ||
                unit.ArenaIndex != player.ArenaIndex || unit.BattleId != command.Order.BattleId ||
                command.Order.Revision <= unit.TacticalOrderRevision) return;
            if (unit.ControlOverride is { } lease && lease.ExpiresAtTick > _context.CurrentTick &&
                lease.OwnerSessionId != PlayerLeaseOwner(player.PlayerId)) return;
        }
        // Move and AttackMove are noted as persistent (-1); other orders get 0, matching the squad
        // path's expiry codes.
        player.PlayerSquads.NotePlayerOrder(command.UnitIds.Select(id => _context.GetAgentIfExists(id)),
            order.Kind is TacticalOrderKind.Move or TacticalOrderKind.AttackMove ? -1 : 0);
        foreach (int id in command.UnitIds)
        {
            AIAgentState? unit = _context.GetAgentIfExists(id);
            // Hold and Stop anchor each unit where it currently stands. Other orders use the
            // commanded destination.
            Vector2 destination = order.Kind is TacticalOrderKind.Hold or TacticalOrderKind.Stop
                ? new Vector2(unit!.X, unit.Z) : order.Destination;
            unit!.TacticalOrder = new TacticalOrderState(order, command.PlayerId, destination);
            unit.SuspendedSquadOrder = null;
            unit.SquadRegroupExpiryTick = 0;
            unit.TacticalOrderRevision = order.Revision;
            // The cached firing spot, any control lease and the current velocity are reset, so the
            // new order is acted on from scratch.
            unit.FiringSpotValid = false;
            unit.FiringSpotRecheckTick = -1;
            unit.ControlOverride = null;
            unit.VelocityX = unit.VelocityZ = 0f;
            // A manual order supersedes pre-existing automation without waiting for lease expiry.
            AIStateComponent manualState = unit.State;
            manualState.TargetEntityId = 0;
            unit.State = manualState;
        }
    }

    private void ProcessAdminVisionCommand(AdminVisionInputCommand command)
    {
        PlayerState? player = _context.GetPlayerIfExists(command.PlayerId);
        if (player is null)
        {
            return;
        }

        // Players with StaffRole below 1 always end up with admin vision off, whatever they asked
        // for.
        if (player.StaffRole < 1)
        {
            player.AdminVisionActive = false;
            return;
        }

        player.AdminVisionActive = command.Active;
    }

    private void ProcessGodModeCommand(GodModeInputCommand command)
    {
        PlayerState? player = _context.GetPlayerIfExists(command.PlayerId);
        if (player is null)
        {
            return;
        }

        // Asking for god mode while dead only records the intent, and god mode itself stays off.
        if (command.Active && (!player.IsAlive || player.Vitals.IsDead))
        {
            player.GodModeIntent = true;
            player.GodModeActive = false;
            return;
        }

        bool wasActive = player.GodModeActive;
        player.GodModeActive = command.Active;
        player.GodModeIntent = command.Active;
        // Stats are recalculated on every accepted toggle, including when the state does not
        // change.
        _statsSystem?.RecalculatePlayerStats(player, _context.CurrentTick);
        if (wasActive != player.GodModeActive && _waveSystem is not null)
        {
            // The ON/OFF announcement is sent only on an actual change and carries no target
            // player.
            string name = string.IsNullOrEmpty(player.DisplayName) ? $"Player {player.PlayerId}" : player.DisplayName;
            _waveSystem.SendGameMessage(GameMessageEvent.Info(
                "[GOD] " + name + (player.GodModeActive ? ": god mode ON" : ": god mode OFF"),
                3f,
                _context.CurrentTick));
        }

        // Leaving god mode clears locked passive assignments and skips the refill.
        if (!player.GodModeActive)
        {
            _skillSystem?.ClearLockedPassiveAssignments(player);
            return;
        }

        // Refill and cooldown compression run on each accepted activation, including repeats while
        // already active.
        RefillGodModePlayer(player);
        CompressGodModeSkillCooldowns(player, _context.CurrentTick);
    }

    private static void RefillGodModePlayer(PlayerState player)
    {
        // Health, mana and energy are set to their maximums and the run-exhaustion lockout is
        // lifted.
        player.Vitals = new VitalsComponent(player.Vitals.MaxHealth, player.Vitals.MaxHealth);
        ResourcePoolComponent resources = player.Resources;
        resources.Mana = resources.MaxMana;
        resources.Energy = resources.MaxEnergy;
        player.Resources = resources;
        player.RunExhaustedLockout = false;
    }

    private static void CompressGodModeSkillCooldowns(PlayerState player, int currentTick)
    {
        // Iterates a snapshot of the keys, so the loop stays valid if SetState writes back into
        // SkillStates.
        foreach (int skillId in player.SkillLoadout.SkillStates.Keys.ToArray())
        {
            var state = player.SkillLoadout.SkillStates[skillId];
            int remaining = state.CooldownUntilTick - currentTick;
            if (remaining <= 0)
            {
                continue;
            }

            // Remaining cooldown is quartered, rounded up, with at least one tick. For example, 10
            // remaining ticks become 3.
            state.CooldownUntilTick = currentTick + Math.Max(1, (int)MathF.Ceiling(remaining / 4f));
            player.SkillLoadout.SetState(skillId, state);
        }
    }

    private void ProcessAgentControlCommand(AgentControlCommand command)
    {
        TryApplyAgentControl(command);
    }

    /// <summary>
    /// A unit with a tactical order refuses control leases. A live, non-empty lease from a
    /// different session also blocks the change. A request with mode None clears the lease, and any
    /// other mode replaces it.
    /// </summary>
    private bool TryApplyAgentControl(AgentControlCommand command)
    {
        AIAgentState? agent = _context.GetAgentIfExists(command.AgentEntityId);
        if (agent is null)
        {
            return false;
        }

        if (agent.TacticalOrder is not null)
        {
            return false;
        }

        if (agent.ControlOverride is { } current &&
            current.ExpiresAtTick > _context.CurrentTick &&
            !string.IsNullOrEmpty(current.OwnerSessionId) &&
            current.OwnerSessionId != command.Override.OwnerSessionId)
        {
            return false;
        }

        agent.ControlOverride = command.Override.Mode != AgentControlMode.None ? command.Override : null;
        return true;
    }

    private void ProcessSetSquadDoctrineCommand(SetSquadDoctrineCommand command)
    {
        // Every handler from here to the fleet bot chat is a no-op when its system is missing.
        _aiSystem?.Squads.SetDoctrine(command.ArenaIndex, command.Doctrine);
    }

    private void ProcessCompanionSpawnCommand(CompanionSpawnInputCommand command)
    {
        _companionSpawnSystem?.SpawnFor(_context, command.PlayerId);
    }

    private void ProcessBotSpawnCommand(BotSpawnInputCommand command)
    {
        _companionSpawnSystem?.SpawnBot(_context, command.AdminPlayerId);
    }

    private void ProcessBotDespawnCommand(BotDespawnInputCommand command)
    {
        _companionSpawnSystem?.DespawnBot(_context, command.EntityId);
    }

    private void ProcessFleetBotSpawnCommand(FleetBotSpawnInputCommand command)
    {
        _companionSpawnSystem?.SpawnFleetBot(_context, command.AnchorPlayerId);
    }

    private void ProcessFleetBotChatCommand(FleetBotChatInputCommand command)
    {
        _chatSystem?.TrySendAgentChat(command.BotEntityId, ChatChannel.Arena, command.Message, _context.CurrentTick, out _);
    }

    private void ProcessCompanionDespawnCommand(CompanionDespawnInputCommand command)
    {
        _companionSpawnSystem?.DespawnFor(_context, command.PlayerId);
    }

    private void ProcessCompanionControlCommand(CompanionControlInputCommand command)
    {
        if (_companionSpawnSystem is null)
        {
            return;
        }

        AIAgentState? companion = _companionSpawnSystem.ResolveCompanionForOwner(_context, command.PlayerId);
        if (companion is null || !companion.IsAlive || !companion.IsSpawned)
        {
            return;
        }

        // The lease lasts 1..300 ticks and is owned by the player's lease string, so the player
        // can renew or clear it later.
        int duration = Math.Clamp(command.DurationTicks, 1, 300);
        var controlOverride = new AgentControlOverride(
            PlayerLeaseOwner(command.PlayerId),
            command.Mode,
            command.DestX,
            command.DestZ,
            command.TargetEntityId,
            _context.CurrentTick + duration);
        // The only refusal reported back is a lease held by someone else or a unit under a
        // tactical order. Both give the same informational message.
        if (!TryApplyAgentControl(new AgentControlCommand(command.Tick, companion.EntityId, controlOverride, command.CommandId)))
        {
            NotifyCommandRejected(command.PlayerId, CommandRejectionReason.AgentControlRejected,
                "Companion is controlled by another session.", GameMessageType.Info);
        }
    }

    private void ProcessSquadOrderCommand(SquadOrderInputCommand command)
    {
        // The order is recorded on the player when one exists, and is still applied to matching
        // agents when the player is missing.
        PlayerState? player = _context.GetPlayerIfExists(command.PlayerId);
        if (player is not null)
        {
            RecordSquadOrder(player.SquadOrders, command);
        }

        foreach (AIAgentState agent in _context.GetAllAgents())
        {
            // Unlike the per-unit squad path, battle units are not included here; only summoned
            // units and companions receive the order.
            if (agent.OwnerPlayerId == command.PlayerId &&
                (agent.IsSummonedUnit || agent.IsCompanion) &&
                agent.IsAlive && agent.IsSpawned)
            {
                ApplySquadOrder(agent, command);
            }
        }
    }

    /// <summary>
    /// ComeHere is not recorded, because it only sets a short-lived lease on each agent.
    /// </summary>
    private void RecordSquadOrder(SquadCommandState orders, SquadOrderInputCommand command)
    {
        switch (command.OrderKind)
        {
            case SquadOrderKind.SetStance:
                orders.Stance = ClampSquadStance(command.Param);
                break;
            case SquadOrderKind.SetPosition:
                SquadPositionMode mode = ClampSquadPositionMode(command.Param);
                orders.PositionMode = mode;
                if (mode == SquadPositionMode.Hold)
                {
                    orders.HomeX = command.DestX;
                    orders.HomeZ = command.DestZ;
                }
                break;
            case SquadOrderKind.TempStance:
                orders.TempStance = ClampSquadStance(command.Param);
                orders.TempStanceExpiryTick = _context.CurrentTick + Math.Clamp(command.DurationTicks, 1, 6000);
                break;
            case SquadOrderKind.FreeMode:
                orders.TempStanceExpiryTick = 0;
                orders.PositionMode = SquadPositionMode.Free;
                break;
            case SquadOrderKind.ClearTemporary:
                orders.TempStanceExpiryTick = 0;
                break;
        }
    }

    private void ApplySquadOrder(AIAgentState agent, SquadOrderInputCommand command)
    {
        // Any tactical order is dropped, and the revision is raised unless it is already at
        // int.MaxValue. A tactical order still carrying the previous revision is then refused by
        // ProcessSelectedUnitOrder.
        if (agent.TacticalOrder is not null)
        {
            agent.TacticalOrder = null;
            if (agent.TacticalOrderRevision < int.MaxValue)
            {
                agent.TacticalOrderRevision++;
            }
        }

        switch (command.OrderKind)
        {
            case SquadOrderKind.SetStance:
                agent.SquadStance = ClampSquadStance(command.Param);
                break;
            case SquadOrderKind.SetPosition:
                SquadPositionMode mode = ClampSquadPositionMode(command.Param);
                agent.SquadPositionMode = mode;
                // Hold stores the commanded point as home. FollowOwner stores the agent's current
                // position. Other modes leave home unchanged.
                if (mode == SquadPositionMode.Hold)
                {
                    agent.SquadHomeX = command.DestX;
                    agent.SquadHomeZ = command.DestZ;
                }
                else if (mode == SquadPositionMode.FollowOwner)
                {
                    agent.SquadHomeX = agent.X;
                    agent.SquadHomeZ = agent.Z;
                }

                ClearOwnControlOverride(agent, command.PlayerId);
                break;
            case SquadOrderKind.ComeHere:
                // The tactical order was cleared above, so only a foreign live lease can make this
                // call fail, and that failure is silent.
                TryApplyAgentControl(new AgentControlCommand(
                    command.Tick,
                    agent.EntityId,
                    new AgentControlOverride(
                        PlayerLeaseOwner(command.PlayerId),
                        AgentControlMode.MoveTo,
                        command.DestX,
                        command.DestZ,
                        0,
                        _context.CurrentTick + Math.Clamp(command.DurationTicks, 1, 300)),
                    command.CommandId));
                break;
            case SquadOrderKind.TempStance:
                agent.TempSquadStance = ClampSquadStance(command.Param);
                agent.TempSquadStanceExpiryTick = _context.CurrentTick + Math.Clamp(command.DurationTicks, 1, 6000);
                break;
            case SquadOrderKind.FreeMode:
                agent.TempSquadStanceExpiryTick = 0;
                agent.SquadPositionMode = SquadPositionMode.Free;
                ClearOwnControlOverride(agent, command.PlayerId);
                break;
            case SquadOrderKind.ClearTemporary:
                agent.TempSquadStanceExpiryTick = 0;
                ClearOwnControlOverride(agent, command.PlayerId);
                break;
        }
    }

    /// <summary>
    /// Lease owner strings use this form; ClearOwnControlOverride compares them ordinally.
    /// </summary>
    private static string PlayerLeaseOwner(int playerId) => $"player:{playerId}";

    private void ClearOwnControlOverride(AIAgentState agent, int playerId)
    {
        if (agent.ControlOverride is not { } current)
        {
            return;
        }

        // Expired leases and leases owned by this player are removed. Another session's live lease
        // is kept.
        if (current.ExpiresAtTick <= _context.CurrentTick ||
            string.Equals(current.OwnerSessionId, PlayerLeaseOwner(playerId), StringComparison.Ordinal))
        {
            agent.ControlOverride = null;
        }
    }

    /// <summary>
    /// Raw values 0..2 map straight onto the enum, and anything larger becomes Balanced.
    /// </summary>
    private static SquadStance ClampSquadStance(byte value) =>
        value > 2 ? SquadStance.Balanced : (SquadStance)value;

    /// <summary>
    /// Raw values 0..3 map straight onto the enum, and anything larger becomes Free.
    /// </summary>
    private static SquadPositionMode ClampSquadPositionMode(byte value) =>
        value > 3 ? SquadPositionMode.Free : (SquadPositionMode)value;

    private void ProcessAgentChatCommand(AgentChatInputCommand command)
    {
        if (_companionSpawnSystem is null || _chatSystem is null)
        {
            return;
        }

        // The message is sent as the player's companion on the requested channel, and nothing
        // happens when there is no companion.
        AIAgentState? companion = _companionSpawnSystem.ResolveCompanionForOwner(_context, command.PlayerId);
        if (companion is null)
        {
            return;
        }

        _chatSystem.TrySendAgentChat(companion.EntityId, command.Channel, command.Message, _context.CurrentTick, out _);
    }

    private void ProcessArenaConfigProposeCommand(ArenaConfigProposeInputCommand command)
    {
        if (_waveSystem is null)
        {
            NotifyCommandRejected(command.PlayerId, CommandRejectionReason.ArenaResetUnavailable, "Wave config unavailable.", GameMessageType.Info);
            return;
        }

        PlayerState? player = _context.GetPlayerIfExists(command.PlayerId);
        if (player is null || !player.IsSpawned)
        {
            NotifyCommandRejected(command.PlayerId, CommandRejectionReason.ArenaResetRejected, "Wave config denied: player not ready.", GameMessageType.Info);
            return;
        }

        // Negative arena indices are clamped to arena 0 before the wave system is asked. The same
        // clamp is used for votes and staff actions.
        int arenaIndex = Math.Max(0, command.ArenaIndex);
        ArenaConfigRequestResult result = _waveSystem.RequestArenaConfigProposal(arenaIndex, command.PlayerId, command.Config);
        // The request result is converted to bool. A false value supplies the text shown to the
        // player.
        if (!result)
        {
            NotifyCommandRejected(command.PlayerId, CommandRejectionReason.ArenaResetRejected, result.RejectionMessage, GameMessageType.Info);
            return;
        }

        SimLogger.Event($"Player {command.PlayerId} proposed arena config in arena {arenaIndex}");
    }

    private void ProcessArenaConfigVoteCommand(ArenaConfigVoteInputCommand command)
    {
        if (_waveSystem is null)
        {
            NotifyCommandRejected(command.PlayerId, CommandRejectionReason.ArenaResetUnavailable, "Wave config unavailable.", GameMessageType.Info);
            return;
        }

        PlayerState? player = _context.GetPlayerIfExists(command.PlayerId);
        if (player is null || !player.IsSpawned)
        {
            NotifyCommandRejected(command.PlayerId, CommandRejectionReason.ArenaResetRejected, "Wave config vote denied: player not ready.", GameMessageType.Info);
            return;
        }

        int arenaIndex = Math.Max(0, command.ArenaIndex);
        ArenaConfigRequestResult result = _waveSystem.RequestArenaConfigVote(arenaIndex, command.PlayerId, command.ProposalId);
        if (!result)
        {
            NotifyCommandRejected(command.PlayerId, CommandRejectionReason.ArenaResetRejected, result.RejectionMessage, GameMessageType.Info);
            return;
        }

        SimLogger.Event($"Player {command.PlayerId} voted for arena config proposal {command.ProposalId} in arena {arenaIndex}");
    }

    private void ProcessArenaConfigStaffActionCommand(ArenaConfigStaffActionInputCommand command)
    {
        if (_waveSystem is null)
        {
            NotifyCommandRejected(command.PlayerId, CommandRejectionReason.ArenaResetUnavailable, "Wave config unavailable.", GameMessageType.Info);
            return;
        }

        // Unlike proposals and votes, no player-spawned check is made here before the request is
        // passed on.
        int arenaIndex = Math.Max(0, command.ArenaIndex);
        ArenaConfigRequestResult result = _waveSystem.RequestArenaConfigStaffAction(arenaIndex, command.PlayerId, command.Action, command.ProposalId, command.Config);
        if (!result)
        {
            NotifyCommandRejected(command.PlayerId, CommandRejectionReason.ArenaResetRejected, result.RejectionMessage, GameMessageType.Info);
            return;
        }

        SimLogger.Event($"Staff player {command.PlayerId} applied arena config action {command.Action} in arena {arenaIndex}");
    }

    private void ProcessRespawnCommand(RespawnCommand respawn)
    {
        if (_respawnSystem is null)
        {
            NotifyCommandRejected(respawn.PlayerId, CommandRejectionReason.RespawnUnavailable, "Respawn unavailable.", GameMessageType.Fail);
            return;
        }

        if (!_respawnSystem.RequestRespawn(respawn.PlayerId))
        {
            NotifyCommandRejected(respawn.PlayerId, CommandRejectionReason.RespawnRejected, "Respawn denied.", GameMessageType.Info);
            return;
        }

        SimLogger.Event($"Player {respawn.PlayerId} requested respawn");
    }

    private void ProcessResetServerCommand(ResetServerCommand reset)
    {
        SimLogger.Event($"Player {reset.PlayerId} requested server reset");
        // Only the flag is set and the event raised. The caller of ConsumePendingArenaReset
        // performs the reset itself.
        _pendingArenaReset = true;
        ResetRequested?.Invoke();
        SimLogger.Event("Server reset requested - full reset runs at end of tick; clients will be disconnected");
    }

    private void ProcessBuildBatch(PlaceBuildBatchCommand batch)
    {
        // A non-empty PlanId selects plan evaluation. Only batches without a plan id use the
        // per-item legacy path below.
        if (batch.PlanId != Guid.Empty)
        {
            ProcessBuildPlan(batch);
            return;
        }

        // Batches outside 1..32 items are ignored without sending any result.
        if (batch.Items is null || batch.Items.Length < 1 || batch.Items.Length > 32)
        {
            return;
        }

        var results = new List<BuildBatchResult>(batch.Items.Length);
        foreach (BuildBatchItem item in batch.Items)
        {
            // Item ids must increase within and across batches for the same source. Ids 7 then 6
            // report 6 as already processed, and so do 5 then 5.
            _lastBuildRequest.TryGetValue(batch.SourceEntityId, out long lastRequestId);
            if (item.RequestId <= lastRequestId)
            {
                results.Add(new BuildBatchResult(item.RequestId, false, "This placement request was already processed."));
                continue;
            }

            // The id is stored before the placement runs, so a refused item still uses up its
            // RequestId.
            _lastBuildRequest[batch.SourceEntityId] = item.RequestId;
            _batchRejection = null;
            if (item.IsLine)
            {
                ProcessPlaceBuildLineCommand(new PlaceBuildLineCommand(batch.Tick, batch.SourceEntityId, item.TemplateId,
                    item.GridX, item.GridZ, item.EndGridX, item.EndGridZ, item.Rotation, batch.UseFastBuild, batch.CommandId));
            }
            else
            {
                ProcessPlaceTowerCommand(new PlaceTowerCommand(batch.Tick, batch.SourceEntityId, item.TemplateId,
                    item.X, item.Z, item.GridX, item.GridZ, item.Rotation, true, batch.UseFastBuild, batch.CommandId));
            }

            // Success is read from _batchRejection: any NotifyCommandRejected call during the item
            // marks it as failed with that message.
            results.Add(new BuildBatchResult(item.RequestId, _batchRejection is null, _batchRejection ?? string.Empty));
        }

        _batchRejection = null;
        // All item results travel as one JSON message to the source entity. Nothing is sent when
        // there is no wave system.
        _waveSystem?.SendGameMessage(new GameMessageEvent(
            GameMessageType.BuildBatchResult,
            JsonSerializer.Serialize(results),
            15f,
            _context.CurrentTick,
            batch.SourceEntityId));
    }

    /// <summary>
    /// Places one build piece. Checks run in this order: player, template, kind, quota, arena and
    /// grid, placement geometry, settlement areas, Home, affiliation, materials, structure id. Each
    /// check rejects on failure with its own reason. Materials are taken only after every check and
    /// the id reservation succeed.
    /// </summary>
    private void ProcessPlaceTowerCommand(PlaceTowerCommand place)
    {
        PlayerState? player = _context.GetPlayerIfExists(place.PlayerId);
        if (player is null || !player.IsAlive)
        {
            NotifyCommandRejected(place.PlayerId, CommandRejectionReason.BuildPlacementPlayerUnavailable,
                BuildPlacementEvaluator.DescribeFailure(BuildPlacementFailureReason.PlayerUnavailable), GameMessageType.Fail);
            return;
        }

        if (!_context.GameData.TryGetBuildPiece(place.TemplateId, out BuildPieceDefinition piece) ||
            !piece.BuildMenuVisible || BuildPieceTemplateIds.IsGeneratedCastleGate(piece.Id))
        {
            NotifyCommandRejected(place.PlayerId, CommandRejectionReason.BuildPlacementInvalidTemplate,
                BuildPlacementEvaluator.DescribeFailure(BuildPlacementFailureReason.InvalidTemplate), GameMessageType.Fail);
            return;
        }

        bool gate = piece.Id == SettlementGateTemplateId;
        if (piece.Kind is not (BuildPieceKind.Floor or BuildPieceKind.Wall or BuildPieceKind.DefensiveTower) && !gate)
        {
            NotifyCommandRejected(place.PlayerId, CommandRejectionReason.BuildPlacementInvalidTemplate,
                BuildPlacementEvaluator.DescribeFailure(BuildPlacementFailureReason.InvalidTemplate), GameMessageType.Fail);
            return;
        }

        // Quota counts this player's living towers of the same template in every arena, unless the
        // player may ignore quotas.
        if (piece.MaxPerPlayer > 0 && !BuildPlacementPrivilegePolicy.CanIgnoreQuota(player.StaffRole, player.IsHostOperator))
        {
            _context.ReadTowers(_towerReadBuffer);
            int owned = 0;
            for (int i = 0; i < _towerReadBuffer.Count; i++)
            {
                TowerState tower = _towerReadBuffer[i];
                if (tower.OwnerPlayerId == place.PlayerId && tower.BuildTemplateId == piece.Id && tower.IsAlive)
                {
                    owned++;
                }
            }

            if (owned >= piece.MaxPerPlayer)
            {
                NotifyCommandRejected(place.PlayerId, CommandRejectionReason.BuildPlacementCapReached,
                    $"Build limit reached: {piece.MaxPerPlayer} {piece.Name}.", GameMessageType.Fail);
                return;
            }
        }

        int arenaIndex = 0;
        NavigationGrid? grid;
        if (_context.MultiArena is not null)
        {
            // In a multi-arena world the arena comes from the requested world position, and it
            // must match the player's own arena.
            if (!_context.TryResolveArenaGrid(place.WorldX, place.WorldZ, out arenaIndex, out grid) || grid is null ||
                arenaIndex != player.ArenaIndex)
            {
                NotifyCommandRejected(place.PlayerId, CommandRejectionReason.BuildPlacementArenaUnavailable,
                    BuildPlacementEvaluator.DescribeFailure(BuildPlacementFailureReason.ArenaUnavailable), GameMessageType.Fail);
                return;
            }
        }
        else
        {
            grid = _context.NavigationGrid;
            if (grid is null)
            {
                NotifyCommandRejected(place.PlayerId, CommandRejectionReason.BuildPlacementGridUnavailable,
                    BuildPlacementEvaluator.DescribeFailure(BuildPlacementFailureReason.GridUnavailable), GameMessageType.Fail);
                return;
            }
        }

        var placementGrid = new SimulationBuildPlacementGrid(grid);
        _context.ReadTowers(_towerReadBuffer);
        // Every tower, in any arena and living or not, goes to the evaluator, which receives each
        // tower's alive flag.
        var placementTowers = new List<BuildPlacementTower>(_towerReadBuffer.Count);
        for (int i = 0; i < _towerReadBuffer.Count; i++)
        {
            TowerState tower = _towerReadBuffer[i];
            placementTowers.Add(new BuildPlacementTower(tower.Position.X, tower.Position.Z, tower.BuildPieceKind, tower.IsAlive));
        }

        var request = new BuildPlacementRequest(piece, place.WorldX, place.WorldZ, place.Rotation, place.HasExplicitGridCell,
            place.GridX, place.GridZ, true, player.X, player.Y,
            BuildPlacementPrivilegePolicy.CanIgnoreDistance(player.StaffRole, player.IsHostOperator) ? 0f : BuildInteractionRange);
        // The level-ground probe is null in a single-arena world, leaving the evaluator's default
        // ground handling.
        BuildPlacementResult placement = BuildPlacementEvaluator.Evaluate(ref request, placementGrid, placementTowers, ResolveLevelGroundProbe());
        if (!placement.IsValid)
        {
            NotifyCommandRejected(place.PlayerId, MapBuildPlacementFailureReason(placement.FailureReason), placement.FailureMessage, GameMessageType.Fail);
            return;
        }

        if (SettlementAreaCatalog.TryGetPlacementFailure(arenaIndex, placement.FootprintCells, out BuildPlacementFailureReason areaFailure))
        {
            NotifyCommandRejected(place.PlayerId, MapBuildPlacementFailureReason(areaFailure),
                BuildPlacementEvaluator.DescribeFailure(areaFailure), GameMessageType.Fail);
            return;
        }

        if (!TryResolvePlacementHome(place.PlayerId, gate, out string settlerKey, out SettlementCharter? home, out string? homeReason))
        {
            NotifyCommandRejected(place.PlayerId, CommandRejectionReason.SettlementActionRejected,
                homeReason ?? "Settlement construction is not allowed here.", GameMessageType.Fail);
            return;
        }

        // Settlement id 0 from this call means the structure is unaffiliated.
        if (!TryResolvePlacementAffiliation(settlerKey, home, gate, grid, arenaIndex, in placement, out int settlementId, out string? affiliationReason,
                BuildPlacementPrivilegePolicy.CanIgnoreQuota(player.StaffRole, player.IsHostOperator)))
        {
            NotifyCommandRejected(place.PlayerId, CommandRejectionReason.SettlementActionRejected,
                affiliationReason ?? "Settlement construction is not allowed here.", GameMessageType.Fail);
            return;
        }

        // Materials are removed from a copy here. The player's inventory is unchanged until
        // CommitBuildMaterials.
        if (!TryPrepareBuildMaterials(player, piece, _context.CurrentTick, 1, out InventoryComponent preparedInventory))
        {
            NotifyCommandRejected(place.PlayerId, CommandRejectionReason.BuildPlacementMissingMaterials,
                BuildPlacementEvaluator.DescribeFailure(BuildPlacementFailureReason.MissingMaterials), GameMessageType.Fail);
            return;
        }

        if (!_context.Settlements.TryReserveStructureIds(1, out long structureId))
        {
            NotifyCommandRejected(place.PlayerId, CommandRejectionReason.SettlementActionRejected,
                "World structure identity space is exhausted.", GameMessageType.Fail);
            return;
        }

        CommitBuildMaterials(player, in preparedInventory);
        CreateStructureFromPlacement(player, place.PlayerId, piece, grid, in placement, arenaIndex, settlementId, place.UseFastBuild, structureId);
    }

    /// <summary>
    /// Turns a validated placement into a tower under construction, blocks its footprint on the
    /// grid and announces it. The waived-cost flag is stored, so demolition later knows whether to
    /// refund materials.
    /// </summary>
    private void CreateStructureFromPlacement(PlayerState player, int playerId, BuildPieceDefinition piece, NavigationGrid grid,
        in BuildPlacementResult placement, int resolvedArenaIndex, int settlementId, bool useFastBuild, long structureId)
    {
        var position = new Vector3(placement.SnappedWorldX, 0f, placement.SnappedWorldZ);
        TowerState tower = _context.CreateAffiliatedTower(playerId, position, placement.GridX, placement.GridZ, settlementId, structureId);
        tower.BuildTemplateId = piece.Id;
        tower.MaterialsWaived = BuildMaterialPolicy.IsCostWaived(player.GodModeActive, player.StaffRole, player.IsHostOperator);
        tower.BuildPieceKind = piece.Kind;
        tower.Rotation = placement.RotationDegrees;
        // The broadphase radius is never smaller than the tower's own radius.
        tower.BroadphaseRadius = Math.Max(tower.Radius,
            PhysicsMovementSystem.ResolveStructureBroadphaseRadius(piece, placement.RotationDegrees, grid.CellSize));
        tower.Vitals = VitalsComponent.Create(Math.Max(1f, piece.MaxHealth));
        int buildTicks = ResolveBuildDurationTicks(piece, useFastBuild);
        tower.BeginConstruction(_context.CurrentTick, buildTicks);
        tower.ArenaIndex = _context.MultiArena is not null ? resolvedArenaIndex : 0;

        TowerComponent config = tower.Config;
        config.TeamId = player.TeamId;
        // Defensive towers start active only when they need no build time. Missing stats fall back
        // to range 10, damage 15 and cooldown 72 ticks. Other pieces never attack.
        if (piece.Kind == BuildPieceKind.DefensiveTower)
        {
            config.IsActive = buildTicks <= 0;
            config.AttackRange = piece.AttackRange > 0f ? piece.AttackRange : 10f;
            config.AttackDamage = piece.AttackDamage > 0f ? piece.AttackDamage : 15f;
            config.AttackCooldownTicks = piece.AttackCooldownTicks > 0 ? piece.AttackCooldownTicks : 72;
        }
        else
        {
            config.IsActive = false;
            config.AttackRange = 0f;
            config.AttackDamage = 0f;
            config.AttackCooldownTicks = 0;
        }

        tower.Config = config;
        // The attack cycle is built from the cooldown with a floor of 3 ticks, then scaled by
        // combat tempo.
        tower.AttackPhase = AttackStateComponent.CreateFromCycleTicks(
            CombatTempoTuning.ScaleAttackCycleTicks(Math.Max(3, config.AttackCooldownTicks)), 0.22f, 0.12f);

        tower.BlockedCells.Clear();
        // Footprint cells are marked ConstructionReserved while building, or blocked outright for
        // instant pieces. BlockedCells records them so demolition can clear them.
        CellState cellState = buildTicks > 0 ? CellState.ConstructionReserved : CellState.DynamicBlock;
        for (int i = 0; i < placement.FootprintCells.Count; i++)
        {
            BuildPlacementFootprintCell cell = placement.FootprintCells[i];
            grid.SetCell(cell.GridX, cell.GridZ, cellState);
            tower.BlockedCells.Add((cell.GridX, cell.GridZ));
        }

        SimLogger.Event($"Build piece {piece.Id}/{piece.Kind} placed by Player {playerId} at ({placement.SnappedWorldX:F1}, {placement.SnappedWorldZ:F1}) grid=({placement.GridX}, {placement.GridZ}) cells={placement.FootprintCells.Count} settlement={settlementId} buildTicks={buildTicks}");
        _context.EventBus.Publish(new BuildPiecePlacedEvent(playerId, piece.Id, tower.ArenaIndex, _context.CurrentTick));
    }

    /// <summary>
    /// Places a straight wall line as several segments, all or nothing. Unlike single placement,
    /// the arena is resolved from the player's position. The quota, materials and structure ids
    /// cover every cell in the line at once.
    /// </summary>
    private void ProcessPlaceBuildLineCommand(PlaceBuildLineCommand line)
    {
        PlayerState? player = _context.GetPlayerIfExists(line.PlayerId);
        if (player is null || !player.IsAlive)
        {
            NotifyCommandRejected(line.PlayerId, CommandRejectionReason.BuildPlacementPlayerUnavailable,
                BuildPlacementEvaluator.DescribeFailure(BuildPlacementFailureReason.PlayerUnavailable), GameMessageType.Fail);
            return;
        }

        if (!_context.GameData.TryGetBuildPiece(line.TemplateId, out BuildPieceDefinition piece) || !piece.BuildMenuVisible ||
            BuildPieceTemplateIds.IsGeneratedCastleGate(piece.Id) || piece.Kind != BuildPieceKind.Wall)
        {
            NotifyCommandRejected(line.PlayerId, CommandRejectionReason.BuildPlacementInvalidTemplate,
                BuildPlacementEvaluator.DescribeFailure(BuildPlacementFailureReason.InvalidTemplate), GameMessageType.Fail);
            return;
        }

        NavigationGrid? grid;
        int arenaIndex = 0;
        if (_context.MultiArena is not null)
        {
            if (!_context.TryResolveArenaGrid(player.X, player.Y, out arenaIndex, out grid) || grid is null ||
                arenaIndex != player.ArenaIndex)
            {
                NotifyCommandRejected(line.PlayerId, CommandRejectionReason.BuildPlacementArenaUnavailable,
                    BuildPlacementEvaluator.DescribeFailure(BuildPlacementFailureReason.ArenaUnavailable), GameMessageType.Fail);
                return;
            }
        }
        else
        {
            grid = _context.NavigationGrid;
            if (grid is null)
            {
                NotifyCommandRejected(line.PlayerId, CommandRejectionReason.BuildPlacementGridUnavailable,
                    BuildPlacementEvaluator.DescribeFailure(BuildPlacementFailureReason.GridUnavailable), GameMessageType.Fail);
                return;
            }
        }

        // The shared cell buffer is cleared first because the planner appends to it.
        _buildLineCellBuffer.Clear();
        if (!BuildLinePlanner.TryPlanCells(line.StartGridX, line.StartGridZ, line.EndGridX, line.EndGridZ, _buildLineCellBuffer))
        {
            NotifyCommandRejected(line.PlayerId, CommandRejectionReason.BuildLineTooLong,
                BuildPlacementEvaluator.DescribeFailure(BuildPlacementFailureReason.LineTooLong), GameMessageType.Fail);
            return;
        }

        _context.ReadTowers(_towerReadBuffer);
        var placementTowers = new List<BuildPlacementTower>(_towerReadBuffer.Count);
        int owned = 0;
        for (int i = 0; i < _towerReadBuffer.Count; i++)
        {
            TowerState tower = _towerReadBuffer[i];
            placementTowers.Add(new BuildPlacementTower(tower.Position.X, tower.Position.Z, tower.BuildPieceKind, tower.IsAlive));
            if (tower.OwnerPlayerId == line.PlayerId && tower.BuildTemplateId == piece.Id && tower.IsAlive)
            {
                owned++;
            }
        }

        int pieceCount = _buildLineCellBuffer.Count;
        bool ignoreQuota = BuildPlacementPrivilegePolicy.CanIgnoreQuota(player.StaffRole, player.IsHostOperator);
        // The whole line must fit under the quota. With MaxPerPlayer 10, 8 owned and a 3-cell
        // line, 11 > 10 refuses it.
        if (piece.MaxPerPlayer > 0 && !ignoreQuota && owned + pieceCount > piece.MaxPerPlayer)
        {
            NotifyCommandRejected(line.PlayerId, CommandRejectionReason.BuildPlacementCapReached,
                $"Build limit reached: {piece.MaxPerPlayer} {piece.Name}.", GameMessageType.Fail);
            return;
        }

        BuildLinePlacementResult lineResult = BuildLinePlacementEvaluator.Evaluate(
            piece,
            _buildLineCellBuffer,
            new SimulationBuildPlacementGrid(grid),
            line.Rotation,
            true,
            player.X,
            player.Y,
            BuildPlacementPrivilegePolicy.CanIgnoreDistance(player.StaffRole, player.IsHostOperator) ? 0f : BuildInteractionRange,
            placementTowers,
            ResolveLevelGroundProbe());
        if (!lineResult.IsValid)
        {
            NotifyCommandRejected(line.PlayerId, MapBuildPlacementFailureReason(lineResult.FailureReason), lineResult.FailureMessage, GameMessageType.Fail);
            return;
        }

        for (int i = 0; i < lineResult.Segments.Count; i++)
        {
            if (SettlementAreaCatalog.TryGetPlacementFailure(arenaIndex, lineResult.Segments[i].FootprintCells, out BuildPlacementFailureReason areaFailure))
            {
                NotifyCommandRejected(line.PlayerId, MapBuildPlacementFailureReason(areaFailure),
                    BuildPlacementEvaluator.DescribeFailure(areaFailure), GameMessageType.Fail);
                return;
            }
        }

        // Wall lines never count as gates, so a missing Home only leaves the line unaffiliated.
        if (!TryResolvePlacementHome(line.PlayerId, false, out string settlerKey, out SettlementCharter? home, out string? homeReason))
        {
            NotifyCommandRejected(line.PlayerId, CommandRejectionReason.SettlementActionRejected,
                homeReason ?? "Settlement construction is not allowed here.", GameMessageType.Fail);
            return;
        }

        int settlementId = 0;
        for (int i = 0; i < lineResult.Segments.Count; i++)
        {
            BuildPlacementResult segment = lineResult.Segments[i];
            if (!TryResolvePlacementAffiliation(settlerKey, home, false, grid, arenaIndex, in segment, out int segmentSettlement, out string? affiliationReason, ignoreQuota))
            {
                NotifyCommandRejected(line.PlayerId, CommandRejectionReason.SettlementActionRejected,
                    affiliationReason ?? "Settlement construction is not allowed here.", GameMessageType.Fail);
                return;
            }

            // Every segment must resolve to the first segment's settlement id, 0 included. For
            // example, segments in settlements 4, 4 and 0 are refused.
            if (i == 0)
            {
                settlementId = segmentSettlement;
            }
            else if (segmentSettlement != settlementId)
            {
                NotifyCommandRejected(line.PlayerId, CommandRejectionReason.SettlementActionRejected,
                    "A wall line cannot cross your Home settlement boundary.", GameMessageType.Fail);
                return;
            }
        }

        if (!TryPrepareBuildMaterials(player, piece, _context.CurrentTick, pieceCount, out InventoryComponent preparedInventory))
        {
            NotifyCommandRejected(line.PlayerId, CommandRejectionReason.BuildPlacementMissingMaterials,
                BuildPlacementEvaluator.DescribeFailure(BuildPlacementFailureReason.MissingMaterials), GameMessageType.Fail);
            return;
        }

        if (!_context.Settlements.TryReserveStructureIds(pieceCount, out long firstStructureId))
        {
            NotifyCommandRejected(line.PlayerId, CommandRejectionReason.SettlementActionRejected,
                "World structure identity space is exhausted.", GameMessageType.Fail);
            return;
        }

        CommitBuildMaterials(player, in preparedInventory);
        // Each segment gets consecutive ids from the reserved block, starting at firstStructureId.
        for (int i = 0; i < lineResult.Segments.Count; i++)
        {
            BuildPlacementResult segment = lineResult.Segments[i];
            CreateStructureFromPlacement(player, line.PlayerId, piece, grid, in segment, arenaIndex, settlementId, line.UseFastBuild, firstStructureId + i);
        }
    }

    /// <summary>
    /// Finds the player's Home for construction. With no settler key or no Home, ordinary pieces
    /// proceed with a null home, but gates are refused. An ambiguous membership refuses everything.
    /// A resolution that returns no charter is also refused.
    /// </summary>
    private bool TryResolvePlacementHome(int playerId, bool gateRequiresHome, out string settlerKey, out SettlementCharter? home, out string? rejection)
    {
        settlerKey = string.Empty;
        home = null;
        rejection = null;
        if (!_context.Settlements.TryResolveSettlerKey(playerId, out settlerKey))
        {
            if (!gateRequiresHome)
            {
                return true;
            }

            rejection = "Settlement gates require a sole Home settlement.";
            return false;
        }

        SettlementHomeResolution resolution = _context.Settlements.ResolveHomeMembership(settlerKey, out home);
        if (resolution == SettlementHomeResolution.Ambiguous)
        {
            rejection = "Settlement construction is unavailable while your Home membership is ambiguous.";
            return false;
        }

        if (resolution == SettlementHomeResolution.None)
        {
            if (!gateRequiresHome)
            {
                return true;
            }

            rejection = "Settlement gates require a sole Home settlement.";
            return false;
        }

        if (home is not null)
        {
            return true;
        }

        rejection = "Settlement construction could not resolve your Home settlement.";
        return false;
    }

    /// <summary>
    /// Settlement id 0 means an unaffiliated structure. Outside the Home's arena or beyond 24 units
    /// of its anchor, ordinary pieces stay unaffiliated and gates are refused. Inside, the
    /// settlement must not be locked and the role must grant Build; gates also need the Gates
    /// permission and room under the gate limit.
    /// </summary>
    private bool TryResolvePlacementAffiliation(string settlerKey, SettlementCharter? home, bool isSettlementGate, NavigationGrid grid,
        int resolvedArenaIndex, in BuildPlacementResult placement, out int settlementId, out string? rejection, bool ignoreQuota = false)
    {
        settlementId = 0;
        rejection = null;
        if (home is null)
        {
            return !isSettlementGate;
        }

        if (home.ArenaIndex != resolvedArenaIndex)
        {
            if (!isSettlementGate)
            {
                return true;
            }

            rejection = "Settlement gates must be placed in your Home settlement's arena.";
            return false;
        }

        (float anchorX, float anchorZ) = grid.GridToWorld(home.AnchorGridX, home.AnchorGridZ);
        float dx = placement.SnappedWorldX - anchorX;
        float dz = placement.SnappedWorldZ - anchorZ;
        const float settlementRadius = 24f;
        // Squared-distance test. With the anchor at (10, 10) and the placement at (30, 25), 20² +
        // 15² = 625 > 576, so the placement lies outside the settlement.
        if (dx * dx + dz * dz > settlementRadius * settlementRadius)
        {
            if (!isSettlementGate)
            {
                return true;
            }

            rejection = $"Settlement gates must be placed within {settlementRadius:0} world units of {home.Name}.";
            return false;
        }

        if (home.OperationsLocked)
        {
            rejection = "The settlement is abandoned; building is locked until upkeep is settled.";
            return false;
        }

        SettlementRole role = home.ResolveRole(settlerKey);
        if (!SettlementRoleGrants.Grants(role, SettlementPermissions.Build))
        {
            rejection = $"Your {role} role cannot build inside {home.Name}.";
            return false;
        }

        if (isSettlementGate && !SettlementRoleGrants.Grants(role, SettlementPermissions.Gates))
        {
            rejection = $"Your {role} role cannot place settlement gates for {home.Name}.";
            return false;
        }

        if (isSettlementGate && !ignoreQuota && HasReachedSettlementGateLimit(home.SettlementId))
        {
            rejection = SettlementTuning.GateLimitReachedMessage;
            return false;
        }

        settlementId = home.SettlementId;
        return true;
    }

    /// <summary>
    /// Counts spawned, living Door-kind structures of the settlement and stops as soon as the limit
    /// is reached. It only counts structures already in the world.
    /// </summary>
    private bool HasReachedSettlementGateLimit(int settlementId)
    {
        _context.ReadTowers(_towerReadBuffer);
        int gates = 0;
        for (int i = 0; i < _towerReadBuffer.Count; i++)
        {
            TowerState tower = _towerReadBuffer[i];
            if (tower.IsSpawned && tower.IsAlive && tower.SettlementId == settlementId && tower.BuildPieceKind == BuildPieceKind.Door &&
                ++gates >= MaximumSettlementGates)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Negative build ticks count as 0. Fast build divides by 15, rounds half away from zero and
    /// keeps at least 1 tick. For example, 100 ticks give 7 and 7 ticks give 1.
    /// </summary>
    private static int ResolveBuildDurationTicks(BuildPieceDefinition piece, bool fastBuild)
    {
        int ticks = Math.Max(0, piece.BuildTicks);
        if (!fastBuild || ticks <= 0)
        {
            return ticks;
        }

        return Math.Max(1, (int)MathF.Round(ticks / (float)AdminBuildSpeedDivisor, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Always returns a copy of the inventory. When the cost is waived, nothing is listed or the
    /// count is zero, the copy is returned untouched. Otherwise every material is counted first, so
    /// removal starts only when all are available, and each removal must take exactly the required
    /// amount.
    /// </summary>
    private bool TryPrepareBuildMaterials(PlayerState player, BuildPieceDefinition piece, int currentTick, int pieceCount, out InventoryComponent preparedInventory)
    {
        preparedInventory = CloneInventoryState(player.InventoryState);
        if (piece.Materials.Count == 0 || pieceCount <= 0 ||
            BuildMaterialPolicy.IsCostWaived(player.GodModeActive, player.StaffRole, player.IsHostOperator))
        {
            return true;
        }

        for (int i = 0; i < piece.Materials.Count; i++)
        {
            BuildPieceMaterialDefinition material = piece.Materials[i];
            int required = Math.Max(1, material.Quantity) * pieceCount;
            if (CountItem(in preparedInventory, material.ItemTemplateId) < required)
            {
                return false;
            }
        }

        for (int i = 0; i < piece.Materials.Count; i++)
        {
            BuildPieceMaterialDefinition material = piece.Materials[i];
            int required = Math.Max(1, material.Quantity) * pieceCount;
            if (_inventorySystem.RemoveItem(ref preparedInventory, material.ItemTemplateId, required, currentTick) != required)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Writes the prepared copy back and refreshes the UI slot projection, so the inventory change
    /// becomes visible.
    /// </summary>
    private static void CommitBuildMaterials(PlayerState player, in InventoryComponent preparedInventory)
    {
        player.InventoryState = preparedInventory;
        player.ProjectInventoryToUiSlots();
    }

    /// <summary>
    /// Only the owning player may demolish. Settlement structures also need the player's settler
    /// key to match the structure's, an existing, unlocked charter, and a role with Demolish.
    /// Materials are refunded unless the cost was waived, and the grid blocks are cleared before
    /// the tower is removed.
    /// </summary>
    private void ProcessDemolishTowerCommand(DemolishTowerCommand demolish)
    {
        PlayerState? player = _context.GetPlayerIfExists(demolish.PlayerId);
        if (player is null || !player.IsAlive)
        {
            NotifyCommandRejected(demolish.PlayerId, CommandRejectionReason.BuildPlacementPlayerUnavailable,
                BuildPlacementEvaluator.DescribeFailure(BuildPlacementFailureReason.PlayerUnavailable), GameMessageType.Fail);
            return;
        }

        TowerState? tower = _context.GetTowerIfExists(demolish.TowerId);
        if (tower is null || !tower.IsAlive || tower.OwnerPlayerId != demolish.PlayerId)
        {
            NotifyCommandRejected(demolish.PlayerId, CommandRejectionReason.DemolishRejected,
                tower is null || !tower.IsAlive ? "Structure unavailable." : "Cannot demolish: not your structure.", GameMessageType.Fail);
            return;
        }

        if (tower.SettlementId > 0)
        {
            bool hasKey = _context.Settlements.TryResolveSettlerKey(demolish.PlayerId, out string settlerKey);
            if (!hasKey || !string.Equals(tower.OwnerSettlerKey, settlerKey, StringComparison.Ordinal) ||
                !_context.Settlements.TryGetCharter(tower.SettlementId, out SettlementCharter charter))
            {
                NotifyCommandRejected(demolish.PlayerId, CommandRejectionReason.SettlementActionRejected,
                    "Cannot demolish: settlement authority is unavailable.", GameMessageType.Fail);
                return;
            }

            if (charter.OperationsLocked)
            {
                NotifyCommandRejected(demolish.PlayerId, CommandRejectionReason.SettlementActionRejected,
                    charter.Name + " is abandoned — settle its upkeep before demolishing.", GameMessageType.Fail);
                return;
            }

            SettlementRole role = charter.ResolveRole(settlerKey);
            if (!SettlementRoleGrants.Grants(role, SettlementPermissions.Demolish))
            {
                NotifyCommandRejected(demolish.PlayerId, CommandRejectionReason.SettlementActionRejected,
                    $"Your {role} role cannot demolish structures for {charter.Name}.", GameMessageType.Fail);
                return;
            }
        }

        if (!tower.MaterialsWaived)
        {
            RefundBuildMaterials(player, tower.BuildTemplateId, _context.CurrentTick);
        }

        TowerSystem.ClearTowerGridBlocks(_context, tower);
        tower.BlockedCells.Clear();
        _context.RemoveTower(tower.TowerId);
        SimLogger.Event($"Build piece {tower.BuildTemplateId} demolished by Player {demolish.PlayerId} (tower {tower.TowerId})");
    }

    /// <summary>
    /// The refund is computed per material from one piece's quantity. The inventory is written back
    /// only when at least one item was actually added.
    /// </summary>
    private void RefundBuildMaterials(PlayerState player, int buildTemplateId, int currentTick)
    {
        if (!_context.GameData.TryGetBuildPiece(buildTemplateId, out BuildPieceDefinition piece) || piece.Materials.Count == 0)
        {
            return;
        }

        InventoryComponent inventory = CloneInventoryState(player.InventoryState);
        bool changed = false;
        for (int i = 0; i < piece.Materials.Count; i++)
        {
            BuildPieceMaterialDefinition material = piece.Materials[i];
            int refund = DemolishTowerCommand.ComputeRecycleRefund(Math.Max(1, material.Quantity));
            if (refund > 0 &&
                _inventorySystem.AddBagItem(ref inventory, player.PlayerId, material.ItemTemplateId, refund, true, currentTick) > 0)
            {
                changed = true;
            }
        }

        if (changed)
        {
            player.InventoryState = inventory;
            player.ProjectInventoryToUiSlots();
        }
    }

    /// <summary>
    /// Sums the quantities of every non-empty slot holding the template. A template id of 0 or
    /// below, or missing slots, counts as 0.
    /// </summary>
    private static int CountItem(in InventoryComponent inventory, int templateId)
    {
        if (templateId <= 0 || inventory.Slots is null)
        {
            return 0;
        }

        int total = 0;
        for (int i = 0; i < inventory.Slots.Length; i++)
        {
            ItemInstance slot = inventory.Slots[i];
            if (!slot.IsEmpty && slot.TemplateId == templateId)
            {
                total += slot.Quantity;
            }
        }

        return total;
    }

    /// <summary>
    /// The copy gets its own Slots array with the same entries, so trial removals do not reach the
    /// player's array until a commit assigns the copy back. Missing slots become an empty array.
    /// </summary>
    private static InventoryComponent CloneInventoryState(InventoryComponent source)
    {
        InventoryComponent clone = source;
        if (source.Slots is null)
        {
            clone.Slots = Array.Empty<ItemInstance>();
            return clone;
        }

        clone.Slots = new ItemInstance[source.Slots.Length];
        Array.Copy(source.Slots, clone.Slots, source.Slots.Length);
        return clone;
    }

    /// <summary>
    /// No probe exists in a single-arena world. In multi-arena worlds, points outside any arena
    /// count as buildable, and points inside one are checked against the arena's terrain.
    /// </summary>
    private Func<float, float, bool>? ResolveLevelGroundProbe()
    {
        MultiArenaLayout? multi = _context.MultiArena;
        if (multi is null)
        {
            return null;
        }

        return (x, z) =>
        {
            int arenaIndex = multi.GetArenaIndex(x, z);
            return arenaIndex < 0 || TerrainHeight.IsBuildableCell(multi, arenaIndex, x, z, 2.5f);
        };
    }

    /// <summary>
    /// Each placement failure maps to a rejection reason of the same name. Unlisted failures are
    /// reported as a blocked footprint.
    /// </summary>
    private static CommandRejectionReason MapBuildPlacementFailureReason(BuildPlacementFailureReason reason) => reason switch
    {
        BuildPlacementFailureReason.PlayerUnavailable => CommandRejectionReason.BuildPlacementPlayerUnavailable,
        BuildPlacementFailureReason.InvalidTemplate => CommandRejectionReason.BuildPlacementInvalidTemplate,
        BuildPlacementFailureReason.ArenaUnavailable => CommandRejectionReason.BuildPlacementArenaUnavailable,
        BuildPlacementFailureReason.GridUnavailable => CommandRejectionReason.BuildPlacementGridUnavailable,
        BuildPlacementFailureReason.InvalidGridCell => CommandRejectionReason.BuildPlacementInvalidGridCell,
        BuildPlacementFailureReason.OutOfBounds => CommandRejectionReason.BuildPlacementOutOfBounds,
        BuildPlacementFailureReason.OutOfRange => CommandRejectionReason.BuildPlacementOutOfRange,
        BuildPlacementFailureReason.BlockedFootprint => CommandRejectionReason.BuildPlacementBlockedFootprint,
        BuildPlacementFailureReason.TooCloseToTower => CommandRejectionReason.BuildPlacementTooCloseToTower,
        BuildPlacementFailureReason.MissingMaterials => CommandRejectionReason.BuildPlacementMissingMaterials,
        BuildPlacementFailureReason.LineTooLong => CommandRejectionReason.BuildLineTooLong,
        _ => CommandRejectionReason.BuildPlacementBlockedFootprint,
    };

    private void ProcessChatMessageCommand(ChatMessageInputCommand command)
    {
        if (_chatSystem is null)
        {
            return;
        }

        // Leading whitespace is trimmed only to detect party commands. Ordinary chat is sent with
        // the original message.
        string text = (command.Message ?? string.Empty).TrimStart();
        if (command.InterpretCommands && IsPartyCommand(text))
        {
            HandlePartyChatCommand(command.PlayerId, text);
            return;
        }

        _chatSystem.TrySendChat(command.PlayerId, command.Channel, command.Message, _context.CurrentTick, out _);
    }

    /// <summary>
    /// Matches "/party" in any letter case, followed by the end of the text or whitespace. For
    /// example, "/PARTY kick" matches and "/partyhat" does not.
    /// </summary>
    private static bool IsPartyCommand(string text) =>
        text.StartsWith(PartyCommandPrefix, StringComparison.OrdinalIgnoreCase) &&
        (text.Length == PartyCommandPrefix.Length || char.IsWhiteSpace(text[PartyCommandPrefix.Length]));

    /// <summary>
    /// Skips the "/party" token and the subcommand token and returns the trimmed rest. For example,
    /// "/party invite  Blue Knight " yields "Blue Knight".
    /// </summary>
    private static string PartyCommandArgument(string text)
    {
        int position = SkipToken(text, 0);
        position = SkipToken(text, position);
        return text.Substring(position).Trim();
    }

    /// <summary>
    /// Skips any whitespace, then one run of non-whitespace, and returns the index just after it,
    /// or the text length at the end.
    /// </summary>
    private static int SkipToken(string text, int position)
    {
        while (position < text.Length && char.IsWhiteSpace(text[position]))
        {
            position++;
        }

        while (position < text.Length && !char.IsWhiteSpace(text[position]))
        {
            position++;
        }

        return position;
    }

    /// <summary>
    /// Runs a party subcommand and posts the reply as a system message to the player's whole arena,
    /// not privately. A missing or unknown subcommand prints the usage line.
    /// </summary>
    private void HandlePartyChatCommand(int playerId, string text)
    {
        static string Name(PlayerState member) =>
            !string.IsNullOrWhiteSpace(member.DisplayName) ? member.DisplayName : $"Player {member.PlayerId}";

        PlayerState? player = _context.GetPlayerIfExists(playerId);
        if (player is null || !player.IsSpawned)
        {
            return;
        }

        int arenaIndex = player.ArenaIndex;
        int tick = _context.CurrentTick;
        string[] parts = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        string subcommand = parts.Length > 1 ? parts[1].ToLowerInvariant() : "help";
        string argument = PartyCommandArgument(text);
        PartyService party = _context.PartyService;
        string reply;
        switch (subcommand)
        {
            case "invite":
                if (string.IsNullOrWhiteSpace(argument))
                {
                    reply = "Usage: /party invite <player>";
                    break;
                }

                // Names must match exactly one spawned player. Ambiguous and unknown names produce
                // their own replies.
                PlayerState? invitee = FindUniqueSpawnedPlayerByName(argument, out bool inviteeAmbiguous);
                if (inviteeAmbiguous)
                {
                    reply = "Multiple players are named '" + argument + "'. Ask one to change their name, then try again.";
                }
                else if (invitee is null)
                {
                    reply = "No player named '" + argument + "'.";
                }
                else
                {
                    reply = party.TryInvite(playerId, invitee.PlayerId, tick, out string? inviteError)
                        ? Name(player) + " invited " + Name(invitee) + " to the party."
                        : inviteError ?? "Invite failed.";
                }
                break;
            case "accept":
                reply = party.TryAcceptLatest(playerId, tick, out string? acceptError)
                    ? Name(player) + " joined the party."
                    : acceptError ?? "Accept failed.";
                break;
            case "decline":
                reply = party.TryDeclineLatest(playerId) ? "Invite declined." : "No pending invite.";
                break;
            case "leave":
                reply = party.TryLeave(playerId, tick) ? Name(player) + " left the party." : "You are not in a party.";
                break;
            case "kick":
                if (string.IsNullOrWhiteSpace(argument))
                {
                    reply = "Usage: /party kick <player>";
                    break;
                }

                PlayerState? target = FindUniqueSpawnedPlayerByName(argument, out bool targetAmbiguous);
                if (targetAmbiguous)
                {
                    reply = "Multiple players are named '" + argument + "'. Be more specific.";
                }
                else if (target is null)
                {
                    reply = "No player named '" + argument + "'.";
                }
                else
                {
                    reply = party.TryKick(playerId, target.PlayerId, tick)
                        ? Name(target) + " was kicked from the party."
                        : "Kick failed (only the leader can kick a party member).";
                }
                break;
            default:
                reply = "Party: /party invite <player> | accept | decline | leave | kick <player>";
                break;
        }

        _chatSystem?.EmitSystemMessage(arenaIndex, reply);
    }

    /// <summary>
    /// Reads the current players into the shared buffer before resolving the name.
    /// </summary>
    private PlayerState? FindUniqueSpawnedPlayerByName(string name, out bool ambiguous)
    {
        _context.ReadPlayers(_playerReadBuffer);
        return PartyTargetResolver.ResolveUniqueSpawnedByName(_playerReadBuffer, name, out ambiguous);
    }

    private void ProcessSkillChannelAimCommand(SkillChannelAimCommand channelAim)
    {
        PlayerState? player = _context.GetPlayerIfExists(channelAim.PlayerId);
        if (player is not null)
        {
            _skillSystem?.UpdateChannelAim(player, channelAim.DirectionX, channelAim.DirectionZ, _context.CurrentTick);
        }
    }

    private void ProcessMoveCommand(MoveCommand move)
    {
        PlayerState? player = _context.GetPlayerIfExists(move.PlayerId);
        // Input for a missing or unspawned player is dropped with a warning.
        if (player is null || !player.IsSpawned)
        {
            SimLogger.Warn($"Player {move.PlayerId} received move while not spawned — ignoring input");
            return;
        }

        player.InputX = move.DeltaX;
        player.InputY = move.DeltaY;
        player.RunRequested = move.RunHeld;
        // Releasing run clears the rearm requirement, so the next run press is accepted.
        if (!move.RunHeld)
        {
            player.RunRearmRequired = false;
        }

        player.CrouchRequested = move.CrouchHeld;
        player.LastInputTick = move.Tick;
        if (move.JumpPressed)
        {
            // A jump is only attempted here, and PhysicsMovementSystem decides whether it starts.
            PhysicsMovementSystem.TryStartJump(player);
        }
    }

    /// <summary>
    /// Handles a melee press. Locomotion may defer it. Airborne presses start or queue a plunge, a
    /// press while plunging updates the steering target, a ready attack begins a melee or ranged
    /// attack by stance, and otherwise only the attack aim is updated.
    /// </summary>
    private void ProcessMeleeAttackCommand(MeleeAttackCommand attack)
    {
        PlayerState? player = _context.GetPlayerIfExists(attack.PlayerId);
        if (player is null || !player.IsAlive)
        {
            return;
        }

        // Deferral is considered only when an attack could begin now, so aim updates during an
        // attack are never latched.
        if (player.AttackPhase.CanAttack && DeferForLocomotion(player, attack))
        {
            return;
        }

        // The receipt tick and style are recorded even when the basic attack is then blocked.
        player.LastAttackCommandReceivedTick = _context.CurrentTick;
        player.LastAttackCommandStyleIndex = (byte)attack.StyleId;
        if (player.SupershockCharge.IsBasicAttackBlocked(_context.CurrentTick) || player.LaserChannel is { IsActive: true })
        {
            return;
        }

        var direction = new Vector2(attack.DirectionX, attack.DirectionZ);
        // A near-zero direction falls back to (0, 1) rather than being normalised.
        direction = direction.LengthSquared() > 0.001f ? Vector2.Normalize(direction) : new Vector2(0f, 1f);

        if (player.IsAirborne && !player.PlungeTriggered &&
            !player.StatusEffects.IsAttackBlocked() && _context.CurrentTick >= player.WeaponSwapReadyTick &&
            _attackSystem is not null && _attackSystem.PlungeWeaponEligible(player))
        {
            ApplyPlungeSteerTarget(player, attack);
            // Inside the apex window the plunge starts at once. Otherwise the direction is stored
            // and ProcessPendingApexPlunges starts it when the window opens.
            if (IsInApexPlungeWindow(player))
            {
                BeginAirbornePlunge(player, direction);
                return;
            }

            player.LastAttackDirX = direction.X;
            player.LastAttackDirY = direction.Y;
            player.PlungePending = true;
            return;
        }

        if (player.IsAirborne && player.PlungeTriggered && player.AttackPhase.ActiveAttackPreset == CombatAnimationPreset.Plunge)
        {
            ApplyPlungeSteerTarget(player, attack);
        }

        if (player.AttackPhase.CanAttack)
        {
            if (player.StatusEffects.IsAttackBlocked())
            {
                return;
            }

            if (_context.CurrentTick < player.WeaponSwapReadyTick)
            {
                return;
            }

            // Ranged stances normalise the weapon-swap loadout first, so the stance checked next
            // is up to date.
            if (player.WeaponStance == WeaponStance.Ranged || _equipmentSystem?.ResolveWieldedStance(player) == WeaponStance.Ranged)
            {
                _equipmentSystem?.NormalizeWeaponSwapLoadout(player, _context.CurrentTick);
            }

            if (player.WeaponStance == WeaponStance.Ranged)
            {
                _attackSystem?.BeginPlayerRangedAttack(player, direction, attack.StyleId);
                return;
            }

            _attackSystem?.BeginPlayerAttack(player, direction, attack.StyleId);
            return;
        }

        _attackSystem?.UpdatePlayerAttackAim(player, direction);
    }

    /// <summary>
    /// Applies only when the command carries a target. The target's Z is stored in the Y field.
    /// </summary>
    private static void ApplyPlungeSteerTarget(PlayerState player, MeleeAttackCommand attack)
    {
        if (!attack.HasTarget)
        {
            return;
        }

        player.HasPlungeSteerTarget = true;
        player.PlungeSteerTargetX = attack.TargetX;
        player.PlungeSteerTargetY = attack.TargetZ;
    }

    /// <summary>
    /// The plunge window needs the jump to reach a set fraction of apex height and not be past half
    /// its arc plus slack. Elapsed ticks include PostArcLockTicks. For example, with 40 total
    /// ticks, 30 remaining and a lock of 4, elapsed is 14, against a limit of 20 plus slack.
    /// </summary>
    private static bool IsInApexPlungeWindow(PlayerState player)
    {
        if (!player.IsAirborne || player.JumpTotalTicks <= 0)
        {
            return false;
        }

        if (player.JumpHeight < PlayerJumpTuning.ApexHeight * PlayerJumpTuning.PlungeApexBandFraction)
        {
            return false;
        }

        int elapsed = player.JumpTotalTicks + PhysicsMovementSystem.PostArcLockTicks - player.JumpTicksRemaining;
        return elapsed <= player.JumpTotalTicks / 2 + PlayerJumpTuning.PlungeApexSlackTicks;
    }

    /// <summary>
    /// Faster movement makes the plunge lower and quicker. The speed ratio's excess over 1 is
    /// clamped, and it shortens the height, the drop ticks and the total ticks. The wind-up spans
    /// the apex hold plus the drop, so the strike lands at the end of the descent.
    /// </summary>
    private void BeginAirbornePlunge(PlayerState attacker, Vector2 direction)
    {
        // Does nothing while locomotion blocks attacks. A queued plunge stays pending for a later
        // tick.
        if (ActorLocomotionPolicy.BlocksAttack(attacker))
        {
            return;
        }

        attacker.PlungeTriggered = true;
        attacker.PlungePending = false;
        float baseMoveSpeed = MathF.Max(0.1f, PlayerMovementTuning.ResolveBaseMoveSpeed());
        float runRamp = Math.Clamp(attacker.RunRampFactor, 0f, 1f);
        float runMultiplier = 1f + (PlayerRunTuning.RunSpeedMultiplier - 1f) * runRamp;
        float statusMultiplier = StatusSpeedClamp.Player(attacker.StatusEffects.GetSpeedMultiplier());
        float speedRatio = attacker.MoveSpeed * statusMultiplier * runMultiplier / baseMoveSpeed;
        float speedExcess = Math.Clamp(speedRatio - 1f, 0f, PlayerJumpTuning.PlungeSpeedRefExcess);
        float heightScale = 1f - PlayerJumpTuning.PlungeSpeedHeightPenalty * speedExcess;
        float plungeHeight = attacker.JumpHeight * heightScale;
        float dropScale = 1f - PlayerJumpTuning.PlungeSpeedDropTicksPenalty * speedExcess;
        int dropTicks = Math.Max(1, (int)MathF.Round(PlayerJumpTuning.PlungeDropTicks * dropScale));
        int baseTotalTicks = PlayerJumpTuning.PlungeApexHoldTicks + PlayerJumpTuning.PlungeDropTicks;
        float totalScale = 1f - PlayerJumpTuning.PlungeSpeedTotalDurationPenalty * speedExcess;
        int totalTicks = Math.Max(1, (int)MathF.Round(baseTotalTicks * totalScale));
        // The apex hold is whatever of the total remains after the drop, never negative.
        int apexHoldTicks = Math.Max(0, totalTicks - dropTicks);
        attacker.BeginPlunge(dropTicks, plungeHeight);
        attacker.PlungeApexHoldTicks = apexHoldTicks;
        // Both callers have already checked that the attack system exists.
        _attackSystem!.BeginPlayerAttack(attacker, direction, AttackStyleId.Plunge);

        AttackStateComponent phase = attacker.AttackPhase;
        phase.WindupTicks = Math.Max(1, apexHoldTicks + dropTicks);
        phase.StrikeTicks = Math.Max(1, PlayerJumpTuning.PlungeStrikeTicks);
        phase.RecoveryTicks = Math.Max(1, PlayerJumpTuning.PlungeRecoveryTicks);
        phase.PlungeDamageMultiplier = DamageSystem.ResolvePlungeSpeedDamageMultiplier(speedExcess);

        SeismicChargeState seismic = attacker.SeismicCharge;
        // An armed seismic charge feeds its bonus, source skill and radius into this plunge and is
        // used up. A charge that has a skill but is no longer armed is simply cleared.
        if (seismic.IsArmed(_context.CurrentTick))
        {
            float outputMultiplier = float.IsFinite(seismic.DamageOutputMultiplier) ? MathF.Max(0f, seismic.DamageOutputMultiplier) : 1f;
            phase.PlungeSkillOutputMultiplier = (1f + MathF.Max(0f, seismic.RankedBonus)) * outputMultiplier;
            phase.PlungeSourceSkillId = seismic.SkillId;
            phase.PlungeRadiusOverride = MathF.Max(0f, seismic.Radius);
            attacker.SeismicCharge = default;
        }
        else if (seismic.SkillId > 0)
        {
            attacker.SeismicCharge = default;
        }

        attacker.AttackPhase = phase;
    }

    /// <summary>
    /// Fires queued plunges once the jump reaches its apex window. A pending flag is cleared only
    /// on landing or death, so a plunge that misses the window waits until then.
    /// </summary>
    private void ProcessPendingApexPlunges()
    {
        if (_attackSystem is null)
        {
            return;
        }

        _context.ReadPlayers(_playerReadBuffer);
        foreach (PlayerState player in _playerReadBuffer)
        {
            if (!player.PlungePending)
            {
                continue;
            }

            if (!player.IsAirborne || !player.IsAlive)
            {
                player.PlungePending = false;
            }
            else if (!player.PlungeTriggered && IsInApexPlungeWindow(player) &&
                     !player.StatusEffects.IsAttackBlocked() &&
                     _context.CurrentTick >= player.WeaponSwapReadyTick &&
                     _attackSystem.PlungeWeaponEligible(player))
            {
                BeginAirbornePlunge(player, new Vector2(player.LastAttackDirX, player.LastAttackDirY));
            }
        }
    }

    private void ProcessMeleeAttackModifierCommand(MeleeAttackModifierCommand cmd)
    {
        PlayerState? player = _context.GetPlayerIfExists(cmd.PlayerId);
        if (player is null || !player.IsAlive)
        {
            return;
        }

        AttackStateComponent phase = player.AttackPhase;
        // Modifiers only change an attack that is in its Preparing or Strike phase. The phase is
        // written back only when the modifier actually differs.
        if (phase.CurrentPhase != AttackPhase.Preparing && phase.CurrentPhase != AttackPhase.Strike)
        {
            return;
        }

        if (phase.ActiveModifier != cmd.Modifier)
        {
            phase.ActiveModifier = cmd.Modifier;
            player.AttackPhase = phase;
        }
    }

    private void ProcessCastSkillCommand(CastSkillInputCommand command)
    {
        if (_skillSystem is null)
        {
            NotifyCommandRejected(command.PlayerId, CommandRejectionReason.SkillUnavailable, "Skills unavailable right now.", GameMessageType.Fail);
            return;
        }

        PlayerState? player = _context.GetPlayerIfExists(command.PlayerId);
        // Pressing the slot that is currently channelling bypasses locomotion deferral and goes
        // straight to the skill system.
        bool channelingThisSlot = player?.LaserChannel is { IsActive: true } channel && channel.Slot == command.HotbarSlot;
        if (player is not null && !channelingThisSlot && DeferForLocomotion(player, command))
        {
            return;
        }

        // The player may be null here, and TryCastSkill is given it anyway.
        if (!_skillSystem.TryCastSkill(player, command.HotbarSlot, command.TargetX, command.TargetY, _context.CurrentTick,
                out string? reason, out SkillCastRejectReason rejectReason))
        {
            // A structured reject reason goes to the client as a reject event. Otherwise the text
            // reason is shown as a throttled notice. Both paths then emit a cast-cancelled event.
            if (rejectReason != SkillCastRejectReason.None)
            {
                _skillSystem.EmitCastRejected(command.PlayerId, rejectReason);
                _skillSystem.EmitCastCancelled(command.PlayerId);
                return;
            }

            NotifyCommandRejected(command.PlayerId, CommandRejectionReason.SkillRejected, reason ?? "Skill cast denied.", GameMessageType.Info);
            _skillSystem.EmitCastCancelled(command.PlayerId);
        }
    }

    private void ProcessRangedReleaseCommand(RangedReleaseCommand command)
    {
        PlayerState? player = _context.GetPlayerIfExists(command.PlayerId);
        if (player is null || !player.IsAlive || !player.IsSpawned)
        {
            return;
        }

        // The release direction is passed on unnormalised, and only for a living, spawned player.
        var direction = new Vector2(command.DirectionX, command.DirectionZ);
        _attackSystem?.HandleRangedRelease(player, direction);
    }
}
