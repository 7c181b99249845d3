namespace BrileTec.Shared.Settlement;

public static class SettlementTuning
{
    public const long UpkeepPeriodTicks = 180_000; // 1 hour @ 50 Hz
    /// <summary>
    /// Polled every 60 s, so each 180,000-tick upkeep period spans 60 checks.
    /// </summary>
    public const int UpkeepCheckIntervalTicks = 3_000; // 60 s
    public const int UpkeepBaseCostGold = 60;
    public const int UpkeepCostPerStructureGold = 3;
    public const int GraceMissedPeriods = 24;
    public const int DebtCeilingMissedPeriods = 168;
    public const int ReleaseAdditionalMissedPeriods = 336;
    public const int FoundingCostGold = 250;
    public const float HomeConstructionRadius = 24f;
    public const int AggressionMemoryTicks = 45_000; // 15 min @ 50 Hz
    public const int MinSettlementNameLength = 3;
    public const int MaxSettlementNameLength = 24;
    /// <summary>Maximum length of a settler key, distinct from the display name bound
    /// (<see cref="MaxSettlementNameLength"/>).</summary>
    public const int MaxSettlerKeyLength = 64;
    public const int MaxMembers = 32;
    public const int MaxGatesPerSettlement = 1024;
    public const int MaxProjectedGateEntries = 1024;
    public const int MaxTreasuryTransferLegs = 64;
    public const long MaxTreasuryBalance = 137_438_953_408L;
    public const int MaxPendingInvitationsPerView = 16;
    public const int MaxProjectedActiveIncidentsPerView = 64;
    /// <summary>
    /// Measured in UTF-8 bytes, not characters, so a name using multi-byte characters reaches this
    /// bound with fewer than 64 characters.
    /// </summary>
    public const int MaxInvitationDisplayNameUtf8Bytes = 64;
    public const int MaxDisplayNameStateUtf8Bytes = 2048;

    // The fraction of an enclosing loop a piece of ownership must own to be relevant.
    // Unit contract: a [0,1] fraction.
    public const float MinOwnedPerimeterFraction = 0.6f;

    /// <summary>
    /// Refusal message for reaching the settlement gate limit. Names the constant rather than
    /// restating a magic number.
    /// </summary>
    public static string GateLimitReachedMessage { get; } =
        $"Settlement gate limit reached (maximum {MaxGatesPerSettlement}).";
}
