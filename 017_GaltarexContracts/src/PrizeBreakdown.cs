namespace Galtarex.Contracts;

/// <summary>How a match's pot was settled: what each challenger got, what went back to the
/// Master and what was burned.</summary>
public sealed record PrizeBreakdown
{
    public long Pot { get; init; }
    public IReadOnlyList<PrizeAward> Awards { get; init; } = [];
    public long ReturnedToMaster { get; init; }
    public long Burned { get; init; }

    public long TotalAwarded => Awards.Sum(award => award.Amount);

    /// <summary>True when every unit of the pot is accounted for.</summary>
    public bool Balances => TotalAwarded + ReturnedToMaster + Burned == Pot;
}

/// <summary>One challenger's share of the pot, with the reason it was paid.</summary>
public sealed record PrizeAward
{
    public int ChallengerId { get; init; }
    public long Amount { get; init; }
    public string Reason { get; init; } = string.Empty;
}

/// <summary>How one challenger seat ended the match: the input the prize split reads.</summary>
public sealed record ChallengerResult
{
    public int ChallengerId { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public bool IsBot { get; init; }
    public bool Survived { get; init; }
    public float DamageDealt { get; init; }
    public int Deaths { get; init; }

    /// <summary>The accounts user id the seat declared, if any.</summary>
    public string? GolgufusUserId { get; init; }

    /// <summary>"user", "guest" or "simple"; empty for a bot.</summary>
    public string IdentityKind { get; init; } = string.Empty;
}
