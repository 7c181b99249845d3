namespace Galtarex.Game;

/// <summary>
/// Host choice for each unfilled seat when starting a match.
/// </summary>
public enum SeatPlanChip
{
    /// <summary>Empty lobby slot waits for a joiner.</summary>
    Open,
    /// <summary>A bot stands in for the empty seat.</summary>
    Bot,
    /// <summary>The seat stays empty.</summary>
    Absent,
}
