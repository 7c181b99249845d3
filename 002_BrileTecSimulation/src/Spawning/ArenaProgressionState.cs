/*
 * Tracks the arena's difficulty tier, current level and best cleared level, along with who last
 * beat the boss. Every clear restarts the decay clock. A boss clear moves up one tier and restarts
 * at level 1, while a boss clear at the top tier starts a timed lock. CheckCadence must be called
 * from time to time with wall-clock UTC: it ends an expired lock by resetting to Starter, and once
 * the refresh window passes with no clear it drops one tier per elapsed decay interval, reporting
 * when state needs saving.
 */
using BrileTec.Shared.Wave;

namespace BrileTec.Simulation.Spawning;

/// <summary>BrileTec 难度阶级进度状态。</summary>
public sealed class ArenaProgressionState
{
    /// <summary>关卡上限（第13关是最终 BOSS）。</summary>
    public const int MaxLevel = 13;
    /// <summary>BOSS 关卡号。</summary>
    public const int BossLevel = 13;
    /// <summary>小 BOSS 关卡步长（每 3 关出现 1 个小 BOSS）。</summary>
    public const int MiniBossCadence = 3;
    /// <summary>3 小时内无通关则开始衰退。</summary>
    public static readonly TimeSpan RefreshWindow = TimeSpan.FromHours(3);
    /// <summary>衰退步长；每经过 1 小时衰退 1 个阶级。</summary>
    public static readonly TimeSpan DecayInterval = TimeSpan.FromHours(1);
    /// <summary>最高阶级通关后的锁定时长；到期后重置回青铜。</summary>
    public static readonly TimeSpan ExtremeLockDuration = TimeSpan.FromHours(24);

    public DifficultyTier CurrentTier { get; private set; } = DifficultyTier.Starter;
    public int CurrentLevel { get; private set; } = 1;
    public int HighestClearedLevel { get; private set; }
    public DateTime? LastClearUtc { get; private set; }
    public DateTime? ExtremeLockExpiresUtc { get; private set; }
    public DateTime? LastDecayCheckUtc { get; private set; }
    public string? LastConquerorName { get; private set; }
    public bool LastConquerorIsParty { get; private set; }
    public int LastConquerorMemberCount { get; private set; }
    public DifficultyTier? LastConquerorClearedTier { get; private set; }
    public DateTime? LastConquerorClearedAtUtc { get; private set; }

    /// <summary>
    /// True while an expiry is set, even after that time passes, until CheckCadence clears it.
    /// </summary>
    public bool IsLocked => ExtremeLockExpiresUtc != null;

    /// <summary>判断某一关是否为小 BOSS（每 3 关 1 个，如 3/6/9）。</summary>
    public static bool IsMiniBossLevel(int level) => level > 0 && level < BossLevel && level % MiniBossCadence == 0;
    /// <summary>判断某一关是否为 BOSS 关（第 13 关）。</summary>
    public static bool IsBossLevel(int level) => level == BossLevel;

    /// <summary>记录任何一次闯关通关，更新最高纪录，重置衰退时钟。</summary>
    public void OnAnyClear(int waveNumber, DateTime nowUtc)
    {
        LastClearUtc = nowUtc;
        LastDecayCheckUtc = nowUtc;
        // The record only rises within a tier and goes back to 0 on promotion or reset.
        if (waveNumber > HighestClearedLevel)
            HighestClearedLevel = waveNumber;
    }

    /// <summary>记录击败第十三关及晋升状态。</summary>
    /// <returns>true = 已晋升下一阶级，false = 已是最高阶级并锁定。</returns>
    public bool OnBossCleared(string? conquerorName, bool isParty, int partyMemberCount, DateTime nowUtc)
    {
        LastConquerorName = conquerorName;
        LastConquerorIsParty = isParty;
        LastConquerorMemberCount = partyMemberCount;
        // Stores the tier that was beaten, before any promotion.
        LastConquerorClearedTier = CurrentTier;
        LastConquerorClearedAtUtc = nowUtc;

        OnAnyClear(BossLevel, nowUtc);

        if (CurrentTier < DifficultyTier.Extreme)
        {
            // Promotion relies on tiers being consecutive byte values.
            CurrentTier = (DifficultyTier)((byte)CurrentTier + 1);
            CurrentLevel = 1;
            HighestClearedLevel = 0;
            return true;
        }
        else
        {
            // The tier and level stay as they are; another boss clear during the lock pushes the
            // expiry back.
            ExtremeLockExpiresUtc = nowUtc + ExtremeLockDuration;
            return false;
        }
    }

    /// <summary>手动重置回青铜，开始新一轮。</summary>
    public void OnManualReset(DateTime nowUtc)
    {
        CurrentTier = DifficultyTier.Starter;
        CurrentLevel = 1;
        HighestClearedLevel = 0;
        ExtremeLockExpiresUtc = null;
        LastClearUtc = nowUtc;
        LastDecayCheckUtc = nowUtc;
    }

    /// <summary>进入下一关（达到上限后停在第 13 关）。</summary>
    public void AdvanceLevel()
    {
        // Stops at 13, so advancing again does nothing.
        if (CurrentLevel < MaxLevel)
            CurrentLevel += 1;
    }

    /// <summary>按墙钟时间检查解锁和衰退。</summary>
    /// <returns>true = 阶级有变化，需要持久化。</returns>
    public bool CheckCadence(DateTime nowUtc)
    {
        var changed = false;

        if (ExtremeLockExpiresUtc is { } lockExpiry && nowUtc >= lockExpiry)
        {
            ExtremeLockExpiresUtc = null;
            CurrentTier = DifficultyTier.Starter;
            CurrentLevel = 1;
            HighestClearedLevel = 0;
            LastClearUtc = nowUtc;
            // Both clocks restart at the unlock time, so decay is measured from there.
            LastDecayCheckUtc = nowUtc;
            changed = true;
        }

        if (LastClearUtc is { } lastClear &&
            ExtremeLockExpiresUtc is null &&
            CurrentTier > DifficultyTier.Starter)
        {
            var decayBoundary = lastClear + RefreshWindow;
            if (nowUtc > decayBoundary)
            {
                // Counting starts at the boundary at the earliest. Example: a clear at hour 0 puts
                // the boundary at hour 3; at hour 5.5, with the last check at hour 0, counting
                // starts at hour 3, giving 2 whole intervals, so the tier drops 2.
                var lastCheck = LastDecayCheckUtc ?? decayBoundary;
                if (lastCheck < decayBoundary)
                    lastCheck = decayBoundary;
                var missedDecays = (int)((nowUtc - lastCheck) / DecayInterval);
                if (missedDecays > 0)
                {
                    var decayed = (int)CurrentTier - missedDecays;
                    // Floored at 0 when more intervals have passed than there are tiers to drop.
                    if (decayed < 0)
                        decayed = 0;
                    CurrentTier = (DifficultyTier)(byte)decayed;
                    // Moves forward by whole intervals only, so the half hour left over in the
                    // example counts toward the next step.
                    LastDecayCheckUtc = lastCheck + TimeSpan.FromTicks(DecayInterval.Ticks * missedDecays);
                    changed = true;
                }
            }
        }

        return changed;
    }
}
