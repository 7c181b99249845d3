using BrileTec.Shared.GameData.Scenario;
using BrileTec.Simulation.Headless;
using BrileTec.Simulation.Input;
using BrileTec.Simulation.World;
using BrileTec.Simulation.WorldLab;

namespace BrileTec.Simulation.Tests;

public class WorldLabTests
{
    private static WorldStartScenarioDefinition Scenario() => new()
    {
        Id = 7,
        Key = "test-world",
        Name = "Test world",
        Clans = { new WorldStartClan { Id = 1, Name = "Vale", Tag = "VAL" } },
        Cities =
        {
            new WorldStartCity
            {
                Id = 1, Name = "Valehold", ClanId = 1, ArenaIndex = 4,
                InitialStock = { new WorldStartStock { ItemTemplateId = 1015, Quantity = 20 } },
                ResourcePickupIds = { 1, 2 },
                Residents =
                {
                    new WorldStartResident { Id = 101, Name = "Ada", Role = WorldResidentRole.Steward },
                    new WorldStartResident { Id = 102, Name = "Bram", Role = WorldResidentRole.Gatherer },
                    new WorldStartResident { Id = 103, Name = "Cole", Role = WorldResidentRole.Courier },
                },
            },
        },
    };

    [Fact]
    public void AWorldStartSeedsItsCityAndResidentsAndItsEconomyMoves()
    {
        using var core = new HeadlessSimulationCore(71);
        var world = core.StartWorldScenario(Scenario());
        Assert.Same(world, core.Context.WorldLab);
        core.Step(2);

        // The city is chartered with its steward as founder, sheltered, and endowed by the mint.
        var city = world.State.Cities.Single();
        var charter = core.Context.Settlements.GetChartersOrdered().Single();
        Assert.Equal("Valehold", charter.Name);
        Assert.Equal(WorldLabWorld.ResidentKey(7, 101), charter.FounderKey);
        Assert.NotEmpty(core.Context.GetAllTowers().Where(t => t.SettlementId == charter.SettlementId));
        Assert.Equal(city.InitialTreasuryGrant, charter.TreasuryBalance);
        Assert.Equal(city.InitialTreasuryGrant, world.State.GoldFlows["Faucet:ScenarioReward"]);

        // Its residents are players bound to their resident keys, each a Warrior.
        Assert.Equal(3, world.State.Residents.Count);
        foreach (var resident in world.State.Residents)
        {
            var player = core.Context.GetPlayerIfExists(resident.ActorId)!;
            Assert.True(player.IsSpawned);
            Assert.Equal(4, player.ArenaIndex);
            Assert.Equal("Warrior", player.Progression.ClassId);
            Assert.True(core.Context.Settlements.TryResolveSettlerKey(resident.ActorId, out var key));
            Assert.Equal(resident.Key, key);
        }

        // Over the ticks the steward gathers timber; once home (residents are walked by their
        // agent runtime, here by a host reposition) the goods go into the city stock and gold
        // above 30 into the treasury.
        core.Step(200);
        var steward = core.Context.GetPlayerIfExists(101)!;
        int carried = steward.InventoryState.GetQuantity(1015);
        Assert.True(carried > 0, "the steward gathered no timber");
        int stock = city.Stock[1015];
        long treasury = charter.TreasuryBalance;
        int purse = steward.Money;
        core.EnqueueInput(new HostRepositionPlayerCommand(core.CurrentTick + 1, 101, city.X + 1f, city.Z + 1f));
        core.Step(100);
        Assert.Equal(stock + carried, city.Stock[1015]);
        Assert.Equal(0, steward.InventoryState.GetQuantity(1015));
        Assert.Equal(30, steward.Money);
        Assert.Equal(treasury + purse - 30, charter.TreasuryBalance);
        Assert.Contains(world.State.Events, e => e.ActorId == 101 && e.Outcome.StartsWith("Deposited", StringComparison.Ordinal));

        // Refused: the running world cannot be swapped for another scenario.
        Assert.Throws<InvalidOperationException>(() => core.StartWorldScenario(new WorldStartScenarioDefinition { Id = 8, Key = "other" }));
        Assert.Same(world, core.Context.WorldLab);
    }

