using Galtarex.Contracts;

namespace Galtarex.Match;

/// <summary>
/// Settles a match's pot, pure arithmetic. When the challengers win, the policy's burn
/// percentage comes off the pot and the rest is split evenly between the human seats that
/// survived; a bot's share, a dead or departed seat's share and the split's remainder go back to
/// the Master. A Master win or an abandoned match returns the whole pot. Every unit of the pot is
/// accounted for.
/// </summary>
public static class PrizeCalculator
{
    public static PrizeBreakdown Compute(long pot, MatchOutcome outcome, ScenarioPrizePolicy policy,
        IReadOnlyList<ChallengerResult> results)
    {
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(results);
        pot = Math.Max(0, pot);

        var winners = outcome == MatchOutcome.ChallengersWon
            ? results.Where(result => result.Survived && !result.IsBot).OrderBy(result => result.ChallengerId).ToList()
            : [];
        if (winners.Count == 0)
        {
            return new PrizeBreakdown { Pot = pot, ReturnedToMaster = pot };
        }

        // For example, a pot of 1000 at 10% burns 100, and two survivors get 450 each.
        var burned = pot * Math.Clamp(policy.BurnPercent, 0, 100) / 100;
        var share = (pot - burned) / winners.Count;
        var awards = winners
            .Select(result => new PrizeAward
            {
                ChallengerId = result.ChallengerId,
                Amount = share,
                Reason = $"survived the gauntlet (1/{winners.Count} of the pot after {policy.BurnPercent}% burn)",
            })
            .ToArray();
        return new PrizeBreakdown
        {
            Pot = pot,
            Awards = awards,
            Burned = burned,
            ReturnedToMaster = pot - burned - share * winners.Count,
        };
    }
}
