/*
 * Defines a market listing whose identity, item, quantity and price are fixed at creation, while
 * expiry, proceeds, seller identity and state can change later, plus a change record that pairs a
 * listing with a buyer player id.
 */
using System.Collections.Concurrent;

namespace BrileTec.Simulation.Economy;

/// <summary>One loose-item listing on the world-global market.</summary>
public sealed class MarketListing
{
    public long ListingId { get; init; }
    public int ItemTemplateId { get; init; }
    public int Quantity { get; init; }
    public int Durability { get; init; }
    public int TotalPrice { get; init; }
    public int ListedTick { get; init; }
    public int ExpiryTick { get; set; }
    public int ProceedsAmount { get; set; }
    public string SellerKey { get; set; } = string.Empty;
    public string SellerDisplayName { get; set; } = string.Empty;
    /// <summary>
    /// -1 means no live player; MarketStore.RetireIdentity sets it back to -1 when it tombstones
    /// the seller key.
    /// </summary>
    public int SellerPlayerId { get; set; } = -1;
    public MarketListingState State { get; set; } = MarketListingState.Active;
}

/// <summary>
/// Change record for a single market listing.
/// </summary>
public readonly record struct MarketListingChange(
    MarketListingChangeKind Kind,
    MarketListing Listing,
    int BuyerPlayerId);
