/*
 * Holds a region's simulation state: its region and shard ids, a seed, a season clock, a random
 * stream seeded from that seed, and the set of directive ids already applied.
 */
using CombatCore.Determinism;

namespace BrileTec.Simulation.Core;

public sealed class RegionSimulationContext
{
    private readonly HashSet<Guid> _appliedDirectiveIds = [];

    public RegionSimulationContext(
        SimulationRegionId regionId,
        SimulationShardId shardId,
        int seasonId,
        int seasonStartTick,
        int seasonLengthTicks,
        ulong seed)
    {
        RegionId = regionId;
        ShardId = shardId;
        // A zero seed becomes a fixed nonzero constant, and Random uses the stored Seed, so both
        // report the same value.
        Seed = seed == 0 ? 0x9E3779B97F4A7C15UL : seed;
        SeasonClock = new SeasonClock(seasonId, seasonStartTick, seasonLengthTicks);
        Random = new DeterministicRandomStream(Seed);
    }

    public SimulationRegionId RegionId { get; }

    public SimulationShardId ShardId { get; }

    public ulong Seed { get; }

    public SeasonClock SeasonClock { get; }

    public DeterministicRandomStream Random { get; }

    public bool TryApplyDirective(Guid directiveId)
    {
        // Returns false for an id already in the set, so a repeated directive is applied only
        // once.
        return _appliedDirectiveIds.Add(directiveId);
    }

    public bool HasDirective(Guid directiveId)
    {
        return _appliedDirectiveIds.Contains(directiveId);
    }
}
