using BrileTec.Simulation.Territory;

namespace BrileTec.Simulation.Settlement;

/// <summary>
/// Whether a player can found a settlement.
/// </summary>
internal enum SettlementFoundingEligibility : byte
{
    Available,
    AlreadyHasHome,
    AmbiguousMembership,
    /// <summary>Exactly one pending charter is bound to this player, but the founded-home record points at a different player.</summary>
    ExistingFounderCharter
}

/// <summary>
/// How a player's home settlement resolves: none, one, or ambiguous.
/// </summary>
internal enum SettlementHomeResolution : byte
{
    None,
    Sole,
    Ambiguous
}
