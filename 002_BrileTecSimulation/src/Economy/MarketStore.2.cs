/*
 * Keeps market listings in memory, keyed by listing id, and hands out increasing listing ids. A
 * MarketListing's item, price and listing tick are fixed once it is initialized, while its seller
 * fields, expiry, state and proceeds can change afterwards. Callers allocate an id first and then
 * add the listing under that id. The counts and the ordered view scan every stored listing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrileTec.Simulation.Economy;

public sealed class MarketListing
{
    public long ListingId { get; init; }

    public string SellerKey { get; set; } = string.Empty;

    public string SellerDisplayName { get; set; } = string.Empty;

    public int SellerPlayerId { get; set; } = -1;

    public int ItemTemplateId { get; init; }

    public int Quantity { get; init; }

    public int Durability { get; init; }

    public int TotalPrice { get; init; }

    public int ListedTick { get; init; }

    public int ExpiryTick { get; set; }

    public MarketListingState State { get; set; } = MarketListingState.Active;

    public int ProceedsAmount { get; set; }
}

/// <summary>
/// Simulation-owned market listing table.
/// </summary>
public sealed class MarketStore
{
    private readonly Dictionary<long, MarketListing> _listings = new();
    /// <summary>
    /// Ids start at 1, and AllocateListingId returns the current value before incrementing it, so
    /// the first call yields 1.
    /// </summary>
    private long _nextListingId = 1;

    /// <summary>Remaps every listing of the given seller key to an inert tombstone key and
    /// clears its seller display name and player id.</summary>
    public void RetireIdentity(string key, string tombstone)
    {
        foreach (MarketListing listing in _listings.Values)
        {
            // Uses ordinal string equality, the same match CountActiveForSeller uses.
            if (listing.SellerKey == key)
            {
                listing.SellerKey = tombstone;
                listing.SellerDisplayName = string.Empty;
                listing.SellerPlayerId = -1;
            }
        }
    }

    public int Count => _listings.Count;

    public long AllocateListingId() => _nextListingId++;

    public void SeedNextListingId(long nextListingId)
    {
        // This only ever raises the counter: seeding 5 when it is already 12 keeps 12, so ids this
        // store has already handed out are not issued again.
        _nextListingId = Math.Max(_nextListingId, nextListingId);
    }

    public bool TryGetListing(long listingId, out MarketListing listing)
    {
        return _listings.TryGetValue(listingId, out listing!);
    }

    public IReadOnlyList<MarketListing> GetListingsOrdered()
    {
        // Returns a sorted copy, so callers can remove listings while they loop over the result.
        return _listings.Values.OrderBy(l => l.ListingId).ToArray();
    }

    public int CountActive()
    {
        int count = 0;
        foreach (MarketListing listing in _listings.Values)
        {
            if (listing.State == MarketListingState.Active)
            {
                count++;
            }
        }

        return count;
    }

    public int CountActiveForSeller(string sellerKey)
    {
        int count = 0;
        foreach (MarketListing listing in _listings.Values)
        {
            if (listing.State == MarketListingState.Active
                && string.Equals(listing.SellerKey, sellerKey, StringComparison.Ordinal))
            {
                count++;
            }
        }

        return count;
    }

    public bool AddListing(MarketListing listing)
    {
        // Returns false and keeps the existing entry when that id is already stored.
        return _listings.TryAdd(listing.ListingId, listing);
    }

    public bool RemoveListing(long listingId)
    {
        return _listings.Remove(listingId);
    }
}
