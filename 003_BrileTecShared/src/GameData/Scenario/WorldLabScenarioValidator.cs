/*
 * Defines a world-start scenario as JSON-serializable data (clans, cities with starting stock,
 * pickups and residents, plus tuning) and checks it against the game data catalog and item
 * templates. Validate walks every city and gathers one message per broken reference instead of
 * stopping at the first. Revision hashes the serialized scenario, so a change to any serialized
 * property changes it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

using BrileTec.Shared.Items;

namespace BrileTec.Shared.GameData.Scenario;

public sealed class WorldStartScenarioDefinition
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public int Version { get; set; } = 1;
    public string Mode { get; set; } = "world-start";
    public int TreasuryUpkeepPeriods { get; set; } = 6;
    public int ActiveMinutes { get; set; } = 20;
    public int RestMinutes { get; set; } = 5;
    public WorldLabTuning Tuning { get; set; } = new();
    public List<WorldStartClan> Clans { get; set; } = new();
    public List<WorldStartCity> Cities { get; set; } = new();
    public int Id { get; set; }
    public bool SettledOverworldRoads { get; set; }

    /// <summary>
    /// Excluding Revision from serialization keeps the hash from feeding on itself; the value is
    /// SHA-256 over the UTF-8 JSON, recomputed on each access, as 64 lowercase hex characters.
    /// </summary>
    [JsonIgnore]
    public string Revision => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(this)));

    /// <summary>
    /// Checks the references the scenario makes into other tables (see GameDataForeignKeys,
    /// "scenarios") and its tuning bounds; each problem is one message.
    /// </summary>
    public IEnumerable<string> Validate(GameDataCatalog data, IItemTemplateProvider itemTemplates)
    {
        var errors = new List<string>();
        if (!Tuning.IsValid)
            errors.Add($"Scenario {Id} has invalid world-lab tuning.");
        // City clan references are resolved only against this scenario's own clans, not the
        // catalog; duplicate clan ids collapse into one entry and are not reported.
        var clanIds = new HashSet<int>(Clans.Select(c => c.Id));
        foreach (var city in Cities)
        {
            if (!clanIds.Contains(city.ClanId))
                errors.Add($"Scenario {Id} city {city.Id} references missing clan {city.ClanId}.");
            // The default shelter template id is checked like any other, so a city that never sets
            // it still needs that build piece in the catalog.
            if (!data.BuildPieces.ContainsKey(city.ShelterTemplateId))
                errors.Add($"Scenario {Id} city {city.Id} references missing shelter build piece {city.ShelterTemplateId}.");
            foreach (var stock in city.InitialStock)
                if (!itemTemplates.TryGet(stock.ItemTemplateId, out _))
                    errors.Add($"Scenario {Id} city {city.Id} stocks missing item {stock.ItemTemplateId}.");
            foreach (var pickupId in city.ResourcePickupIds)
                if (!data.MaterialPickups.ContainsKey(pickupId))
                    errors.Add($"Scenario {Id} city {city.Id} references missing material pickup {pickupId}.");
            // Resident messages carry the resident id rather than the city id, so residents
            // sharing an id across cities give indistinguishable messages.
            foreach (var resident in city.Residents)
                if (!data.Classes.ContainsKey(resident.ClassId))
                    errors.Add($"Scenario {Id} resident {resident.Id} references missing class '{resident.ClassId}'.");
        }
        // An empty list means the scenario passed; a scenario with no cities can only fail on
        // tuning.
        return errors;
    }
}

public sealed record WorldLabTuning
{
    public double ResourceIntervalMultiplier { get; init; } = 1.0;
    public int StockTarget { get; init; } = 96;
    public int RaidCheckPeriodTicks { get; init; } = 3000;
    /// <summary>
    /// All bounds are inclusive and the defaults pass: 1.0, 96 and 3000 (a multiple of 500). A
    /// period of 750 is in range but fails the multiple-of-500 rule.
    /// </summary>
    [JsonIgnore]
    public bool IsValid =>
        double.IsFinite(ResourceIntervalMultiplier) && ResourceIntervalMultiplier is >= 0.25 and <= 12
        && StockTarget is >= 48 and <= 144
        && RaidCheckPeriodTicks is >= 500 and <= 12_000
        && RaidCheckPeriodTicks % 500 == 0;
}

public sealed class WorldStartClan
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Tag { get; set; } = "";
    public string Color { get; set; } = "#718096";
    public bool ConsidersRaids { get; set; }
}

public sealed class WorldStartCity
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int ClanId { get; set; }
    public int ArenaIndex { get; set; }
    public float OffsetX { get; set; }
    public float OffsetZ { get; set; }
    public int ShelterTemplateId { get; set; } = 4002;
    public int StorageCapacity { get; set; } = 480;
    public List<WorldStartStock> InitialStock { get; set; } = new();
    public List<int> ResourcePickupIds { get; set; } = new();
    public List<WorldStartResident> Residents { get; set; } = new();
}

public sealed class WorldStartStock
{
    public int ItemTemplateId { get; set; }
    public int Quantity { get; set; }
}

public sealed class WorldStartResident
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public WorldResidentRole Role { get; set; }
    public string ClassId { get; set; } = "Warrior";
}