    [Fact]
    public void ATwoCityWorldShipsSurplusAlongTheRoad()
    {
        // Valehold (arena 4) holds surplus timber and two guards; Ashford (arena 0) has room and gold.
        var scenario = Scenario();
        var valehold = scenario.Cities[0];
        valehold.InitialStock[0].Quantity = 40;
        valehold.Residents.Add(new WorldStartResident { Id = 104, Name = "Dara", Role = WorldResidentRole.Guard });
        valehold.Residents.Add(new WorldStartResident { Id = 105, Name = "Eli", Role = WorldResidentRole.Guard });
        scenario.Cities.Add(new WorldStartCity
        {
            Id = 2, Name = "Ashford", ClanId = 1, ArenaIndex = 0,
            Residents =
            {
                new WorldStartResident { Id = 201, Name = "Finn", Role = WorldResidentRole.Steward },
                new WorldStartResident { Id = 202, Name = "Gus", Role = WorldResidentRole.Courier },
            },
        });
        using var core = new HeadlessSimulationCore(71);
        var world = core.StartWorldScenario(scenario);

        // The first shipment window opens at tick 3000, with the courier home at the city.
        core.Step(2990);
        var source = world.State.Cities[0];
        core.EnqueueInput(new HostRepositionPlayerCommand(core.CurrentTick + 1, 103, source.X + 1f, source.Z + 1f));
        core.Step(11);
        var shipment = Assert.Single(world.State.Shipments);
        Assert.Equal((1, 2, 12), (shipment.SourceCityId, shipment.DestinationCityId, shipment.Cargo[1015]));
        Assert.Equal(28, source.Stock[1015]);

        // Its route follows arena 4's road to the seam with arena 0 and on to Ashford.
        var crossing = Assert.Single(shipment.Route, w => w.Crossing);
        var ashford = world.State.Cities[1];
        Assert.Equal((0, ashford.X, ashford.Z), (shipment.Route[^1].ArenaIndex, shipment.Route[^1].X, shipment.Route[^1].Z));
        Assert.Equal(0, crossing.ArenaIndex);
        Assert.Equal(core.Context.MultiArena!.ArenaCenters[4].X - WorldPassage.SeamLocal, crossing.X, 1);

        // Courier and escort walk the road stop by stop (residents are walked by their agent
        // runtime, here by host repositions), then push across the seam into arena 0.
        int seam = shipment.Route.IndexOf(crossing);
        foreach (var stop in shipment.Route.Take(seam))
        {
            core.EnqueueInput(new HostRepositionPlayerCommand(core.CurrentTick + 1, 103, stop.X, stop.Z));
            core.EnqueueInput(new HostRepositionPlayerCommand(core.CurrentTick + 1, shipment.EscortId, stop.X, stop.Z + 1f));
            core.Step();
        }
        Assert.Equal(seam, shipment.RouteIndex);
        var courier = world.State.Residents.Single(r => r.ActorId == 103);
        Assert.True(courier.TargetIsCrossing);
        core.EnqueueInput(new MoveCommand(core.CurrentTick + 1, 103, -1f, 0f));
        core.EnqueueInput(new MoveCommand(core.CurrentTick + 1, shipment.EscortId, -1f, 0f));
        core.Step(60);
        Assert.Equal(0, shipment.ArenaIndex);
        Assert.True(shipment.RouteIndex > seam, $"route index {shipment.RouteIndex}, seam {seam}");
        Assert.Equal("Delivering finite cargo along the road", courier.Reason);
    }

    [Fact]
    public void AReadModelCaptureHoldsAResidentWhosePlayerIsGone()
    {
        using var core = new HeadlessSimulationCore(71);
        core.StartWorldScenario(Scenario());
        core.Step(2);
        Assert.True(core.Context.RemovePlayer(102));
        Assert.NotNull(WorldLabReadModel.Capture(core.Context));
    }
}
