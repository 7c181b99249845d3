/*
 * Carries market state to restore. Each listing is an immutable record holding the seller key and
 * display name, item fields, total price, and listed and expiry ticks. An ordered command holds
 * the next listing id and a batch of these records.
 */
using System;
using System.Collections.Generic;

namespace BrileTec.Simulation.Input;

public sealed record RestoredMarketListingRecord(
    long ListingId,
    string SellerKey,
    string SellerDisplayName,
    int ItemTemplateId,
    int Quantity,
    int Durability,
    int TotalPrice,
    int ListedTick,
    int ExpiryTick);

public sealed class MarketRestoreCommand : IOrderedCommand
{
    public const int MaxListingsPerCommand = 100;

    public MarketRestoreCommand(
        int tick,
        long nextListingId,
        IReadOnlyList<RestoredMarketListingRecord> listings,
        int commandId = 0)
    {
        Tick = tick;
        NextListingId = nextListingId;
        // A null list becomes an empty array, so Listings is never null.
        Listings = listings ?? Array.Empty<RestoredMarketListingRecord>();
        CommandId = commandId;
    }

    public int Tick { get; }

    public long NextListingId { get; }

    public IReadOnlyList<RestoredMarketListingRecord> Listings { get; }

    public int CommandId { get; }

    public int SourceEntityId => 0;
}
