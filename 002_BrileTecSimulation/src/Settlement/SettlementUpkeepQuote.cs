namespace BrileTec.Simulation.Settlement;

/// <summary>
/// The recurring gold bill for governing the current land, and how long a treasury covering it
/// would last.
/// </summary>
public readonly record struct SettlementUpkeepQuote(int GoldPerPeriod, int PeriodTicks)
{
    /// <summary>
    /// How many periods of upkeep the treasury covers, or <c>null</c> when there is nothing
    /// owed.
    /// </summary>
    public double? TreasuryCover(long treasury) => GoldPerPeriod == 0
        ? null
        : (double)treasury / GoldPerPeriod;
}
