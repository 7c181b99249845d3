/*
 * Holds clan membership, rank and permissions, a weighted influence score built from four
 * sub-scores, and a per-clan vote tally for an election season.
 */
namespace BrileTec.Simulation.Social;

public sealed class ClanComponent
{
    public int ClanId { get; set; }
    public string ClanName { get; set; } = string.Empty;
    public ClanRank Rank { get; set; }

    public ClanPermission Permissions { get; set; }
}

public sealed class InfluenceComponent
{
    public double WealthScore { get; set; }
    public double TerritoryScore { get; set; }
    public double GrowthScore { get; set; }
    public double WarScore { get; set; }

    public double ComputeInfluence()
    {
        // The weights sum to 1.0, so the result stays on the sub-scores' scale; all four at 100
        // gives 100.
        return WealthScore * 0.35
               + TerritoryScore * 0.3
               + GrowthScore * 0.2
               + WarScore * 0.15;
    }
}

public sealed class ElectionComponent
{
    private readonly Dictionary<int, int> _votesByClanId = [];

    public int SeasonId { get; set; }
    public int CloseTick { get; set; }

    public IReadOnlyDictionary<int, int> VotesByClanId => _votesByClanId;

    public void AddVote(int candidateClanId)
    {
        // A missing key leaves current at 0, so a clan's first vote stores 1.
        _votesByClanId.TryGetValue(candidateClanId, out var current);
        _votesByClanId[candidateClanId] = current + 1;
    }
}
