/*
 * Keeps per-structure passive-repair state, meaning the remaining combat-lock ticks and the
 * fractional heal carried between ticks, and turns each Advance call into whole healed HP units or
 * a blocking reason. A hostile event starts the lock, and each Advance call counts it down by one
 * tick. Entries whose lock and remainder are both zero are dropped. Capture and Restore round-trip
 * that state in structure-id order.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BrileTec.Simulation.Building
{
    /// <summary>
    /// Snapshot of one structure for a single Advance call; HP must lie within 0..MaxHpUnits, and
    /// MaxHpUnits must be positive.
    /// </summary>
    internal readonly record struct StructureRecoveryInput(
        int Tier,
        bool ApprovedSite,
        int CurrentHpUnits,
        int MaxHpUnits,
        bool IsComplete,
        bool IsSuspended,
        bool CaptureRunning);

    /// <summary>
    /// HealedUnits is zero unless Block is StructureRecoveryBlock.None.
    /// </summary>
    internal readonly record struct StructureRecoveryStep(
        int HealedUnits,
        StructureRecoveryBlock Block);

    internal sealed class StructureRecoveryClock
    {
        public const int CombatLockSeconds = 60;
        /// <summary>
        /// Evaluates to 60 × 3000 / 60 = 3000 ticks; a const may refer to TicksPerMinute even
        /// though it is declared below.
        /// </summary>
        public const int CombatLockTicks = CombatLockSeconds * TicksPerMinute / 60;
        public const int TicksPerMinute = 3_000;
        /// <summary>
        /// Equals 10,000 basis points × 3,000 ticks per minute, so a per-minute rate in basis
        /// points divides evenly into per-tick fractions.
        /// </summary>
        public const long RemainderDenominator = 30_000_000L;

        public void RecordHostileEvent(long structureId)
        {
            ValidateStructureId(structureId);

            if (!_states.TryGetValue(structureId, out State? state))
            {
                state = new State();
                _states.Add(structureId, state);
            }

            // A new hit restarts the full lock and discards any partial unit already accumulated.
            state.RemainingLockTicks = CombatLockTicks;
            state.FractionalRemainder = 0;
        }

        public StructureRecoveryStep Advance(long structureId, in StructureRecoveryInput input)
        {
            ValidateStructureId(structureId);
            int basisPoints = ValidateInput(in input);
            _states.TryGetValue(structureId, out State? existing);
            // The lock is read before this call decrements it, so the last locked tick still
            // blocks healing.
            bool locked = existing is not null && existing.RemainingLockTicks > 0;
            StructureRecoveryBlock block = ResolveBlock(in input, basisPoints, locked);

            // Any block discards the carried fraction; only uninterrupted healing accumulates.
            long remainder = block == StructureRecoveryBlock.None && existing is not null
                ? existing.FractionalRemainder
                : 0;
            int healed = 0;
            if (block == StructureRecoveryBlock.None)
            {
                // For example, MaxHp 1000 at 600 basis points adds 600,000 per tick, which reaches
                // one unit after 50 ticks, or 60 units (6 %) per minute. The checked add throws
                // OverflowException on overflow.
                long numerator = checked(remainder + (long)input.MaxHpUnits * basisPoints);
                long whole = numerator / RemainderDenominator;
                remainder = numerator % RemainderDenominator;
                long missing = (long)input.MaxHpUnits - input.CurrentHpUnits;
                // Healing stops exactly at maximum, and no fraction is carried past a full heal.
                if (whole >= missing)
                {
                    whole = missing;
                    remainder = 0;
                }

                healed = (int)whole;
            }

            // The countdown runs on every call while locked, even when an earlier block such as
            // Destroyed wins.
            int remainingLock = locked ? existing!.RemainingLockTicks - 1 : 0;
            // A remainder can only be non-zero while unlocked, so a kept entry has exactly one
            // non-zero field, which Restore checks.
            if (remainingLock == 0 && remainder == 0)
            {
                _states.Remove(structureId);
            }
            else
            {
                if (existing is null)
                {
                    existing = new State();
                }

                existing.RemainingLockTicks = remainingLock;
                existing.FractionalRemainder = remainder;
                _states[structureId] = existing;
            }

            return new StructureRecoveryStep(healed, block);
        }

        public void Forget(long structureId)
        {
            ValidateStructureId(structureId);
            _states.Remove(structureId);
        }

        public IReadOnlyList<StructureRecoveryRecord> Capture()
        {
            List<StructureRecoveryRecord> records = new(_states.Count);
            foreach (var pair in _states)
            {
                records.Add(new StructureRecoveryRecord(
                    pair.Key,
                    pair.Value.RemainingLockTicks,
                    pair.Value.FractionalRemainder));
            }

            // The SortedDictionary yields records in ascending id order, so captures are
            // deterministic.
            return records.AsReadOnly();
        }

        public void Restore(IReadOnlyList<StructureRecoveryRecord> records)
        {
            ArgumentNullException.ThrowIfNull(records);

            // Records load into a separate map first, so an invalid or duplicate record throws
            // before the live state changes.
            SortedDictionary<long, State> loaded = new();
            foreach (StructureRecoveryRecord record in records)
            {
                // Rejects non-positive ids, an out-of-range lock or remainder, and records where
                // both fields are zero or both are non-zero.
                if (record is null || record.StructureId <= 0
                    || record.RemainingLockTicks is < 0 or > CombatLockTicks
                    || record.FractionalRemainder is < 0 or >= RemainderDenominator
                    || (record.RemainingLockTicks == 0) ==
                        (record.FractionalRemainder == 0))
                {
                    throw new InvalidDataException("Invalid structure recovery state.");
                }

                if (!loaded.TryAdd(record.StructureId, new State
                {
                    RemainingLockTicks = record.RemainingLockTicks,
                    FractionalRemainder = record.FractionalRemainder
                }))
                {
                    throw new InvalidDataException("Duplicate structure recovery record.");
                }
            }

            _states.Clear();
            foreach (var pair in loaded)
            {
                _states.Add(pair.Key, pair.Value);
            }
        }

        /// <summary>
        /// Checks run in a fixed priority order, so a destroyed structure reports Destroyed even
        /// while it is suspended or locked.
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
        /// The rate lookup runs before the HP checks, and its result both gates healing (zero gives
        /// NoPassiveRate) and scales the per-tick numerator.
        /// </summary>
        private static int ValidateInput(in StructureRecoveryInput input)
        {
            int basisPoints = StructuralDurabilityRules.PassiveRegenBasisPointsPerMinute(
                input.Tier,
                input.ApprovedSite);
            if (input.MaxHpUnits <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(input), "Maximum HP must be positive.");
            }
            if (input.CurrentHpUnits is < 0 || input.CurrentHpUnits > input.MaxHpUnits)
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

        private sealed class State
        {
            public int RemainingLockTicks { get; set; }
            public long FractionalRemainder { get; set; }
        }

        private readonly SortedDictionary<long, State> _states = new();
    }
}
