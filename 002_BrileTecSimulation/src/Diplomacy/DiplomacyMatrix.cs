using System;
using BrileTec.Shared.Diplomacy;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Social;

namespace BrileTec.Simulation.Diplomacy
{
    /// <summary>
    /// Override layer over the hardcoded alliance block. A 36-byte
    /// symmetric table — slot value 0 = unset (fall through to the block),
    /// otherwise the relation + 1; ordinal 5 covers the Monster team.
    /// Pairs involving Monster are never overridable.
    /// </summary>
    public sealed partial class DiplomacyMatrix
    {
        private const int TeamCount = 6;
        private const int MonsterOrdinal = 5;

        /// <summary>
        /// A row-major 6×6 table indexed by Ordinal. Writes in this class go through
        /// WriteSymmetric, so [a,b] and [b,a] hold the same byte.
        /// </summary>
        private readonly byte[] _overrides = new byte[TeamCount * TeamCount];

        /// <summary>Tick of the last applied change; -1 when none.</summary>
        public int LastAppliedTick { get; private set; } = -1;

        /// <summary>Overridden pair count (a symmetric pair counts once). Diagnostics.</summary>
        public int OverrideCount { get; private set; }

        /// <summary>
        /// THE sanctioned entry: override if one is set, else the hardcoded
        /// block. Every gate in the resolver converges here.
        /// </summary>
        public DiplomacyRelation Relate(DiplomacyTeam a, DiplomacyTeam b)
        {
            DiplomacyRelation overridden;
            if (TryGetOverride(a, b, out overridden))
            {
                return overridden;
            }
            return DiplomacyRelations.Relate(a, b);
        }

        /// <summary>
        /// Applies a stance to a pair: both directions are written
        /// atomically (a one-way relation is not a thing in this symmetric
        /// table) and obey every normal override rule (Monster rows unreachable).
        /// </summary>
        public bool SetRelation(DiplomacyTeam a, DiplomacyTeam b, DiplomacyRelation relation, int tick)
        {
            // Undefined enum values are rejected rather than stored.
            if (!IsOverridable(a, b) || !Enum.IsDefined(typeof(DiplomacyRelation), relation))
            {
                return false;
            }
            // The relation is stored plus one so that 0 stays free for "unset"; relation 2 is
            // stored as 3.
            byte stored = (byte)((int)relation + 1);
            WriteSymmetric(a, b, stored);
            LastAppliedTick = tick;
            return true;
        }

        /// <summary>
        /// Removes one pair's authored override, restoring the hardcoded block
        /// for that pair. Returns false for invalid/already-default pairs.
        /// </summary>
        public bool ClearRelation(DiplomacyTeam a, DiplomacyTeam b, int tick)
        {
            if (!IsOverridable(a, b) || _overrides[Index(a, b)] == 0)
            {
                return false;
            }
            WriteSymmetric(a, b, 0);
            LastAppliedTick = tick;
            return true;
        }

        /// <summary>Resets every pair to the hardcoded block.</summary>
        public void Clear()
        {
            Array.Clear(_overrides, 0, _overrides.Length);
            OverrideCount = 0;
            LastAppliedTick = -1;
        }

        /// <summary>
        /// Reads a pair's authored override. Stored values are the relation plus one, so 0 means
        /// no override; non-overridable pairs never have one.
        /// </summary>
        private bool TryGetOverride(DiplomacyTeam a, DiplomacyTeam b, out DiplomacyRelation relation)
        {
            relation = default;
            if (!IsOverridable(a, b))
            {
                return false;
            }
            byte stored = _overrides[Index(a, b)];
            if (stored == 0)
            {
                return false;
            }
            relation = (DiplomacyRelation)(stored - 1);
            return true;
        }

        private void WriteSymmetric(DiplomacyTeam a, DiplomacyTeam b, byte stored)
        {
            int i = Index(a, b);
            int j = Index(b, a);
            // Only the [a,b] byte is checked because the mirror holds the same value. This way a
            // pair counts once in OverrideCount.
            bool was = _overrides[i] != 0;
            _overrides[i] = stored;
            _overrides[j] = stored;
            if (stored != 0 && !was)
            {
                OverrideCount++;
            }
            else if (stored == 0 && was)
            {
                OverrideCount--;
            }
        }

        private static bool IsOverridable(DiplomacyTeam a, DiplomacyTeam b)
        {
            // The diagonal and any pair involving Monster are never overridable.
            return a != b
                && (int)a != (int)DiplomacyTeam.Monster
                && (int)b != (int)DiplomacyTeam.Monster;
        }

        private static int Index(DiplomacyTeam a, DiplomacyTeam b)
        {
            return (Ordinal(a) * TeamCount) + Ordinal(b);
        }

        private static int Ordinal(DiplomacyTeam team)
        {
            switch (team)
            {
                case DiplomacyTeam.Neutral: return 0;
                case DiplomacyTeam.Red: return 1;
                case DiplomacyTeam.Yellow: return 2;
                case DiplomacyTeam.Blue: return 3;
                case DiplomacyTeam.Green: return 4;
                case DiplomacyTeam.Monster: return MonsterOrdinal;
                // Unknown teams map to ordinal 0, the Friendly row.
                default: return 0;
            }
        }
    }
}
