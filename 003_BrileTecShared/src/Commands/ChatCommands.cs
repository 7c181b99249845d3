using System.Buffers.Binary;
using BrileTec.Shared.Building;
using BrileTec.Shared.Combat;

namespace BrileTec.Shared.Commands
{
    /// <summary>A player's responsibility to leave a settled battle ready for the next wave while they are treated.</summary>
    public enum WaveParticipationAction : byte
    {
        /// <summary>
        /// Start is 0 and so is the default action.
        /// </summary>
        Start = 0,
        Join = 1,
        Cancel = 2
    }

    /// <summary>Client-declared chat route. The server rejects unsupported or disabled routes before delivery.</summary>
    public enum ChatChannel : byte
    {
        /// <summary>Everyone in the current battle.</summary>
        Arena = 0,
        /// <summary>The authenticated global route; capability-gated by the server.</summary>
        Global = 1,
        /// <summary>System route. Public system messages may never be sent by clients.</summary>
        System = 2
    }

    /// <summary>Bounded trade invariants enforced by server, client, and tests.</summary>
    public static class TradeCommandLimits
    {
        /// <summary>
        /// One constant sets the bound for server, client and tests alike, so raising it widens all
        /// of them at once.
        /// </summary>
        public const int MaxOfferItems = 8;
    }

    /// <summary>
    /// Numbering starts at 1, so a default value of 0 is not a defined action.
    /// </summary>
    public enum SettlementMembershipAction : byte { Invite = 1, Accept = 2, Decline = 3 }
}
