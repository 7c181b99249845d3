/*
 * Holds the whole persisted world-lab simulation: scenario identity, clan cities, residents,
 * shipments, jobs, gold and item ledgers, and daily reports. WriteState saves it as a tag string
 * followed by a length-prefixed UTF-8 JSON copy of its public properties.
 */
namespace BrileTec.Simulation.WorldLab;

public sealed class WorldLabState
{
    public int Version { get; set; } = 1;
    public int ScenarioId { get; set; }
    public ulong Seed { get; set; }
    public string ScenarioKey { get; set; } = "";
    public string ScenarioRevision { get; set; } = "";
    public bool EndowmentsApplied { get; set; }
    public bool ItemsInitialized { get; set; }
    /// <summary>
    /// Shipment ids and event sequence numbers both start at 1.
    /// </summary>
    public long NextShipmentId { get; set; } = 1;
    public long NextStrategyTick { get; set; } = 60000;
    public SortedDictionary<int, WorldLabClanPolicy> ClanPolicies { get; set; } = [];
    public List<WorldLabCity> Cities { get; set; } = [];
    public List<WorldLabResident> Residents { get; set; } = [];
    public List<WorldLabShipment> Shipments { get; set; } = [];
    public SortedDictionary<string, long> ResourceDeadlines { get; set; } = new(StringComparer.Ordinal);
    public long GoldOpening { get; set; }
    public long GoldFaucets { get; set; }
    public long GoldSinks { get; set; }
    public long GoldTransfers { get; set; }
    public long GoldBalanceSyncs { get; set; }
    public long NextEventSequence { get; set; } = 1;
    public List<WorldLabEvent> Events { get; set; } = [];
    public SortedDictionary<int, WorldLabItemAccount> Items { get; set; } = [];
    public SortedDictionary<string, long> GoldFlows { get; set; } = new(StringComparer.Ordinal);
    public List<WorldLabJob> Jobs { get; set; } = [];
    public List<WorldLabDayReport> Days { get; set; } = [];

    internal void WriteState(System.IO.BinaryWriter writer)
    {
        // A reader must take the same order: the length-prefixed tag string, the Int32 byte count,
        // then that many JSON bytes. Properties marked JsonIgnore, such as a city's pending-repair
        // fields, are not saved.
        writer.Write("world-lab-v1"); var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(this); writer.Write(bytes.Length); writer.Write(bytes);
    }
}
