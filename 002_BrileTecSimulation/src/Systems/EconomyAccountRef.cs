namespace BrileTec.Simulation.Systems
{
    /// <summary>
    /// Names one side of a money movement: a player wallet, a settlement treasury, or one of the
    /// reserved singleton accounts (Sink, Mint, MarketEscrow), whose Id is 0.
    /// </summary>
    public readonly record struct EconomyAccountRef(EconomyAccountKind Kind, int Id)
    {
        public static EconomyAccountRef Sink { get; } = new(EconomyAccountKind.Sink, 0);
        public static EconomyAccountRef Mint { get; } = new(EconomyAccountKind.Mint, 0);
        public static EconomyAccountRef MarketEscrow { get; } = new(EconomyAccountKind.MarketEscrow, 0);

        public static EconomyAccountRef Player(int playerId) => new(EconomyAccountKind.Player, playerId);

        public static EconomyAccountRef SettlementTreasury(int settlementId) => new(EconomyAccountKind.SettlementTreasury, settlementId);
    }
}
