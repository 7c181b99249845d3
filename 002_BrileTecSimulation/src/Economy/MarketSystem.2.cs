/*
 * Runs a player market inside the simulation. Creating a listing charges a fee and moves the item
 * out of the seller's bag into a MarketStore entry. Buying charges the price plus sales tax, pays
 * the seller directly or into a market escrow account, and grants the item; cancelling or expiring
 * gives it back. Every store change bumps a catalog version, so BuildCatalogSnapshot can reuse its
 * last view, and raises ListingChanged. The tuning values are static, so they are shared by all
 * instances, and Update sweeps expiries at most once per interval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Input;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Systems;
using BrileTec.Simulation.Trade;
using BrileTec.Simulation.World;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Simulation;

namespace BrileTec.Simulation.Economy;

/// <summary>Pure-simulation centralized player market: escrow listings, fees, anti-griefing.</summary>
public sealed class MarketSystem
{
    /// <summary>
    /// This bounds the price in TryCreateListing. With tax capped at 1000 bps, the largest total is
    /// 1,000,000,000 + 100,000,000, which still fits in an int.
    /// </summary>
    public const int MaxListingPriceGold = 1_000_000_000;
    /// <summary>
    /// Update sweeps at most once per this many ticks, and ApplyTuning also uses it as the floor
    /// for listing duration.
    /// </summary>
    private const int SweepIntervalTicks = 50;
    /// <summary>
    /// ApplyDeliveryGrant treats this kind as a gold payout from escrow; any other kind is handled
    /// as an item grant.
    /// </summary>
    private const byte ProceedsDeliveryKind = 1;

    // Centralized economy tuning defaults.
    private static int _listingFeeGold = 2;
    /// <summary>
    /// Basis points, so 300 means 3%.
    /// </summary>
    private static int _salesTaxBps = 300;
    private static int _listingDurationTicks = 3_600_000;
    private static int _maxActiveListingsPerSeller = 10;
    private static int _maxActiveListingsGlobal = 200;

    public static int ListingFeeGold => _listingFeeGold;

    public static int SalesTaxBps => _salesTaxBps;

    public static int ListingDurationTicks => _listingDurationTicks;

    public static int MaxActiveListingsPerSeller => _maxActiveListingsPerSeller;

    public static int MaxActiveListingsGlobal => _maxActiveListingsGlobal;

    public static void ApplyTuning(GameplayTuningDefinition t)
    {
        // Each value is clamped: the fee is at least 0, the tax stays within 0–1000 bps, the
        // duration is at least one sweep interval, and both caps are at least 1. Because the
        // fields are static, this affects every MarketSystem.
        _listingFeeGold = Math.Max(0, t.MarketListingFeeGold);
        _salesTaxBps = Math.Clamp(t.MarketSalesTaxBps, 0, 1000);
        _listingDurationTicks = Math.Max(SweepIntervalTicks, t.MarketListingDurationTicks);
        _maxActiveListingsPerSeller = Math.Max(1, t.MarketMaxActiveListingsPerSeller);
        _maxActiveListingsGlobal = Math.Max(1, t.MarketMaxActiveListingsGlobal);
    }

    /// <summary>Sales tax on a base listing price at the current tax rate; shared by buy validation and UI quote.</summary>
    public static int ComputeSalesTax(int basePrice)
    {
        // Negative prices count as 0. The product is taken as a long so it cannot overflow, and
        // the division truncates: a price of 1000 at 300 bps gives 30, while 33 gives 9900/10000 =
        // 0.
        return (int)((long)Math.Max(0, basePrice) * SalesTaxBps / 10_000L);
    }

    private readonly SimulationContext _context;
    private readonly IWalletService _wallet;
    private readonly InventorySystem _inventorySystem;
    private readonly MarketStore _store = new();
    private ITradeLockProvider? _tradeLocks;
    /// <summary>
    /// Starts at 0, so the first Update call performs a sweep.
    /// </summary>
    private int _nextSweepTick;
    private int _catalogVersion;
    /// <summary>
    /// BuildCatalogSnapshot reuses this view only while its CatalogVersion still equals
    /// _catalogVersion.
    /// </summary>
    private MarketStateView? _cachedCatalog;

    public event Action<MarketListingChange>? ListingChanged;

    public MarketSystem(SimulationContext context, IWalletService wallet, InventorySystem inventorySystem)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _wallet = wallet ?? throw new ArgumentNullException(nameof(wallet));
        _inventorySystem = inventorySystem ?? throw new ArgumentNullException(nameof(inventorySystem));
    }

    public MarketStore Store => _store;

    public void SetTradeLockProvider(ITradeLockProvider provider)
    {
        _tradeLocks = provider;
    }

    /// <summary>Creates an escrow listing: debits the fee, then removes the item from the seller's bag. Fee is the non-refundable market tax.</summary>
    public bool TryCreateListing(
        PlayerState seller,
        string sellerKey,
        int slotIndex,
        int totalPrice,
        int tick,
        out string? error)
    {
        // Every check runs before any gold or item moves, so a rejected request leaves the seller
        // unchanged.
        if (totalPrice < 1 || totalPrice > MaxListingPriceGold)
        {
            error = "Invalid listing price.";
            return false;
        }

        if (_store.CountActive() >= _maxActiveListingsGlobal)
        {
            error = "The market is full — try again later.";
            return false;
        }

        if (_store.CountActiveForSeller(sellerKey) >= _maxActiveListingsPerSeller)
        {
            error = $"You already have {_maxActiveListingsPerSeller} active listings.";
            return false;
        }

        InventoryComponent inventory = seller.InventoryState;
        if (inventory.Slots is null || slotIndex < 0 || slotIndex >= inventory.Slots.Length)
        {
            error = "That inventory slot is empty.";
            return false;
        }

        if (inventory.Slots[slotIndex].IsEmpty)
        {
            error = "That inventory slot is empty.";
            return false;
        }

        // A slot offered in an open trade cannot be listed; when no provider has been set, this
        // check is skipped.
        if (_tradeLocks is not null && _tradeLocks.IsSlotLocked(seller.PlayerId, slotIndex))
        {
            error = "That item is offered in a trade.";
            return false;
        }

        int feeCost = ListingFeeGold;
        // The balance is checked first to give a readable error, but TryDebit below can still
        // refuse.
        if (seller.Money < feeCost)
        {
            error = $"Listing costs a {feeCost} gold fee.";
            return false;
        }

        // The id is allocated before the debit so the fee transaction can reference it; if the
        // debit fails, that id goes unused.
        long listingId = _store.AllocateListingId();
        if (!_wallet.TryDebit(seller, feeCost, WalletTransactionReason.MarketListingFee, (int)listingId, tick))
        {
            error = $"Listing costs a {feeCost} gold fee.";
            return false;
        }

        // The item is read before the slot is cleared so the listing keeps its template, quantity
        // and durability. The bag is then written back and projected to the UI slots, the same
        // read-modify-write step every bag change here uses.
        ItemInstance item = inventory.Slots[slotIndex];
        inventory.Slots[slotIndex].Clear();
        seller.InventoryState = inventory;
        seller.ProjectInventoryToUiSlots();

        var listing = new MarketListing
        {
            ListingId = listingId,
            SellerKey = sellerKey,
            SellerDisplayName = string.IsNullOrWhiteSpace(seller.DisplayName)
                ? $"Player {seller.PlayerId}"
                : seller.DisplayName,
            SellerPlayerId = seller.PlayerId,
            ItemTemplateId = item.TemplateId,
            Quantity = item.Quantity,
            Durability = item.Durability,
            TotalPrice = totalPrice,
            ListedTick = tick,
            ExpiryTick = tick + ListingDurationTicks,
            State = MarketListingState.Active
        };

        _store.AddListing(listing);
        MarkCatalogDirty();
        // Only Sold events pass a player id, the buyer's; the others pass 0.
        ListingChanged?.Invoke(new MarketListingChange(MarketListingChangeKind.Created, listing, 0));
        error = null;
        return true;
    }

    /// <summary>Buys an active listing: payer debit, seller credit, item never passes through a buyer bag unless it fits.</summary>
    public bool TryBuy(PlayerState buyer, long listingId, int expectedTotalPrice, int tick, out string? error)
    {
        if (!_store.TryGetListing(listingId, out MarketListing? listing) || listing.State != MarketListingState.Active)
        {
            error = "That listing is no longer available.";
            return false;
        }

        // When no settler key resolves, the key is empty and is not compared, so the self-buy
        // check falls back to player id alone.
        string buyerKey = _context.Settlements.TryResolveSettlerKey(buyer.PlayerId, out string resolvedBuyerKey) ? resolvedBuyerKey : string.Empty;
        if (buyer.PlayerId == listing.SellerPlayerId
            || (buyerKey.Length > 0 && string.Equals(buyerKey, listing.SellerKey, StringComparison.Ordinal)))
        {
            error = "You cannot buy your own listing.";
            return false;
        }

        // The buyer must confirm the current price including sales tax; a tax change between
        // quote and click rejects the purchase instead of silently re-pricing it.
        int salesTax = ComputeSalesTax(listing.TotalPrice);
        // Example: a price of 1000 at 300 bps adds 30 tax, so expectedTotalPrice must be exactly
        // 1030.
        long totalDebit = (long)listing.TotalPrice + salesTax;
        if (totalDebit != expectedTotalPrice)
        {
            error = "The price changed — review the listing and try again.";
            return false;
        }

        // This one check covers both the price leg and the tax leg charged below.
        if (buyer.Money < totalDebit)
        {
            error = "Not enough gold.";
            return false;
        }

        InventoryComponent buyerInventory = buyer.InventoryState;
        // Fit is checked before any gold moves; the item itself is granted only after payment.
        if (!_inventorySystem.CanFitBagItem(
                in buyerInventory,
                listing.ItemTemplateId,
                listing.Quantity,
                listing.Durability))
        {
            error = "No bag space for that item.";
            return false;
        }

        PlayerState? seller = ResolveLiveSeller(listing);
        // The seller is paid directly only when live, spawned and able to take the credit without
        // passing int.MaxValue; otherwise the price goes to MarketEscrow.
        bool sellerLiveForCredit =
            seller is not null
            && (long)seller.Money + listing.TotalPrice <= int.MaxValue;

        bool paid = sellerLiveForCredit
            ? _wallet.TryTransfer(
                buyer,
                seller!,
                listing.TotalPrice,
                WalletTransactionReason.MarketSalePayment,
                listingId,
                tick)
            : _wallet.TryDebitToAccount(
                buyer,
                EconomyAccountRef.MarketEscrow,
                listing.TotalPrice,
                WalletTransactionReason.MarketSalePayment,
                listingId,
                tick);

        if (!paid)
        {
            error = "Payment failed.";
            return false;
        }

        if (!sellerLiveForCredit)
        {
            // Recording the escrowed amount on the listing lets ListingChanged subscribers see
            // what is owed to the seller.
            listing.ProceedsAmount = listing.TotalPrice;
        }

        if (salesTax > 0)
        {
            // The tax first goes to the seller's home settlement treasury; if no treasury takes
            // it, it becomes a plain debit. If both fail, the sale still completes and only a
            // warning is logged.
            bool taxBooked = false;
            if (_context.Settlements.TryGetHomeSettlement(listing.SellerKey, out BrileTec.Simulation.Settlement.SettlementCharter homeCharter))
            {
                taxBooked = _wallet.TryDebitToAccount(
                    buyer,
                    EconomyAccountRef.SettlementTreasury(homeCharter.SettlementId),
                    salesTax,
                    WalletTransactionReason.MarketSalesTax,
                    listingId,
                    tick);
            }

            // No hometown treasury took the tax: fall back to a plain debit from the buyer.
            if (!taxBooked && !_wallet.TryDebit(
                    buyer,
                    salesTax,
                    WalletTransactionReason.MarketSalesTax,
                    (int)listingId,
                    tick))
            {
                SimLogger.Warn($"Market listing {listingId}: tax leg failed after validation (tax={salesTax}).");
            }
        }

        // Fit was already confirmed, so a short grant is only logged, not rolled back.
        int added = _inventorySystem.AddBagItemInstance(
            ref buyerInventory,
            buyer.PlayerId,
            listing.ItemTemplateId,
            listing.Quantity,
            listing.Durability,
            false,
            tick);

        if (added != listing.Quantity)
        {
            SimLogger.Warn($"Market listing {listingId}: item grant invariant breach (added {added}/{listing.Quantity}).");
        }

        buyer.InventoryState = buyerInventory;
        buyer.ProjectInventoryToUiSlots();

        // The state is set before removal so the event carries the final state; afterwards the
        // listing is no longer in the store.
        listing.State = MarketListingState.Sold;
        _store.RemoveListing(listingId);
        MarkCatalogDirty();
        ListingChanged?.Invoke(new MarketListingChange(
            MarketListingChangeKind.Sold,
            listing,
            buyer.PlayerId));
        error = null;
        return true;
    }

    /// <summary>Cancels an owned active listing and returns the item to the seller bag.</summary>
    public bool TryCancel(PlayerState seller, string sellerKey, long listingId, int tick, out string? error)
    {
        if (!_store.TryGetListing(listingId, out MarketListing? listing) || listing.State != MarketListingState.Active)
        {
            error = "That listing is no longer available.";
            return false;
        }

        // Ownership is decided by seller key with an ordinal comparison, not by player id.
        if (!string.Equals(listing.SellerKey, sellerKey, StringComparison.Ordinal))
        {
            error = "That is not your listing.";
            return false;
        }

        InventoryComponent inventory = seller.InventoryState;
        int added = _inventorySystem.AddBagItemInstance(
            ref inventory,
            seller.PlayerId,
            listing.ItemTemplateId,
            listing.Quantity,
            listing.Durability,
            false,
            tick);

        // If the bag cannot take the full quantity, the cancel is refused and the listing stays
        // active. The modified local inventory is not written back.
        if (added != listing.Quantity)
        {
            error = "No bag space to take the item back.";
            return false;
        }

        seller.InventoryState = inventory;
        seller.ProjectInventoryToUiSlots();

        listing.State = MarketListingState.Cancelled;
        _store.RemoveListing(listingId);
        MarkCatalogDirty();
        ListingChanged?.Invoke(new MarketListingChange(MarketListingChangeKind.Cancelled, listing, 0));
        error = null;
        return true;
    }

    /// <summary>Periodic expiry sweep: returns unsold items, or renews when the seller bag is full.</summary>
    public void Update(SimulationContext context)
    {
        int tick = context.CurrentTick;
        if (tick < _nextSweepTick)
        {
            return;
        }

        // The next sweep is scheduled before the empty check, so an empty store still waits a full
        // interval.
        _nextSweepTick = tick + SweepIntervalTicks;
        if (_store.Count == 0)
        {
            return;
        }

        // This loops over a sorted copy, so removals inside the loop are allowed and listings are
        // handled in id order.
        foreach (MarketListing listing in _store.GetListingsOrdered())
        {
            if (listing.State != MarketListingState.Active || tick < listing.ExpiryTick)
            {
                continue;
            }

            PlayerState? seller = ResolveLiveSeller(listing);
            // For a seller who is not live and spawned, the listing is dropped with an Expired
            // event; this method grants no item back.
            if (seller is null)
            {
                listing.State = MarketListingState.Expired;
                _store.RemoveListing(listing.ListingId);
                MarkCatalogDirty();
                ListingChanged?.Invoke(new MarketListingChange(MarketListingChangeKind.Expired, listing, 0));
                continue;
            }

            InventoryComponent inventory = seller.InventoryState;
            int added = _inventorySystem.AddBagItemInstance(
                ref inventory,
                seller.PlayerId,
                listing.ItemTemplateId,
                listing.Quantity,
                listing.Durability,
                false,
                tick);

            // A returned item raises a Cancelled event even though the state is set to Expired.
            if (added == listing.Quantity)
            {
                seller.InventoryState = inventory;
                seller.ProjectInventoryToUiSlots();
                listing.State = MarketListingState.Expired;
                _store.RemoveListing(listing.ListingId);
                MarkCatalogDirty();
                ListingChanged?.Invoke(new MarketListingChange(MarketListingChangeKind.Cancelled, listing, 0));
                continue;
            }

            // Players must be able to take their goods back, so a full bag extends the
            // listing instead of dropping it.
            listing.ExpiryTick = tick + ListingDurationTicks;
            MarkCatalogDirty();
            ListingChanged?.Invoke(new MarketListingChange(MarketListingChangeKind.ExpiryExtended, listing, 0));
        }
    }

    /// <summary>Rebuilds the market table from authoritative snapshot records.</summary>
    public void Restore(
        long nextListingId,
        IReadOnlyList<RestoredMarketListingRecord> listings,
        int tick)
    {
        // The id counter is seeded first, so it never drops below the saved value even when
        // records are skipped.
        _store.SeedNextListingId(nextListingId);
        int restoredCount = 0;
        foreach (RestoredMarketListingRecord record in listings)
        {
            // Records with a non-positive id, a blank seller key or a non-positive template are
            // skipped. For duplicate ids, AddListing keeps the first record.
            if (record.ListingId <= 0 || string.IsNullOrWhiteSpace(record.SellerKey) || record.ItemTemplateId <= 0)
            {
                continue;
            }

            // Restored listings start with SellerPlayerId -1 and Active state; ResolveLiveSeller
            // fills in the player id once the seller is found live.
            var listing = new MarketListing
            {
                ListingId = record.ListingId,
                SellerKey = record.SellerKey,
                SellerDisplayName = record.SellerDisplayName,
                SellerPlayerId = -1,
                ItemTemplateId = record.ItemTemplateId,
                Quantity = record.Quantity,
                Durability = record.Durability,
                TotalPrice = record.TotalPrice,
                ListedTick = record.ListedTick,
                ExpiryTick = record.ExpiryTick,
                State = MarketListingState.Active
            };
            if (_store.AddListing(listing))
            {
                restoredCount++;
            }
        }

        // The catalog version changes only when at least one listing was actually restored.
        if (restoredCount > 0)
        {
            MarkCatalogDirty();
        }
    }

    /// <summary>Applies a grant a character missed while no avatar existed.</summary>
    public void ApplyDeliveryGrant(
        PlayerState player,
        byte kind,
        long listingId,
        int amount,
        int itemTemplateId,
        int quantity,
        int durability,
        int tick)
    {
        // A failed payout is logged and not retried here, and an amount of 0 or less moves no
        // gold.
        if (kind == ProceedsDeliveryKind)
        {
            if (amount > 0
                && !_wallet.TryCreditFromAccount(
                    EconomyAccountRef.MarketEscrow,
                    player,
                    amount,
                    WalletTransactionReason.MarketProceedsPayout,
                    listingId,
                    tick))
            {
                SimLogger.Warn(
                    $"Market delivery for listing {listingId}: proceeds payout of {amount}g failed (saturated purse?).");
            }
        }
        else if (itemTemplateId > 0 && quantity > 0)
        {
            InventoryComponent inventory = player.InventoryState;
            int added = _inventorySystem.AddBagItemInstance(
                ref inventory,
                player.PlayerId,
                itemTemplateId,
                quantity,
                durability,
                false,
                tick);
            // Whatever the bag cannot hold is offered to AddLootItemInstance, and anything still
            // left over is dropped in the world.
            if (added != quantity)
            {
                added += _inventorySystem.AddLootItemInstance(
                    ref inventory,
                    player.PlayerId,
                    itemTemplateId,
                    quantity - added,
                    durability,
                    true,
                    tick);
            }

            player.InventoryState = inventory;
            player.ProjectInventoryToUiSlots();

            int shortfall = quantity - added;
            if (shortfall > 0)
            {
                var shortfallInstance = new ItemInstance
                {
                    TemplateId = itemTemplateId,
                    Quantity = shortfall,
                    Durability = durability,
                    OwnerEntityId = player.PlayerId
                };
                // The drop is protected for 10 seconds and despawns after 120 seconds; every
                // duration is converted to ticks through SimulationTiming.
                int protectedTicks = SimulationTiming.SecondsToTicks(10f);
                int despawnTicks = SimulationTiming.SecondsToTicks(120f);
                WorldDropLifecycle lifecycle = WorldDropLifecycle.PlayerDrop(
                    player.PlayerId,
                    tick + protectedTicks,
                    tick + despawnTicks,
                    tick + SimulationTiming.SecondsToTicks(0.25f));
                // The player's Y becomes the world Z coordinate at height 0, and the result of
                // creating the drop is discarded.
                _ = _context.TryCreateWorldItemDrop(
                    in shortfallInstance,
                    new System.Numerics.Vector3(player.X, 0f, player.Y),
                    tick,
                    1.5f,
                    lifecycle,
                    out _);
            }
        }
    }

    public MarketStateView BuildCatalogSnapshot()
    {
        // Returns the same object until a store change bumps the version.
        if (_cachedCatalog is not null && _cachedCatalog.CatalogVersion == _catalogVersion)
        {
            return _cachedCatalog;
        }

        // Capacity is the smaller of the store size and the global cap, matching the break below.
        var entries = new List<MarketListingEntry>(Math.Min(_store.Count, _maxActiveListingsGlobal));
        foreach (MarketListing listing in _store.GetListingsOrdered())
        {
            if (listing.State != MarketListingState.Active)
            {
                continue;
            }

            entries.Add(new MarketListingEntry(
                listing.ListingId,
                listing.SellerDisplayName,
                listing.ItemTemplateId,
                listing.Quantity,
                listing.Durability,
                listing.TotalPrice));

            // Never ship more catalog entries than the active-listing cap allows.
            if (entries.Count >= _maxActiveListingsGlobal)
            {
                break;
            }
        }

        // Carries the current tax rate and listing fee with the version, so a quote built from
        // this view uses the values that were live when it was made.
        var snapshot = new MarketStateView(0, SalesTaxBps, ListingFeeGold, _catalogVersion, entries);
        _cachedCatalog = snapshot;
        return snapshot;
    }

    private void MarkCatalogDirty()
    {
        _catalogVersion++;
    }

    private PlayerState? ResolveLiveSeller(MarketListing listing)
    {
        // Returns null unless the seller key maps to an existing, spawned player. On success it
        // refreshes SellerPlayerId, which later self-buy checks read.
        if (!_context.Settlements.TryResolveLivePlayer(listing.SellerKey, out int playerId))
        {
            return null;
        }

        PlayerState? seller = _context.GetPlayerIfExists(playerId);
        if (seller is null || !seller.IsSpawned)
        {
            return null;
        }

        listing.SellerPlayerId = seller.PlayerId;
        return seller;
    }
}
