/*
 * Immutable outcome of a wave vote, pairing the tally with eligibility.
 */
namespace BrileTec.Simulation.Spawning;

internal readonly record struct WaveVoteResult(
    bool IsEligible,
    bool Added,
    int Votes,
    int TotalEligible,
    int RequiredVotes)
{
    /// <summary>
    /// An ineligible result never passes, whatever its vote count.
    /// </summary>
    public bool Passed => IsEligible && Votes >= RequiredVotes;
}
