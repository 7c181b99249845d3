/*
 * Checks PrizeCalculator.Compute on a fixed roster of two surviving humans, one fallen human and
 * one surviving bot. The tests show how a pot is burned, how the rest is split among surviving
 * human challengers, and what goes back to the master, and they require the result to balance.
 */
using Galtarex.Contracts;

namespace Galtarex.Match.Tests;

public sealed class PrizeCalculatorTests
{
    /// <summary>
    /// Only ids 1 and 2 earn awards: 3 did not survive and 101 is a bot.
    /// </summary>
    private static readonly ChallengerResult[] Results =
    [
        new() { ChallengerId = 1, Survived = true },
        new() { ChallengerId = 2, Survived = true },
        new() { ChallengerId = 3, Survived = false },
        new() { ChallengerId = 101, Survived = true, IsBot = true },
    ];

    [Fact]
    public void A_challenger_win_burns_the_policy_share_and_splits_the_rest_between_surviving_humans()
    {
        // Pot 1000 with a 10% burn: 100 is burned and 900 is split between two winners as 450
        // each, with nothing left over.
        var prize = PrizeCalculator.Compute(1000, MatchOutcome.ChallengersWon, new ScenarioPrizePolicy { BurnPercent = 10 }, Results);

        Assert.Equal(100, prize.Burned);
        Assert.Equal(new[] { (1, 450L), (2, 450L) }, prize.Awards.Select(award => (award.ChallengerId, award.Amount)));
        Assert.Equal(0, prize.ReturnedToMaster);
        Assert.True(prize.Balances);
    }

    [Fact]
    public void The_split_remainder_goes_back_to_the_master()
    {
        // With the default policy nothing is burned here: 1001 split two ways gives 500 each, and
        // the remainder of 1 goes back.
        var prize = PrizeCalculator.Compute(1001, MatchOutcome.ChallengersWon, new ScenarioPrizePolicy(), Results);

        Assert.All(prize.Awards, award => Assert.Equal(500, award.Amount));
        Assert.Equal(1, prize.ReturnedToMaster);
        Assert.True(prize.Balances);
    }

    [Theory]
    [InlineData(MatchOutcome.MasterWon)]
    [InlineData(MatchOutcome.Abandoned)]
    public void A_master_win_or_an_abandoned_match_returns_the_whole_pot(MatchOutcome outcome)
    {
        // Even with a burn policy, neither outcome burns anything or awards anyone.
        var prize = PrizeCalculator.Compute(1000, outcome, new ScenarioPrizePolicy { BurnPercent = 10 }, Results);

        Assert.Empty(prize.Awards);
        Assert.Equal(1000, prize.ReturnedToMaster);
        Assert.Equal(0, prize.Burned);
    }
}
