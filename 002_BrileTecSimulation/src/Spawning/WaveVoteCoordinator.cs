/*
 * Records one player's vote toward starting a wave and reports the tally against the required
 * count. The caller's votes set is changed in place and carries over between calls, so votes from
 * players who are no longer eligible are dropped on every call.
 */
namespace BrileTec.Simulation.Spawning;

internal static class WaveVoteCoordinator
{
    public static WaveVoteResult RegisterVote(
        HashSet<int> votes,
        HashSet<int> eligiblePlayerIds,
        int playerId,
        float requiredRatio)
    {
        ArgumentNullException.ThrowIfNull(votes);
        ArgumentNullException.ThrowIfNull(eligiblePlayerIds);

        // Pruning comes first so that Votes counts only players still in the eligible set.
        votes.RemoveWhere(id => !eligiblePlayerIds.Contains(id));

        var connectedCount = eligiblePlayerIds.Count;
        var requiredCount = WaveMath.ComputeRequiredVotes(connectedCount, requiredRatio);
        // An ineligible player's vote is not added, but the pruning above has already taken
        // effect.
        if (!eligiblePlayerIds.Contains(playerId))
        {
            return new WaveVoteResult(
                IsEligible: false,
                Added: false,
                Votes: votes.Count,
                TotalEligible: connectedCount,
                RequiredVotes: requiredCount);
        }

        // Add returns false for a repeat vote, so Added is false and the count stays the same.
        var isNewVote = votes.Add(playerId);
        return new WaveVoteResult(
            IsEligible: true,
            Added: isNewVote,
            Votes: votes.Count,
            TotalEligible: connectedCount,
            RequiredVotes: requiredCount);
    }
}
