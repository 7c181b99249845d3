using BrileTec.Shared.GameData.Scenario;
using BrileTec.Simulation.Headless;
using BrileTec.Simulation.Input;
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
}
