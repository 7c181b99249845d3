namespace BrileTec.Simulation.Economy;

/// <summary>
/// Single world-global loose-item listing store.
/// Deterministic id allocator + dictionary.
/// </summary>
public sealed class MarketStore
{
    /// <summary>
    /// Keyed by ListingId. Dictionary order is not relied on anywhere that needs a stable order.
    /// </summary>
    private readonly Dictionary<long, MarketListing> _listings = new();
    /// <summary>
    /// The first allocated id is 1, and ids only ever grow.
    /// </summary>
    private long _nextListingId = 1;

    /// <summary>
    /// Rewrites every listing of <paramref name="key"/> to <paramref name="tombstone"/>
    /// and clears its display name and live player id.
    /// </summary>
    public void RetireIdentity(string key, string tombstone)
    {
        // Uses ordinal equality and rewrites listings in every state, not only active ones.
        foreach (var listing in _listings.Values)
        {
            if (listing.SellerKey == key)
            {
                listing.SellerKey = tombstone;
                listing.SellerDisplayName = string.Empty;
                listing.SellerPlayerId = -1;
            }
        }
    }

    public long AllocateListingId()
    {
        // Removing a listing never frees its id for reuse.
        return _nextListingId++;
    }

    /// <summary>
    /// Host seed: raise <c>_nextListingId</c> so it is at least
    /// <paramref name="nextListingId"/>. Never lowers the counter.
    /// </summary>
    public void SeedNextListingId(long nextListingId)
    {
        // For example, a counter of 5 seeded with 3 stays at 5. Seeding with 9 makes the next id
        // 9.
        _nextListingId = Math.Max(_nextListingId, nextListingId);
    }

    public bool TryGetListing(long listingId, out MarketListing listing)
    {
        return _listings.TryGetValue(listingId, out listing!);
    }

    /// <summary>Stable snapshot order: ascending <see cref="MarketListing.ListingId"/>.</summary>
    public IReadOnlyList<MarketListing> GetListingsOrdered()
    {
        // Returns a new array on each call, so callers may keep it while the store changes.
        return _listings.Values.OrderBy(l => l.ListingId).ToArray();
    }

    public int Count => _listings.Count;

    public int CountActive()
    {
        return _listings.Values.Count(l => l.State == MarketListingState.Active);
    }

    /// <summary>Counts Active listings only.</summary>
    public int CountActiveForSeller(string sellerKey)
    {
        return _listings.Values.Count(l =>
            l.State == MarketListingState.Active &&
            string.Equals(l.SellerKey, sellerKey, StringComparison.Ordinal));
    }

    public bool AddListing(MarketListing listing)
    {
        // Returns false on a duplicate id and keeps the existing listing. The id is not checked
        // against the allocator.
        return _listings.TryAdd(listing.ListingId, listing);
    }

    public bool RemoveListing(long listingId)
    {
        return _listings.Remove(listingId);
    }
}
