/*
 * Byte-backed kinds of economy account, numbered from 1, so zero names no kind.
 */
namespace BrileTec.Simulation.Systems
{
    public enum EconomyAccountKind : byte
    {
        Player = 1,
        SettlementTreasury = 2,
        MarketEscrow = 3,
        Mint = 4,
        Sink = 5,
        GaltarexEscrow = 6,
    }
}
