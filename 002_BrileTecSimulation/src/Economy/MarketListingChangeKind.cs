/*
 * Byte-backed kinds of market listing change, numbered from 1 so zero is not a named value.
 */
namespace BrileTec.Simulation.Economy;

public enum MarketListingChangeKind : byte
{
    Created = 1,
    Sold = 2,
    Cancelled = 3,
    Expired = 4,
    ExpiryExtended = 5
}
