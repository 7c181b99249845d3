/*
 * Counts ticks from the current season's start. A boundary is any positive multiple of the season
 * length past that start, and advancing at a boundary raises the id and restarts the count.
 */
namespace BrileTec.Simulation.Core;

public sealed class SeasonClock
{
    public SeasonClock(int seasonId, int seasonStartTick, int seasonLengthTicks)
    {
        if (seasonLengthTicks <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(seasonLengthTicks), "Season length must be positive.");
        }

        SeasonId = seasonId;
        SeasonStartTick = seasonStartTick;
        SeasonLengthTicks = seasonLengthTicks;
    }

    public int SeasonId { get; private set; }

    public int SeasonStartTick { get; private set; }

    public int SeasonLengthTicks { get; }

    public int GetSeasonTick(int currentTick)
    {
        // The start tick and earlier ticks count as 0, so they are never a boundary.
        if (currentTick <= SeasonStartTick)
        {
            return 0;
        }

        return currentTick - SeasonStartTick;
    }

    public bool IsSeasonBoundary(int currentTick)
    {
        var seasonTick = GetSeasonTick(currentTick);
        // Example: start 100, length 50, tick 150 gives 50, which is a boundary.
        return seasonTick > 0 && seasonTick % SeasonLengthTicks == 0;
    }

    public bool TryAdvanceSeason(int currentTick)
    {
        if (!IsSeasonBoundary(currentTick))
        {
            return false;
        }

        SeasonId++;
        SeasonStartTick = currentTick;
        return true;
    }
}
