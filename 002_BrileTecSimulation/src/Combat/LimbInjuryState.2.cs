/*
 * Tracks which limbs are missing, each with the tick at which it returns, plus which targets have
 * already had a cut roll in the current sequence. Add records a loss. Expire and Clear both go
 * through Restore, which also remembers which limbs came back on the latest restoring tick.
 * Capture and RestoreTransient convert the expiry table to a list of injuries and back.
 */
using BrileTec.Shared.Combat;

namespace BrileTec.Simulation.Combat;

public sealed class LimbInjuryState
{
    /// <summary>
    /// Expiry tick per limb index; 0 means nothing pending.
    /// </summary>
    private readonly int[] _expires = new int[17];

    public uint MissingMask { get; private set; }
    public uint DeathMissingMask { get; internal set; }
    internal uint AppliedEquipmentMask { get; set; }
    public float CuttingBonus { get; set; }
    public int CuttingBonusUntilTick { get; set; }
    internal int CutSequence { get; private set; } = -1;
    internal HashSet<long> CutTargets { get; } = [];
    /// <summary>
    /// Returns true only the first time a target is seen within a sequence; a new sequence number
    /// clears the set. The key puts 1 (player) or 2 (otherwise) in the high 32 bits and the target
    /// in the low bits, so equal ids of both kinds stay distinct.
    /// </summary>
    internal bool FirstCutRoll(int sequence, int target, bool player)
    {
        if (CutSequence != sequence) { CutSequence = sequence; CutTargets.Clear(); }
        return CutTargets.Add(((long)(player ? 1 : 2) << 32) | (uint)target);
    }
    internal void ResetCutRolls() { CutSequence = -1; CutTargets.Clear(); }
    public bool Any => MissingMask != 0;
    public int RestorationTick { get; private set; } = -1;
    public uint RestoredMask { get; private set; }
    public bool IsMissing(LimbId limb) => LimbInjuryRules.Missing(MissingMask, limb);
    public bool Add(LimbId limb, int tick, int ticksPerSecond)
    {
        var bit = LimbInjuryRules.Bit(limb);
        if (bit == 0 || (MissingMask & bit) != 0)
        {
            return false;
        }

        // A lost limb returns 30 seconds later: at tick 100 and 20 ticks per second, it expires at
        // tick 700. checked makes an overflowing tick throw instead of wrapping.
        _expires[(int)limb] = checked(tick + (30 * ticksPerSecond));
        MissingMask |= bit;
        return true;
    }
    public bool Expire(int tick)
    {
        uint expired = 0;
        for (var i = 0; i < _expires.Length; i++)
        {
            if (_expires[i] > 0 && tick >= _expires[i])
            {
                _expires[i] = 0;
                expired |= 1U << i;
            }
        }
        return Restore(expired, tick);
    }
    public bool Clear(int tick) => Restore(MissingMask, tick);
    private bool Restore(uint mask, int tick)
    {
        mask &= MissingMask;
        if (mask == 0) { return false; }
        for (var i = 0; i < _expires.Length; i++)
        {
            if ((mask & (1U << i)) != 0) { _expires[i] = 0; }
        }
        MissingMask &= ~mask;
        // Several restorations on the same tick accumulate in RestoredMask; a later tick starts a
        // fresh mask.
        RestoredMask = RestorationTick == tick ? RestoredMask | mask : mask;
        RestorationTick = tick;
        return true;
    }
    /// <summary>
    /// Resets all state, including the death mask, and keeps only injuries whose expiry is after
    /// tick.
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
            var bit = LimbInjuryRules.Bit(injury.Limb);
            if (bit != 0 && injury.ExpiryTick > tick)
            {
                _expires[(int)injury.Limb] = injury.ExpiryTick;
                MissingMask |= bit;
            }
        }
    }
    public IReadOnlyList<LimbInjury> Capture()
    {
        if (!Any) { return []; }
        var result = new List<LimbInjury>();
        for (var i = 0; i < _expires.Length; i++)
        {
            if (_expires[i] > 0) { result.Add(new LimbInjury((LimbId)(byte)i, _expires[i])); }
        }
        return result.AsReadOnly();
    }
}
