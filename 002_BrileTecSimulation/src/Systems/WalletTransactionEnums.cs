/*
 * Byte-backed tags for wallet ledger entries: a class for the kind of money flow and a reason for
 * its cause. Both start at 1, so a field left at its default holds none of their named values.
 */
namespace BrileTec.Simulation.Systems;

public enum WalletTransactionClass : byte
{
    Faucet = 1,
    Transfer = 2,
    Sink = 3,
    BalanceSync = 4
}

public enum WalletTransactionReason : byte
{
    /// <summary>
    /// Each reason has an explicit value, so new ones can be added at the end without shifting the
    /// existing numbers.
    /// </summary>
    ShopPurchase = 1,
    ShopSale = 2,
    QuestReward = 3,
    ScenarioReward = 4,
    GoldDrop = 5,
    WaveReward = 6,
    AdminAdjustment = 7,
    ClassChangeFee = 8,
    ClassStartingGrant = 9,
    ShopPurchaseRefund = 10,
    TradeGold = 11,
    GiftGold = 12,
    MarketListingFee = 13,
    MarketSalePayment = 14,
    MarketSalesTax = 15,
    MarketProceedsPayout = 16,
    MarketEscrowRefund = 17,
    RestoreOverlaySync = 18,
    SettlementDeposit = 19,
    SettlementUpkeep = 20,
    SettlementDisbandRefund = 21,
    SettlementFounding = 22,
    SettlementDisbandForfeit = 23,
    SettlementDefenseBounty = 24,
    SettlementReleaseForfeit = 25,
    GaltarexStake = 26,
    GaltarexEntry = 27,
    GaltarexPayout = 28,
    GaltarexStakeReturn = 29,
    GaltarexRefund = 30,
    WorldShipmentTrade = 31
}
