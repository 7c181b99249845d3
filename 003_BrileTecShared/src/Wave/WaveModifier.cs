/*
 * Declares the wave modifiers and a byte-sized flag set of arena configuration staff actions,
 * ResetLock and FinalVote.
 */
using System;

namespace BrileTec.Shared.Wave
{
    public enum WaveModifier
    {
        None = 0,
        Swift = 1,
        Tanky = 2,
        EliteHeavy = 3,
        MiniBoss = 4,
        Hazard = 5
    }

    [Flags]
    public enum ArenaConfigStaffActionType : byte
    {
        ResetLock = 1 << 0,
        FinalVote = 1 << 1
    }
}
