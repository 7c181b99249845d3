/*
 * Byte-backed kinds of market delivery, starting at 1 so zero is not a named value.
 */
namespace BrileTec.Simulation.Economy;

public enum MarketDeliveryKind : byte
{
    Proceeds = 1,
    ItemReturn = 2
}
