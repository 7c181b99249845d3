/*
 * Byte-sized handover modes, numbered 0 to 2 from Cautious to Bold.
 */
using BrileTec.Shared.Combat;

namespace BrileTec.Shared.Automation
{
    /// <summary>Player-selected automatic transfer behaviour.</summary>
    public enum PlayerHandoverMode : byte
    {
        Cautious = 0,
        Balanced = 1,
        Bold = 2
    }
}
