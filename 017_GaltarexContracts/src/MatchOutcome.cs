namespace Galtarex.Contracts;

/// <summary>
/// How a match ended. The waves decide it: the challengers clearing the last wave is their win,
/// a wiped party is the Master's, and an abort (the Master left, the server stopped) decides
/// nobody's.
/// </summary>
public enum MatchOutcome
{
    /// <summary>Nothing decided yet: the match has not started or is still running.</summary>
    None = 0,

    /// <summary>The challengers were wiped out; the gauntlet holds.</summary>
    MasterWon,

    /// <summary>The challengers cleared the last wave.</summary>
    ChallengersWon,

    /// <summary>The match was stopped before either side won.</summary>
    Abandoned,
}
