/*
 * Loads every shipped scenario and checks that each creature and class it names exists in the
 * default game-data catalog. It then checks that unknown names and malformed JSON raise
 * ScenarioFormatException with a useful message, and that MatchClock turns frame time into fixed
 * ticks.
 */
using BrileTec.Shared.GameData;
using Galtarex.Contracts;

namespace Galtarex.Contracts.Tests;

public class ScenarioLoaderTests
{
    [Fact]
    public void ShippedScenariosLoadByNameAndNameOnlyRealGameData()
    {
        // The test expects exactly these three shipped names, in this order.
        Assert.Equal(["advanced", "developer", "tutorial"], ScenarioLoader.ListNames());
        var catalog = new GameDataCatalog();
        catalog.EnsureDefaults();
        // A null name loads a default scenario, and lookup ignores case, as "Tutorial" and
        // "ADVANCED" show.
        foreach (var name in new string?[] { null, "developer", "Tutorial", "ADVANCED" })
        {
            var scenario = ScenarioLoader.LoadNamed(name);
            Assert.NotEmpty(scenario.Waves);
            // The bot creature is checked along with every unit's creature.
            var creatures = scenario.Units.Select(u => u.CreatureId).Append(scenario.Challengers.BotCreatureId);
            Assert.All(creatures, id => Assert.True(catalog.TryGetCreature(id, out _), $"{scenario.Id}: creature {id}"));
            var pilots = scenario.Challengers.BotPilots;
            // A null seat or a missing ClassId becomes an empty string, and the filter below skips
            // it.
            var classes = pilots.Seats.Append(pilots.Defaults).Select(seat => seat?.ClassId ?? string.Empty);
            Assert.All(classes.Where(c => c.Length > 0), id => Assert.True(catalog.TryGetClass(id, out _), $"{scenario.Id}: class {id}"));
        }
        Assert.Equal("Warrior", ScenarioLoader.LoadNamed("advanced").Challengers.BotPilots.SeatFor(0).ClassId);
        // Seat 3 of the advanced scenario is expected to be "hard".
        Assert.Equal("hard", ScenarioLoader.LoadNamed("advanced").Challengers.BotPilots.SeatFor(3).Difficulty);
    }

    [Fact]
    public void UnknownScenarioNameListsTheKnownOnes()
    {
        var error = Assert.Throws<ScenarioFormatException>(() => ScenarioLoader.LoadNamed("nightmare"));
        // The message lists the known scenario names.
        Assert.Contains("developer", error.Message);
    }

    [Theory]
    [InlineData("""{ "id": "x", "name": "X", "waves": [ """, "")]
    [InlineData("""{ "id": "x", "name": "X", "units": [], "waves": [ { "index": 0, "spawns": [ { "unit": "ghost" } ] } ] }""", "unknown unit 'ghost'")]
    [InlineData("""{ "id": "x", "name": "X", "wavez": [] }""", "wavez")]
    public void MalformedScenarioRaisesScenarioFormatException(string json, string expected)
    {
        // Parse puts the source name and ": " before the message. The truncated JSON case expects
        // only that prefix, and the misspelled key is named in its message.
        var error = Assert.Throws<ScenarioFormatException>(() => ScenarioLoader.Parse(json, "test.json"));
        Assert.StartsWith("test.json: ", error.Message);
        Assert.Contains(expected, error.Message);
    }

    [Fact]
    public void MatchClockCarriesTheRemainderAndDropsALongStall()
    {
        // At 50 Hz one tick is 20 ms. The 2 s stall plus the 5 ms carried is about 100 ticks, 12
        // of them run and 88 are dropped.
        var clock = new MatchClock(50);
        Assert.Equal(0, clock.Advance(0.015f));
        Assert.Equal(1, clock.Advance(0.010f)); // 25 ms in all: one tick, 5 ms carried
        Assert.Equal(12, clock.Advance(2f));    // a 2 s stall runs a quarter second of ticks
        Assert.Equal(88, clock.TicksDropped);
        // 5 s at 50 Hz is 250 ticks.
        Assert.Equal(250, MatchClock.SecondsToTicks(5f, 50));
    }
}
