using BrileTec.Shared.Wave;

namespace BrileTec.Simulation.Spawning;

/// <summary>
/// Host-side progression state for the shared arena. Pure state — the caller drives
/// clock reads, so this stays deterministic and easy to unit test.
/// </summary>
public sealed class ArenaProgressionState
{
    /// <summary>Last level of every tier.</summary>
    public const int MaxLevel = 13;

    /// <summary>Last level of a tier — the corrupted-boss fight.</summary>
    public const int BossLevel = 13;

    /// <summary>Every level below <see cref="BossLevel"/> that is a multiple of this is a mini-boss level.</summary>
    public const int MiniBossCadence = 3;

    public DifficultyTier CurrentTier { get; private set; } = DifficultyTier.Dilapidated;

    /// <summary>
    /// 1..<see cref="BossLevel"/> while present in the arena. <see cref="BossLevel"/> spawns the
    /// corrupted boss.
    /// </summary>
    public int CurrentLevel { get; private set; } = 1;

    /// <summary>
    /// Highest level any party has cleared in the current tier.
    /// </summary>
    public int HighestClearedLevel { get; private set; }

    /// <summary>Server-clock UTC of the last party clear. Null before first clear.</summary>
    public DateTime? LastClearUtc { get; private set; }

    /// <summary>
    /// Set once the Extreme tier's corrupted boss has been cleared; the arena is locked until this instant.
    /// Null when the arena is open.
    /// </summary>
    public DateTime? ExtremeLockExpiresUtc { get; private set; }

    /// <summary>True while the post-Extreme 24h lock is in effect.</summary>
    public bool IsLocked => ExtremeLockExpiresUtc.HasValue;

    /// <summary>Name of the last boss conqueror.</summary>
    public string? LastConquerorName { get; private set; }

    /// <summary>True if the last conqueror's clear was a party clear; false for solo.</summary>
    public bool LastConquerorIsParty { get; private set; }

    /// <summary>Party member count for the last conquest.</summary>
    public int LastConquerorMemberCount { get; private set; }

    /// <summary>The tier the last conqueror cleared at.</summary>
    public DifficultyTier? LastConquerorClearedTier { get; private set; }

    /// <summary>Server-clock UTC of the last conquest.</summary>
    public DateTime? LastConquerorClearedAtUtc { get; private set; }

    /// <summary>Clearing within this window after the last clear keeps the tier "fresh".</summary>
    public static readonly TimeSpan RefreshWindow = TimeSpan.FromHours(3);

    /// <summary>Post-window decay accumulates one tier-drop per fully-elapsed hour.</summary>
    public static readonly TimeSpan DecayInterval = TimeSpan.FromHours(1);

    /// <summary>Lock duration after the Extreme tier's boss is cleared.</summary>
    public static readonly TimeSpan ExtremeLockDuration = TimeSpan.FromHours(24);

    /// <summary>Last time a decay delta was applied — anchors the hourly cadence. Null before any clear.</summary>
    public DateTime? LastDecayCheckUtc { get; private set; }

    /// <summary>
    /// Records a clear by any party. Caller passes server-clock UTC for testability.
    /// <paramref name="waveNumber"/> updates <see cref="HighestClearedLevel"/>;
    /// <see cref="CurrentLevel"/> is not changed here.
    /// </summary>
    public void OnAnyClear(int waveNumber, DateTime nowUtc)
    {
        LastClearUtc = nowUtc;
        // A clear also re-anchors decay, so hours counted before this clear are not charged again
        // after the new fresh window.
        LastDecayCheckUtc = nowUtc;
        if (waveNumber > HighestClearedLevel)
        {
            HighestClearedLevel = waveNumber;
        }
    }

    /// <summary>
    /// Records a corrupted-boss win by any party. Below Extreme the arena advances to the next tier
    /// at level 1. Extreme is a final clear: the arena is locked for <see cref="ExtremeLockDuration"/>.
    /// Returns true when the arena advanced to the next tier.
    /// </summary>
    public bool OnBossCleared(string? conquerorName, bool isParty, int partyMemberCount, DateTime nowUtc)
    {
        LastConquerorName = conquerorName;
        LastConquerorIsParty = isParty;
        LastConquerorMemberCount = partyMemberCount;
        LastConquerorClearedTier = CurrentTier;
        LastConquerorClearedAtUtc = nowUtc;
        // Counts as a clear at the boss level before the tier change, which then zeroes
        // HighestClearedLevel for the new tier.
        OnAnyClear(BossLevel, nowUtc);
        if (CurrentTier < DifficultyTier.Extreme)
        {
            CurrentTier = CurrentTier + 1;
            CurrentLevel = 1;
            HighestClearedLevel = 0;
            return true;
        }

        // On Extreme the tier and level are kept; CheckCadence resets them to the lowest tier once
        // the lock expires.
        ExtremeLockExpiresUtc = nowUtc + ExtremeLockDuration;
        return false;
    }

