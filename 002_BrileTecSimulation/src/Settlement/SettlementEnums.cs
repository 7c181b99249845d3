/*
 * Internal results for whether a settlement can be founded and how a home settlement resolves:
 * none, one, or ambiguous.
 */
namespace BrileTec.Simulation.Settlement
{
    internal enum SettlementFoundingEligibility : byte
    {
        Available = 0,
        AlreadyHasHome = 1,
        AmbiguousMembership = 2,
        ExistingFounderCharter = 3,
    }

    internal enum SettlementHomeResolution : byte
    {
        None = 0,
        Sole = 1,
        Ambiguous = 2,
    }
}
