/*
 * Defines read-only views of an arena's wave tuning and of its proposal and voting state.
 * ArenaWaveConfig holds nine multipliers. Its Clamp forces each into 0.5–2.5 and turns NaN or
 * infinity into 1.0, and IsDefault tests all nine against 1.0 with a small tolerance.
 * ArenaConfigApprovalSnapshot normalizes everything it is given in its constructor, and Empty
 * supplies a neutral instance.
 */
namespace BrileTec.Shared.Wave;

/// <summary>
/// Construction does no range checking; values are only kept within MinMultiplier and MaxMultiplier
/// by Clamp.
/// </summary>
public readonly record struct ArenaWaveConfig(
    float EnemyCountMultiplier,
    float SpawnRateMultiplier,
    float HealthMultiplier,
    float DamageMultiplier,
    float SpeedMultiplier,
    float AttackSpeedMultiplier,
    float CourageMultiplier,
    float IntelligenceMultiplier,
    float DiversityMultiplier)
{
    public const float MinMultiplier = 0.5f;
    public const float MaxMultiplier = 2.5f;

    /// <summary>
    /// All nine values are 1.0, so Default.IsDefault is true.
    /// </summary>
    public static ArenaWaveConfig Default { get; } = new(
        1.0f,
        1.0f,
        1.0f,
        1.0f,
        1.0f,
        1.0f,
        1.0f,
        1.0f,
        1.0f);

    /// <summary>
    /// Each field is handled on its own: 3.0 becomes 2.5, 0.2 becomes 0.5, and NaN becomes 1.0.
    /// </summary>
    public static ArenaWaveConfig Clamp(ArenaWaveConfig config)
    {
        return new ArenaWaveConfig(
            ClampFinite(config.EnemyCountMultiplier),
            ClampFinite(config.SpawnRateMultiplier),
            ClampFinite(config.HealthMultiplier),
            ClampFinite(config.DamageMultiplier),
            ClampFinite(config.SpeedMultiplier),
            ClampFinite(config.AttackSpeedMultiplier),
            ClampFinite(config.CourageMultiplier),
            ClampFinite(config.IntelligenceMultiplier),
            ClampFinite(config.DiversityMultiplier));
    }

    /// <summary>
    /// Each value must lie within 0.0001 of 1.0, so 1.00005 still counts as default but 1.001 does
    /// not.
    /// </summary>
    public bool IsDefault =>
        IsNearOne(EnemyCountMultiplier) &&
        IsNearOne(SpawnRateMultiplier) &&
        IsNearOne(HealthMultiplier) &&
        IsNearOne(DamageMultiplier) &&
        IsNearOne(SpeedMultiplier) &&
        IsNearOne(AttackSpeedMultiplier) &&
        IsNearOne(CourageMultiplier) &&
        IsNearOne(IntelligenceMultiplier) &&
        IsNearOne(DiversityMultiplier);

    private static float ClampFinite(float value)
    {
        // Checked first because Math.Clamp returns NaN unchanged; this also sends infinities to
        // 1.0 rather than to a bound.
        if (!float.IsFinite(value))
        {
            return 1.0f;
        }

        return Math.Clamp(value, MinMultiplier, MaxMultiplier);
    }

    private static bool IsNearOne(float value)
    {
        return MathF.Abs(value - 1.0f) <= 0.0001f;
    }
}

public readonly record struct ArenaConfigProposalSnapshot(
    int ProposalId,
    int CreatorPlayerId,
    int CreatedTick,
    ArenaWaveConfig Config,
    int VoteCount,
    bool VotedByLocalPlayer);

public sealed class ArenaConfigApprovalSnapshot
{
    public ArenaConfigApprovalSnapshot(
        int arenaIndex,
        ArenaWaveConfig activeConfig,
        float difficultyMultiplier,
        float rewardMultiplier,
        bool isLocked,
        int lockRemainingTicks,
        bool hasEvaluationTimer,
        int evaluationRemainingTicks,
        int requiredVotes,
        int previousApprovedVotes,
        bool canPropose,
        bool canVote,
        bool canUseStaffActions,
        IReadOnlyList<ArenaConfigProposalSnapshot> proposals,
        IReadOnlyList<int> votedProposalIds)
    {
        ArenaIndex = arenaIndex;
        // The active config is clamped here, so readers get values in range even if the caller
        // passed raw ones.
        ActiveConfig = ArenaWaveConfig.Clamp(activeConfig);
        // Keeps both multipliers strictly positive: 0 or -2 becomes 0.01, and NaN or infinity
        // becomes 1.0.
        DifficultyMultiplier = float.IsFinite(difficultyMultiplier) ? Math.Max(0.01f, difficultyMultiplier) : 1.0f;
        RewardMultiplier = float.IsFinite(rewardMultiplier) ? Math.Max(0.01f, rewardMultiplier) : 1.0f;
        IsLocked = isLocked;
        // Negative tick and vote counts are floored at zero.
        LockRemainingTicks = Math.Max(0, lockRemainingTicks);
        HasEvaluationTimer = hasEvaluationTimer;
        EvaluationRemainingTicks = Math.Max(0, evaluationRemainingTicks);
        RequiredVotes = Math.Max(0, requiredVotes);
        PreviousApprovedVotes = Math.Max(0, previousApprovedVotes);
        CanPropose = canPropose;
        CanVote = canVote;
        CanUseStaffActions = canUseStaffActions;
        // Null lists become empty arrays; non-null lists are stored by reference, so later changes
        // by the caller show through.
        Proposals = proposals ?? Array.Empty<ArenaConfigProposalSnapshot>();
        VotedProposalIds = votedProposalIds ?? Array.Empty<int>();
    }

    public int ArenaIndex { get; }
    public ArenaWaveConfig ActiveConfig { get; }
    public float DifficultyMultiplier { get; }
    public float RewardMultiplier { get; }
    public bool IsLocked { get; }
    public int LockRemainingTicks { get; }
    public bool HasEvaluationTimer { get; }
    public int EvaluationRemainingTicks { get; }
    public int RequiredVotes { get; }
    public int PreviousApprovedVotes { get; }
    public bool CanPropose { get; }
    public bool CanVote { get; }
    public bool CanUseStaffActions { get; }
    public IReadOnlyList<ArenaConfigProposalSnapshot> Proposals { get; }
    public IReadOnlyList<int> VotedProposalIds { get; }

    /// <summary>
    /// Built through the same constructor, with a default config, neutral multipliers, no timers,
    /// and every permission off.
    /// </summary>
    public static ArenaConfigApprovalSnapshot Empty { get; } = new(
        0,
        ArenaWaveConfig.Default,
        1.0f,
        1.0f,
        false,
        0,
        false,
        0,
        0,
        0,
        canPropose: false,
        canVote: false,
        canUseStaffActions: false,
        Array.Empty<ArenaConfigProposalSnapshot>(),
        Array.Empty<int>());
}