    /// <summary>
    /// Admin clear — resets to the lowest tier, level 1, no lock, clock starts fresh.
    /// </summary>
    public void OnManualReset(DateTime nowUtc)
    {
        CurrentTier = DifficultyTier.Dilapidated;
        CurrentLevel = 1;
        HighestClearedLevel = 0;
        ExtremeLockExpiresUtc = null;
        LastClearUtc = nowUtc;
        LastDecayCheckUtc = nowUtc;
    }

    /// <summary>Advances level index by 1, capped at <see cref="BossLevel"/>. No-op past the cap.</summary>
    public void AdvanceLevel()
    {
        if (CurrentLevel < BossLevel)
        {
            CurrentLevel++;
        }
    }

    /// <summary>Whether a level is the corrupted-boss level.</summary>
    public static bool IsBossLevel(int level) => level == BossLevel;

    /// <summary>Whether a level below <see cref="BossLevel"/> is a mini-boss level.</summary>
    public static bool IsMiniBossLevel(int level) => level > 0 && level < BossLevel && level % MiniBossCadence == 0;

    /// <summary>
    /// Server-clock tick — called from the host simulation update. Checks, in order:
    /// 1) Extreme's 24h lock expiry (resets to the lowest tier on expire);
    /// 2) the idle-decay clock — applies one tier-drop delta per fully-elapsed hour between
    ///    <see cref="RefreshWindow"/> after the last clear and now, anchored at
    ///    <see cref="LastDecayCheckUtc"/>. The delta is anchored to the hour boundary that just passed
    ///    (not to <see cref="LastClearUtc"/>) so a later wave clear resets the window without
    ///    un-applying hours already taken.
    /// Returns true for any change of state.
    /// </summary>
    public bool CheckCadence(DateTime nowUtc)
    {
        var stateChanged = false;

        // The lock is checked first so a reset on expiry sets LastClearUtc to now, and the decay
        // block then finds nothing to do.
        if (ExtremeLockExpiresUtc.HasValue && nowUtc >= ExtremeLockExpiresUtc.Value)
        {
            ExtremeLockExpiresUtc = null;
            CurrentTier = DifficultyTier.Dilapidated;
            CurrentLevel = 1;
            HighestClearedLevel = 0;
            LastClearUtc = nowUtc;
            LastDecayCheckUtc = nowUtc;
            stateChanged = true;
        }

        // Decay needs a prior clear, no Extreme lock, and a tier above the lowest, so the lowest
        // tier never decays further.
        if (LastClearUtc is { } lastClear
            && ExtremeLockExpiresUtc is null
            && CurrentTier > DifficultyTier.Dilapidated)
        {
            var freshDeadline = lastClear + RefreshWindow;
            if (nowUtc > freshDeadline)
            {
                // Hours are counted from the later of the last applied decay or the fresh
                // deadline, so a recent clear restarts the three-hour grace.
                var decayAnchor = LastDecayCheckUtc ?? freshDeadline;
                if (decayAnchor < freshDeadline)
                {
                    decayAnchor = freshDeadline;
                }

                // Truncating to whole hours leaves the partial hour for the next call. For
                // example, 2.7h past the anchor drops 2 tiers and moves the anchor 2h, keeping
                // 0.7h.
                var elapsedHours = (int)((nowUtc - decayAnchor).TotalHours);
                if (elapsedHours > 0)
                {
                    var newTier = (int)CurrentTier - elapsedHours;
                    if (newTier < (int)DifficultyTier.Dilapidated)
                    {
                        newTier = (int)DifficultyTier.Dilapidated;
                    }

                    CurrentTier = (DifficultyTier)newTier;
                    LastDecayCheckUtc = decayAnchor + TimeSpan.FromHours(elapsedHours);
                    stateChanged = true;
                }
            }
        }

        return stateChanged;
    }
}
