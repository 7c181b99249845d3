/*
 * Runs a scripted multi-city settlement scenario on the shared simulation and audits its gold and
 * items. Start validates and deep-copies a scenario, places each city's shelter and creates
 * resident players. It then enqueues tick-1 commands for identities, classes, clans, charters and
 * structures, and subscribes RecordGold to the wallet. Update's first pass checks the committed
 * clan projection and pays treasury endowments. Later passes run strategy, recovery, shipments,
 * defence, raids, maintenance, jobs and work in that order, mostly on ticks divisible by 50 or
 * 500. Residents are steered through duty and target fields and next-tick input commands, while
 * goods move between city stock, inventories and cargo.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using GameAgent.Abstractions;
using CombatCore.Determinism;
using BrileTec.Shared.Building;
using BrileTec.Shared.GameData;
using BrileTec.Shared.GameData.Scenario;
using BrileTec.Shared.Settlement;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Diplomacy;
using BrileTec.Simulation.Input;
using BrileTec.Simulation.Npcs;
using BrileTec.Simulation.Settlement;
using BrileTec.Simulation.Social;
using BrileTec.Simulation.Systems;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.WorldLab;

/// <summary>
/// One instance per simulation context. Start returns the existing instance when called again with
/// the same seed and definition, so context.WorldLab and this object's State always describe the
/// same scenario run.
/// </summary>
public sealed class WorldLabWorld
{
    /// <summary>
    /// The simulation this lab reads and mutates. Every tick number, player, charter and tower
    /// lookup goes through it.
    /// </summary>
    readonly SimulationContext _context;
    /// <summary>
    /// Sink for input commands. It is assigned through the object initializer in Start, which a
    /// readonly field would not allow. Commands sent through it are stamped for the next tick, so
    /// their effects are observed one or more passes later.
    /// </summary>
    Action<ICommand> _enqueue;

    /// <summary>
    /// Ticks between clan strategy boundaries. At the 50 ticks per second that the resident clock
    /// uses, this is 1,200 simulated seconds.
    /// </summary>
    public const int StrategyPeriodTicks = 60000;

    /// <summary>
    /// Removes a proportional share of a city's recorded purchase cost for an item, using the stock
    /// count from before the caller deducts the quantity. For example, cost 120 over a stock of 10
    /// with 3 taken yields 36 and leaves 84. Taking the whole stock returns the full cost so no
    /// rounding residue stays behind. An empty stock returns zero.
    /// </summary>
    static decimal TakeStockCost(WorldLabCity city, int itemId, int quantity)
    {
        decimal cost = city.StockPurchaseCost.GetValueOrDefault(itemId);
        int stock = city.Stock.GetValueOrDefault(itemId);
        // The stock == quantity branch comes first so that a complete withdrawal clears the cost
        // exactly instead of through a division.
        decimal taken = stock == quantity ? cost : stock > 0 ? cost * quantity / stock : 0m;
        // Callers must deduct the stock after this call. Withdraw, TryStartShipment and
        // TryStartMerchantShipment all call it before their Stock decrement.
        city.StockPurchaseCost[itemId] = cost - taken;
        return taken;
    }

    /// <summary>
    /// Books a signed item movement into the item ledger that ReconcileItems checks. Positive
    /// quantities count as production. Negative ones count as destruction when flagged, otherwise
    /// as consumption. Every movement is also added, signed, to the per-reason flow total. For
    /// example, -5 with destruction adds 5 to Destruction and subtracts 5 from Flows[reason].
    /// Checked arithmetic throws OverflowException instead of wrapping.
    /// </summary>
    public void RecordItemFlow(int itemId, int quantity, string reason, bool destruction = false)
    {
        // Non-positive item ids and zero quantities are ignored, so they never create an empty
        // account.
        if (itemId <= 0 || quantity == 0)
            return;
        // Accounts are created lazily on first movement.
        if (!State.Items.TryGetValue(itemId, out var account))
            State.Items[itemId] = account = new WorldLabItemAccount();
        if (quantity > 0)
            account.Production = checked(account.Production + quantity);
        else if (destruction)
            account.Destruction = checked(account.Destruction - quantity);
        else
            account.Consumption = checked(account.Consumption - quantity);
        account.Flows[reason] = checked(account.Flows.GetValueOrDefault(reason) + quantity);
    }

    /// <summary>
    /// Seeds the item ledger once per world. City stock becomes the opening balance. Residents' bag
    /// and equipment items are booked as production under one reason, so ReconcileItems treats them
    /// as created by the scenario rather than present at opening. The resident players must already
    /// exist, because the player lookup result is used without a null check.
    /// </summary>
    internal void RecordStartingItems()
    {
        // The flag makes repeated calls harmless. The flag is set before any counting, so later
        // calls return immediately even if they happen on another tick.
        if (State.ItemsInitialized)
            return;
        State.ItemsInitialized = true;
        // Only Opening is raised here, not Production, which keeps city starting stock out of the
        // production totals.
        foreach (var city in State.Cities)
        {
            foreach ((int itemId, int quantity) in city.Stock)
            {
                if (!State.Items.TryGetValue(itemId, out var account))
                    State.Items[itemId] = account = new WorldLabItemAccount();
                account.Opening += quantity;
            }
        }
        foreach (var resident in State.Residents)
        {
            var player = _context.GetPlayerIfExists(resident.ActorId);
            // Equipment slots are counted alongside the bag because ReconcileItems counts both
            // when it totals closing balances.
            foreach (var item in player.InventoryState.Slots.Concat(player.EquipmentState.Slots))
                if (!item.IsEmpty)
                    RecordItemFlow(item.TemplateId, item.Quantity, "class starting loadout");
        }
    }

    /// <summary>
    /// Wallet listener attached in Start. Faucets, sinks and transfers add their amounts to world
    /// totals. Any other transaction class is only counted as a balance sync. Every transaction
    /// also adds to a flow keyed by class and reason. Each lab city then gets receipts and expenses
    /// for transfers touching its treasury account.
    /// </summary>
    void RecordGold(WalletTransactionRecord transaction)
    {
        if (transaction.Class == WalletTransactionClass.Faucet)
            State.GoldFaucets += transaction.Amount;
        else if (transaction.Class == WalletTransactionClass.Sink)
            State.GoldSinks += transaction.Amount;
        else if (transaction.Class == WalletTransactionClass.Transfer)
            State.GoldTransfers += transaction.Amount;
        else
            State.GoldBalanceSyncs++;
        // The key combines class and reason, such as "Transfer:SettlementDeposit", so the same
        // reason under different classes stays separate.
        string key = transaction.Class.ToString() + ":" + transaction.Reason.ToString();
        State.GoldFlows[key] = checked(State.GoldFlows.GetValueOrDefault(key) + transaction.Amount);
        // A transfer from a treasury to itself raises both receipts and expenses, but its net is
        // zero, so it adds no per-city flow entry.
        foreach (var city in State.Cities)
        {
            long net = 0;
            if (transaction.Source == EconomyAccountRef.SettlementTreasury(city.Id))
            {
                city.TreasuryExpenses += transaction.Amount;
                net -= transaction.Amount;
            }
            if (transaction.Destination == EconomyAccountRef.SettlementTreasury(city.Id))
            {
                city.TreasuryReceipts += transaction.Amount;
                net += transaction.Amount;
            }
            // Only a non-zero net change is recorded. Per-city flows therefore show the treasury's
            // signed change per reason.
            if (net != 0)
                city.TreasuryFlows[transaction.Reason.ToString()] =
                    checked(city.TreasuryFlows.GetValueOrDefault(transaction.Reason.ToString()) + net);
        }
    }

    /// <summary>
    /// Compares each lab city's charter balance with the receipts and expenses RecordGold saw.
    /// Opening is reported as zero because treasuries are restored empty and the endowment itself
    /// arrives as a recorded Mint transfer. Difference is closing minus receipts plus expenses,
    /// which is zero when every treasury movement went through the wallet. A city with no charter
    /// reports a closing of zero.
    /// </summary>
    public object[] ReconcileTreasuries()
    {
        return State.Cities.Select(city =>
        {
            long balance = _context.Settlements.TryGetCharter(city.Id, out var charter) ? charter.TreasuryBalance : 0L;
            return (object)new
            {
                CityId = city.Id,
                Opening = 0,
                Receipts = city.TreasuryReceipts,
                Expenses = city.TreasuryExpenses,
                Closing = balance,
                Difference = balance - city.TreasuryReceipts + city.TreasuryExpenses,
                Flows = city.TreasuryFlows.ToArray()
            };
        }).ToArray();
    }

    /// <summary>
    /// Totals gold held in every player purse and every charter treasury and checks it against
    /// opening plus faucets minus sinks. Transfers are left out of Difference because they only
    /// move gold between counted accounts. For example, opening 500, faucets 200, sinks 50 and
    /// closing 650 gives a difference of zero.
    /// </summary>
    public object ReconcileGold()
    {
        // All charters are summed, not just the lab's cities, and money is widened to long before
        // summing.
        long closing = _context.GetAllPlayers().Sum(p => (long)p.Money) +
            _context.Settlements.GetChartersOrdered().Sum(c => c.TreasuryBalance);
        return new
        {
            Opening = State.GoldOpening,
            Faucets = State.GoldFaucets,
            Sinks = State.GoldSinks,
            Transfers = State.GoldTransfers,
            Closing = closing,
            Difference = closing - State.GoldOpening - State.GoldFaucets + State.GoldSinks,
            BalanceSyncs = State.GoldBalanceSyncs,
            Flows = State.GoldFlows.ToArray(),
            Scope = "Player purses and city treasuries; shops and unclaimed loot are external sources/sinks"
        };
    }

    /// <summary>
    /// Counts every item present at closing and compares it with opening plus production minus
    /// consumption and destruction from the ledger. Counted places are player bags and equipment,
    /// city stock, shipment cargo, world pickups other than health orbs, and loot containers.
    /// Withdraw and deposits move items between places that are all counted here, which is why they
    /// record no flows.
    /// </summary>
    public object[] ReconcileItems()
    {
        // Sorted so the per-item totals come out in ascending item id.
        var closing = new SortedDictionary<int, long>();

        // Ignores non-positive ids and quantities, matching the guards in RecordItemFlow.
        void Count(int id, int quantity)
        {
            if (id > 0 && quantity > 0)
                closing[id] = closing.GetValueOrDefault(id) + quantity;
        }

        foreach (var player in _context.GetAllPlayers())
            foreach (var item in player.InventoryState.Slots.Concat(player.EquipmentState.Slots))
                if (!item.IsEmpty)
                    Count(item.TemplateId, item.Quantity);
        foreach (var city in State.Cities)
            foreach ((int itemId, int quantity) in city.Stock)
                Count(itemId, quantity);
        foreach (var shipment in State.Shipments)
            foreach ((int itemId, int quantity) in shipment.Cargo)
                Count(itemId, quantity);
        // Health orbs are world pickups but not items, so they are excluded.
        foreach (var pickup in _context.GetAllWorldPickups())
            if (!pickup.IsHealthOrb)
                Count(pickup.ItemTemplateId, pickup.Quantity);
        foreach (var container in _context.GetAllLootContainers())
            foreach (var stack in container.Items)
                Count(stack.TemplateId, stack.Quantity);

        // The union of ledger ids and counted ids reports items that exist without ever being
        // booked, as well as booked items that vanished. An id with no account is compared against
        // an all-zero account.
        return State.Items.Keys.Union(closing.Keys).Order().Select(id =>
        {
            var account = State.Items.GetValueOrDefault(id) ?? new WorldLabItemAccount();
            long closed = closing.GetValueOrDefault(id);
            // Expected closing: for example, opening 10, production 4, consumption 3 and
            // destruction 1 gives 10. A count of 9 then reports a difference of -1.
            long expected = account.Opening + account.Production - account.Consumption - account.Destruction;
            return (object)new
            {
                ItemId = id,
                account.Opening,
                account.Production,
                account.Consumption,
                account.Destruction,
                Closing = closed,
                Difference = closed - expected,
                Flows = account.Flows.ToArray()
            };
        }).ToArray();
    }

    /// <summary>
    /// The deep copy made in Start, so later changes to the caller's definition object do not reach
    /// the running world.
    /// </summary>
    public WorldStartScenarioDefinition Definition { get; }
    /// <summary>
    /// All mutable scenario data: cities, residents, jobs, shipments, ledgers, reports and clan
    /// policies.
    /// </summary>
    public WorldLabState State { get; }

    /// <summary>
    /// Private so that Start, with its validation and one-world rule, is the only way to create the
    /// lab.
    /// </summary>
    WorldLabWorld(SimulationContext context, WorldStartScenarioDefinition definition, WorldLabState state)
    {
        _context = context;
        Definition = definition;
        State = state;
    }

    /// <summary>
    /// Builds the scenario in a fixed order. It validates, returns or rejects an existing world,
    /// and requires an empty world. It then lays out cities and residents, publishes the world and
    /// claim areas, places resident players, and enqueues the tick-1 restore commands. Last, it
    /// captures opening gold and hooks wallet auditing. Returns the world whose state the enqueued
    /// commands will complete on tick 1.
    /// </summary>
    public static WorldLabWorld Start(SimulationContext context, SimulationSystems systems,
        WorldStartScenarioDefinition definition, ulong seed, Action<ICommand> enqueue)
    {
        // Every validation message is joined into one ArgumentException, so callers see all
        // problems at once.
        var validation = definition.Validate(context.GameData, context.ItemTemplates).ToList();
        if (validation.Count > 0)
            throw new ArgumentException(string.Join("; ", validation), nameof(definition));
        // A second Start on an initialized context is accepted only with the same seed and an
        // identical definition, compared through ordinal JSON text. It then returns the running
        // world without enqueuing anything.
        WorldLabWorld existing = context.WorldLab;
        if (existing != null)
        {
            if (existing.State.Seed != seed ||
                !string.Equals(JsonSerializer.Serialize(existing.Definition),
                    JsonSerializer.Serialize(definition), StringComparison.Ordinal))
                throw new InvalidOperationException("An initialized world cannot change scenario content, tuning or seed.");
            return existing;
        }
        // Rejects any world that has already advanced or holds players, charters or towers. It
        // also needs the multi-arena layout that shelter placement and province centres depend on.
        if (context.CurrentTick != 0 || context.GetAllPlayers().Count != 0 ||
            context.Settlements.GetChartersOrdered().Count != 0 || context.GetAllTowers().Count != 0 ||
            context.MultiArena == null)
            throw new InvalidOperationException("World scenarios require an empty new-world namespace.");

        // A JSON round trip gives a private copy of the definition that the world keeps.
        definition = JsonSerializer.Deserialize<WorldStartScenarioDefinition>(JsonSerializer.Serialize(definition))!;
        var state = new WorldLabState
        {
            ScenarioId = definition.Id,
            ScenarioKey = definition.Key,
            ScenarioRevision = definition.Revision,
            Seed = seed
        };
        // These restore records are filled per city and only enqueued after every city is laid
        // out.
        var settlementRecords = new List<RestoredSettlementRecord>();
        var structureRecords = new List<RestoredStructureRecord>();
        // Starts from the current claim catalog and appends one claim per city. The whole list is
        // applied after the loop, so FindShelter sees the catalog as it stood before Start.
        var areas = SettlementAreaCatalog.All.ToList();
        // Structure ids are handed out from 1 in city order. The final value is passed on as the
        // next free id.
        long nextStructureId = 1;
        // Cities, and residents below, are walked in id order, so structure ids and resident
        // records do not depend on definition order.
        foreach (var city in definition.Cities.OrderBy(c => c.Id))
        {
            // Each city needs a navigation grid for its arena. Without one, Start throws before
            // any world state is published.
            var grid = context.GetGridForArena(city.ArenaIndex) ??
                throw new InvalidOperationException("Province navigation is missing.");
            var province = context.MultiArena!.ArenaCenters[city.ArenaIndex];
            var piece = context.GameData.BuildPieces[city.ShelterTemplateId];
            (float x, float z) = FindShelter(context, city, piece, province.X + city.OffsetX, province.Z + city.OffsetZ);
            // The shelter centre's grid cell anchors the charter position, the claim box and the
            // starter layout cells.
            var center = grid.WorldToGrid(x, z);
            var residents = city.Residents.OrderBy(r => r.Id).ToArray();
            // Single throws unless exactly one resident of the city is a steward. That steward
            // founds the charter and owns the shelter structures.
            var founder = residents.Single(r => r.Role == WorldResidentRole.Steward);
            var founderKey = ResidentKey(definition.Id, founder.Id);
            // Member keys use the same ResidentKey format later checked by Authorized. The steward
            // becomes Owner and everyone else Resident.
            var members = residents.Select(r => new RestoredSettlementMemberRecord(
                ResidentKey(definition.Id, r.Id),
                (byte)(r.Id == founder.Id ? SettlementRole.Owner : SettlementRole.Resident))
            { DisplayName = r.Name }).ToArray();
            settlementRecords.Add(new RestoredSettlementRecord(city.Id, city.Name, founderKey,
                city.ArenaIndex, center.X, center.Z, 0, 0, 0, 0, 0, members));
            // The claim spans grid cells from -8 to +8 around the centre, a 17 by 17 cell
            // buildable box.
            areas.Add(new SettlementAreaDefinition
            {
                Id = $"world-{definition.Id}-city-{city.Id}",
                ArenaIndex = city.ArenaIndex,
                Zone = SettlementZone.BuildableClaim,
                MinGridX = center.X - 8,
                MaxGridX = center.X + 8,
                MinGridZ = center.Z - 8,
                MaxGridZ = center.Z + 8
            });
            // One shelter piece per starter layout cell, offset from the centre cell. Each record
            // stores world and grid positions and full health.
            foreach ((int dx, int dz) in StarterShelterLayout.Cells)
            {
                var p = grid.GridToWorld(center.X + dx, center.Z + dz);
                structureRecords.Add(new RestoredStructureRecord(nextStructureId++, founderKey, city.Id,
                    piece.Id, (byte)piece.Kind, p.X, 0, p.Z, center.X + dx, center.Z + dz,
                    0, piece.MaxHealth, city.ArenaIndex, false));
            }

            // The endowment is the upkeep quote for the starter shelter's cell count times the
            // scenario's number of upkeep periods. For example, a quote of 10 gold per period over
            // 6 periods grants 60. Checked multiplication throws instead of wrapping. Starting
            // stock is kept in a sorted dictionary so stock walks are in item id order.
            state.Cities.Add(new WorldLabCity
            {
                Id = city.Id,
                Name = city.Name,
                ClanId = city.ClanId,
                ArenaIndex = city.ArenaIndex,
                X = x,
                Z = z,
                Capacity = city.StorageCapacity,
                Stock = new SortedDictionary<int, int>(city.InitialStock.ToDictionary(s => s.ItemTemplateId, s => s.Quantity)),
                InitialTreasuryGrant = checked(SettlementSystem.QuoteUpkeep(StarterShelterLayout.Cells.Count).GoldPerPeriod *
                    definition.TreasuryUpkeepPeriods),
                ResourcePickupIds = city.ResourcePickupIds.Order().ToArray()
            });
            // Each resident gets a fresh brain. Its active time is offset by a random fraction so
            // that residents do not all switch activity on the same tick.
            foreach (var resident in residents)
            {
                var brain = new ResidentState { Generation = 1, CharacterEstablished = true };
                ResidentSimulationClock.Initialize(brain, 50, definition.RestMinutes);
                // The draw is scoped by a fixed stream tag plus city and resident id, so each
                // resident's jitter depends only on the seed and ids, not on iteration order.
                var jitter = context.AuthoritativeRng.CreateScopedStream(0x574C5253, 0, city.Id, resident.Id, 0);
                // Jitter covers up to ActiveMinutes × 30 seconds at 50 ticks per second, which is
                // half the active window. For example, ActiveMinutes 10 and a draw of 0.4 give
                // 6,000 ticks, or 120 seconds.
                brain.ActiveTicks = (long)(jitter.NextFloat() * definition.ActiveMinutes * 30 * 50);
                brain.ActiveSeconds = brain.ActiveTicks / 50d;
                state.Residents.Add(new WorldLabResident
                {
                    ActorId = resident.Id,
                    Key = ResidentKey(definition.Id, resident.Id),
                    Name = resident.Name,
                    ClassId = resident.ClassId,
                    CityId = city.Id,
                    Role = resident.Role,
                    Brain = brain
                });
            }
        }

        // The command sink is set before the world is published, so Update can enqueue as soon as
        // the context exposes the world.
        var world = new WorldLabWorld(context, definition, state) { _enqueue = enqueue };
        // Publishing here lets the tick-1 commands and Update find the world through the context.
        context.WorldLab = world;
        SettlementAreaCatalog.Apply(areas);
        // Lab residents replace the free-roaming population and wave spawning is switched off.
        // Only scenario actors then populate these provinces.
        systems.FreeRoamer.ResidentsReplacePopulation = true;
        systems.Wave.IsActive = false;
        // Players are created in actor id order, so any id-dependent setup happens identically on
        // every run.
        foreach (var resident in state.Residents.OrderBy(r => r.ActorId))
        {
            var city = state.Cities.Single(c => c.Id == resident.CityId);
            var player = context.GetOrCreatePlayer(resident.ActorId);
            player.ArenaIndex = city.ArenaIndex;
            systems.EnsurePlayer(resident.ActorId, resident.Name);
            var grid = context.GetGridForArena(city.ArenaIndex)!;
            // Start cells are spread by actor id: x offset 4 + (id % 3) × 2. For example, actor 7
            // starts 6 units east of the shelter centre. The nearest valid cell is searched within
            // radius 16.
            var start = grid.FindNearestValidCell(city.X + 4 + resident.ActorId % 3 * 2, city.Z + 4, 16) ??
                throw new InvalidOperationException("Resident startup location is blocked.");
            // Player Y holds the ground-plane Z coordinate throughout this class.
            player.X = start.X;
            player.Y = start.Z;
            player.ArenaIndex = city.ArenaIndex;
            // Both commands are stamped for tick 1. The identity binding is what Authorized later
            // matches against the resident's key.
            enqueue(new BindSettlerIdentityCommand(1, resident.ActorId, resident.Key, resident.ActorId, resident.Name));
            enqueue(new SelectClassInputCommand(1, resident.ActorId, resident.ClassId));
        }
        // The residents' clans are committed with the same tick-1 batch, so the first update finds
        // the clan projection it checks before paying the endowments.
        enqueue(new RecordClanMembershipCommand(1, 1, state.Residents.OrderBy(r => r.ActorId)
            .Select(r => new PrincipalClanMembership(r.Key, state.Cities.Single(c => c.Id == r.CityId).ClanId))
            .ToArray()));
        // Charters are restored on tick 1 with the records built above. Their treasuries start
        // empty and are funded by Update's endowment pass.
        enqueue(new SettlementRestoreCommand(1, settlementRecords, 100));
        enqueue(new WorldPropertyRestoreCommand(1, nextStructureId, 7, 0, structureRecords, 101));
        // Opening gold covers player purses only. Treasuries are still empty at this point and are
        // funded later through recorded Mint transfers.
        state.GoldOpening = context.GetAllPlayers().Sum(p => (long)p.Money);
        // Gold auditing requires the concrete WalletService, whose TransactionRecorded event feeds
        // RecordGold. Any other wallet makes Start throw.
        if (systems.Wallet is WalletService wallet)
            wallet.TransactionRecorded += world.RecordGold;
        else
            throw new InvalidOperationException("World laboratory requires the auditable shared wallet.");
        return world;
    }

    /// <summary>
    /// For example, scenario 3 and actor 12 give "resident:world-3-12". The same key appears in
    /// charter membership, clan membership and the settler binding.
    /// </summary>
    public static string ResidentKey(int scenarioId, int actorId) => $"resident:world-{scenarioId}-{actorId}";

    /// <summary>
    /// Searches square rings of grid cells around the desired point, out to radius 20. It returns
    /// the first centre where the spawn is valid and every starter layout cell passes placement
    /// against an empty day-zero grid with no towers. Each cell must also stay clear of any
    /// claim-area failure. Rings are scanned by rows and then columns, so ties resolve the same way
    /// on every run.
    /// </summary>
    static (float x, float z) FindShelter(SimulationContext context, WorldStartCity city,
        BuildPieceDefinition piece, float desiredX, float desiredZ)
    {
        var grid = context.GetGridForArena(city.ArenaIndex)!;
        // An empty placement grid over the navigation grid, so the search ignores structures and
        // only tests terrain and claims.
        var day0 = new SimulationBuildPlacementGrid(grid);

        // A cell is buildable when the terrain check passes with the fixed 2.5 tolerance.
        bool IsBuildable(float px, float pz)
        {
            return TerrainHeight.IsBuildableCell(context.MultiArena!, city.ArenaIndex, px, pz, 2.5f);
        }

        var raw = grid.WorldToGrid(desiredX, desiredZ);
        // 21 rings cover at most 41 × 41 candidate centres before giving up.
        for (int radius = 0; radius <= 20; radius++)
        for (int dz = -radius; dz <= radius; dz++)
        for (int dx = -radius; dx <= radius; dx++)
        {
            // Skips interior cells so each ring only tests its own border, where the Chebyshev
            // distance equals the radius.
            if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != radius)
                continue;
            var center = grid.GridToWorld(raw.X + dx, raw.Z + dz);
            // The centre must also be a valid spawn position, because the shelter world
            // coordinates become the city position.
            if (!grid.IsValidSpawnPosition(center.X, center.Z))
                continue;
            bool legal = true;
            // Every layout cell must be legal. The first failing cell rejects the whole candidate.
            foreach ((int fx, int fz) in StarterShelterLayout.Cells)
            {
                var p = grid.GridToWorld(raw.X + dx + fx, raw.Z + dz + fz);
                var request = new BuildPlacementRequest(piece, p.X, p.Z, 0);
                var result = BuildPlacementEvaluator.Evaluate(
                    ref request,
                    day0, Array.Empty<BuildPlacementTower>(), IsBuildable);
                // A placement can be valid for the piece yet still fall in a settlement area that
                // forbids it, so both checks are required.
                if (!result.IsValid || SettlementAreaCatalog.TryGetPlacementFailure(
                        city.ArenaIndex, result.FootprintCells, out _))
                {
                    legal = false;
                    break;
                }
            }
            if (legal)
                return (center.X, center.Z);
        }
        // Start lets this propagate, so a city with no legal site aborts the scenario.
        throw new InvalidOperationException($"No legal shelter site in {city.Name}.");
    }

    /// <summary>
    /// Called once per tick. Until endowments are paid, each call verifies clan membership and
    /// funds treasuries instead of running residents. No subsystem runs on the tick that pays them.
    /// Afterwards the subsystems run in a fixed order: strategy before anything that reads
    /// Priority, and recovery and shipments before defence, raids and work, which skip residents
    /// those passes have claimed.
    /// </summary>
    internal void Update(SimulationSystems systems)
    {
        if (State.EndowmentsApplied)
        {
            UpdateStrategy();
            UpdateRecovery(systems);
            UpdateShipments(systems);
            UpdateDefense();
            UpdateRaids();
            UpdateMaintenance(systems);
            UpdateJobs(systems);
            UpdateWork(systems);
            // Every 72,000 ticks each city appends a report with work counters, treasury, upkeep
            // cover and stock figures.
            if (_context.CurrentTick % 72000 == 0)
            {
                foreach (var city in State.Cities)
                {
                    // Upkeep is quoted on the city's current tower count, so destroyed or added
                    // structures change the reported cover.
                    var towers = _context.GetAllTowers().Count(t => t.SettlementId == city.Id);
                    _context.Settlements.TryGetCharter(city.Id, out var settlementCharter);
                    var quote = SettlementSystem.QuoteUpkeep(towers);
                    // Items with fewer than 12 in stock are counted as short. UsefulWork minus
                    // Patrols reports work other than patrols.
                    State.Days.Add(new WorldLabDayReport(
                        _context.CurrentTick, city.Id, city.UsefulWork, city.BlockedWork,
                        city.Deliveries, city.Losses, city.Deaths, city.Raids,
                        settlementCharter.TreasuryBalance, quote.TreasuryCover(settlementCharter.TreasuryBalance),
                        city.Stock.Values.Sum(), city.Stock.Count(s => s.Value < 12),
                        city.UsefulWork - city.Patrols, city.ReceivedDeliveries, city.MerchantDeliveries,
                        settlementCharter.UpkeepDebtPeriods));
                }
                // Once the list passes 360 entries, the six oldest are removed, which bounds the
                // saved report history.
                if (State.Days.Count > 360)
                    State.Days.RemoveRange(0, 6);
            }
            return;
        }

        // Throws unless each resident's recorded clan matches the city's clan. The tick-1
        // membership command is what makes this hold on the first update.
        foreach (var resident in State.Residents)
        {
            var city = State.Cities.Single(c => c.Id == resident.CityId);
            if (_context.RecordedClans.GetClanId(resident.Key) != city.ClanId)
                throw new InvalidOperationException("World-start clan projection is not committed.");
        }
        // Each city's flag is set right after its own transfer. If a later city's transfer throws,
        // an earlier city is not paid twice when the pass is retried.
        foreach (var city in State.Cities)
        {
            if (!city.EndowmentApplied)
            {
                // A Mint-to-treasury transfer with the ScenarioReward reason. RecordGold books it
                // as a treasury receipt, which keeps ReconcileTreasuries' zero opening correct.
                if (!systems.Wallet.TryTransferAccounts(EconomyAccountRef.Mint,
                        EconomyAccountRef.SettlementTreasury(city.Id), city.InitialTreasuryGrant,
                        WalletTransactionReason.ScenarioReward, city.Id, _context.CurrentTick))
                    throw new InvalidOperationException("World-start treasury endowment failed.");
                city.EndowmentApplied = true;
            }
        }

        // Set only after every city was paid. From the next tick on, Update runs the scenario
        // subsystems.
        State.EndowmentsApplied = true;
    }

    /// <summary>
    /// Every 50 ticks, bounds each guard's combat and lets escorts answer attacks on their driver.
    /// A guard's home is the driver of a shipment it escorts, if one is in transit or returning,
    /// otherwise the city. A fight lasts at most 1,500 ticks and must stay in the home arena within
    /// 35 units. Beyond that, the guard disengages for 500 ticks, heads home and clears its target.
    /// </summary>
    void UpdateDefense()
    {
        if (_context.CurrentTick % 50 != 0)
            return;
        // Guards currently raiding are left to UpdateRaids.
        foreach (var guard in State.Residents.Where(r => r.Role == WorldResidentRole.Guard && r.RaidTargetId == 0))
        {
            var player = _context.GetPlayerIfExists(guard.ActorId);
            var city = State.Cities.Single(c => c.Id == guard.CityId);
            var assigned = State.Shipments.FirstOrDefault(s => s.EscortId == guard.ActorId &&
                s.Status is WorldLabShipmentStatus.InTransit or WorldLabShipmentStatus.Returning);
            var driver = assigned == null ? null : _context.GetPlayerIfExists(assigned.CourierId);
            // Escorts anchor to the live driver position, so the pursuit limit follows the moving
            // convoy.
            var homeX = driver?.X ?? city.X;
            var homeZ = driver?.Y ?? city.Z;
            int homeArena = driver?.ArenaIndex ?? city.ArenaIndex;
            // The timer starts on the first pass that sees the Fight activity and is cleared
            // whenever the guard stops fighting.
            if (guard.Brain.Activity != ResidentActivity.Fight)
                guard.FightUntilTick = 0;
            else
            {
                if (guard.FightUntilTick == 0)
                    guard.FightUntilTick = _context.CurrentTick + 1500;
                // Any of the three limits ends the chase. Clearing the target with a zero id lets
                // the guard walk back instead of continuing the fight.
                if (_context.CurrentTick >= guard.FightUntilTick || player.ArenaIndex != homeArena ||
                    Distance(player.X, player.Y, homeX, homeZ) > 35)
                {
                    guard.DisengageUntilTick = _context.CurrentTick + 500;
                    guard.TargetX = homeX; guard.TargetZ = homeZ; guard.TargetArenaIndex = homeArena;
                    guard.TargetIsCrossing = false;
                    guard.FightUntilTick = 0;
                    _enqueue(new SelectTargetInputCommand(_context.CurrentTick + 1, player.PlayerId, 0, 0));
                    Report(guard, "Pursuit bound reached; regroup at protected home or convoy");
                }
            }
            // Only escorts with a driver pick new targets here. Home guards, dead guards and
            // disengaging guards skip target selection.
            if (!player.IsAlive || driver == null || _context.CurrentTick < guard.DisengageUntilTick)
                continue;
            // A target must be alive, in the guard's arena within 25 units, and have a recent
            // hostile incident with the driver. Diplomacy must allow the damage, and ties go to
            // the lowest player id.
            var local = _context.GetAllPlayers()
                .Where(p => p.IsAlive && p.ArenaIndex == player.ArenaIndex &&
                    Distance(p.X, p.Y, player.X, player.Y) <= 25d &&
                    _context.PendingHostileIncidents.HasRecentBetween(_context, p, driver) &&
                    DiplomacyResolver.CanPlayerDamage(_context, player, p.PlayerId, p.Team,
                        isIndirect: false, forceEngage: true))
                .OrderBy(p => p.PlayerId).FirstOrDefault();
            if (local != null)
                _enqueue(new SelectTargetInputCommand(_context.CurrentTick + 1, player.PlayerId,
                    local.PlayerId, 0));
        }
    }

    /// <summary>
    /// Every 50 ticks, advances artisan jobs, which are walks to a crafting station or shop and
    /// back. Each pass either consumes waypoints, interacts with the NPC, crafts or sells, or sends
    /// the job home with an outcome. Every 500 ticks it then starts new jobs for cities without a
    /// pending repair. The job list is copied because jobs are removed during the walk.
    /// </summary>
    void UpdateJobs(SimulationSystems systems)
    {
        if (_context.CurrentTick % 50 != 0)
            return;
        foreach (var job in State.Jobs.ToArray())
        {
            var resident = State.Residents.Single(r => r.ActorId == job.ActorId);
            var city = State.Cities.Single(c => c.Id == resident.CityId);
            var player = _context.GetPlayerIfExists(job.ActorId);
            // While the resident recovers, uses an item or is disengaging, the progress tick is
            // moved forward by the pass length. The pause then does not count toward the 1,500 and
            // 3,000 tick stall limits.
            if (resident.Brain.Activity == ResidentActivity.Recover || resident.RecoveryItemId > 0 ||
                _context.CurrentTick < resident.DisengageUntilTick)
            {
                job.LastProgressTick += 50;
                continue;
            }
            // A defeated artisan's job is dropped and counted as blocked work.
            if (!player.IsAlive)
            {
                Report(resident, "Artisan defeated; work cancelled and ordinary recovery required");
                city.BlockedWork++;
                State.Jobs.Remove(job);
                continue;
            }
            // Skips waypoints the player already passed by crossing an arena seam.
            job.RouteIndex =
                WorldLabRoadPlanner.AdvanceCrossedSeam(job.Route, job.RouteIndex, player.ArenaIndex, player.X, player.Y);
            // Consumes every waypoint the player is already at. Intermediate nodes need 1.5 units,
            // crossings 8, and the final node 6 units when returning. On the way out, the final
            // node needs no distance check but does need a successful NPC interaction.
            while (job.RouteIndex < job.Route.Count)
            {
                var node = job.Route[job.RouteIndex];
                double radius = job.RouteIndex == job.Route.Count - 1
                    ? job.Returning ? 6 : double.PositiveInfinity
                    : node.Crossing ? 8 : 1.5;
                // The && terms group before the ||, so the loop stops when the outbound NPC is not
                // yet reachable, the node is in another arena, or the node is still too far.
                if (!job.Returning && job.RouteIndex == job.Route.Count - 1 &&
                    !systems.Npc.TryInteract(player.PlayerId, job.NpcId, _context.CurrentTick,
                        out _, out _) ||
                    node.ArenaIndex != player.ArenaIndex || Distance(player.X, player.Y, node.X, node.Z) > radius)
                    break;
                job.RouteIndex++;
                job.LastProgressTick = _context.CurrentTick;
            }
            // A returning artisan back within 6 units of the city ends the job. The carried goods
            // stay in its inventory, and the resident's next decision is forced on the next work
            // pass.
            if (job.Returning && NearCity(player, city))
            {
                Report(resident, $"Artisan returned: {job.Outcome}");
                State.Jobs.Remove(job);
                resident.NextDecisionTick = 0;
                continue;
            }
            // With no return road, the artisan holds position. Every 1,500 ticks without progress,
            // ReturnJob replans. ReturnJob resets the progress tick, so retries stay 1,500 ticks
            // apart.
            if (job.Returning && job.Route.Count == 0)
            {
                resident.TargetX = player.X;
                resident.TargetZ = player.Y;
                resident.TargetArenaIndex = player.ArenaIndex;
                resident.TargetIsCrossing = false;
                resident.Reason = "Artisan return road unavailable; goods retained until a legal route is found";
                if (_context.CurrentTick - job.LastProgressTick >= 1500)
                {
                    ReturnJob(job, city, player, resident.Reason);
                    city.BlockedWork++;
                    Report(resident, resident.Reason);
                }
                continue;
            }
            // Waypoints remain, so the resident's target becomes the next node. A job without
            // progress for over 3,000 ticks is turned into a replanned return.
            if (job.RouteIndex < job.Route.Count)
            {
                var node = job.Route[job.RouteIndex];
                resident.Duty = job.Returning ? WorldLabDuty.Deposit : job.Duty;
                resident.TargetX = node.X;
                resident.TargetZ = node.Z;
                resident.TargetArenaIndex = node.ArenaIndex;
                resident.TargetIsCrossing = node.Crossing;
                resident.Reason = job.Returning ? "Returning from artisan work"
                    : job.Duty == WorldLabDuty.Craft ? "Carry ingredients to an existing crafting station"
                    : "Sell surplus through an existing shop";
                if (_context.CurrentTick - job.LastProgressTick > 3000)
                {
                    ReturnJob(job, city, player, "Route stalled; replan a physical return, goods retained");
                    city.BlockedWork++;
                }
                continue;
            }
            // The outbound route is used up, so the artisan should be at the NPC. The resident's
            // target is pinned to its own position so it stops walking.
            if (!job.Returning)
            {
                resident.TargetX = player.X;
                resident.TargetZ = player.Y;
                resident.TargetArenaIndex = player.ArenaIndex;
                resident.TargetIsCrossing = false;
                // A failed interaction replans the approach from the current position. The job
                // gives up only when no route exists or progress has stalled past 3,000 ticks.
                if (!systems.Npc.TryInteract(player.PlayerId, job.NpcId, _context.CurrentTick,
                        out _, out string interactFailure))
                {
                    job.Route = RouteToNpc(player.ArenaIndex, job.NpcId, player.X, player.Y);
                    job.RouteIndex = 0;
                    if (job.Route.Count == 0 || _context.CurrentTick - job.LastProgressTick > 3000)
                    {
                        ReturnJob(job, city, player, interactFailure ?? "NPC interaction refused");
                        city.BlockedWork++;
                    }
                    else
                        resident.Reason = "Interaction interrupted; return within ordinary merchant reach";
                    continue;
                }
                // Reaching the NPC is not enough. The interaction must be open, so the command is
                // enqueued for the next tick and the job waits one pass.
                if (player.ActiveNpcId != job.NpcId)
                {
                    _enqueue(new NpcInteractInputCommand(_context.CurrentTick + 1, player.PlayerId, job.NpcId));
                    continue;
                }
                // Crafts one batch. On refusal, the job returns home with the crafting system's
                // message.
                if (job.Duty == WorldLabDuty.Craft)
                {
                    if (!systems.Crafting.TryCraft(player, job.NpcId, job.RecipeId, 1, _context.CurrentTick,
                            out _, out string craftFailure))
                    {
                        ReturnJob(job, city, player, craftFailure ?? "Craft refused");
                        city.BlockedWork++;
                        continue;
                    }
                    city.UsefulWork++;
                    city.Crafts++;
                    Report(resident, "Observed crafted inventory output");
                    // A crafted output of item 1009 goes home instead of to market while city
                    // recovery stock is below its target.
                    if (job.ItemId == 1009 &&
                        RecoveryStock(city) < RecoveryStockTarget(city))
                    {
                        ReturnJob(job, city, player, "Craft complete; bring recovery supplies home");
                        continue;
                    }
                    // Otherwise the same job turns into a sale at the preferred buyer, with a
                    // fresh route and progress tick. With no buyer or no approach, the output is
                    // carried home.
                    var buyer = FindBuyer(job.ItemId, player.ArenaIndex);
                    if (buyer != null)
                    {
                        job.Duty = WorldLabDuty.Sell;
                        job.NpcId = buyer.Id;
                        job.Route = RouteToNpc(player.ArenaIndex, buyer.Id, player.X, player.Y);
                        job.RouteIndex = 0;
                        job.LastProgressTick = _context.CurrentTick;
                        if (job.Route.Count == 0)
                            ReturnJob(job, city, player, "Craft complete; buyer has no legal approach, output retained");
                    }
                    else
                        ReturnJob(job, city, player, "Craft complete; no shop buys the output");
                    continue;
                }
                // Sells up to the job quantity from matching bag slots, slot by slot. A refused
                // slot leaves its count unsold, and the loop moves on to the next slot.
                int remainingSale = job.Quantity;
                for (int slot = 0; slot < player.InventoryState.Slots.Length && remainingSale > 0; slot++)
                {
                    var item = player.InventoryState.Slots[slot];
                    if (item.TemplateId != job.ItemId || item.IsEmpty)
                        continue;
                    int amount = Math.Min(remainingSale, item.Quantity);
                    if (systems.Shop.TrySell(player, job.NpcId, slot, amount, _context.CurrentTick,
                            out _, out _))
                        remainingSale -= amount;
                }
                // Only a complete sale counts as useful work. Any remainder is blocked work and
                // stays with the artisan.
                if (remainingSale == 0) { city.UsefulWork++; city.Sales++; Report(resident, "Observed shop sale and wallet receipt"); }
                else city.BlockedWork++;
                // Every sale attempt ends the outbound leg, whatever its result.
                ReturnJob(job, city, player, remainingSale == 0 ? "Sale complete" : "Sale partially or wholly refused; unsold goods retained");
            }
        }
        // New jobs are considered on ticks divisible by 500.
        if (_context.CurrentTick % 500 != 0)
            return;
        foreach (var city in State.Cities)
        {
            // A pending repair occupies the steward, and NextArtisanTick spaces attempts apart.
            if (city.PendingRepairTowerId > 0 || _context.CurrentTick < city.NextArtisanTick)
                continue;
            var resident = State.Residents.Single(r => r.CityId == city.Id && r.Role == WorldResidentRole.Steward);
            // If the steward cannot take the job, a gatherer may act as relief artisan.
            if (!ArtisanReady(resident, city))
                resident = ReliefArtisan(city);
            if (resident == null)
                continue;
            var player = _context.GetPlayerIfExists(resident.ActorId);
            if (!NearCity(player, city) || !Authorized(resident, city))
                continue;
            // The next attempt is scheduled before trying, so a failed start also waits 3,000
            // ticks.
            city.NextArtisanTick = _context.CurrentTick + 3000;
            TryStartArtisan(systems, resident, city, player);
        }
    }

    /// <summary>
    /// Whether a resident can leave for artisan work. The player must be alive and spawned at 65%
    /// or more of the limb-limited health cap. The resident must not be fighting or recovering,
    /// have no pending item use and not be disengaging.
    /// </summary>
    bool ArtisanHealthy(WorldLabResident resident)
    {
        var player = _context.GetPlayerIfExists(resident.ActorId);
        return player is { IsAlive: true, IsSpawned: true } &&
            player.Vitals.Health >= 0.65f * LimbInjuryRuntime.HealthLimit(player) &&
            resident.Brain.Activity is not (ResidentActivity.Fight or ResidentActivity.Recover) &&
            resident.RecoveryItemId == 0 &&
            _context.CurrentTick >= resident.DisengageUntilTick;
    }

    /// <summary>
    /// Adds the place conditions to ArtisanHealthy: at the city, still authorized by the charter,
    /// and without a job.
    /// </summary>
    bool ArtisanReady(WorldLabResident resident, WorldLabCity city)
    {
        var player = _context.GetPlayerIfExists(resident.ActorId);
        return ArtisanHealthy(resident) && NearCity(player, city) && Authorized(resident, city) &&
            !State.Jobs.Any(j => j.ActorId == resident.ActorId);
    }

    /// <summary>
    /// Picks a gatherer to do artisan work. This only happens when recovery stock is under half its
    /// target or the treasury needs income, and only while the steward is unavailable. No other
    /// non-steward of the city may already hold a job. For example, a target of 12 with 5 in stock
    /// allows relief, since 5 is below 6. Among qualifying gatherers in the city's arena, the
    /// lowest actor id wins.
    /// </summary>
    WorldLabResident ReliefArtisan(WorldLabCity city)
    {
        if (RecoveryStock(city) >= RecoveryStockTarget(city) / 2 && !NeedsTreasuryIncome(city))
            return null;
        var artisan = State.Residents.Single(r => r.CityId == city.Id && r.Role == WorldResidentRole.Steward);
        // At most one non-steward job per city at a time.
        if (ArtisanReady(artisan, city) || State.Jobs.Any(j => State.Residents.Any(r =>
            r.ActorId == j.ActorId && r.CityId == city.Id && r.Role != WorldResidentRole.Steward)))
            return null;
        return State.Residents
            .Where(r => r.CityId == city.Id && r.Role == WorldResidentRole.Gatherer && ArtisanHealthy(r) &&
                Authorized(r, city) && _context.GetPlayerIfExists(r.ActorId).ArenaIndex == city.ArenaIndex &&
                !State.Jobs.Any(j => j.ActorId == r.ActorId))
            .OrderBy(r => r.ActorId)
            .FirstOrDefault();
    }

    /// <summary>
    /// Finds an NPC whose shop lists the item. NPCs in arenas 3 and 8 are excluded. Same-arena NPCs
    /// come first, then the lowest NPC id. Returns null when no shop lists the item.
    /// </summary>
    NpcDefinition FindBuyer(int itemId, int fromArena)
    {
        return _context.GameData.Npcs.Values
            .Where(n => n.ShopId is int id && _context.GameData.Shops.TryGetValue(id, out var shop) &&
                shop.Items.Any(i => i.ItemTemplateId == itemId) && n.ArenaIndex is not (3 or 8))
            .OrderBy(n => n.ArenaIndex == fromArena ? 0 : 1)
            .ThenBy(n => n.Id)
            .FirstOrDefault();
    }

    /// <summary>
    /// Starts at most one artisan job. When the treasury is low or the clan prioritises income, a
    /// surplus sale is tried first. Otherwise recipes are ranked by CraftUtility. For each, the
    /// nearest station with a route is found and the ingredients are withdrawn from city stock, and
    /// the first recipe that clears every step becomes a job. If none does, a surplus sale is
    /// tried, and if that also fails the city records the fallback outcome.
    /// </summary>
    void TryStartArtisan(SimulationSystems systems, WorldLabResident resident, WorldLabCity city, PlayerState player)
    {
        if (NeedsTreasuryIncome(city) || Priority(city.ClanId) == WorldLabPriority.EarnTreasury)
        {
            if (TryStartSurplusSale(systems, resident, city, player))
                return;
        }
        // A recipe qualifies when the player's profession level meets it, every ingredient is in
        // stock at no less than max(1, quantity), and some shop lists its output. Ties in utility
        // go to the lowest recipe id.
        foreach (var recipe in _context.GameData.CraftingRecipes.Values
            .Where(r => r.RequiredProfessionLevel <= player.Professions.GetLevel(r.Profession) &&
                r.Ingredients.All(i => city.Stock.GetValueOrDefault(i.ItemTemplateId) >= Math.Max(1, i.Quantity)) &&
                FindBuyer(r.OutputItemTemplateId, city.ArenaIndex) != null)
            .OrderByDescending(r => CraftUtility(r, city))
            .ThenBy(r => r.Id)
        )
        {
            // Stations follow the same arena exclusion and preference as buyers.
            var station = _context.GameData.Npcs.Values
                .Where(n => n.CraftingStationId == recipe.StationId && n.ArenaIndex is not (3 or 8))
                .OrderBy(n => n.ArenaIndex == city.ArenaIndex ? 0 : 1)
                .ThenBy(n => n.Id)
                .FirstOrDefault();
            if (station == null)
                continue;
            var route = RouteToNpc(city.ArenaIndex, station.Id, player.X, player.Y);
            if (route.Count == 0)
                continue;
            // Withdraw sums duplicate ingredient lines and checks again. A recipe that listed one
            // item twice can pass the filter above but fail here, and the next recipe is then
            // tried.
            if (!Withdraw(systems, player, city, recipe.Ingredients.Select(i => (i.ItemTemplateId, Math.Max(1, i.Quantity)))))
                continue;
            // A new job starts outbound with its route from the current position and progress
            // stamped now.
            State.Jobs.Add(new WorldLabJob
            {
                ActorId = player.PlayerId,
                NpcId = station.Id,
                RecipeId = recipe.Id,
                ItemId = recipe.OutputItemTemplateId,
                Quantity = Math.Max(1, recipe.OutputQuantity),
                Duty = WorldLabDuty.Craft,
                Route = route,
                LastProgressTick = _context.CurrentTick
            });
            Report(resident, $"Issued finite ingredients for {recipe.Name}");
            return;
        }
        // Also reached after an early surplus attempt failed, in which case it tries the same
        // stock again.
        if (TryStartSurplusSale(systems, resident, city, player))
            return;
        city.LastArtisanOutcome = "No affordable recipe or surplus sale with a reachable buyer; take fallback work and retry";
    }

    /// <summary>
    /// Scores a recipe for the city. A recovery bonus of up to 1.5 applies to item 1009, plus 0.7 ×
    /// ingredient fill, 0.35 × the share of ingredients the city gathers itself, and 0.2 × sale
    /// potential. It subtracts 0.15 when no matching station is in the city's arena. For example,
    /// two ingredients at 30 and 60 against a stock target of 60 give a fill of 0.75, which
    /// contributes 0.525.
    /// </summary>
    double CraftUtility(CraftingRecipeDefinition recipe, WorldLabCity city)
    {
        // The recovery bonus shrinks as stock approaches target. For example, 3 of 12 gives 1.5 ×
        // 0.75 = 1.125.
        double health = recipe.OutputItemTemplateId == 1009
            ? 1.5 * (1 - Math.Clamp((double)RecoveryStock(city) / RecoveryStockTarget(city), 0, 1))
            : 0;
        double ingredients = recipe.Ingredients.Count == 0 ? 0
            : recipe.Ingredients.Average(i =>
                Math.Clamp((double)city.Stock.GetValueOrDefault(i.ItemTemplateId) / Definition.Tuning.StockTarget, 0, 1));
        // Each ingredient scores 1 when one of the city's own resource pickups yields it.
        double supply = recipe.Ingredients.Count == 0 ? 0
            : recipe.Ingredients.Average(i =>
                city.ResourcePickupIds.Any(id => _context.GameData.MaterialPickups[id].ItemTemplateId == i.ItemTemplateId)
                    ? 1 : 0);
        // Base value × output quantity / 100, capped at 1. An output worth 40 in batches of 2
        // scores 0.8.
        double salePotential = _context.ItemTemplates.TryGet(recipe.OutputItemTemplateId, out var outputTemplate)
            ? Math.Clamp(outputTemplate.BaseValue * Math.Max(1, recipe.OutputQuantity) / 100.0, 0, 1)
            : 0;
        double distance = _context.GameData.Npcs.Values.Any(n => n.ArenaIndex == city.ArenaIndex &&
            n.CraftingStationId == recipe.StationId)
            ? 0 : 0.15;
        return health + 0.7 * ingredients + 0.35 * supply + 0.2 * salePotential - distance;
    }

    /// <summary>
    /// Sells surplus. The largest stock is tried first, ties going to the lowest item id. Only
    /// items above 36 with a buyer and a route qualify. At most 12 are taken, always leaving 36: 45
    /// in stock sends 9 and 60 sends 12.
    /// </summary>
    bool TryStartSurplusSale(SimulationSystems systems, WorldLabResident resident,
        WorldLabCity city, PlayerState player)
    {
        foreach (var stock in city.Stock.OrderByDescending(p => p.Value).ThenBy(p => p.Key))
        {
            int itemId = stock.Key;
            int amount = stock.Value;
            if (amount <= 36 || FindBuyer(itemId, city.ArenaIndex) is not { } buyer)
                continue;
            int quantity = Math.Min(12, amount - 36);
            var route = RouteToNpc(city.ArenaIndex, buyer.Id, player.X, player.Y);
            if (route.Count == 0 ||
                !Withdraw(systems, player, city, new[] { (itemId, quantity) }))
                continue;
            State.Jobs.Add(new WorldLabJob
            {
                ActorId = player.PlayerId,
                NpcId = buyer.Id,
                ItemId = itemId,
                Quantity = quantity,
                Duty = WorldLabDuty.Sell,
                Route = route,
                LastProgressTick = _context.CurrentTick
            });
            Report(resident, "Issued surplus goods for an ordinary shop sale");
            return true;
        }
        return false;
    }

    /// <summary>
    /// Moves requested items from city stock into the player's bag. It fails without changes if any
    /// bag slot is trade-locked, a summed quantity is not positive, stock is short, or a stack does
    /// not fit in full. Cost and stock leave the city only after the inventory change is committed.
    /// An empty request succeeds when no slot is locked.
    /// </summary>
    bool Withdraw(SimulationSystems systems, PlayerState player, WorldLabCity city,
        IEnumerable<(int itemId, int quantity)> requested)
    {
        // Duplicate item lines are summed before checking, and processed in item id order.
        var stacks = requested.GroupBy(p => p.itemId)
            .Select(g => (g.Key, g.Sum(p => p.quantity)))
            .OrderBy(p => p.Key)
            .ToArray();
        // One locked slot anywhere in the bag blocks every withdrawal, not just one for that item.
        if (Enumerable.Range(0, player.InventoryState.Slots.Length).Any(i => systems.Trade.IsSlotLocked(player.PlayerId, i)) ||
            stacks.Any(p => p.Item2 <= 0 || city.Stock.GetValueOrDefault(p.Key) < p.Item2))
            return false;
        // The add runs against a cloned slot array. The staged state is assigned to the player
        // only after every stack was added in full.
        var staged = player.InventoryState;
        staged.Slots = (ItemInstance[])staged.Slots.Clone();
        foreach ((int itemId, int quantity) in stacks)
            if (systems.Inventory.AddBagItem(ref staged, player.PlayerId, itemId, quantity, false,
                    _context.CurrentTick) != quantity)
                return false;
        // The UI slot projection is refreshed after the bag changes.
        player.InventoryState = staged;
        player.ProjectInventoryToUiSlots();
        // Cost is taken before the stock decrement, as TakeStockCost requires.
        foreach ((int itemId, int quantity) in stacks)
        {
            city.WorkMaterialCost += TakeStockCost(city, itemId, quantity);
            city.Stock[itemId] -= quantity;
        }
        return true;
    }

    /// <summary>
    /// Turns a job around. The outcome goes on both the job and the city, and a road home is
    /// planned from the player's arena to the city centre. This planner call does not avoid the
    /// arenas PlanResidentRoute avoids. The progress tick is reset so stall timers start over.
    /// </summary>
    void ReturnJob(WorldLabJob job, WorldLabCity city, PlayerState player, string outcome)
    {
        job.Returning = true;
        job.Outcome = outcome;
        city.LastArtisanOutcome = outcome;
        // An empty route here is handled in UpdateJobs by holding position and retrying every
        // 1,500 ticks.
        job.Route = WorldLabRoadPlanner.Plan(_context, player.ArenaIndex, city.ArenaIndex, city.X, city.Z);
        job.RouteIndex = 0;
        job.LastProgressTick = _context.CurrentTick;
    }

    /// <summary>
    /// Plans a route ending inside an NPC's interaction radius. It tries 16 directions, 22.5
    /// degrees apart, on up to three rings inside the radius, and returns the first approach whose
    /// last leg can be walked. An empty list means no approach, which is how callers detect
    /// failure. With a home city id, routes avoid that clan's loss arenas through
    /// PlanResidentRoute.
    /// </summary>
    List<WorldLabWaypoint> RouteToNpc(int fromArena, int id, float fromX, float fromZ, int homeCityId = 0)
    {
        var npc = _context.GetNpcIfExists(id);
        if (npc == null)
            return new();
        var grid = _context.GetGridForArena(npc.ArenaIndex);
        if (grid == null)
            return new();
        for (int ring = 0; ring < 3; ring++)
        {
            for (int step = 0; step < 16; step++)
            {
                double angle = step * Math.PI / 8d;
                // Rings step inward by 0.5 from just inside the radius, never below 0.5. A radius
                // of 3 tries 2.95, 2.45 and 1.95.
                float radius = Math.Max(0.5f, npc.InteractionRadius - 0.05f - ring * 0.5f);
                float x = npc.X + (float)Math.Cos(angle) * radius;
                float z = npc.Z + (float)Math.Sin(angle) * radius;
                float approachX = x, approachZ = z;
                // An unwalkable ring point is replaced by the nearest valid cell within 2 units.
                // This only happens if the player could walk from that cell to the ring point.
                if (!grid.IsWalkable(x, z))
                {
                    var valid = grid.FindNearestValidCell(x, z, 2);
                    if (valid == null || !WorldLabRoadPlanner.CanWalkApproach(
                            _context, npc.ArenaIndex, valid.Value.X, valid.Value.Z, x, z, 0.55f))
                        continue;
                    approachX = valid.Value.X;
                    approachZ = valid.Value.Z;
                }
                var route = homeCityId > 0
                    ? PlanResidentRoute(homeCityId, fromArena, npc.ArenaIndex, approachX, approachZ)
                    : WorldLabRoadPlanner.Plan(_context, fromArena, npc.ArenaIndex, approachX, approachZ);
                if (route.Count == 0)
                    continue;
                // The last leg runs from the second-to-last waypoint, or from the start when the
                // route has one node. It passes when shorter than one unit or when the grid finds
                // a path.
                var beforeApproach = route.Count > 1 ? route[^2] : new WorldLabWaypoint(fromX, fromZ, fromArena);
                if (Distance(beforeApproach.X, beforeApproach.Z, approachX, approachZ) < 1 ||
                    grid.FindPath(new System.Numerics.Vector3(beforeApproach.X, 0, beforeApproach.Z),
                        new System.Numerics.Vector3(approachX, 0, approachZ)).Count > 0)
                {
                    // When the approach was moved, the ring point itself is added as a final
                    // waypoint so the last step reaches interaction range.
                    if (approachX != x || approachZ != z)
                        route.Add(new WorldLabWaypoint(x, z, npc.ArenaIndex));
                    return route;
                }
            }
        }
        return new();
    }

    /// <summary>
    /// Every 50 ticks per city, follows up on a pending shelter repair. A repair succeeds once
    /// tower health rises above the recorded value, and fails after 500 ticks without a rise. Every
    /// 1,500 ticks it requests a new repair: the damaged tower with the lowest id, any missing
    /// materials withdrawn from city stock, and a repair command enqueued for the next tick.
    /// </summary>
    void UpdateMaintenance(SimulationSystems systems)
    {
        if (_context.CurrentTick % 50 != 0)
            return;
        foreach (var city in State.Cities)
        {
            var resident = State.Residents.Single(r => r.CityId == city.Id && r.Role == WorldResidentRole.Steward);
            // While a repair is pending and neither resolved nor timed out, the city skips the
            // rest of this pass.
            if (city.PendingRepairTowerId > 0)
            {
                var repaired = _context.GetTowerIfExists(city.PendingRepairTowerId);
                if (repaired != null && repaired.Vitals.Health > city.RepairPreviousHealth)
                {
                    city.UsefulWork++;
                    city.LastRepairOutcome = "Observed repaired shelter";
                    Report(resident, city.LastRepairOutcome);
                }
                else if (_context.CurrentTick - city.RepairIssuedTick >= 500)
                {
                    city.BlockedWork++;
                    city.LastRepairOutcome = "Repair did not complete; materials and permissions will be checked again";
                }
                else
                    continue;
                city.PendingRepairTowerId = 0;
            }
            // NextRepairTick is set before the steward checks, so a failed check also waits the
            // full 1,500 ticks.
            if (_context.CurrentTick < city.NextRepairTick)
                continue;
            city.NextRepairTick = _context.CurrentTick + 1500;
            var player = _context.GetPlayerIfExists(resident.ActorId);
            if (!NearCity(player, city) || !Authorized(resident, city) ||
                State.Jobs.Any(j => j.ActorId == resident.ActorId))
                continue;
            // A tower qualifies only if it is alive, damaged, finished, and past its repair
            // lockout since the last damage.
            var tower = _context.GetAllTowers()
                .Where(t => t.SettlementId == city.Id && t.IsAlive && t.Vitals.Health < t.Vitals.MaxHealth &&
                    !t.IsUnderConstruction(_context.CurrentTick) &&
                    StructureRepairRules.RemainingLockoutTicks(_context.CurrentTick, t.LastDamageTick) == 0)
                .OrderBy(t => t.TowerId)
                .FirstOrDefault();
            if (tower == null || !_context.GameData.BuildPieces.TryGetValue(tower.BuildTemplateId, out var piece))
                continue;
            // Cost scales the piece's materials by the missing health fraction. Only the part the
            // steward does not already carry is withdrawn.
            var due = StructureRepairRules.ComputeCost(piece.Materials,
                StructureRepairRules.MissingFraction(tower.Vitals.Health, tower.Vitals.MaxHealth));
            var shortages = due.Select(p => (
                    p.ItemTemplateId,
                    quantity: Math.Max(0, p.Quantity - player.InventoryState.GetQuantity(p.ItemTemplateId))))
                .Where(p => p.quantity > 0)
                .ToArray();
            if (!Withdraw(systems, player, city, shortages))
            {
                city.LastRepairOutcome = "Shelter damaged; repair materials unavailable";
                city.BlockedWork++;
                continue;
            }
            // The health before the repair is recorded so the next pass can see whether the repair
            // landed.
            city.PendingRepairTowerId = tower.TowerId;
            city.RepairPreviousHealth = tower.Vitals.Health;
            city.RepairIssuedTick = _context.CurrentTick;
            city.LastRepairOutcome = "Repair requested through charter permission and normal material cost";
            _enqueue(new SettlementRepairInputCommand(_context.CurrentTick + 1, player.PlayerId, tower.TowerId));
        }
    }

    /// <summary>
    /// Starts a shipment to a shop NPC with one stack of locally gathered surplus. Up to 12 units
    /// are sent, keeping 36 home and never exceeding one stack. Only a merchant whose quote beats
    /// acquisition cost and expected loss is used, and then only if a route exists. The courier and
    /// escort passed in become the shipment's crew.
    /// </summary>
    void TryStartMerchantShipment(WorldLabCity source, WorldLabResident courier, WorldLabResident escort)
    {
        var player = _context.GetPlayerIfExists(courier.ActorId);
        foreach (var (itemId, amount) in source.Stock
            .OrderByDescending(p => p.Value).ThenBy(p => p.Key))
        {
            // Only items the city's own pickups produce are exported, and only above 36 in stock.
            if (amount <= 36 || !source.ResourcePickupIds.Any(id =>
                    _context.GameData.MaterialPickups[id].ItemTemplateId == itemId) ||
                !_context.ItemTemplates.TryGet(itemId, out var template))
                continue;
            int quantity = Math.Min(12, Math.Min(amount - 36, template.MaxStack));
            foreach (var merchant in _context.GameData.Npcs.Values
                .Where(n => n.ShopId is not null)
                .OrderBy(n => n.Id))
            {
                if (!_context.GameData.Shops.TryGetValue(merchant.ShopId.Value, out var shop) ||
                    !shop.Items.Any(i => i.ItemTemplateId == itemId))
                    continue;
                // A journey never becomes its source city's coin sink.
                int salePrice = checked(quantity * ShopSystem.QuoteSellPrice(template, shop));
                // The proportional share of the recorded purchase cost for the quantity sent.
                decimal acquisitionCost = source.StockPurchaseCost.GetValueOrDefault(itemId) *
                    quantity / amount;
                // The loss rate is past losses over losses plus deliveries, taken as 0 with no
                // history.
                decimal expectedLossRate = (decimal)source.Losses /
                    Math.Max(1, source.Losses + source.Deliveries);
                // Profit test: for example, 12 units at 5 each sell for 60. A cost of 200 over 50
                // in stock gives 48. One loss in four shipments adds 15. The result is -3, so the
                // merchant is skipped.
                if (salePrice - acquisitionCost - salePrice * expectedLossRate <= 0)
                    continue;
                var route = RouteToNpc(player.ArenaIndex, merchant.Id, player.X, player.Y, source.Id);
                if (route.Count == 0)
                    continue;
                // Cost and stock leave the city only once a route exists.
                decimal takenCost = TakeStockCost(source, itemId, quantity);
                source.Stock[itemId] -= quantity;
                // A merchant shipment has no destination city. UpdateShipments tells it apart by
                // its non-zero DestinationNpcId.
                State.Shipments.Add(new WorldLabShipment
                {
                    Id = State.NextShipmentId++,
                    SourceCityId = source.Id,
                    DestinationNpcId = merchant.Id,
                    CourierId = courier.ActorId,
                    EscortId = escort.ActorId,
                    Cargo = new SortedDictionary<int, int> { [itemId] = quantity },
                    X = player.X,
                    Z = player.Y,
                    ArenaIndex = player.ArenaIndex,
                    StartedTick = _context.CurrentTick,
                    LastProgressTick = _context.CurrentTick,
                    SalePrice = salePrice,
                    AcquisitionCost = takenCost,
                    ExpectedLossCost = salePrice * expectedLossRate,
                    Route = route
                });
                Report(courier, $"Loaded {quantity} regional surplus for {merchant.Name}; ordinary shop quote {salePrice} gold");
                return;
            }
        }
    }

    /// <summary>
    /// Runs when a merchant shipment's outbound route is used up. It waits for an open interaction,
    /// attempts the sale, and sends the convoy home whatever the result, with the outcome as its
    /// return reason.
    /// </summary>
    void CompleteMerchantShipment(SimulationSystems systems, WorldLabShipment shipment,
        WorldLabCity source, WorldLabResident courier, PlayerState player)
    {
        // Merchant interaction has its own fixed service radius. A driver who
        // can talk to the NPC is physically present at the counter.
        courier.TargetX = player.X;
        // The courier's target is pinned to its own position so it stops while interacting.
        courier.TargetZ = player.Y;
        courier.TargetArenaIndex = player.ArenaIndex;
        courier.TargetIsCrossing = false;
        // A failed interaction replans the approach. The convoy turns back only without a route or
        // after over 3,000 ticks without progress.
        if (!systems.Npc.TryInteract(player.PlayerId, shipment.DestinationNpcId, _context.CurrentTick,
                out _, out string failure))
        {
            shipment.Route = RouteToNpc(player.ArenaIndex, shipment.DestinationNpcId, player.X, player.Y, source.Id);
            shipment.RouteIndex = 0;
            if (shipment.Route.Count == 0 || _context.CurrentTick - shipment.LastProgressTick > 3000)
                BeginReturn(shipment, source, player, "Merchant approach stalled; cargo retained for return");
            return;
        }
        // The interaction must be open, so the command is enqueued for the next tick and the
        // shipment waits one tick.
        if (player.ActiveNpcId != shipment.DestinationNpcId)
        {
            _enqueue(new NpcInteractInputCommand(_context.CurrentTick + 1, player.PlayerId, shipment.DestinationNpcId));
            return;
        }

        // Success and refusal both start the return. Returning carts cargo home on refusal and an
        // empty cart after a sale.
        bool delivered = TryDeliverMerchantShipment(systems, shipment);
        shipment.Outcome = delivered
            ? "Merchant sale observed; carry the ordinary wallet receipt home"
            : "Merchant refused cargo or driver inventory is full; return goods intact";
        Report(courier, shipment.Outcome);
        BeginReturn(shipment, source, player, shipment.Outcome);
    }

    // A real driver selling through a named merchant.
    //
    // Failures leave the journey in transit with no state changed.
    internal bool TryDeliverMerchantShipment(SimulationSystems systems, WorldLabShipment shipment)
    {
        // Only an in-transit, undelivered shipment to an NPC carrying exactly one item kind can be
        // sold.
        if (!State.Shipments.Contains(shipment) || shipment.DeliveryApplied ||
            shipment.DestinationNpcId <= 0 || shipment.Status != WorldLabShipmentStatus.InTransit ||
            shipment.Cargo.Count != 1)
            return false;
        var courier = State.Residents.Single(r => r.ActorId == shipment.CourierId);
        var source = State.Cities.Single(c => c.Id == shipment.SourceCityId);
        var player = _context.GetPlayerIfExists(courier.ActorId);
        var cargo = shipment.Cargo.Single();
        // The courier must be alive, hold charter permission, belong to a city with an authorized
        // steward, and have the merchant interaction open.
        if (!player.IsAlive || !Authorized(courier, source) || !TreasuryAuthorized(source) ||
            cargo.Value <= 0 ||
            !systems.Npc.TryInteract(player.PlayerId, shipment.DestinationNpcId, _context.CurrentTick,
                out _, out _) ||
            player.ActiveNpcId != shipment.DestinationNpcId)
            return false;

        // The original inventory is kept so a refused sale can restore it.
        var inventory = player.InventoryState;
        // The cargo goes into one empty slot in the 20 to 60 range. This works because loading
        // capped the quantity at one stack.
        int slot = InventorySystem.FindEmptySlotInRange(in inventory, 20, 60);
        if (slot < 0 || systems.Trade.IsSlotLocked(player.PlayerId, slot))
            return false;
        var staged = player.InventoryState;
        staged.Slots = (ItemInstance[])staged.Slots.Clone();
        // Adding to the single range slot must take the whole cargo, or nothing is committed.
        if (systems.Inventory.AddItemToRange(ref staged, player.PlayerId, cargo.Key,
                cargo.Value, false, _context.CurrentTick, slot, slot + 1) != cargo.Value)
            return false;
        player.InventoryState = staged;

        // The actual sale price is measured from the purse change and replaces the quoted price.
        int beforeSale = player.Money;
        if (!systems.Shop.TrySell(player, shipment.DestinationNpcId, slot, cargo.Value,
                _context.CurrentTick, out _, out var failure))
        {
            // A refused sale puts back the inventory from before the cargo was added.
            player.InventoryState = inventory;
            return false;
        }
        // The receipt lands in the courier's own purse. UpdateWork later deposits anything above
        // 30 into the city treasury when the courier is home and authorized.
        shipment.SalePrice = player.Money - beforeSale;
        shipment.Cargo.Clear();
        shipment.DeliveryApplied = true;
        // Merchant deliveries count both as deliveries and as merchant deliveries, as well as
        // useful work and sales.
        source.Deliveries++;
        source.MerchantDeliveries++;
        source.UsefulWork++;
        source.Sales++;
        source.ShipmentRevenue += shipment.SalePrice;
        source.ShipmentAcquisitionCost += shipment.AcquisitionCost;
        return true;
    }

    /// <summary>
    /// Every 50 ticks, keeps active raids bounded or ends them. Every 500 ticks, a clan that
    /// considers raids may send one guard from each eligible city after an observed convoy. This
    /// happens only when its priority allows raiding and expected gain is positive. Another
    /// qualifying guard always stays home.
    /// </summary>
    void UpdateRaids()
    {
        if (_context.CurrentTick % 50 != 0)
            return;
        foreach (var raider in State.Residents.Where(r => r.RaidTargetId > 0))
        {
            var city = State.Cities.Single(c => c.Id == raider.CityId);
            var player = _context.GetPlayerIfExists(raider.ActorId);
            var target = _context.GetPlayerIfExists(raider.RaidTargetId);
            // A raid ends on death, a missing or dead target, an arena change, the 1,000 tick
            // limit, health under 40%, or being more than 45 units from the city.
            if (!player.IsAlive || target == null || !target.IsAlive ||
                player.ArenaIndex != target.ArenaIndex || _context.CurrentTick >= raider.RaidUntilTick ||
                player.Vitals.Health < player.Vitals.MaxHealth * 0.4f ||
                Distance(player.X, player.Y, city.X, city.Z) > 45)
            {
                // The raider disengages for 500 ticks, is set to Recover and sent home. Its next
                // decision waits for the disengage to end.
                raider.RaidTargetId = 0; raider.DisengageUntilTick = _context.CurrentTick + 500;
                raider.Duty = WorldLabDuty.Recover;
                raider.TargetX = city.X; raider.TargetZ = city.Z; raider.TargetArenaIndex = city.ArenaIndex;
                raider.TargetIsCrossing = false;
                raider.NextDecisionTick = raider.DisengageUntilTick;
                _enqueue(new SelectTargetInputCommand(_context.CurrentTick + 1, player.PlayerId, 0, 0));
                Report(raider, "Raid ended: survival, pursuit limit or target unavailable; return to camp");
            }
            else
            {
                // A continuing raid follows the target's current position.
                raider.TargetX = target.X;
                raider.TargetZ = target.Y;
                raider.TargetArenaIndex = target.ArenaIndex;
            }
        }
        if (_context.CurrentTick % 500 != 0)
            return;
        // Only cities whose clan definition considers raids are checked.
        foreach (var city in State.Cities.Where(c =>
            Definition.Clans.Single(d => d.Id == c.ClanId).ConsidersRaids))
        {
            // Income, escort-strengthening and postponement priorities suppress raids for the
            // whole clan.
            var priority = Priority(city.ClanId);
            if (priority is WorldLabPriority.EarnTreasury or WorldLabPriority.StrengthenEscorts or
                    WorldLabPriority.PostponeRaid || _context.CurrentTick < city.NextRaidTick)
                continue;
            // The next check is scheduled before candidates are counted, so a city with too few
            // raiders also waits the full period.
            city.NextRaidTick = _context.CurrentTick + Definition.Tuning.RaidCheckPeriodTicks;
            // A candidate is a non-raiding guard of this city that escorts no active shipment, is
            // alive, near home, at 80% or more of max health, and carries item 1001 or 1009.
            var raiders = State.Residents
                .Where(r => r.CityId == city.Id && r.Role == WorldResidentRole.Guard && r.RaidTargetId == 0 &&
                    !State.Shipments.Any(s => s.EscortId == r.ActorId &&
                        s.Status is WorldLabShipmentStatus.InTransit or WorldLabShipmentStatus.Returning))
                .Where(r =>
                {
                    var p = _context.GetPlayerIfExists(r.ActorId);
                    return p != null && p.IsAlive && NearHome(p, city) &&
                        p.Vitals.Health >= p.Vitals.MaxHealth * 0.8f &&
                        (p.InventoryState.GetQuantity(1001) > 0 ||
                            p.InventoryState.GetQuantity(1009) > 0);
                })
                .OrderBy(r => r.ActorId)
                .ToArray();
            // Two candidates are required so that one defender stays home.
            if (raiders.Length < 2)
                continue;
            var raider = raiders[0];
            var raiderPlayer = _context.GetPlayerIfExists(raider.ActorId);
            // Shipments are scanned by id. The first one the raider can see, reach within 25 units
            // and damage becomes the target.
            foreach (var shipment in State.Shipments
                .Where(s => s.Status == WorldLabShipmentStatus.InTransit && s.Cargo.Count > 0)
                .OrderBy(s => s.Id))
            {
                var courier = _context.GetPlayerIfExists(shipment.CourierId);
                if (!courier.IsAlive || courier.ArenaIndex != raiderPlayer.ArenaIndex ||
                    Distance(raiderPlayer.X, raiderPlayer.Y, courier.X, courier.Y) > 25 ||
                    !Observed(raiderPlayer, courier.X, courier.Y) ||
                    !DiplomacyResolver.CanPlayerDamage(_context, raiderPlayer, courier.PlayerId,
                        courier.Team, isIndirect: false, forceEngage: true))
                    continue;
                var escort = _context.GetPlayerIfExists(shipment.EscortId);
                // Defence is 0.7 when the escort is alive in the courier's arena within 15 units,
                // otherwise 0.2.
                double defence = escort.IsAlive && escort.ArenaIndex == courier.ArenaIndex &&
                    Distance(escort.X, escort.Y, courier.X, courier.Y) < 15 ? 0.7 : 0.2;
                // Cargo value is quantity × base value. Unknown templates count as zero.
                double cargoValue = shipment.Cargo.Sum(p =>
                    p.Value * (_context.ItemTemplates.TryGet(p.Key, out var t) ? t.BaseValue : 0));
                // For example, cargo worth 120 with a nearby escort at distance 20: 120 × 0.3 − 12
                // × 0.7 − 20 × 0.15 = 36 − 8.4 − 3 = 24.6, which is positive, so the raid starts.
                double expected = cargoValue * (1 - defence) - 12 * defence -
                    Distance(raiderPlayer.X, raiderPlayer.Y, courier.X, courier.Y) * 0.15;
                if (expected <= 0)
                    continue;
                // The raid lasts at most 1,000 ticks. Only one shipment per city is targeted each
                // check.
                raider.RaidTargetId = courier.PlayerId;
                raider.RaidUntilTick = _context.CurrentTick + 1000;
                raider.Duty = WorldLabDuty.Raid;
                raider.TargetX = courier.X; raider.TargetZ = courier.Y; raider.TargetArenaIndex = courier.ArenaIndex;
                raider.TargetIsCrossing = false;
                raider.Reason = FormattableString.Invariant(
                    $"Observed shipment; expected gain {expected:F1}, retained home defender");
                _enqueue(new SelectTargetInputCommand(_context.CurrentTick + 1, raiderPlayer.PlayerId, courier.PlayerId, 0));
                city.Raids++;
                Report(raider, raider.Reason);
                break;
            }
        }
    }

    /// <summary>
    /// Within 25 units of the city centre in its arena. Raid selection uses this wider range, while
    /// NearCity uses 6 units.
    /// </summary>
    static bool NearHome(PlayerState player, WorldLabCity city)
    {
        return player.ArenaIndex == city.ArenaIndex && Distance(player.X, player.Y, city.X, city.Z) < 25;
    }

    /// <summary>
    /// Items 1001 and 1009 form the recovery supply counted by the reserve, storage and carry
    /// rules.
    /// </summary>
    static bool IsRecoverySupply(int itemId) => itemId is 1001 or 1009;

    /// <summary>
    /// A city counts as producing recovery supplies when one of its resource pickups yields item
    /// 1130.
    /// </summary>
    bool ProducesRecoverySupplies(WorldLabCity city)
    {
        return city.ResourcePickupIds.Any(id =>
            _context.GameData.MaterialPickups[id].ItemTemplateId == 1130);
    }

    /// <summary>
    /// 4 per resident in producing cities, otherwise 2. A city of 6 residents targets 24 or 12.
    /// </summary>
    int RecoveryStockTarget(WorldLabCity city) => (ProducesRecoverySupplies(city) ? 4 : 2) *
        State.Residents.Count(r => r.CityId == city.Id);
    /// <summary>
    /// The stock a city keeps out of recovery trade, and the level an importing city is topped up
    /// to. For example, 6 residents give 12.
    /// </summary>
    int RecoveryTradeReserve(WorldLabCity city) => 2 * State.Residents.Count(r => r.CityId == city.Id);

    static int RecoveryStock(WorldLabCity city) =>
        city.Stock.GetValueOrDefault(1001) +
        city.Stock.GetValueOrDefault(1009);

    /// <summary>
    /// Healthy gatherers at 85% or more of their health limit carry no recovery supply. Everyone
    /// else keeps one.
    /// </summary>
    static int RecoveryCarryTarget(WorldLabResident resident, PlayerState player)
    {
        return resident.Role == WorldResidentRole.Gatherer &&
            player.Vitals.Health >= 0.85f * LimbInjuryRuntime.HealthLimit(player) ? 0 : 1;
    }

    (int total, int recovery) HomeCargoReservation(WorldLabCity city)
    {
        // Totals the cargo of this city's own active shipments, because that cargo may come back
        // into its depot.
        int total = 0, recovery = 0;
        foreach (var shipment in State.Shipments.Where(s => s.SourceCityId == city.Id &&
            s.Status is WorldLabShipmentStatus.InTransit or WorldLabShipmentStatus.Returning))
        {
            foreach ((int itemId, int quantity) in shipment.Cargo)
            {
                total += quantity;
                if (IsRecoverySupply(itemId))
                    recovery += quantity;
            }
        }
        return (total, recovery);
    }

    /// <summary>
    /// Free depot space for an item. Capacity is reduced by current stock and by cargo that may
    /// return home. For items other than recovery supplies, it is also reduced by whatever recovery
    /// target is still unfilled after in-flight recovery cargo. For example, capacity 200, stock
    /// 150, cargo 12 with 4 recovery, and a target of 12 with 5 in stock leave 35 for other items
    /// and 38 for recovery supplies.
    /// </summary>
    int StorageRoomFor(WorldLabCity city, int itemId)
    {
        var reservation = HomeCargoReservation(city);
        // Never negative, so callers can compare it directly with quantities.
        return Math.Max(0, city.Capacity - city.Stock.Values.Sum() - reservation.total -
            (IsRecoverySupply(itemId) ? 0 :
                Math.Max(0, RecoveryStockTarget(city) - RecoveryStock(city) - reservation.recovery)));
    }

    /// <summary>
    /// Whether a destination can take a whole delivery. The same rule applies, counting the
    /// incoming cargo, its own in-flight cargo, and the recovery deficit left after any recovery
    /// items in the cargo.
    /// </summary>
    bool CanStoreDelivery(WorldLabCity city, IReadOnlyDictionary<int, int> cargo)
    {
        var reservation = HomeCargoReservation(city);
        int cargoTotal = city.Stock.Values.Sum() + cargo.Values.Sum() + reservation.total;
        int recoveryDeficit = Math.Max(0, RecoveryStockTarget(city) - RecoveryStock(city) - reservation.recovery -
            cargo.Where(p => IsRecoverySupply(p.Key)).Sum(p => p.Value));
        return cargoTotal + recoveryDeficit <= city.Capacity;
    }

    /// <summary>
    /// Every 50 ticks in actor id order, handles injury and healing. Seriously injured residents
    /// away from the city and outside convoys are sent home. The previous item use is checked
    /// against the carried count. Every 250 ticks, anyone below 85% uses a healing item, after
    /// first taking one supply from the city when that is allowed.
    /// </summary>
    void UpdateRecovery(SimulationSystems systems)
    {
        if (_context.CurrentTick % 50 != 0)
            return;
        foreach (var resident in State.Residents.OrderBy(r => r.ActorId))
        {
            var player = _context.GetPlayerIfExists(resident.ActorId);
            var city = State.Cities.Single(c => c.Id == resident.CityId);
            // Below 40% of the health limit and away from home, unless the resident is raiding or
            // crewing an active shipment, since convoys handle their own injuries.
            if (player.IsAlive && player.IsSpawned && resident.RaidTargetId == 0 &&
                player.Vitals.Health < 0.4f * LimbInjuryRuntime.HealthLimit(player) &&
                !NearCity(player, city) &&
                !State.Shipments.Any(s => s.Status is WorldLabShipmentStatus.InTransit or WorldLabShipmentStatus.Returning &&
                    (s.CourierId == resident.ActorId || s.EscortId == resident.ActorId)))
            {
                // Reported only on the first pass that switches to Recover. The disengage window
                // is refreshed every pass while the condition holds.
                if (resident.Duty != WorldLabDuty.Recover)
                    Report(resident, "Seriously injured; suspend work and return along a legal home route");
                resident.Duty = WorldLabDuty.Recover;
                resident.TargetX = city.X;
                resident.TargetZ = city.Z;
                resident.TargetArenaIndex = city.ArenaIndex;
                resident.TargetIsCrossing = false;
                resident.DisengageUntilTick = _context.CurrentTick + 500;
                resident.Reason = "Survival takes priority; return home for finite recovery supplies";
            }
            // A use command enqueued on an earlier pass is judged by whether the carried count
            // dropped.
            if (resident.RecoveryItemId > 0)
            {
                if (player.InventoryState.GetQuantity(resident.RecoveryItemId) < resident.RecoveryQuantityBefore)
                {
                    State.Cities.Single(c => c.Id == resident.CityId).UsefulWork++;
                    Report(resident, "Recovery supply consumed through ordinary item-use rules");
                }
                else
                    Report(resident, "Recovery item use did not consume supply; bounded retry");
                resident.RecoveryItemId = 0;
            }
            // Healing attempts need a live, spawned player under 85% of the limit, at least 250
            // ticks after the last attempt.
            if (!player.IsAlive || !player.IsSpawned || _context.CurrentTick < resident.NextRecoveryTick ||
                player.Vitals.Health >= 0.85f * LimbInjuryRuntime.HealthLimit(player))
                continue;
            resident.NextRecoveryTick = _context.CurrentTick + 250;
            if (NearCity(player, city) && Authorized(resident, city))
            {
                // Only a resident carrying no supply, and either holding a job or disengaging,
                // takes one unit home, trying 1001 first.
                if (player.InventoryState.GetQuantity(1001) +
                        player.InventoryState.GetQuantity(1009) == 0 &&
                    (State.Jobs.Any(j => j.ActorId == resident.ActorId) || _context.CurrentTick < resident.DisengageUntilTick))
                    foreach (int itemId in new[] { 1001, 1009 })
                        if (city.Stock.GetValueOrDefault(itemId) > 0 &&
                            Withdraw(systems, player, city, new[] { (itemId, 1) }))
                        {
                            city.UsefulWork++;
                            Report(resident, "Collected finite home recovery supply while work is suspended");
                            break;
                        }
            }
            // The first unlocked bag slot with a positive heal amount is used. The pre-use count
            // is stored for the check on the next pass.
            for (int slot = 0; slot < player.InventoryState.Slots.Length; slot++)
            {
                var item = player.InventoryState.Slots[slot];
                if (item.IsEmpty || systems.Trade.IsSlotLocked(player.PlayerId, slot) ||
                    !_context.ItemTemplates.TryGet(item.TemplateId, out var template) ||
                    !template.TryGetHealAmount(out int heal) || heal <= 0)
                    continue;
                resident.RecoveryItemId = item.TemplateId;
                resident.RecoveryQuantityBefore = player.InventoryState.GetQuantity(item.TemplateId);
                _enqueue(new UseInventoryItemInputCommand(_context.CurrentTick + 1, player.PlayerId, slot));
                break;
            }
        }
    }

    /// <summary>
    /// Plans a road for a city's residents. Arenas where the clan's shipments were recorded as lost
    /// are avoided, except the start and end arenas. When no route avoids them, the plain route is
    /// used. The memory of losses lasts only as long as finished shipments are kept, which
    /// UpdateShipments limits to the newest 48.
    /// </summary>
    public List<WorldLabWaypoint> PlanResidentRoute(int homeCityId, int fromArena,
        int toArena, float x, float z)
    {
        int clanId = State.Cities.Single(c => c.Id == homeCityId).ClanId;
        // A lost shipment's ArenaIndex is where its courier was last seen, so that arena is
        // avoided.
        var avoid = State.Shipments
            .Where(s => s.Status == WorldLabShipmentStatus.Lost &&
                State.Cities.Any(c => c.Id == s.SourceCityId && c.ClanId == clanId))
            .Select(s => s.ArenaIndex)
            .Where(a => a != fromArena && a != toArena)
            .ToHashSet();
        if (avoid.Count > 0)
        {
            var alternative = WorldLabRoadPlanner.PlanAvoiding(_context, fromArena, toArena, x, z, avoid);
            if (alternative.Count > 0)
                return alternative;
        }
        return WorldLabRoadPlanner.Plan(_context, fromArena, toArena, x, z);
    }

    /// <summary>
    /// Advances every active shipment each tick. Injury turns a convoy around, and a resting crew
    /// pauses it. A dead courier drops the cargo as loot. Otherwise the convoy walks its route,
    /// waits for its escort, turns around after a stall, and on arrival sells, delivers or unloads
    /// at home. Every 500 ticks, old finished shipments are pruned and idle cities may start a new
    /// one.
    /// </summary>
    void UpdateShipments(SimulationSystems systems)
    {
        // Physical movement must not wait for the lower-cadence planning scalers.
        foreach (var shipment in State.Shipments.Where(s => s.Status is
            WorldLabShipmentStatus.InTransit or WorldLabShipmentStatus.Returning))
        {
            var courier = State.Residents.Single(r => r.ActorId == shipment.CourierId);
            var player = _context.GetPlayerIfExists(courier.ActorId);
            var source = State.Cities.Single(c => c.Id == shipment.SourceCityId);
            var destination = shipment.DestinationNpcId > 0 ? null :
                State.Cities.Single(c => c.Id == shipment.DestinationCityId);
            var escort = State.Residents.Single(r => r.ActorId == shipment.EscortId);
            var escortPlayer = _context.GetPlayerIfExists(shipment.EscortId);
            // Either crew member under 40% of their health limit counts as injury.
            bool injured = player.IsAlive && player.Vitals.Health <
                    0.4f * LimbInjuryRuntime.HealthLimit(player) ||
                    escortPlayer.IsAlive && escortPlayer.Vitals.Health <
                    0.4f * LimbInjuryRuntime.HealthLimit(escortPlayer);
            if (injured)
            {
                if (shipment.Status == WorldLabShipmentStatus.InTransit)
                {
                    BeginReturn(shipment, source, player, "Convoy injury; return cargo for ordinary recovery");
                    source.BlockedWork++;
                    Report(courier, shipment.Outcome);
                }
                // Both crew members disengage for 500 ticks on every tick the injury lasts, even
                // while already returning.
                courier.DisengageUntilTick = escort.DisengageUntilTick = _context.CurrentTick + 500;
            }
            // The shipment's position follows the courier, which is where raid checks and
            // loss-arena memory find it.
            shipment.X = player.X;
            shipment.Z = player.Y;
            shipment.ArenaIndex = player.ArenaIndex;
            // A recovering crew member pauses the convoy. The progress tick moves forward one per
            // tick, so rest time does not count as a stall.
            if (player.IsAlive && (courier.Brain.Activity == ResidentActivity.Recover ||
                State.Residents.Single(r => r.ActorId == shipment.EscortId).Brain.Activity == ResidentActivity.Recover))
            {
                shipment.LastProgressTick++;
                courier.TargetX = player.X;
                courier.TargetZ = player.Y;
                courier.TargetArenaIndex = player.ArenaIndex;
                courier.TargetIsCrossing = false;
                courier.Reason = "Convoy rests; goods remain on the driver";
                continue;
            }

            // A dead courier ends the shipment. Any cargo becomes a loot container open for 9,000
            // ticks, and status is Delivered if the sale had already happened, otherwise Lost.
            // Only lost cargo counts as a loss.
            if (!player.IsAlive)
            {
                bool cargoDropped = shipment.Cargo.Count > 0;
                if (cargoDropped)
                    _context.CreateLootContainer(new System.Numerics.Vector3(player.X, 0, player.Y),
                        _context.CurrentTick, _context.CurrentTick + 9000, 0, 0,
                        shipment.Cargo.Select(p =>
                        {
                            return new LootStack(p.Key, p.Value,
                                _context.ItemTemplates.TryGet(p.Key, out var template) ? template.MaxDurability : 0);
                        }));
                shipment.Cargo.Clear();
                // The Lost status feeds PlanResidentRoute's avoidance set for the clan's later
                // routes.
                shipment.Status = shipment.DeliveryApplied
                    ? WorldLabShipmentStatus.Delivered
                    : WorldLabShipmentStatus.Lost;
                shipment.Outcome = cargoDropped
                    ? "Driver defeated; cargo dropped for ordinary looting"
                    : "Driver defeated on the empty return journey";
                if (cargoDropped) { source.Losses++; source.ShipmentLossCost += shipment.AcquisitionCost; }
                Report(courier, shipment.Outcome);
                ReleaseShipment(shipment);
                continue;
            }

            // The goal is the source city when returning, otherwise the destination city. For
            // merchant shipments the goal is null, and arrival means the NPC interaction succeeds.
            var target = shipment.Status == WorldLabShipmentStatus.Returning ? source : destination;
            bool arrived = target != null ? NearCity(player, target) :
                systems.Npc.TryInteract(player.PlayerId, shipment.DestinationNpcId, _context.CurrentTick, out _, out _);
            // With no road and no arrival, the cart holds position and replans every 1,500 ticks
            // without progress. Each attempt counts as blocked work.
            if (shipment.Route.Count == 0 && !arrived)
            {
                courier.TargetX = player.X;
                courier.TargetZ = player.Y;
                courier.TargetArenaIndex = player.ArenaIndex;
                courier.TargetIsCrossing = false;
                courier.Reason = "Road unavailable; hold cargo and retry the physical route";
                if (_context.CurrentTick - shipment.LastProgressTick >= 1500)
                {
                    shipment.Route = target != null
                        ? PlanResidentRoute(source.Id, player.ArenaIndex, target.ArenaIndex, target.X, target.Z)
                        : RouteToNpc(player.ArenaIndex, shipment.DestinationNpcId, player.X, player.Y, source.Id);
                    shipment.RouteIndex = 0;
                    shipment.LastProgressTick = _context.CurrentTick;
                    source.BlockedWork++;
                    Report(courier, courier.Reason);
                }
                continue;
            }

            shipment.RouteIndex = WorldLabRoadPlanner.AdvanceCrossedSeam(shipment.Route, shipment.RouteIndex,
                player.ArenaIndex, player.X, player.Y);
            while (shipment.RouteIndex < shipment.Route.Count)
            {
                var node = shipment.Route[shipment.RouteIndex];
                // The final node of a merchant route is only consumed once the interaction
                // succeeds. A final city node needs 6 units, crossings 8, and other nodes 1.5.
                bool finalNpc = target == null && shipment.RouteIndex == shipment.Route.Count - 1;
                if (finalNpc && !arrived) break;
                double radius = shipment.RouteIndex == shipment.Route.Count - 1
                    ? finalNpc ? double.PositiveInfinity : 6
                    : node.Crossing ? 8 : 1.5;
                if (node.ArenaIndex != player.ArenaIndex ||
                    Distance(player.X, player.Y, node.X, node.Z) > radius)
                    break;
                shipment.RouteIndex++;
                shipment.LastProgressTick = _context.CurrentTick;
            }
            // Waypoints remain, so the courier and escort both head for the next node.
            if (shipment.RouteIndex < shipment.Route.Count)
            {
                var node = shipment.Route[shipment.RouteIndex];
                courier.Duty = WorldLabDuty.Deliver;
                courier.TargetX = node.X;
                courier.TargetZ = node.Z;
                courier.TargetArenaIndex = node.ArenaIndex;
                courier.TargetIsCrossing = node.Crossing;
                courier.Reason = shipment.Status == WorldLabShipmentStatus.Returning
                    ? "Returning along the road" : "Delivering finite cargo along the road";
                var escortResident = State.Residents.Single(r => r.ActorId == shipment.EscortId);
                escortResident.Duty = WorldLabDuty.Escort;
                escortResident.TargetX = node.X;
                escortResident.TargetZ = node.Z;
                escortResident.TargetArenaIndex = node.ArenaIndex;
                escortResident.TargetIsCrossing = node.Crossing;
                escortResident.Reason = "Escort the city shipment; ordinary combat rules apply";
                var escortForWait = _context.GetPlayerIfExists(escortResident.ActorId);
                // A live escort in another arena or more than 12 units away makes both wait at the
                // courier's position. A dead escort does not hold the convoy.
                if (escortForWait.IsAlive && (escortForWait.ArenaIndex != player.ArenaIndex ||
                    Distance(player.X, player.Y, escortForWait.X, escortForWait.Y) > 12))
                {
                    courier.TargetX = player.X;
                    courier.TargetZ = player.Y;
                    courier.TargetArenaIndex = player.ArenaIndex;
                    courier.TargetIsCrossing = false;
                    courier.Reason = "Wait for the escort to regroup";
                    escortResident.TargetX = player.X;
                    escortResident.TargetZ = player.Y;
                    escortResident.TargetArenaIndex = player.ArenaIndex;
                    escortResident.TargetIsCrossing = false;
                }
                // After more than 3,000 ticks without progress the convoy turns around. A convoy
                // that is already returning gets a new route home.
                if (_context.CurrentTick - shipment.LastProgressTick > 3000)
                {
                    BeginReturn(shipment, source, player, "Route stalled; replan a physical return, cargo retained");
                    source.BlockedWork++;
                    Report(courier, shipment.Outcome);
                }
                continue;
            }

            // Returning convoys unload only at the source city. While permission is missing or the
            // depot lacks room, the cargo stays with the driver.
            if (shipment.Status == WorldLabShipmentStatus.Returning)
            {
                if (NearCity(player, source))
                {
                    // After a completed delivery the cargo is empty, so this is zero and the cost
                    // loop below has no entries to divide.
                    int returnedQuantity = shipment.Cargo.Values.Sum();
                    // This uses plain free capacity rather than StorageRoomFor, because the cargo
                    // was already reserved while away.
                    if (!Authorized(courier, source) ||
                        source.Capacity - source.Stock.Values.Sum() < returnedQuantity)
                    {
                        // The depot can fill after departure. Keep the cargo
                        // with the driver until authorized capacity returns.
                        shipment.Outcome = "Home storage full or charter permission lost; cargo remains in cart";
                        continue;
                    }
                    // Returned items bring back their acquisition cost in proportion to quantity.
                    foreach (var p in shipment.Cargo)
                    {
                        source.StockPurchaseCost[p.Key] =
                            source.StockPurchaseCost.GetValueOrDefault(p.Key) +
                            shipment.AcquisitionCost * p.Value / returnedQuantity;
                        source.Stock[p.Key] = checked(source.Stock.GetValueOrDefault(p.Key) + p.Value);
                    }
                    shipment.Cargo.Clear();
                    // A shipment that delivered ends Delivered, and one that never sold ends
                    // Returned.
                    shipment.Status = shipment.DeliveryApplied
                        ? WorldLabShipmentStatus.Delivered : WorldLabShipmentStatus.Returned;
                    Report(courier, shipment.DeliveryApplied ? "Delivery completed and convoy returned" : "Unsuccessful shipment returned intact");
                    ReleaseShipment(shipment);
                }
                continue;
            }

            // Merchant shipments finish through the sale-and-return path.
            if (shipment.DestinationNpcId > 0)
            {
                CompleteMerchantShipment(systems, shipment, source, courier, player);
                continue;
            }

            // At the destination city, success and refusal both start the return. A refusal
            // carries the cargo home intact.
            if (NearCity(player, destination))
            {
                if (TryDeliverShipment(systems, shipment))
                {
                    Report(courier, $"Delivered cargo to {destination.Name} for {shipment.SalePrice} gold");
                    BeginReturn(shipment, source, player, "Sale observed; returning home");
                }
                else
                    BeginReturn(shipment, source, player, "Delivery refused: full depot, treasury or charter permission; returning intact");
            }
        }

        // Pruning and new shipments happen on ticks divisible by 500.
        if (_context.CurrentTick % 500 != 0)
            return;
        // Keeps the 48 newest finished shipments by id. Active shipments are never pruned.
        var remove = State.Shipments.Where(s => s.Status is not (WorldLabShipmentStatus.InTransit or WorldLabShipmentStatus.Returning))
            .OrderByDescending(s => s.Id).Skip(48).ToArray();
        foreach (var shipment in remove) State.Shipments.Remove(shipment);
        foreach (var city in State.Cities.OrderBy(c => c.Id))
        {
            // A city has at most one active shipment at a time.
            if (_context.CurrentTick < city.NextShipmentTick ||
                State.Shipments.Any(s => s.SourceCityId == city.Id &&
                    s.Status is WorldLabShipmentStatus.InTransit or WorldLabShipmentStatus.Returning))
                continue;
            var trader = State.Residents.Single(r => r.CityId == city.Id &&
                r.Role == WorldResidentRole.Courier);
            if (!NearCity(_context.GetPlayerIfExists(trader.ActorId), city))
                continue;
            // The next attempt is scheduled before trying, so a failed start waits 3,000 ticks
            // too.
            city.NextShipmentTick = _context.CurrentTick + 3000;
            TryStartShipment(city);
        }
    }

    /// <summary>
    /// A city's treasury may trade only if its charter exists and a steward-role resident is
    /// authorized and resolves in the charter as Owner or Steward.
    /// </summary>
    bool TreasuryAuthorized(WorldLabCity city)
    {
        return _context.Settlements.TryGetCharter(city.Id, out var charter) &&
            State.Residents.Any(r => r.CityId == city.Id && r.Role == WorldResidentRole.Steward &&
                Authorized(r, city) && charter.ResolveRole(r.Key) is SettlementRole.Owner or SettlementRole.Steward);
    }

    /// <summary>
    /// Starts at most one shipment from a city to another lab city, or failing that to a merchant.
    /// The courier must be home at 65% health or more and authorized. At least two escorts must be
    /// available and the city's treasury authorized. Only the first escort travels, so another
    /// stays home.
    /// </summary>
    void TryStartShipment(WorldLabCity source)
    {
        var trader = State.Residents.Single(r => r.CityId == source.Id &&
            r.Role == WorldResidentRole.Courier);
        var player = _context.GetPlayerIfExists(trader.ActorId);
        // Escorts are guards of the city that are not raiding, alive, at 65% or more of max
        // health, and within 30 units of the city in its arena. Under StrengthenEscorts the
        // healthiest goes first, otherwise the lowest actor id.
        var escorts = State.Residents
            .Where(r => r.CityId == source.Id && r.Role == WorldResidentRole.Guard &&
                r.RaidTargetId == 0 && _context.GetPlayerIfExists(r.ActorId) is { IsAlive: true } g &&
                g.Vitals.Health >= g.Vitals.MaxHealth * 0.65f && g.ArenaIndex == source.ArenaIndex &&
                Distance(g.X, g.Y, source.X, source.Z) < 30)
            .OrderByDescending(r => Priority(source.ClanId) == WorldLabPriority.StrengthenEscorts
                ? _context.GetPlayerIfExists(r.ActorId).Vitals.Health : 0)
            .ThenBy(r => r.ActorId)
            .ToArray();
        if (!NearCity(player, source) || player.Vitals.Health < 0.65f * LimbInjuryRuntime.HealthLimit(player) ||
            !Authorized(trader, source) || escorts.Length < 2 || !TreasuryAuthorized(source))
            return;
        // Destinations whose clan prioritises imports come first, then same-clan cities, then city
        // id.
        foreach (var target in State.Cities
            .Where(c => c.Id != source.Id)
            .OrderBy(c => Priority(c.ClanId) == WorldLabPriority.ImportSupplies ? 0 : 1)
            .ThenBy(c => c.ClanId == source.ClanId ? 0 : 1)
            .ThenBy(c => c.Id))
        {
            if (!TreasuryAuthorized(target))
                continue;
            foreach (var stock in source.Stock)
            {
                int itemId = stock.Key;
                int amount = stock.Value;
                // Gathered materials the city does not gather itself are not re-exported. Imported
                // stock stays home.
                if (_context.GameData.MaterialPickups.Values.Any(p => p.ItemTemplateId == itemId) &&
                    !source.ResourcePickupIds.Any(id =>
                        _context.GameData.MaterialPickups[id].ItemTemplateId == itemId))
                    continue;
                // Recovery supplies are exported only by cities that produce them.
                bool recovery = IsRecoverySupply(itemId);
                if (recovery && !ProducesRecoverySupplies(source))
                    continue;
                var inbound = State.Shipments.Where(s => s.DestinationCityId == target.Id &&
                    s.Status == WorldLabShipmentStatus.InTransit).ToArray();
                // Recovery exports leave the trade reserve at home. Other items keep 24 in stock.
                int quantity = recovery
                    ? Math.Min(amount, RecoveryStock(source) - RecoveryTradeReserve(source))
                    : amount - 24;
                // The destination is filled up to its trade reserve for recovery items, or to 36
                // for other items, minus cargo already inbound.
                int targetRoom = recovery
                    ? RecoveryTradeReserve(target) - RecoveryStock(target) -
                        inbound.Sum(s => s.Cargo.Where(p => IsRecoverySupply(p.Key)).Sum(p => p.Value))
                    : 36 - target.Stock.GetValueOrDefault(itemId) - inbound.Sum(s => s.Cargo.GetValueOrDefault(itemId));
                // Packets are capped at 12 units, or 6 under StrengthenEscorts. For example, 50 in
                // stock with 30 at the target gives min(12, 26, 6) = 6.
                quantity = Math.Min(Priority(source.ClanId) == WorldLabPriority.StrengthenEscorts ? 6 : 12,
                    Math.Min(quantity, targetRoom));
                // Room at the destination must cover this packet on top of all inbound cargo.
                if (quantity <= 0 || StorageRoomFor(target, itemId) - inbound.Sum(s => s.Cargo.Values.Sum()) < quantity ||
                    !_context.ItemTemplates.TryGet(itemId, out var template))
                    continue;
                // Price is quantity × base value, at least 1 per unit, with checked
                // multiplication.
                int price = checked(quantity * Math.Max(1, template.BaseValue));
                _context.Settlements.TryGetCharter(target.Id, out var targetCharter);
                // The receiving city must afford this packet's ordinary quote in
                // addition to obligations already reserved by stock in transit.
                int reservedForFreight = CityUpkeep(target) * 2;
                // For example, treasury 500 minus 80 reserved for two upkeep periods minus 60
                // already owed inbound leaves 360, which covers a price of 300.
                if (targetCharter.TreasuryBalance - reservedForFreight - inbound.Sum(s => s.SalePrice) < price)
                    continue;
                // Routes avoid the clan's loss arenas where possible.
                var route = PlanResidentRoute(source.Id, source.ArenaIndex, target.ArenaIndex, target.X, target.Z);
                if (route.Count == 0)
                    continue;
                // Cost is taken before the stock decrement. The expected loss rate uses the
                // source's delivery history.
                decimal acquisitionCost = TakeStockCost(source, itemId, quantity);
                decimal expectedLossRate = (decimal)source.Losses /
                    Math.Max(1L, source.Losses + source.Deliveries);
                // The shipment id is taken and incremented in the same statement, so ids stay
                // unique and ascending.
                source.Stock[itemId] -= quantity;
                State.Shipments.Add(new WorldLabShipment
                {
                    Id = State.NextShipmentId++,
                    SourceCityId = source.Id,
                    DestinationCityId = target.Id,
                    CourierId = trader.ActorId,
                    EscortId = escorts[0].ActorId,
                    Cargo = new SortedDictionary<int, int> { [itemId] = quantity },
                    X = player.X, Z = player.Y, ArenaIndex = player.ArenaIndex,
                    StartedTick = _context.CurrentTick, LastProgressTick = _context.CurrentTick,
                    SalePrice = price, Route = route,
                    AcquisitionCost = acquisitionCost, ExpectedLossCost = price * expectedLossRate
                });
                Report(trader, $"Loaded {quantity} items for {target.Name}; one guard retained at home");
                return;
            }
        }
        // Reached only when no city destination accepted any item.
        TryStartMerchantShipment(source, trader, escorts[0]);
    }

    /// <summary>
    /// Completes a city-to-city sale at the destination. It checks the shipment, the courier's
    /// position and permission, both treasuries, destination storage, and a reserve of two upkeep
    /// periods after payment. It then moves the price between treasuries and adds the cargo to
    /// destination stock at the price paid. Any failed check leaves everything unchanged.
    /// </summary>
    internal bool TryDeliverShipment(SimulationSystems systems, WorldLabShipment shipment)
    {
        // Only an undelivered in-transit city shipment with positive cargo and price, between two
        // different cities, can be delivered.
        if (!State.Shipments.Contains(shipment) || shipment.DeliveryApplied ||
            shipment.DestinationNpcId > 0 ||
            shipment.Status != WorldLabShipmentStatus.InTransit || shipment.Cargo.Count == 0 ||
            shipment.Cargo.Values.Any(q => q <= 0) || shipment.SalePrice <= 0 ||
            shipment.SourceCityId == shipment.DestinationCityId)
            return false;
        var source = State.Cities.Single(c => c.Id == shipment.SourceCityId);
        var destination = State.Cities.Single(c => c.Id == shipment.DestinationCityId);
        var courier = State.Residents.Single(r => r.ActorId == shipment.CourierId);
        var player = _context.GetPlayerIfExists(courier.ActorId);
        if (!NearCity(player, destination) || !Authorized(courier, source) ||
            !TreasuryAuthorized(source) || !TreasuryAuthorized(destination) ||
            !CanStoreDelivery(destination, shipment.Cargo))
            return false;
        // After paying, the destination must keep two upkeep periods. For example, a balance of
        // 400, a price of 300 and upkeep of 60 fail, because 100 is below 120.
        if (_context.Settlements.TryGetCharter(destination.Id, out var charter) &&
            charter.TreasuryBalance - shipment.SalePrice < 2L * CityUpkeep(destination))
            return false;
        // The shipment id becomes the transaction reference. A checked cast throws if the id
        // exceeds int range.
        var gold = systems.Wallet.TryTransferAccounts(
            EconomyAccountRef.SettlementTreasury(destination.Id),
            EconomyAccountRef.SettlementTreasury(source.Id),
            shipment.SalePrice, WalletTransactionReason.WorldShipmentTrade,
            checked((int)shipment.Id), _context.CurrentTick);
        if (!gold)
            return false;
        // Destination cost rises by the price paid, split by quantity. With 12 units at 300 the
        // destination records 300 against that item.
        int cargo = shipment.Cargo.Values.Sum();
        foreach (var p in shipment.Cargo)
        {
            destination.StockPurchaseCost[p.Key] =
                destination.StockPurchaseCost.GetValueOrDefault(p.Key) +
                (decimal)shipment.SalePrice * p.Value / cargo;
            destination.Stock[p.Key] = checked(destination.Stock.GetValueOrDefault(p.Key) + p.Value);
        }
        // Source revenue and delivery counters are updated only after gold and stock moved.
        source.ShipmentRevenue += shipment.SalePrice;
        source.ShipmentAcquisitionCost += shipment.AcquisitionCost;
        source.Deliveries++;
        source.UsefulWork++;
        destination.ReceivedDeliveries++;
        shipment.Cargo.Clear();
        shipment.DeliveryApplied = true;
        return true;
    }

    /// <summary>
    /// Turns a shipment around from the courier's position, routing around loss arenas. The
    /// progress tick is reset so stall limits start over.
    /// </summary>
    void BeginReturn(WorldLabShipment shipment, WorldLabCity source, PlayerState player, string outcome)
    {
        shipment.Status = WorldLabShipmentStatus.Returning;
        shipment.Outcome = outcome;
        shipment.Route = PlanResidentRoute(source.Id, player.ArenaIndex,
            source.ArenaIndex, source.X, source.Z);
        shipment.RouteIndex = 0;
        shipment.LastProgressTick = _context.CurrentTick;
    }

    /// <summary>
    /// Ends a shipment's use of its crew. Two residents' time from start to now is added to the
    /// source's transport time. The crew's targets are cleared and their next decision forced.
    /// </summary>
    void ReleaseShipment(WorldLabShipment shipment)
    {
        var source = State.Cities.Single(c => c.Id == shipment.SourceCityId);
        // Two residents at a time: 6,000 elapsed ticks add 12,000.
        source.TransportResidentTicks +=
            2 * Math.Max(0, _context.CurrentTick - shipment.StartedTick);
        foreach (var resident in State.Residents.Where(r =>
            r.ActorId == shipment.CourierId || r.ActorId == shipment.EscortId))
        {
            resident.NextDecisionTick = 0;
            resident.TargetX = null;
            resident.TargetZ = null;
            resident.TargetIsCrossing = false;
        }
    }

    /// <summary>
    /// Summarises each clan in id order for strategy. Treasuries are summed over its cities, upkeep
    /// is quoted on tower counts, and cover is treasury over upkeep. Short items and losses are
    /// also counted. Commerce and PostponeRaid are always offered. The default choice checks, in
    /// order, cover below 3, losses, then shortages.
    /// </summary>
    public WorldLabClanBrief[] CaptureClanBriefs()
    {
        return Definition.Clans.OrderBy(c => c.Id).Select(clan =>
        {
            var cities = State.Cities.Where(c => c.ClanId == clan.Id).ToArray();
            // A city without a charter contributes a zero treasury.
            long treasury = cities.Sum(c =>
                _context.Settlements.TryGetCharter(c.Id, out var tc) ? tc.TreasuryBalance : 0);
            var upkeep = cities.Sum(c => SettlementSystem.QuoteUpkeep(
                _context.GetAllTowers().Count(t => t.SettlementId == c.Id)).GoldPerPeriod);
            // With no upkeep, cover is reported as 0, which makes EarnTreasury the default.
            double cover = upkeep == 0 ? 0 : (double)treasury / upkeep;
            // Counts stock entries below 12 across the clan's cities.
            var short_ = cities.Sum(c => c.Stock.Count(s => s.Value < 12));
            var losses = cities.Sum(c => c.Losses);
            var candidates = new List<WorldLabPriority> { WorldLabPriority.Commerce,
                WorldLabPriority.PostponeRaid };
            if (short_ > 0) candidates.Add(WorldLabPriority.ImportSupplies);
            if (cover < 6) candidates.Add(WorldLabPriority.EarnTreasury);
            if (losses > 0) candidates.Add(WorldLabPriority.StrengthenEscorts);
            // Raids are offered only to raid-minded clans with at least two periods of cover. The
            // default never picks them, so only ApplyStrategy can select one.
            if (clan.ConsidersRaids && cover >= 2) candidates.Add(WorldLabPriority.ConsiderRaid);
            // For example, treasury 150 against upkeep 40 gives cover 3.75. With no losses but one
            // short item, the default is ImportSupplies, and EarnTreasury is still offered because
            // 3.75 is below 6.
            var chosen = cover < 3 ? WorldLabPriority.EarnTreasury
                : losses > 0 ? WorldLabPriority.StrengthenEscorts
                : short_ > 0 ? WorldLabPriority.ImportSupplies : WorldLabPriority.Commerce;
            return new WorldLabClanBrief(_context.CurrentTick, clan.Id, clan.Name, treasury,
                cover, short_, losses, chosen, candidates.ToArray());
        }).ToArray();
    }

    /// <summary>
    /// At each strategy boundary, replaces every clan policy with its brief's default. The boundary
    /// tick and offered candidates are kept, and the decision flag is cleared. ApplyStrategy can
    /// then override each clan once per boundary.
    /// </summary>
    void UpdateStrategy()
    {
        if (_context.CurrentTick < State.NextStrategyTick)
            return;
        // Boundaries are 60,000 ticks apart, counted from the tick this pass runs.
        State.NextStrategyTick = _context.CurrentTick + StrategyPeriodTicks;
        foreach (var brief in CaptureClanBriefs())
            State.ClanPolicies[brief.ClanId] = new WorldLabClanPolicy(
                brief.Tick, brief.Default, "Scarcity, losses and quoted treasury cover",
                false, false) { Candidates = brief.Candidates.ToArray() };
    }

    /// <summary>
    /// Applies a sampled clan priority for the strategy boundary it was sampled at. A directive for
    /// another boundary, an unknown clan, a priority the clan's brief did not offer, or a second
    /// decision for the same boundary is ignored.
    /// </summary>
    public void ApplyStrategy(WorldLabStrategyInputCommand command)
    {
        if (!State.ClanPolicies.TryGetValue(command.ClanId, out var policy)
            || policy.BoundaryTick != command.BoundaryTick || policy.DecisionRecorded
            || Array.IndexOf(policy.Candidates, command.Priority) < 0)
            return;
        // The boundary and candidates are carried over. A blank reason keeps the default reason,
        // and the flag blocks a second decision.
        State.ClanPolicies[command.ClanId] = new WorldLabClanPolicy(
            command.BoundaryTick,
            command.Priority,
            string.IsNullOrWhiteSpace(command.Reason) ? policy.Reason : command.Reason,
            command.ModelAssisted,
            DecisionRecorded: true)
        { Candidates = policy.Candidates };
    }

    /// <summary>A city's recovery stock against its target and its trade reserve (read model).</summary>
    public object CaptureStockReserves(WorldLabCity city) => new
    {
        RecoveryStock = RecoveryStock(city),
        RecoveryTarget = RecoveryStockTarget(city),
        TradeReserve = RecoveryTradeReserve(city)
    };

    /// <summary>
    /// Clans without a policy, before the first boundary or unknown, act under Commerce.
    /// </summary>
    public WorldLabPriority Priority(int clanId)
        => State.ClanPolicies.GetValueOrDefault(clanId)?.Priority ?? WorldLabPriority.Commerce;

    /// <summary>
    /// One upkeep period for the city's current tower count.
    /// </summary>
    int CityUpkeep(WorldLabCity city)
    {
        return SettlementSystem.QuoteUpkeep(_context.GetAllTowers().Count(t =>
            t.SettlementId == city.Id)).GoldPerPeriod;
    }

    /// <summary>
    /// True when the treasury holds less than three upkeep periods. A city without a charter never
    /// reports a need.
    /// </summary>
    bool NeedsTreasuryIncome(WorldLabCity city)
    {
        return _context.Settlements.TryGetCharter(city.Id, out var charter) &&
            charter.TreasuryBalance < 3L * CityUpkeep(city);
    }

    /// <summary>
    /// Every 50 ticks in actor id order, runs ordinary work for residents that no other pass has
    /// claimed. It records deaths and follows up on loot, patrols and collection. At the city it
    /// deposits goods, hands out recovery supplies and banks surplus coin. When a decision is due,
    /// it charges an expired deadline and calls SelectWork.
    /// </summary>
    void UpdateWork(SimulationSystems systems)
    {
        if (_context.CurrentTick % 50 != 0)
            return;
        foreach (var resident in State.Residents.OrderBy(r => r.ActorId))
        {
            var player = _context.GetPlayerIfExists(resident.ActorId);
            if (player == null)
                continue;
            var city = State.Cities.Single(c => c.Id == resident.CityId);
            // A death is counted once, on the pass that sees the player go from alive to dead.
            if (resident.WasAlive && !player.IsAlive)
            {
                city.Deaths++;
                Report(resident, "Defeated; ordinary recovery required");
            }
            resident.WasAlive = player.IsAlive;
            // Pending item use and pending repairs, for stewards, take priority over work.
            if (resident.RecoveryItemId > 0 ||
                resident.Role == WorldResidentRole.Steward &&
                city.PendingRepairTowerId > 0)
                continue;
            // Raiders have their own cancellable objective.
            if (resident.RaidTargetId > 0 || _context.CurrentTick < resident.DisengageUntilTick)
                continue;
            // Jobs, active convoy duty, death, fighting and recovering all keep SelectWork from
            // redirecting the resident.
            if (State.Jobs.Any(j => j.ActorId == resident.ActorId) ||
                State.Shipments.Any(s => s.Status is WorldLabShipmentStatus.InTransit or WorldLabShipmentStatus.Returning &&
                    (s.CourierId == resident.ActorId || s.EscortId == resident.ActorId)) ||
                !player.IsAlive ||
                resident.Brain.Activity is ResidentActivity.Fight or ResidentActivity.Recover)
                continue;
            // The material count before this pass's actions, compared below with the baseline
            // stored by SelectWork.
            int beforeMaterials = MaterialQuantity(player);
            // Looting is requested at most every 250 ticks while the container is in reach and
            // collectable. The items arrive after the command runs on the next tick.
            if (resident.Duty == WorldLabDuty.Loot && resident.TargetContainerId > 0)
            {
                var container = _context.GetLootContainerIfExists(resident.TargetContainerId);
                if (container != null && _context.CurrentTick >= resident.NextLootAttemptTick &&
                    LootContainerCommandSupport.IsWithinLootReach(player, container) &&
                    container.CanCollect(player.PlayerId, _context.CurrentTick))
                {
                    resident.NextLootAttemptTick = _context.CurrentTick + 250;
                    _enqueue(new LootTakeAllInputCommand(_context.CurrentTick + 1,
                        resident.ActorId, container.ContainerId));
                }
            }
            // Arriving within 2 units of the patrol point counts a patrol and holds watch for 500
            // ticks.
            if (resident.Duty == WorldLabDuty.Patrol && resident.TargetX is float patrolX &&
                resident.TargetZ is float patrolZ && player.ArenaIndex == city.ArenaIndex &&
                Distance(player.X, player.Y, patrolX, patrolZ) < 2)
            {
                city.UsefulWork++; city.Patrols++; resident.WorkDeadlineTick = 0;
                resident.NextDecisionTick = _context.CurrentTick + 500;
                resident.TargetX = null; resident.TargetZ = null;
                Report(resident, "Patrol position reached; holding local watch");
            }
            // More materials than when the duty was chosen means collection happened, so a new
            // decision is forced.
            if (resident.Duty is WorldLabDuty.Gather or WorldLabDuty.Loot &&
                beforeMaterials > resident.BaselineCarried)
            {
                city.UsefulWork++;
                Report(resident, "Collected materials into personal inventory");
                resident.NextDecisionTick = 0;
                resident.Reason = "Observed material collection";
            }
            // Residents within 6 units of the city deposit and restock before any new decision.
            if (NearCity(player, city))
            {
                int deposited = DepositMaterials(systems, resident, city, player);
                if (deposited > 0)
                {
                    city.UsefulWork++;
                    resident.NextDecisionTick = 0;
                    Report(resident, $"Deposited {deposited} materials");
                }
                if (Authorized(resident, city))
                {
                    // The carried total is recomputed for each item, so the carry target is filled
                    // once across both supplies, 1001 first.
                    foreach (int itemId in new[] { 1001, 1009 })
                    {
                        int carried = player.InventoryState.GetQuantity(1001) +
                            player.InventoryState.GetQuantity(1009);
                        int quantity = Math.Min(RecoveryCarryTarget(resident, player) - carried,
                            city.Stock.GetValueOrDefault(itemId));
                        if (quantity > 0 && Withdraw(systems, player, city, new[] { (itemId, quantity) }))
                        {
                            city.UsefulWork++;
                            Report(resident, "Collected finite recovery supplies from the city");
                        }
                    }
                }
                // Purse gold above 30 moves into the treasury as a SettlementDeposit, which
                // RecordGold books as a treasury receipt.
                if (Authorized(resident, city) && player.Money > 30)
                    systems.Wallet.TryDebitToAccount(player, EconomyAccountRef.SettlementTreasury(city.Id),
                        player.Money - 30, WalletTransactionReason.SettlementDeposit,
                        city.Id, _context.CurrentTick);
            }
            // New work is chosen only when the decision tick is due. Collection, deposits and
            // SelectWork's own scheduling move that tick.
            if (_context.CurrentTick >= resident.NextDecisionTick)
            {
                // An expired deadline counts as blocked work. Supply duty is exempt because it
                // waits on the city schedule.
                if (resident.WorkDeadlineTick > 0 && _context.CurrentTick >= resident.WorkDeadlineTick &&
                    resident.Duty != WorldLabDuty.Supply)
                {
                    city.BlockedWork++;
                    resident.Reason = "Work deadline reached; bounded retry";
                    Report(resident, resident.Reason);
                    // The pickup that timed out is skipped for 3,000 ticks when choosing gather
                    // targets.
                    if (resident.TargetPickupId > 0)
                    {
                        resident.BlockedPickupId = resident.TargetPickupId;
                        resident.PickupRetryTick = _context.CurrentTick + 3000;
                    }
                }
                SelectWork(resident, city, player);
            }
        }
    }

    /// <summary>
    /// Appends an outcome event with a world-unique sequence number and keeps only the newest 128.
    /// </summary>
    void Report(WorldLabResident resident, string outcome)
    {
        State.Events.Add(new WorldLabEvent(State.NextEventSequence++, _context.CurrentTick,
            resident.CityId, resident.ActorId, outcome));
        if (State.Events.Count > 128)
            State.Events.RemoveAt(0);
    }

    /// <summary>
    /// Records a command failure for a resident. The same message within 500 ticks is suppressed to
    /// keep repeated failures out of the event log. Unknown actors are ignored.
    /// </summary>
    internal void RecordCommandFailure(int actorId, string message)
    {
        var resident = State.Residents.FirstOrDefault(r => r.ActorId == actorId);
        if (resident == null || (resident.LastCommandFailure == message &&
            _context.CurrentTick - resident.LastCommandFailureTick < 500))
            return;
        resident.LastCommandFailure = message;
        resident.LastCommandFailureTick = _context.CurrentTick;
        Report(resident, message);
    }

    /// <summary>
    /// A resident is authorized when the settler key bound to its actor matches its own key and the
    /// city's charter gives that key any role other than None.
    /// </summary>
    bool Authorized(WorldLabResident resident, WorldLabCity city)
    {
        return _context.Settlements.TryResolveSettlerKey(resident.ActorId, out string residentKey) &&
            residentKey == resident.Key && _context.Settlements.TryGetCharter(city.Id, out var charter) &&
            charter.ResolveRole(residentKey) is not SettlementRole.None;
    }

    /// <summary>
    /// Alive, spawned, in the city's arena and within 6 units of the shelter centre.
    /// </summary>
    static bool NearCity(PlayerState player, WorldLabCity city)
    {
        return player.IsAlive && player.IsSpawned && player.ArenaIndex == city.ArenaIndex &&
            Distance(player.X, player.Y, city.X, city.Z) <= 6;
    }

    /// <summary>
    /// Counts bag items whose template some material pickup produces. Equipment is not counted.
    /// </summary>
    int MaterialQuantity(PlayerState player)
    {
        return player.InventoryState.Slots.Where(s => !s.IsEmpty && _context.GameData
            .MaterialPickups.Values.Any(d => d.ItemTemplateId == s.TemplateId)).Sum(s => s.Quantity);
    }

    /// <summary>
    /// Within 30 units and visible through the occlusion check with a 0.55 footprint.
    /// </summary>
    bool Observed(PlayerState player, float x, float z)
    {
        return Distance(player.X, player.Y, x, z) <= 30 &&
            VisibilityOcclusionPolicy.IsFootprintVisible(_context.ArenaLayout,
                _context.MultiArena!, player.X, player.Y, x, z, 0.55f);
    }

    /// <summary>
    /// Moves gathered materials and recovery supplies from the bag into city stock. Items are taken
    /// in ascending id, skipping any item with a trade-locked slot. Recovery supplies up to the
    /// carry target stay with the resident. Deposits are limited by StorageRoomFor. Returns the
    /// number of units moved.
    /// </summary>
    int DepositMaterials(SimulationSystems systems, WorldLabResident resident, WorldLabCity city, PlayerState player)
    {
        if (!Authorized(resident, city))
            return 0;
        int moved = 0;
        // The carry target is a shared budget: for example, a target of 1 keeps one 1001 and no
        // 1009.
        int recoveryTarget = RecoveryCarryTarget(resident, player);
        // Recovery items are appended so they can be deposited even if no pickup produces them.
        // Ascending order puts 1001 before 1009.
        var materials = _context.GameData.MaterialPickups.Values
            .Select(d => d.ItemTemplateId)
            .Append(1001)
            .Append(1009)
            .Distinct().Order();
        foreach (int itemId in materials)
        {
            if (player.InventoryState.Slots.Select((slot, index) => (slot, index))
                .Any(p => p.slot.TemplateId == itemId && systems.Trade.IsSlotLocked(player.PlayerId, p.index)))
                continue;
            int quantity = player.InventoryState.GetQuantity(itemId);
            int keep = IsRecoverySupply(itemId) ? Math.Min(quantity, recoveryTarget) : 0;
            recoveryTarget -= keep;
            // Both room and quantity were checked beforehand, so the removal is expected to take
            // exactly this amount.
            int transferable = Math.Min(StorageRoomFor(city, itemId), quantity - keep);
            if (transferable <= 0)
                continue;
            var staged = player.InventoryState;
            int removed = systems.Inventory.RemoveItem(ref staged, itemId, transferable, _context.CurrentTick);
            // A shortfall after these checks throws rather than leaving stock and inventory out of
            // step.
            if (removed != transferable)
                throw new InvalidOperationException("Prevalidated depot transfer was incomplete.");
            player.InventoryState = staged;
            city.Stock[itemId] = checked(city.Stock.GetValueOrDefault(itemId) + transferable);
            moved += transferable;
        }
        // The UI projection is refreshed once after all removals.
        if (moved > 0)
            player.ProjectInventoryToUiSlots();
        return moved;
    }

    /// <summary>
    /// A candidate duty with its score, target point, pickup id, reason and optional loot
    /// container.
    /// </summary>
    sealed record WorkChoice(WorldLabDuty Duty, double Utility, float X, float Z, int PickupId,
        string Reason, int ContainerId = 0);

    /// <summary>
    /// Scores every available duty for a resident and picks one. The current duty is kept while it
    /// scores within 90% of the best and its deadline has not passed. Otherwise one duty within 90%
    /// of the best is drawn at random and given a 1,500 tick deadline. The chosen target, reason
    /// and carried baseline are written to the resident and the next decision is set 100 ticks
    /// ahead.
    /// </summary>
    void SelectWork(WorldLabResident resident, WorldLabCity city, PlayerState player)
    {
        int tick = _context.CurrentTick;
        int carried = MaterialQuantity(player);
        // Free depot space, ignoring shipment reservations. Gather scoring also checks the
        // stricter StorageRoomFor.
        int storageRoom = city.Capacity - city.Stock.Values.Sum();
        var choices = new List<WorkChoice>();
        // Recover scores 4 when the resident is below 65% and carries no supply, the city holds
        // some, and the resident is authorized.
        if (player.Vitals.Health < 0.65f * LimbInjuryRuntime.HealthLimit(player))
        {
            if (player.InventoryState.GetQuantity(1001) +
                player.InventoryState.GetQuantity(1009) == 0 &&
                city.Stock.GetValueOrDefault(1001) +
                city.Stock.GetValueOrDefault(1009) > 0 && Authorized(resident, city))
                choices.Add(new(WorldLabDuty.Recover, 4, city.X, city.Z, 0,
                    "Injured; return for available finite recovery supplies"));
        }
        // Loot needs fewer than 24 carried materials and a free slot. Containers must be
        // collectable, observed, in the player's arena and within 25 units, scored 2.5 minus
        // distance/100.
        if (carried < 24 &&
            player.InventoryState.Slots.Any(slot => slot.IsEmpty))
        {
            foreach (var container in _context.GetAllLootContainers().Where(b =>
                    b.CanCollect(player.PlayerId, tick) &&
                    _context.MultiArena!.GetArenaIndex(b.Position.X, b.Position.Z) == player.ArenaIndex &&
                    Distance(player.X, player.Y, b.Position.X, b.Position.Z) < 25 &&
                    Observed(player, b.Position.X, b.Position.Z))
                .OrderBy(b => b.ContainerId))
                choices.Add(new(WorldLabDuty.Loot,
                    2.5 - Distance(player.X, player.Y, container.Position.X, container.Position.Z) / 100.0,
                    container.Position.X, container.Position.Z, 0,
                    "Recover observed dropped goods through ordinary loot permissions",
                    container.ContainerId));
        }
        // Supply, scored 2.4, sends couriers and stewards home when their shipment or artisan
        // schedule is due.
        if (resident.Role == WorldResidentRole.Courier && tick >= city.NextShipmentTick)
            choices.Add(new(WorldLabDuty.Supply, 2.4, city.X, city.Z, 0,
                "Return to the depot for the next affordable shipment"));
        if (resident.Role == WorldResidentRole.Steward && tick >= city.NextArtisanTick)
            choices.Add(new(WorldLabDuty.Supply, 2.4, city.X, city.Z, 0,
                "Return for feasible crafting or sale work"));
        // The gatherer ReliefArtisan would pick also gets a Supply choice, so it walks home to
        // cover artisan work.
        if (resident.Role == WorldResidentRole.Gatherer && tick >= city.NextArtisanTick &&
            ReliefArtisan(city)?.ActorId == resident.ActorId)
            choices.Add(new(WorldLabDuty.Supply, 2.4, city.X, city.Z, 0,
                "Cover essential city work while the steward is unavailable"));
        // Deposit scores 1.3 plus up to 1.0 as the load approaches 24. A load of 12 scores 1.8.
        if (carried > 0 && storageRoom > 0 && Authorized(resident, city))
            choices.Add(new(WorldLabDuty.Deposit, 1.3 + Math.Min(1.0, carried / 24.0), city.X, city.Z, 0,
                "Carried supplies can fill the city depot"));
        // Gathering considers pickups in the city's arena that the resident can collect and see.
        if (storageRoom > 0 && carried < 24)
        {
            foreach (var pickup in _context.GetAllWorldPickups()
                .Where(p => p.SpawnDefinitionId > 0 &&
                    _context.MultiArena!.GetArenaIndex(p.Position.X, p.Position.Z) == city.ArenaIndex &&
                    p.CanCollect(player.PlayerId, tick) &&
                    Observed(player, p.Position.X, p.Position.Z))
                .OrderBy(p => p.PickupId))
            {
                int stock = city.Stock.GetValueOrDefault(pickup.ItemTemplateId);
                // A pickup blocked after a timed-out deadline is skipped until its retry tick.
                if (pickup.PickupId == resident.BlockedPickupId && tick < resident.PickupRetryTick)
                    continue;
                // Scarcity is 1 minus stock over the stock target. Full stock gives 0, and pickups
                // larger than the remaining room are skipped.
                double scarcity = 1 - Math.Clamp((double)stock / Definition.Tuning.StockTarget, 0, 1);
                if (scarcity <= 0 || pickup.Quantity > StorageRoomFor(city, pickup.ItemTemplateId))
                    continue;
                // For example, stock 15 of 60 gives scarcity 0.75. A gatherer 50 units away scores
                // 0.4 + 0.75 + 0.35 − 0.2 = 1.3.
                double distance = Math.Clamp(Distance(player.X, player.Y,
                    pickup.Position.X, pickup.Position.Z) / 100, 0, 1);
                double personality = resident.Role == WorldResidentRole.Gatherer ? 0.35 : 0;
                choices.Add(new(WorldLabDuty.Gather, 0.4 + scarcity + personality - 0.4 * distance,
                    pickup.Position.X, pickup.Position.Z, pickup.PickupId,
                    $"Local stock {stock}/{Definition.Tuning.StockTarget}; collect renewable material"));
            }
        }

        // Patrols rotate around the city.
        double theta = (tick / 1500 + resident.ActorId) % 8 * Math.PI / 4;
        // The patrol point moves to one of eight directions every 1,500 ticks, offset by actor id.
        // At tick 4,500 actor 2 takes direction 5, 225 degrees, 12 units out.
        var grid = _context.GetGridForArena(city.ArenaIndex)!;
        var patrol = grid.FindNearestValidCell(city.X + (float)Math.Cos(theta) * 12,
            city.Z + (float)Math.Sin(theta) * 12, 8);
        // Guards value patrols at 1.15 and other roles at 0.25, so patrol is everyone's fallback
        // when a valid cell exists.
        if (patrol.HasValue)
            choices.Add(new(WorldLabDuty.Patrol,
                resident.Role == WorldResidentRole.Guard ? 1.15 : 0.25,
                patrol.Value.X, patrol.Value.Z, 0,
                "Maintain a local circuit and respond to observed danger"));

        // Without any choice the resident clears its target, counts blocked work and retries after
        // 500 ticks.
        if (choices.Count == 0)
        {
            resident.TargetX = null;
            resident.TargetZ = null;
            resident.TargetPickupId = 0;
            resident.Reason = "No available work or traversable patrol; retry in ten simulated seconds";
            resident.NextDecisionTick = tick + 500;
            resident.WorkDeadlineTick = 0;
            city.BlockedWork++;
            return;
        }
        // Choices within 90% of the best remain eligible. A best of 2.5 also allows anything at
        // 2.25 or above.
        double best = choices.Max(c => c.Utility);
        // The current duty matches only on duty, pickup and exact target point. A resident without
        // a target never matches.
        var current = choices.FirstOrDefault(c => c.Duty == resident.Duty &&
            c.PickupId == resident.TargetPickupId && c.X == resident.TargetX && c.Z == resident.TargetZ);
        WorkChoice selected;
        if (current != null && current.Utility >= best * 0.9 && tick < resident.WorkDeadlineTick)
            selected = current;
        else
        {
            // Eligible choices keep their insertion order, so the draw is reproducible.
            var acceptable = choices.Where(c => c.Utility >= best * 0.9).ToArray();
            // The stream is scoped by tick, city and actor under its own fixed tag, so the pick is
            // the same on every run with the same seed.
            var stream = _context.AuthoritativeRng.CreateScopedStream(0x574C4142, tick, city.Id, resident.ActorId, 0);
            // Min keeps the index in range if the draw times the count reaches the count.
            selected = acceptable[Math.Min(acceptable.Length - 1, (int)(stream.NextFloat() * acceptable.Length))];
            // A fresh pick gets 1,500 ticks before UpdateWork charges a timeout. A kept duty keeps
            // its deadline.
            resident.WorkDeadlineTick = tick + 1500;
        }
        resident.Duty = selected.Duty;
        resident.TargetX = selected.X;
        resident.TargetZ = selected.Z;
        resident.TargetContainerId = selected.ContainerId;
        resident.TargetIsCrossing = false;
        // Loot containers were filtered to the player's arena. Every other target lies in the
        // city's arena.
        resident.TargetArenaIndex = selected.ContainerId > 0 ? player.ArenaIndex : city.ArenaIndex;
        resident.TargetPickupId = selected.PickupId;
        resident.Reason = selected.Reason;
        // The carried baseline lets UpdateWork notice new materials from gathering or looting.
        resident.BaselineCarried = carried;
        // The next decision is due after 100 ticks, unless collection, deposits or patrols change
        // it first.
        resident.NextDecisionTick = tick + 100;
    }

    /// <summary>
    /// Straight-line distance on the ground plane. Callers pass player Y as the second coordinate.
    /// </summary>
    static double Distance(float ax, float az, float bx, float bz)
        => Math.Sqrt((ax - bx) * (ax - bx) + (az - bz) * (az - bz));
}
