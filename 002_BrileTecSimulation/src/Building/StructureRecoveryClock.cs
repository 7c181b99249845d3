/*
 * Derives tiered structure durability, site damage scaling and passive repair rates, and tracks
 * per-structure combat lock and fixed-point repair progress. RecordHostileEvent starts a lock of
 * CombatLockTicks and clears any accrued fraction. Advance runs once per tick per structure with
 * validated input: it picks a block reason, accrues repair only when nothing blocks, counts the
 * lock down, and drops the entry once nothing is pending. Capture lists entries in ascending id
 * order, and Restore validates a whole list before replacing the current state.
 */
using System.IO;
namespace BrileTec.Simulation.Building;

// The combat event arrives before same-tick recovery sequencing, but the delay
// is still measured from the completed whole authority tick after the event.
internal static class StructuralDurabilityRules
{
    public const int MinimumTier = 1;
    public const int MaximumTier = 3;
    public const int TierDurabilityMultiplier = 3;
    public const int HpUnitsPerHp = 1000;
    public const int BasisPointsPerWhole = 10_000;
    public const int Tier2RegenBasisPointsPerMinute = 200;
    public const int Tier3RegenBasisPointsPerMinute = 500;
    public const int ApprovedPassiveRegenMultiplier = 2;

    /// <summary>
    /// Multiplies the base by 3 once for each tier above 1, e.g. base 100 at tier 3 gives 100 × 3 ×
    /// 3 = 900.
    /// </summary>
    public static int MaxHp(int familyBaseHp, int tier)
    {
        if (familyBaseHp <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(familyBaseHp),
                "Family base HP must be positive.");
        }

        ValidateTier(tier);
        var result = familyBaseHp;
        for (var level = 1; level < tier; level++)
        {
            // An overflowing product throws OverflowException instead of wrapping.
            result = checked(result * TierDurabilityMultiplier);
        }

        return result;
    }

    /// <summary>
    /// On an approved site damage is halved, rounding up: 7 gives 3 + 1 = 4, and 0 stays 0.
    /// </summary>
    public static int ApplySiteDamageFactor(int damageUnits, bool approvedSite)
    {
        if (damageUnits < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(damageUnits),
                "Damage must be non-negative.");
        }

        return approvedSite
            ? damageUnits / 2 + (damageUnits & 1)
            : damageUnits;
    }

    /// <summary>
    /// Tier 1 gets 0, tier 2 gets 200 and tier 3 gets 500 basis points of maximum HP per minute,
    /// doubled on an approved site, e.g. tier 3 approved gives 1000 (10%).
    /// </summary>
    public static int PassiveRegenBasisPointsPerMinute(int tier, bool approvedSite)
    {
        ValidateTier(tier);
        var basisPoints = tier switch
        {
            2 => Tier2RegenBasisPointsPerMinute,
            3 => Tier3RegenBasisPointsPerMinute,
            _ => 0
        };

        return approvedSite
            ? basisPoints * ApprovedPassiveRegenMultiplier
            : basisPoints;
    }

    private static void ValidateTier(int tier)
    {
        if (tier < MinimumTier || tier > MaximumTier)
        {
            throw new ArgumentOutOfRangeException(nameof(tier), "Structural tier must be 1, 2 or 3.");
        }
    }
}

/// <summary>Persisted account for delay and fixed-point accrual on one structure.</summary>
internal sealed record StructureRecoveryRecord(
    long StructureId,
    int RemainingLockTicks,
    long FractionalRemainder);

/// <summary>Pure tick input gathered in a deterministic order by the realm owner.</summary>
internal readonly record struct StructureRecoveryInput(
    int Tier,
    bool ApprovedSite,
    int CurrentHpUnits,
    int MaxHpUnits,
    bool IsComplete,
    bool IsSuspended,
    bool CaptureRunning);

internal readonly record struct StructureRecoveryStep(
    int HealedUnits,
    StructureRecoveryBlock Block);

/// <summary>
/// Monotonic authority account for 60 seconds without a hostile simulation event,
/// followed by fixed-point passive repair. There is deliberately no daily cap.
/// </summary>
internal sealed class StructureRecoveryClock
{
    /// <summary>
    /// Both tick constants are 3000, so a full lock spans exactly one minute of ticks.
    /// </summary>
    public const int CombatLockSeconds = 60;
    public const int CombatLockTicks = 3000;
    public const int TicksPerMinute = 3000;
    /// <summary>
    /// Equals 10,000 × 3000 = 30,000,000, so one tick's gain is MaxHpUnits × rate divided by this
    /// value.
    /// </summary>
    public const long RemainderDenominator =
        StructuralDurabilityRules.BasisPointsPerWhole *
        (long)TicksPerMinute;

    /// <summary>
    /// A sorted map keeps Capture output in ascending id order, independent of insertion order.
    /// </summary>
    private readonly SortedDictionary<long, State> _states = new();

    private sealed class State
    {
        public int RemainingLockTicks { get; set; }
        public long FractionalRemainder { get; set; }
    }

    public void RecordHostileEvent(long structureId)
    {
        ValidateStructureId(structureId);
        if (!_states.TryGetValue(structureId, out var state))
        {
            state = new State();
            _states.Add(structureId, state);
        }
        // Each hostile event restarts the full lock and discards partial repair, even when a lock
        // is already running.
        state.RemainingLockTicks = CombatLockTicks;
        state.FractionalRemainder = 0;
    }

