/*
 * Tracks which limbs an actor is missing and when each loss ends, using a bitmask over limb ids
 * and a per-limb array of expiry ticks. Add marks a limb missing for 30 seconds' worth of ticks.
 * Expire restores limbs whose tick has passed, Clear restores all of them, and both go through
 * Restore, which records which limbs returned and on which tick. A per-sequence set of cut targets
 * lets each target get one first-cut roll per sequence. The class also keeps a cached presentation
 * snapshot, and can capture injuries as a list or rebuild them from one with RestoreTransient.
 */
using BrileTec.Shared.Combat;
using System.Collections.Immutable;

namespace BrileTec.Simulation.Combat;

public sealed class LimbInjuryState
{
    /// <summary>
    /// Indexed by limb id, and 0 means no pending expiry. There are 17 slots, so every bit shift in
    /// Expire and Restore stays inside a uint.
    /// </summary>
    private readonly int[] _expires = new int[17];

    internal int CutSequence { get; private set; } = -1;

    internal HashSet<long> CutTargets { get; } = [];

    internal ActorCombatSnapshot PresentationSnapshot { get; set; }

    internal bool MatchesPresentationInjuries(ImmutableArray<LimbInjury> injuries)
    {
        // The cached list must have one entry per missing bit, each naming a missing limb with the
        // same expiry tick. A default (uninitialized) array never matches.
        if (injuries.IsDefault || injuries.Length != System.Numerics.BitOperations.PopCount(MissingMask))
        {
            return false;
        }

        foreach (var injury in injuries)
        {
            if (!IsMissing(injury.Limb) || _expires[(int)injury.Limb] != injury.ExpiryTick)
            {
                return false;
            }
        }

        return true;
    }

    public uint MissingMask { get; private set; }

    public float CuttingBonus { get; set; }

    public int CuttingBonusUntilTick { get; set; }

    /// <summary>
    /// A new sequence number throws away the previous set. The key puts 1 for players or 2
    /// otherwise in the high 32 bits and the target id in the low 32, so a player and an agent with
    /// the same id stay distinct. Returns true only the first time a key appears in the current
    /// sequence.
    /// </summary>
    internal bool FirstCutRoll(int sequence, int target, bool player)
    {
        if (CutSequence != sequence)
        {
            CutSequence = sequence;
            CutTargets.Clear();
        }
        return CutTargets.Add((long)(player ? 1 : 2) << 32 | (uint)target);
    }
    internal void ResetCutRolls()
    {
        CutSequence = -1;
        CutTargets.Clear();
    }

    public bool Any => MissingMask != 0;

    public uint DeathMissingMask { get; internal set; }

    internal uint AppliedEquipmentMask { get; set; }

    public uint RestoredMask { get; private set; }

    public bool IsMissing(LimbId limb) => LimbInjuryRules.Missing(MissingMask, limb);

    public bool Add(LimbId limb, int tick, int ticksPerSecond)
    {
        uint bit = LimbInjuryRules.Bit(limb);
        // Unknown limbs (bit 0) and limbs already missing are rejected, so a repeat hit does not
        // extend the existing expiry.
        if (bit == 0 || (MissingMask & bit) != 0)
        {
            return false;
        }

        // checked makes an overflowing expiry throw instead of wrapping to a negative tick.
        // Example: tick 100 at 20 ticks per second expires at tick 700.
        _expires[(int)limb] = checked(tick + 30 * ticksPerSecond);
        MissingMask |= bit;
        return true;
    }

    public bool Expire(int tick)
    {
        uint removedMask = 0;
        for (int i = 0; i < _expires.Length; i++)
        {
            // The > 0 test skips empty slots. A limb expires on the tick equal to its stored
            // value.
            if (_expires[i] > 0 && tick >= _expires[i])
            {
                _expires[i] = 0;
                removedMask |= (uint)(1 << i);
            }
        }
        return Restore(removedMask, tick);
    }

    public bool Clear(int tick) => Restore(MissingMask, tick);

    private bool Restore(uint mask, int tick)
    {
        // Intersecting with MissingMask ignores bits that are not currently missing, so false is
        // returned when no limb actually comes back.
        mask &= MissingMask;
        if (mask == 0)
        {
            return false;
        }

        for (int i = 0; i < _expires.Length; i++)
        {
            if ((mask & (1 << i)) != 0)
            {
                _expires[i] = 0;
            }
        }
        MissingMask &= ~mask;
        // Several restorations on the same tick add up in RestoredMask, while a restoration on a
        // later tick replaces it.
        RestoredMask = RestorationTick == tick ? RestoredMask | mask : mask;
        RestorationTick = tick;
        return true;
    }

    public int RestorationTick { get; private set; } = -1;

    /// <summary>
    /// Rebuilds the state from a saved list and resets death and restoration history. Entries with
    /// an unknown limb, or an expiry at or before the given tick, are dropped.
    /// </summary>
    public void RestoreTransient(IReadOnlyList<LimbInjury> injuries, int tick)
    {
        Array.Clear(_expires);
        MissingMask = 0;
        DeathMissingMask = 0;
        RestorationTick = -1;
        RestoredMask = 0;
        foreach (var injury in injuries)
        {
            uint bit = LimbInjuryRules.Bit(injury.Limb);
            if (bit == 0 || injury.ExpiryTick <= tick)
            {
                continue;
            }

            _expires[(int)injury.Limb] = injury.ExpiryTick;
            MissingMask |= bit;
        }
    }

    public IReadOnlyList<LimbInjury> Capture()
    {
        if (!Any)
        {
            return Array.Empty<LimbInjury>();
        }

        var injuries = new List<LimbInjury>();
        for (int i = 0; i < _expires.Length; i++)
        {
            if (_expires[i] > 0)
            {
                injuries.Add(new LimbInjury((LimbId)(byte)i, _expires[i]));
            }
        }
        return injuries.AsReadOnly();
    }

    internal ImmutableArray<LimbInjury> CapturePresentationInjuries()
    {
        if (!Any)
        {
            return ImmutableArray<LimbInjury>.Empty;
        }

        int count = 0;
        foreach (var expiry in _expires)
        {
            if (expiry > 0)
            {
                count++;
            }
        }

        // The builder's capacity is the exact count because MoveToImmutable requires Count to
        // equal Capacity.
        var injuries = ImmutableArray.CreateBuilder<LimbInjury>(count);
        for (int i = 0; i < _expires.Length; i++)
        {
            if (_expires[i] > 0)
            {
                injuries.Add(new LimbInjury((LimbId)(byte)i, _expires[i]));
            }
        }

        return injuries.MoveToImmutable();
    }
}
