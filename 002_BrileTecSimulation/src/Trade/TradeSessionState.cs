/*
 * Byte-backed trade session states, numbered from 1 so zero is not a named value.
 */
namespace BrileTec.Simulation.Trade;

public enum TradeSessionState : byte
{
    Proposed = 1,
    Negotiating = 2
}
