/*
 * Immutable record holding a market's pending delivery count, sales tax, listing fee, catalog
 * version and listings, with an all-zero, empty-list Empty instance.
 */
namespace BrileTec.Shared.Networking;

public sealed record MarketStateView(
    int PendingDeliveryCount,
    int SalesTaxBps,
    int ListingFeeGold,
    int CatalogVersion,
    System.Collections.Generic.IReadOnlyList<MarketListingEntry> Listings)
{
    public static readonly MarketStateView Empty = new MarketStateView(
        0,
        0,
        0,
        0,
        System.Array.Empty<MarketListingEntry>());
}
