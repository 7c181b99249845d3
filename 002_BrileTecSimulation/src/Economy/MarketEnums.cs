/*
 * Market enumerations start at 1, so a zero or default value matches no named member in any of
 * them.
 */
namespace BrileTec.Simulation.Economy
{
    public enum MarketDeliveryKind : byte
    {
        Proceeds = 1,
        ItemReturn = 2,
    }

    public enum MarketListingChangeKind : byte
    {
        Created = 1,
        Sold = 2,
        Cancelled = 3,
        Expired = 4,
        ExpiryExtended = 5,
    }

    public enum MarketListingState : byte
    {
        Active = 1,
        Sold = 2,
        Cancelled = 3,
        Expired = 4,
    }
}
