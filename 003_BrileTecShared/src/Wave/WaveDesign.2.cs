using System;

namespace BrileTec.Shared.Wave;

/// <summary>
/// Immutable view of one arena's settings vote; the constructor clamps every input, so readers
/// never see negative tick counts, non-finite multipliers or null lists.
/// </summary>
public sealed class ArenaConfigApprovalSnapshot
{
    /// <summary>
    /// Shared default for when no vote state exists; nothing can be proposed or voted on, and 2
    /// votes is also the floor the constructor enforces.
    /// </summary>
    public static ArenaConfigApprovalSnapshot Empty { get; } = new ArenaConfigApprovalSnapshot(
        arenaIndex: 0,
        activeConfig: ArenaWaveConfig.Default,
        difficultyMultiplier: 1f,
        rewardMultiplier: 1f,
        isLocked: false,
        lockRemainingTicks: 0,
        hasEvaluationTimer: false,
        evaluationRemainingTicks: 0,
        requiredVotes: 2,
        previousApprovedVotes: 0,
        canPropose: false,
        canVote: false,
        canUseStaffActions: false,
        proposals: Array.Empty<ArenaConfigProposalSnapshot>(),
        votedProposalIds: Array.Empty<int>());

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
        System.Collections.Generic.IReadOnlyList<ArenaConfigProposalSnapshot> proposals,
        System.Collections.Generic.IReadOnlyList<int> votedProposalIds)
    {
        ArenaIndex = arenaIndex;
        ActiveConfig = ArenaWaveConfig.Clamp(activeConfig);
        // NaN or infinity falls back to 1 (neutral), and finite values are floored at 0.01 so
        // scaling by the multiplier never yields zero or flips sign.
        DifficultyMultiplier = float.IsFinite(difficultyMultiplier) ? Math.Max(0.01f, difficultyMultiplier) : 1f;
        RewardMultiplier = float.IsFinite(rewardMultiplier) ? Math.Max(0.01f, rewardMultiplier) : 1f;
        IsLocked = isLocked;
        LockRemainingTicks = Math.Max(0, lockRemainingTicks);
        HasEvaluationTimer = hasEvaluationTimer;
        EvaluationRemainingTicks = Math.Max(0, evaluationRemainingTicks);
        // At least two votes are always required, whatever the caller passes.
        RequiredVotes = Math.Max(2, requiredVotes);
        PreviousApprovedVotes = Math.Max(0, previousApprovedVotes);
        CanPropose = canPropose;
        CanVote = canVote;
        CanUseStaffActions = canUseStaffActions;
        // Null lists become empty arrays so callers can enumerate without null checks.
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
    public System.Collections.Generic.IReadOnlyList<ArenaConfigProposalSnapshot> Proposals { get; }
    public System.Collections.Generic.IReadOnlyList<int> VotedProposalIds { get; }
}

/// <summary>
/// Pure wave-design data: per-wave mini-boss markers and enemy modifiers.
/// No state — every method is a pure function of the wave number.
/// </summary>
public static class WaveDesign
{
    public const int MaxWave = 13;

    /// <summary>
    /// The final wave and every third wave before it are <see cref="WaveModifier.MiniBoss"/> waves.
    /// Wave 5 is <see cref="WaveModifier.Swift"/>, wave 7 is <see cref="WaveModifier.Tanky"/>,
    /// waves 8 and 11 are <see cref="WaveModifier.EliteHeavy"/>; all others are
    /// <see cref="WaveModifier.None"/>. <see cref="WaveModifier.MiniBoss"/> is a wave *position*,
    /// not a per-enemy mutation.
    /// </summary>
    public static WaveModifier GetModifier(int waveNumber)
    {
        if (waveNumber == MaxWave)
        {
            return WaveModifier.MiniBoss;
        }

        // With MaxWave 13 this gives mini-boss waves 3, 6, 9 and 12; zero and negative wave
        // numbers fall through to the switch and get None.
        if (waveNumber > 0 && waveNumber < MaxWave && waveNumber % 3 == 0)
        {
            return WaveModifier.MiniBoss;
        }

        // Checked after the mini-boss rules, so a mini-boss wave can never also carry one of these
        // modifiers.
        return waveNumber switch
        {
            5 => WaveModifier.Swift,
            7 => WaveModifier.Tanky,
            8 => WaveModifier.EliteHeavy,
            11 => WaveModifier.EliteHeavy,
            _ => WaveModifier.None,
        };
    }

    public static string GetModifierLabel(WaveModifier modifier) => modifier switch
    {
        WaveModifier.None => "Standard",
        WaveModifier.Swift => "Swift",
        WaveModifier.Tanky => "Tanky",
        WaveModifier.EliteHeavy => "Elite Heavy",
        WaveModifier.MiniBoss => "Mini-Boss",
        WaveModifier.Hazard => "Hazard",
        _ => "Unknown",
    };

    public static string GetModifierEffect(WaveModifier modifier) => modifier switch
    {
        WaveModifier.None => "Baseline enemy mix.",
        WaveModifier.Swift => "Enemies move faster.",
        WaveModifier.Tanky => "Enemies have more health.",
        WaveModifier.EliteHeavy => "Elite enemies appear more often.",
        WaveModifier.MiniBoss => "Opens with a boss-class enemy.",
        WaveModifier.Hazard => "Hazard wave reserved.",
        _ => "Unknown wave modifier.",
    };

    /// <summary>
    /// Returns the next major wave (wave 3, 6, 9, or final 13) for a boss countdown
    /// hint, clamped to the arena's <paramref name="finalWave"/> so the countdown
    /// never references an unreachable wave. Returns 0 when there is no qualifying
    /// major wave ahead (e.g. currentWave is at or past the final wave already).
    /// </summary>
    public static int GetNextMajorWave(int currentWave, int finalWave = MaxWave)
    {
        // Zero or negative finalWave means no arena cap, so the global MaxWave is used; a cap
        // above 13 still finds nothing past wave 13.
        var cap = finalWave <= 0 ? MaxWave : finalWave;

        // Example: currentWave 4 with the default cap returns 6; currentWave 12 returns 13;
        // currentWave 13 returns 0.
        for (var wave = currentWave + 1; wave <= cap; wave++)
        {
            if (GetModifier(wave) == WaveModifier.MiniBoss)
            {
                return wave;
            }
        }

        return 0; // No qualifying major wave ahead.
    }
}
