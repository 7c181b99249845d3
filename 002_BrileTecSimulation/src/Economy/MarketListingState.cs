/*
 * Byte-backed market listing states, numbered from 1 so zero is not a named value.
 */
namespace BrileTec.Simulation.Economy;

public enum MarketListingState : byte
{
    Active = 1,
    Sold = 2,
    Cancelled = 3,
    Expired = 4
}