    public StructureRecoveryStep Advance(
        long structureId,
        in StructureRecoveryInput input)
    {
        ValidateStructureId(structureId);
        var rate = ValidateInput(input);
        _states.TryGetValue(structureId, out var state);
        // A structure with no entry counts as unlocked.
        var locked = state is { RemainingLockTicks: > 0 };
        var block = ResolveBlock(input, rate, locked);
        // The stored fraction carries over only into an unblocked tick; on any blocked tick it is
        // dropped, so a stored entry never holds both a lock and a fraction.
        var fractional = block == StructureRecoveryBlock.None && state is not null
            ? state.FractionalRemainder
            : 0L;
        var healedUnits = 0;

        if (block == StructureRecoveryBlock.None)
        {
            // For example, with MaxHpUnits 100,000 at rate 200, each tick adds 20,000,000: the
            // first tick heals 0 and keeps 20,000,000, and the second reaches 40,000,000, healing
            // 1 and keeping 10,000,000.
            var product = checked(
                fractional +
                input.MaxHpUnits * (long)rate);
            var whole = product / RemainderDenominator;
            fractional = product % RemainderDenominator;
            var missing = (long)input.MaxHpUnits - input.CurrentHpUnits;
            // Healing is capped at the missing amount; the fraction is then cleared, so nothing
            // accrues past full HP.
            if (whole >= missing)
            {
                whole = missing;
                fractional = 0;
            }
            healedUnits = (int)whole;
        }

        // The lock counts down whatever the block reason, so ticks spent suspended or capturing
        // still use it up.
        var nextDelay = locked
            ? state!.RemainingLockTicks - 1
            : 0;
        // Entries with nothing pending are removed, which keeps the map limited to locked or
        // partially repaired structures.
        if (nextDelay == 0 && fractional == 0)
        {
            _states.Remove(structureId);
        }
        else
        {
            state ??= new State();
            state.RemainingLockTicks = nextDelay;
            state.FractionalRemainder = fractional;
            _states[structureId] = state;
        }

        return new StructureRecoveryStep(healedUnits, block);
    }

    public void Forget(long structureId)
    {
        ValidateStructureId(structureId);
        _states.Remove(structureId);
    }

    public IReadOnlyList<StructureRecoveryRecord> Capture()
    {
        var records = new List<StructureRecoveryRecord>(_states.Count);
        foreach (var pair in _states)
        {
            records.Add(new StructureRecoveryRecord(
                pair.Key,
                pair.Value.RemainingLockTicks,
                pair.Value.FractionalRemainder));
        }
        return records.AsReadOnly();
    }

    public void Restore(IReadOnlyList<StructureRecoveryRecord> records)
    {
        ArgumentNullException.ThrowIfNull(records);
        // Records are collected into a separate map first, so invalid input throws and leaves the
        // current state unchanged.
        var restored = new SortedDictionary<long, State>();
        foreach (var record in records)
        {
            // Mirrors what Advance can store: a lock within 1..3000 with no fraction, or no lock
            // with a fraction below the denominator; a record with both or neither set is
            // rejected.
            if (record is null ||
                record.StructureId <= 0 ||
                record.RemainingLockTicks is < 0 or > CombatLockTicks ||
                record.FractionalRemainder < 0 ||
                record.FractionalRemainder >= RemainderDenominator ||
                (record.RemainingLockTicks == 0) ==
                (record.FractionalRemainder == 0))
            {
                throw new InvalidDataException("Invalid structure recovery state.");
            }
            if (!restored.TryAdd(
                    record.StructureId,
                    new State
                    {
                        RemainingLockTicks = record.RemainingLockTicks,
                        FractionalRemainder = record.FractionalRemainder
                    }))
            {
                throw new InvalidDataException("Duplicate structure recovery record.");
            }
        }

        _states.Clear();
        foreach (var pair in restored)
        {
            _states.Add(pair.Key, pair.Value);
        }
    }

    /// <summary>
    /// Checks run in a fixed order, so only the first matching reason is reported, e.g. a locked
    /// tier 1 structure reports NoPassiveRate, not CombatLocked.
    /// </summary>
    private static StructureRecoveryBlock ResolveBlock(
        in StructureRecoveryInput input,
        int basisPoints,
        bool locked)
    {
        if (input.CurrentHpUnits == 0)
        {
            return StructureRecoveryBlock.Destroyed;
        }
        if (!input.IsComplete)
        {
            return StructureRecoveryBlock.Incomplete;
        }
        if (input.IsSuspended)
        {
            return StructureRecoveryBlock.Suspended;
        }
        if (basisPoints == 0)
        {
            return StructureRecoveryBlock.NoPassiveRate;
        }
        if (input.CaptureRunning)
        {
            return StructureRecoveryBlock.CaptureRunning;
        }
        if (locked)
        {
            return StructureRecoveryBlock.CombatLocked;
        }
        return input.CurrentHpUnits == input.MaxHpUnits
            ? StructureRecoveryBlock.AtMaximum
            : StructureRecoveryBlock.None;
    }

    /// <summary>
    /// The tier is checked first through the rate lookup, and then the HP bounds; a current HP of 0
    /// passes here and is reported as Destroyed.
    /// </summary>
    private static int ValidateInput(in StructureRecoveryInput input)
    {
        var basisPoints =
            StructuralDurabilityRules.PassiveRegenBasisPointsPerMinute(
                input.Tier,
                input.ApprovedSite);
        if (input.MaxHpUnits <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(input),
                "Maximum HP must be positive.");
        }
        if (input.CurrentHpUnits < 0 ||
            input.CurrentHpUnits > input.MaxHpUnits)
        {
            throw new ArgumentOutOfRangeException(
                nameof(input),
                "Current HP must lie within 0..maximum.");
        }
        return basisPoints;
    }

    private static void ValidateStructureId(long structureId)
    {
        if (structureId <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(structureId),
                "Structure id must be positive.");
        }
    }
}
