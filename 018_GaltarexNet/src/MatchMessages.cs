namespace Galtarex.Net;

/// <summary>A server notice outside the match's own state (ABORT, LOBBY_FULL).</summary>
public sealed class ServerNotice
{
    public string Code { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

/// <summary>A verb the server refused, with why.</summary>
public sealed class VerbRejected
{
    public string Verb { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

/// <summary>The HUD's view of the match, sent a few times a second and on change.</summary>
public sealed class HudState
{
    public int Tick { get; set; }
    public int WaveIndex { get; set; } = -1;
    public int WaveCount { get; set; }
    public string WaveState { get; set; } = string.Empty;
    public int WavesCleared { get; set; }
    public int LiveBossCreatureId { get; set; }
    public int LiveBudget { get; set; }
    public int MaxLiveTraps { get; set; }

    /// <summary>Every live trap for the Master; only the telegraphed ones for a challenger.</summary>
    public IReadOnlyList<TrapView> Traps { get; set; } = [];

    public int PossessedEntityId { get; set; }
    public int PossessionCooldownTicks { get; set; }
    public string? Banner { get; set; }
    public int MasterUnits { get; set; }
    public int Challengers { get; set; }
    public bool IsFinished { get; set; }

    /// <summary>The <c>MatchOutcome</c> name.</summary>
    public string Outcome { get; set; } = string.Empty;

    /// <summary>What the lobby waits for; null once the match is under way.</summary>
    public string? LobbyState { get; set; }

    public int SeatsSeated { get; set; }
    public int SeatsNeeded { get; set; }
    public int OpenSeats { get; set; }
    public int BotSeats { get; set; }
    public bool UnclaimedBecomeBots { get; set; }
}

/// <summary>One live trap as the HUD and the trap layer draw it.</summary>
public sealed class TrapView
{
    public int Id { get; set; }
    public string Kind { get; set; } = string.Empty;
    public float X { get; set; }
    public float Z { get; set; }
    public int ArmedAtTick { get; set; }
    public int ExpiresAtTick { get; set; }
    public float RadiusMeters { get; set; }
    public bool Telegraph { get; set; }
}

/// <summary>The end of the match and how the pot was settled.</summary>
public sealed class MatchEnded
{
    /// <summary>The <c>MatchOutcome</c> name.</summary>
    public string Outcome { get; set; } = string.Empty;

    public int WavesCleared { get; set; }
    public long Pot { get; set; }
    public IReadOnlyList<AwardView> Awards { get; set; } = [];
    public long ReturnedToMaster { get; set; }
    public long Burned { get; set; }
}

/// <summary>One payout line, joined to the seat's name and declared user id.</summary>
public sealed class AwardView
{
    public int ChallengerId { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public string? GolgufusUserId { get; set; }
    public long Amount { get; set; }
    public string Reason { get; set; } = string.Empty;
}
