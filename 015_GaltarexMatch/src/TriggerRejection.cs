namespace Galtarex.Match;

/// <summary>Why a trigger fire did nothing (or only part of what it names); <see cref="None"/> when it ran.</summary>
public enum TriggerRejection
{
    None,

    /// <summary>The scenario has no trigger on that event, or an action names a unit or trap it lacks.</summary>
    NoSuchTrigger,

    /// <summary>A creator fire cost more than what remains of this wave's live budget.</summary>
    LiveBudgetExhausted,

    /// <summary>As many traps as the scenario allows are already live.</summary>
    TrapLimitReached,

    /// <summary>The outcome is decided; nothing fires any more.</summary>
    MatchFinished,
}
