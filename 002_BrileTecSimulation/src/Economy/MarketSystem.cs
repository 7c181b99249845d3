using System;
using System.Collections.Generic;
using System.Numerics;
using BrileTec.Shared.Networking;
using BrileTec.Shared.Simulation;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Input;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Settlement;
using BrileTec.Simulation.Systems;
using BrileTec.Simulation.Trade;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Economy
{
    /// <summary>
    /// Tick-owned fixed-price market authority. The only
    /// market object permitted to mutate listings / seller–buyer inventory /
    /// purse escrow. Gold moves through <see cref="IWalletService"/>
    /// (one ledger row per leg); item legs go through
    /// <see cref="InventorySystem"/> directly. Sold items are granted
    /// to the buyer at purchase time.
    /// Public API is entity-id free — callers re-resolve players by id through
    /// <see cref="SimulationContext"/>.
    /// </summary>
    public sealed class MarketSystem
    {
        /// <summary>
        /// Expiry / settlement cadence in ticks.
        /// </summary>
        private const int SweepIntervalTicks = 50;

        /// <summary>
        /// Sanity ceiling for a listed price (1 billion gold) — defends the
        /// escrow credit + purchase debit arithmetic against absurd stored
        /// values (corrupt save / host bug), which would otherwise overflow
        /// the int range.
        /// </summary>
        public const int MaxListingPriceGold = 1_000_000_000;

        /// <summary>
        /// Listing fee in gold, debited to the void on create and not refunded.
        /// Deliberately mild: it only guards against spam-listing.
        /// <see cref="ApplyTuning"/> overrides it from <c>gameplay_tuning.json</c>.
        /// </summary>
        public static int ListingFeeGold
        {
            get { return _listingFeeGold; }
        }

        /// <summary>
        /// Sales tax in basis points (1/100 of a percent) of the base price,
        /// debited to the buyer on top of the price and excluded from what the
        /// seller receives. Overridable from <c>gameplay_tuning.json</c>.
        /// </summary>
        public static int SalesTaxBps
        {
            get { return _salesTaxBps; }
        }

        /// <summary>
        /// Listing lifetime in ticks. Overridable from
        /// <c>gameplay_tuning.json</c>.
        /// </summary>
        public static int ListingDurationTicks
        {
            get { return _listingDurationTicks; }
        }

        /// <summary>Per-seller active listing cap. Overridable from tuning.</summary>
        public static int MaxActiveListingsPerSeller
        {
            get { return _maxActiveListingsPerSeller; }
        }

        /// <summary>World-wide active listing cap. Overridable from tuning.</summary>
        public static int MaxActiveListingsGlobal
        {
            get { return _maxActiveListingsGlobal; }
        }

        /// <summary>
        /// Applies <c>gameplay_tuning.json</c> market values at simulation
        /// bootstrap. Call BEFORE any market action / listing restore runs.
        /// </summary>
        public static void ApplyTuning(Shared.GameData.GameplayTuningDefinition t)
        {
            // A negative tuned fee is treated as 0.
            _listingFeeGold = Math.Max(0, t.MarketListingFeeGold);
            // Clamped to 0–1000 bps, so tax is at most 10%. A max-price listing then carries at
            // most 100,000,000 tax, and price plus tax (1,100,000,000) stays within int.
            _salesTaxBps = Math.Clamp(t.MarketSalesTaxBps, 0, 1000);
            // A listing must last at least one sweep interval, so a tuned value of 10 ticks
            // becomes 50.
            _listingDurationTicks = Math.Max(SweepIntervalTicks, t.MarketListingDurationTicks);
            // Caps never drop below 1, so a zero or negative tuned cap still allows one listing.
            _maxActiveListingsPerSeller = Math.Max(1, t.MarketMaxActiveListingsPerSeller);
            _maxActiveListingsGlobal = Math.Max(1, t.MarketMaxActiveListingsGlobal);
        }

        private static int _listingFeeGold = 2;
        private static int _salesTaxBps = 300;
        private static int _listingDurationTicks = 3600000;
        private static int _maxActiveListingsPerSeller = 10;
        private static int _maxActiveListingsGlobal = 200;

        /// <summary>
        /// Sales tax for a base price: floor(base × bps / 10000), 64-bit
        /// intermediate so absurd bases cannot overflow. Exposed so the host
        /// and client can show the total before the buyer commits.
        /// </summary>
        public static int ComputeSalesTax(int basePrice)
        {
            // Example at the default 300 bps: base 1,000 gives 30, so the buyer pays 1,030. Base
            // 33 gives 0.99, floored to 0. Negative bases yield 0. With bps capped at 1000 the
            // result is at most a tenth of the base, so the int cast cannot overflow.
            return (int)((long)Math.Max(0, basePrice) * _salesTaxBps / 10000L);
        }

        /// <summary>
        /// Fires after a listing is created, changes ownership, leaves the
        /// market, or has its expiry extended.
        /// </summary>
        public event Action<MarketListingChange> ListingChanged;

        private readonly SimulationContext _context;
        private readonly IWalletService _wallet;
        private readonly InventorySystem _inventorySystem;
        private readonly ITradeLockProvider _tradeLocks;
        private readonly MarketStore _store = new MarketStore();
        private int _nextSweepTick;
        private int _catalogVersion;
        private MarketStateView _cachedCatalog;

        /// <summary>
        /// tradeLockProvider may be null; listings then skip the open-trade slot check.
        /// </summary>
        public MarketSystem(SimulationContext context, IWalletService wallet, InventorySystem inventorySystem,
            ITradeLockProvider tradeLockProvider = null)
        {
            _context = context ?? throw new ArgumentNullException("context");
            _wallet = wallet ?? throw new ArgumentNullException("wallet");
            _inventorySystem = inventorySystem ?? throw new ArgumentNullException("inventorySystem");
            _tradeLocks = tradeLockProvider;
        }

        /// <summary>Read access for tests and diagnostics.</summary>
        public MarketStore Store
        {
            get { return _store; }
        }

        // ---------------------------------------------------------------- actions

        /// <summary>
        /// Lists one whole inventory slot for a flat gold price. Moves the
        /// stack into escrow and voids the fee.
        /// </summary>
        public bool TryCreateListing(PlayerState seller, string sellerKey, int slotIndex, int totalPrice,
            int tick, out string error)
        {
            if (totalPrice < 1 || totalPrice > MaxListingPriceGold)
            {
                error = "Invalid listing price.";
                return false;
            }
            // The global cap is checked before the per-seller cap, so when the market is full
            // every seller gets that error, even one already at their own cap.
            if (_store.CountActive() >= _maxActiveListingsGlobal)
            {
                error = "The market is full — try again later.";
                return false;
            }
            if (_store.CountActiveForSeller(sellerKey) >= _maxActiveListingsPerSeller)
            {
                error = "You already have " + _maxActiveListingsPerSeller + " active listings.";
                return false;
            }

            InventoryComponent inventory = seller.InventoryState;
            // A null slot array, an out-of-range index and an empty slot all fail with the same
            // error.
            if (inventory.Slots == null || slotIndex < 0 || slotIndex >= inventory.Slots.Length
                || inventory.Slots[slotIndex].IsEmpty)
            {
                error = "That inventory slot is empty.";
                return false;
            }
            // Trades own their snapshotted slots — listing one out from under an open
            // trade would let the seller hand the buyer an already-spent stack.
            // Block until the trade is accepted or cancelled.
            if (_tradeLocks != null && _tradeLocks.IsSlotLocked(seller.PlayerId, slotIndex))
            {
                error = "That item is offered in a trade.";
                return false;
            }
            // A cheap pre-check made before an id is allocated. The debit below can still fail and
            // is checked on its own.
            if (seller.Money < _listingFeeGold)
            {
                error = "Listing costs a " + _listingFeeGold + " gold fee.";
                return false;
            }

            // The id is taken before the fee so the fee's ledger row can reference this listing.
            long listingId = _store.AllocateListingId();
            // Fee first: nothing has moved yet, so a debit failure
            // leaves both the purse and the inventory untouched.
            if (!_wallet.TryDebit(seller, _listingFeeGold, WalletTransactionReason.MarketListingFee,
                (int)listingId, tick))
            {
                error = "Listing costs a " + _listingFeeGold + " gold fee.";
                return false;
            }

            // The stack is read before Clear empties the slot, and the listing is built from this
            // copy.
            ItemInstance stack = inventory.Slots[slotIndex];
            inventory.Slots[slotIndex].Clear();
            seller.InventoryState = inventory;
            seller.ProjectInventoryToUiSlots();

            MarketListing listing = new MarketListing
            {
                ListingId = listingId,
                SellerKey = sellerKey,
                SellerDisplayName = string.IsNullOrWhiteSpace(seller.DisplayName)
                    ? "Player " + seller.PlayerId : seller.DisplayName,
                SellerPlayerId = seller.PlayerId,
                ItemTemplateId = stack.TemplateId,
                Quantity = stack.Quantity,
                Durability = stack.Durability,
                TotalPrice = totalPrice,
                ListedTick = tick,
                ExpiryTick = tick + _listingDurationTicks,
                State = MarketListingState.Active
            };
            _store.AddListing(listing);
            MarkCatalogDirty();
            if (ListingChanged != null)
            {
                ListingChanged(new MarketListingChange(
                    MarketListingChangeKind.Created,
                    listing,
                    0));
            }

            error = null;
            return true;
        }

        /// <summary>
        /// Buys a listing at the quoted total (exact match — no overpay
        /// complexity). Bag capacity and purse are vetted before either leg
        /// settles, within the single-threaded tick. All legs run through
        /// InventorySystem / the wallet directly.
        /// </summary>
        public bool TryBuy(PlayerState buyer, long listingId, int expectedTotalPrice, int tick, out string error)
        {
            MarketListing listing;
            if (!_store.TryGetListing(listingId, out listing) || listing.State != MarketListingState.Active)
            {
                error = "That listing is no longer available.";
                return false;
            }
            string buyerKey;
            string buyerKeyString;
            // A buyer without a resolvable settler key gets an empty key, so only the player-id
            // comparison can flag a self-purchase.
            buyerKey = _context.Settlements.TryResolveSettlerKey(buyer.PlayerId, out buyerKeyString)
                ? buyerKeyString : string.Empty;
            if (buyer.PlayerId == listing.SellerPlayerId
                || (buyerKey.Length > 0 && string.Equals(buyerKey, listing.SellerKey, StringComparison.Ordinal)))
            {
                error = "You cannot buy your own listing.";
                return false;
            }

            // Buyer pays base + tax; the seller receives only the base.
            // 64-bit sum so an absurd base cannot overflow.
            int tax = ComputeSalesTax(listing.TotalPrice);
            long buyerCost = (long)listing.TotalPrice + tax;
            // The quote must match exactly and uses the current tax rate. A client total built
            // before a tax-rate change is rejected rather than charged.
            if (buyerCost != expectedTotalPrice)
            {
                error = "The price changed — review the listing and try again.";
                return false;
            }
            // The whole cost (price plus tax) is checked up front because the tax leg runs only
            // after the payment has already succeeded.
            if (buyer.Money < buyerCost)
            {
                error = "Not enough gold.";
                return false;
            }
            InventoryComponent inventory = buyer.InventoryState;
            // Capacity is vetted on this local copy before any gold moves. The same copy later
            // receives the item.
            if (!_inventorySystem.CanFitBagItem(in inventory, listing.ItemTemplateId,
                listing.Quantity, listing.Durability))
            {
                error = "No bag space for that item.";
                return false;
            }

            PlayerState liveSeller = ResolveLiveSeller(listing);
            // The seller is paid directly only when live and when the credit cannot push their
            // purse past int.MaxValue. Example: a purse of 2,147,000,000 plus a price of 1,000,000
            // gives 2,148,000,000, above 2,147,483,647, so the gold goes to market escrow instead.
            bool deliverCrossPlayer = liveSeller != null
                && liveSeller.Money + (long)listing.TotalPrice <= int.MaxValue;
            bool paid = deliverCrossPlayer
                ? _wallet.TryTransfer(buyer, liveSeller, listing.TotalPrice,
                    WalletTransactionReason.MarketSalePayment, listingId, tick)
                : _wallet.TryDebitToAccount(buyer, EconomyAccountRef.MarketEscrow, listing.TotalPrice,
                    WalletTransactionReason.MarketSalePayment, listingId, tick);
            if (!paid)
            {
                error = "Payment failed.";
                return false;
            }
            if (!deliverCrossPlayer)
            {
                // Escrowed gold is recorded on the listing, so the Sold event carries the amount
                // owed to the seller.
                listing.ProceedsAmount = listing.TotalPrice;
            }

            // Cross-settlement: the sales tax goes to the SELLER'S
            // home settlement treasury when one resolves; otherwise it is
            // debited to the void.
            if (tax > 0)
            {
                // The tax leg does not undo the payment. If both the treasury debit and the void
                // debit fail, the sale still completes and only a warning is logged.
                bool taxed = false;
                SettlementCharter sellerHome;
                if (_context.Settlements.TryGetHomeSettlement(listing.SellerKey, out sellerHome))
                {
                    taxed = _wallet.TryDebitToAccount(buyer,
                        EconomyAccountRef.SettlementTreasury(sellerHome.SettlementId), tax,
                        WalletTransactionReason.MarketSalesTax, listingId, tick);
                }
                // Void fallback.
                if (!taxed && !_wallet.TryDebit(buyer, tax,
                    WalletTransactionReason.MarketSalesTax, (int)listingId, tick))
                {
                    // Unreachable: the pre-check confirmed totalCost <= purse.
                    SimLogger.Warn("Market listing " + listingId + ": tax leg failed after validation (tax=" + tax + ").");
                }
            }

            // Deliver onto the vetted capacity; the logged invariant here
            // should never fire.
            int added = _inventorySystem.AddBagItemInstance(ref inventory, buyer.PlayerId,
                listing.ItemTemplateId, listing.Quantity, listing.Durability, false, tick);
            // A short grant is only logged. The gold has already moved and the listing is still
            // removed.
            if (added != listing.Quantity)
            {
                SimLogger.Warn("Market listing " + listingId + ": item grant invariant breach (added "
                    + added + "/" + listing.Quantity + ").");
            }
            buyer.InventoryState = inventory;
            buyer.ProjectInventoryToUiSlots();

            // State is set before removal so event handlers see Sold rather than Active.
            listing.State = MarketListingState.Sold;
            _store.RemoveListing(listingId);
            MarkCatalogDirty();
            if (ListingChanged != null)
            {
                ListingChanged(new MarketListingChange(
                    MarketListingChangeKind.Sold,
                    listing,
                    buyer.PlayerId));
            }
            error = null;
            return true;
        }

        /// <summary>
        /// Owner-only cancel: returns the stack to the seller's bags. If the
        /// bags cannot accept it right now the listing stays active so nothing
        /// is ever destroyed. The fee is not refunded.
        /// </summary>
        public bool TryCancel(PlayerState seller, string sellerKey, long listingId, int tick, out string error)
        {
            MarketListing listing;
            if (!_store.TryGetListing(listingId, out listing) || listing.State != MarketListingState.Active)
            {
                error = "That listing is no longer available.";
                return false;
            }
            // Ownership is checked by settler key, not by player id, so a listing stays
            // cancellable after its seller's player id changes.
            if (!string.Equals(listing.SellerKey, sellerKey, StringComparison.Ordinal))
            {
                error = "That is not your listing.";
                return false;
            }

            InventoryComponent inventory = seller.InventoryState;
            int added = _inventorySystem.AddBagItemInstance(ref inventory, seller.PlayerId, listing.ItemTemplateId,
                listing.Quantity, listing.Durability, false, tick);
            // On a short add the local inventory is not written back, and the listing stays
            // active.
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
            if (ListingChanged != null)
            {
                ListingChanged(new MarketListingChange(
                    MarketListingChangeKind.Cancelled,
                    listing,
                    0));
            }
            error = null;
            return true;
        }

        // ---------------------------------------------------------------- tick

        /// <summary>
        /// Expiry sweep every <see cref="SweepIntervalTicks"/> ticks. A live
        /// expired seller gets the item back; if their bags are full the listing
        /// is extended by one more window instead. Listings of sellers who are
        /// not live leave the market as expired.
        /// </summary>
        public void Update(SimulationContext context)
        {
            int tick = context.CurrentTick;
            if (tick < _nextSweepTick)
            {
                return;
            }
            // The next sweep is scheduled before the empty check, so an empty market still waits a
            // full interval.
            _nextSweepTick = tick + SweepIntervalTicks;
            if (_store.Count == 0)
            {
                return;
            }

            IReadOnlyList<MarketListing> all = _store.GetListingsOrdered();
            for (int i = 0; i < all.Count; i++)
            {
                MarketListing listing = all[i];
                // A listing expires once the tick reaches ExpiryTick. Entries that are not active
                // are skipped.
                if (listing.State != MarketListingState.Active || tick < listing.ExpiryTick)
                {
                    continue;
                }
                PlayerState seller = ResolveLiveSeller(listing);
                // With no live, spawned seller, the listing leaves the market as Expired, and no
                // item is put into any inventory here.
                if (seller == null)
                {
                    listing.State = MarketListingState.Expired;
                    _store.RemoveListing(listing.ListingId);
                    MarkCatalogDirty();
                    if (ListingChanged != null)
                    {
                        ListingChanged(new MarketListingChange(
                            MarketListingChangeKind.Expired,
                            listing,
                            0));
                    }
                    continue;
                }
                InventoryComponent inventory = seller.InventoryState;
                int added = _inventorySystem.AddBagItemInstance(ref inventory, seller.PlayerId,
                    listing.ItemTemplateId, listing.Quantity, listing.Durability, false, tick);
                // Only a full return counts. A short add leaves the local inventory unwritten.
                if (added == listing.Quantity)
                {
                    seller.InventoryState = inventory;
                    seller.ProjectInventoryToUiSlots();
                    listing.State = MarketListingState.Expired;
                    _store.RemoveListing(listing.ListingId);
                    MarkCatalogDirty();
                    if (ListingChanged != null)
                    {
                        ListingChanged(new MarketListingChange(
                            MarketListingChangeKind.Cancelled,
                            listing,
                            0));
                    }
                }
                else
                {
                    // The extension is counted from the current tick, not from the old expiry.
                    listing.ExpiryTick = tick + _listingDurationTicks;
                    MarkCatalogDirty();
                    if (ListingChanged != null)
                    {
                        ListingChanged(new MarketListingChange(
                            MarketListingChangeKind.ExpiryExtended,
                            listing,
                            0));
                    }
                }
            }
        }

        // ---------------------------------------------------------------- persistence

        /// <summary>
        /// Boot adoption (once, before the first tick and before any players
        /// are created): seeds the id counter and puts every valid restored
        /// listing back in escrow under its seller's key. Listings that expired
        /// meanwhile are left to the normal expiry sweep.
        /// </summary>
        public void Restore(long nextListingId, IReadOnlyList<RestoredMarketListingRecord> listings, int tick)
        {
            // Seeding comes first so listings created afterwards draw ids from the restored
            // counter.
            _store.SeedNextListingId(nextListingId);
            int adopted = 0;
            for (int i = 0; i < listings.Count; i++)
            {
                RestoredMarketListingRecord record = listings[i];
                // Records with a non-positive id or template, or a blank seller key, are dropped.
                if (record.ListingId <= 0 || string.IsNullOrWhiteSpace(record.SellerKey)
                    || record.ItemTemplateId <= 0)
                {
                    continue;
                }
                // SellerPlayerId starts at -1 until ResolveLiveSeller finds the seller live. Only
                // records the store accepts are counted.
                bool added = _store.AddListing(new MarketListing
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
                });
                if (added)
                {
                    adopted++;
                }
            }
            // The catalog version moves only when something was adopted.
            if (adopted > 0)
            {
                MarkCatalogDirty();
            }
        }

        /// <summary>
        /// Applies one drained market delivery to <paramref name="player"/>'s
        /// live state and re-projects inventory. Kind 1 credits proceeds from
        /// market escrow; other kinds grant items.
        /// </summary>
        public void ApplyDeliveryGrant(PlayerState player, byte kind, long listingId, int amount,
            int itemTemplateId, int quantity, int durability, int tick)
        {
            // Kind 1 ignores the item fields. A non-positive amount does nothing, and a failed
            // credit is logged but not retried.
            if (kind == 1)
            {
                if (amount > 0 && !_wallet.TryCreditFromAccount(EconomyAccountRef.MarketEscrow, player, amount,
                    WalletTransactionReason.MarketProceedsPayout, listingId, tick))
                {
                    SimLogger.Warn("Market delivery for listing " + listingId + ": proceeds payout of " + amount
                        + "g failed (saturated purse?).");
                }
                return;
            }
            // Item grants with no template or no quantity do nothing.
            if (itemTemplateId <= 0 || quantity <= 0)
            {
                return;
            }
            InventoryComponent inventory = player.InventoryState;
            int added = _inventorySystem.AddBagItemInstance(ref inventory, player.PlayerId, itemTemplateId,
                quantity, durability, false, tick);
            // Bags are filled first, then loot storage takes what the bags refuse.
            if (added != quantity)
            {
                added += _inventorySystem.AddLootItemInstance(ref inventory, player.PlayerId, itemTemplateId,
                    quantity - added, durability, true, tick);
            }
            player.InventoryState = inventory;
            player.ProjectInventoryToUiSlots();
            // What full bag + loot cannot hold becomes a ground drop at
            // the player's feet (10 s pickup-own, 2-min despawn) rather than
            // being destroyed.
            int remainder = quantity - added;
            if (remainder > 0)
            {
                ItemInstance stack = new ItemInstance
                {
                    TemplateId = itemTemplateId,
                    Quantity = remainder,
                    Durability = durability,
                    OwnerEntityId = player.PlayerId
                };
                // The owner-only pickup (10 s) and the despawn (120 s) are both counted from this
                // tick.
                int pickupTicks = SimulationTiming.SecondsToTicks(10.0f);
                int despawnTicks = SimulationTiming.SecondsToTicks(120.0f);
                WorldDropLifecycle lifecycle = WorldDropLifecycle.PlayerDrop(player.PlayerId, tick + pickupTicks,
                    tick + despawnTicks, tick + SimulationTiming.SecondsToTicks(0.25f));
                WorldPickupState dropped;
                // The player's 2D X and Y map onto the world X and Z axes, at height 0.
                _context.TryCreateWorldItemDrop(in stack, new Vector3(player.X, 0f, player.Y), tick, 1.5f,
                    lifecycle, out dropped);
            }
        }

        // ---------------------------------------------------------------- views

        /// <summary>
        /// Capped catalog snapshot of active listings in store order, cached
        /// per catalog version. The cap keeps the wire message bounded
        /// regardless of market size.
        /// </summary>
        public MarketStateView BuildCatalogSnapshot()
        {
            MarketStateView cached = _cachedCatalog;
            // The snapshot is reused until a listing mutation bumps the version. The tax rate and
            // fee are captured when it is built.
            if (cached != null && cached.CatalogVersion == _catalogVersion)
            {
                return cached;
            }
            int cap = _maxActiveListingsGlobal;
            List<MarketListingEntry> entries = new List<MarketListingEntry>(Math.Min(_store.Count, cap));
            IReadOnlyList<MarketListing> all = _store.GetListingsOrdered();
            for (int i = 0; i < all.Count; i++)
            {
                MarketListing listing = all[i];
                if (listing.State != MarketListingState.Active)
                {
                    continue;
                }
                entries.Add(new MarketListingEntry(listing.ListingId, listing.SellerDisplayName,
                    listing.ItemTemplateId, listing.Quantity, listing.Durability, listing.TotalPrice));
                // Stops at the global cap, so at most MaxActiveListingsGlobal entries are sent.
                if (entries.Count >= cap)
                {
                    break;
                }
            }
            cached = new MarketStateView(0, _salesTaxBps, _listingFeeGold,
                _catalogVersion, entries);
            _cachedCatalog = cached;
            return cached;
        }

        private void MarkCatalogDirty()
        {
            _catalogVersion++;
        }

        // ---------------------------------------------------------------- internal

        /// <summary>
        /// Finds the seller's current live, spawned player by settler key
        /// and refreshes the cached id on the record.
        /// </summary>
        private PlayerState ResolveLiveSeller(MarketListing listing)
        {
            int playerId;
            if (!_context.Settlements.TryResolveLivePlayer(listing.SellerKey, out playerId))
            {
                return null;
            }
            PlayerState player = _context.GetPlayerIfExists(playerId);
            // A player that exists but is not spawned counts as not live.
            if (player == null || !player.IsSpawned)
            {
                return null;
            }
            // Side effect: the listing's cached player id is refreshed every time a live seller
            // resolves.
            listing.SellerPlayerId = player.PlayerId;
            return player;
        }
    }
}
