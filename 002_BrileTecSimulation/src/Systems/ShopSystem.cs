/*
 * Handles NPC shop purchases, sales and the shop view shown to a player, keeping per-shop runtime
 * stock in memory keyed by shop id. That stock is built once from the catalog's shop definitions
 * at construction. Each command checks that the player is spawned and still in a valid interaction
 * with the named NPC, then restocks the shop up to the current tick before reading or changing
 * stock. Purchases and sales check their preconditions before moving gold through the wallet
 * service. They then update the inventory and its UI projection, adjust stock and record the item
 * flow in the optional world lab; purchases also publish an ItemCollectedEvent.
 */
using System;
using System.Collections.Generic;
using BrileTec.Shared.Events;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Items;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Npcs;
using BrileTec.Simulation.Trade;

namespace BrileTec.Simulation.Systems;

public sealed class ShopSystem
{
    private readonly SimulationContext _context;
    private readonly GameDataCatalog _data;
    private readonly IItemTemplateProvider _itemDb;
    private readonly InventorySystem _inventorySystem;
    private readonly NpcSystem _npcSystem;
    private readonly IWalletService _walletService;
    // Optional lock source: slots offered in an active trade cannot be sold.
    private readonly ITradeLockProvider? _tradeLocks;
    /// <summary>
    /// Runtime stock per shop id, filled from the catalog when the system is constructed.
    /// </summary>
    private readonly Dictionary<int, ShopRuntimeState> _shops = new();

    public ShopSystem(
        SimulationContext context,
        GameDataCatalog data,
        IItemTemplateProvider itemDb,
        InventorySystem inventorySystem,
        NpcSystem npcSystem,
        IWalletService walletService,
        ITradeLockProvider? tradeLockProvider = null)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _data = data ?? throw new ArgumentNullException(nameof(data));
        // Unlike the other dependencies, a null item provider falls back to the context's
        // templates instead of throwing.
        _itemDb = itemDb ?? context.ItemTemplates;
        _inventorySystem = inventorySystem ?? throw new ArgumentNullException(nameof(inventorySystem));
        _npcSystem = npcSystem ?? throw new ArgumentNullException(nameof(npcSystem));
        _walletService = walletService ?? throw new ArgumentNullException(nameof(walletService));
        _tradeLocks = tradeLockProvider;
        InitializeShops();
    }

    /// <summary>
    /// MathF.Round rounds halves to even: BaseValue 5 at multiplier 0.5 gives 2.5, which rounds to
    /// 2. BaseValue 1 at 0.25 rounds to 0 and is then raised to 1.
    /// </summary>
    public static int QuoteSellPrice(ItemTemplate item, ShopDefinition shop)
    {
        // The template's BaseValue is scaled by the shop's sell multiplier.
        // Clamp to a positive integer after rounding.
        return (int)MathF.Max(1f, MathF.Round(item.BaseValue * shop.SellPriceMultiplier));
    }

    private void InitializeShops()
    {
        _shops.Clear();
        foreach (var shop in _data.Shops.Values)
        {
            _shops[shop.Id] = new ShopRuntimeState(shop);
        }
    }

    /// <summary>
    /// On true, gold has been debited, the items added and stock consumed. On false, failure and
    /// error give the reason and no gold or items have moved, though the shop may have restocked
    /// and an expired interaction clears the player's shop context.
    /// </summary>
    public bool TryBuy(
        PlayerState player,
        int npcId,
        int templateId,
        int quantity,
        int currentTick,
        out ShopCommandFailure failure,
        out string? error)
    {
        failure = ShopCommandFailure.None;
        error = null;

        if (player is null || !player.IsSpawned)
        {
            failure = ShopCommandFailure.PlayerNotReady;
            error = "Player not ready.";
            return false;
        }

        if (quantity <= 0)
        {
            failure = ShopCommandFailure.InvalidQuantity;
            error = "Invalid quantity.";
            return false;
        }

        if (!TryValidateShopContext(player, npcId, currentTick, out var interaction, out var shop, out failure, out error))
        {
            return false;
        }

        // Restocking before the stock check lets the player buy units that accrued since the last
        // interaction.
        Restock(shop, currentTick);

        if (!shop.HasItem(templateId))
        {
            failure = ShopCommandFailure.ItemNotSold;
            error = "Item not sold here.";
            return false;
        }

        if (!_itemDb.TryGet(templateId, out var template))
        {
            failure = ShopCommandFailure.UnknownItem;
            error = "Unknown item.";
            return false;
        }

        // Admin-bound templates are reported as not sold, the same as items the shop does not
        // list, and they are also left out of the snapshot.
        if (template.AdminBound)
        {
            failure = ShopCommandFailure.ItemNotSold;
            error = "Item not sold here.";
            return false;
        }

        if (!shop.CanConsume(templateId, quantity))
        {
            failure = ShopCommandFailure.OutOfStock;
            error = "Out of stock.";
            return false;
        }

        // Buy price follows the same rounding and floor as QuoteSellPrice, using the buy
        // multiplier: BaseValue 10 at 1.5 gives 15 per unit.
        var unitPrice = (int)MathF.Max(1f, MathF.Round(template.BaseValue * shop.Definition.BuyPriceMultiplier));
        // Widen to long so an oversized total is rejected rather than
        // overflowing.
        long totalLong = (long)unitPrice * quantity;
        // Example: a unit price of 50,000 times a quantity of 50,000 gives 2,500,000,000, which is
        // above int.MaxValue (2,147,483,647), so the purchase is rejected.
        if (totalLong > int.MaxValue)
        {
            failure = ShopCommandFailure.InvalidQuantity;
            error = "Transaction total is too large.";
            return false;
        }
        var total = (int)totalLong;

        // This early check returns a clear message, but the wallet debit below is the step that
        // can still refuse the payment.
        if (player.Money < total)
        {
            failure = ShopCommandFailure.NotEnoughMoney;
            error = "Not enough gold.";
            return false;
        }

        var inventory = player.InventoryState;
        // Bag capacity is checked before debiting, so a full bag fails before any money moves.
        if (!_inventorySystem.CanFitBag(inventory, templateId, quantity))
        {
            failure = ShopCommandFailure.InventoryFull;
            error = "Inventory full.";
            return false;
        }

        if (!_walletService.TryDebit(player, total, WalletTransactionReason.ShopPurchase, templateId, currentTick))
        {
            failure = ShopCommandFailure.NotEnoughMoney;
            error = "Not enough gold.";
            return false;
        }

        // The full quantity is requested with allowPartial false; any shortfall reverses the debit
        // by crediting the same total back under a refund reason.
        var added = _inventorySystem.AddBagItem(ref inventory, player.PlayerId, templateId, quantity, allowPartial: false, currentTick);
        if (added != quantity)
        {
            _walletService.Credit(player, total, WalletTransactionReason.ShopPurchaseRefund, templateId, currentTick);
            failure = ShopCommandFailure.InventoryFull;
            error = "Inventory full.";
            return false;
        }

        // AddBagItem edited the local inventory by ref; this assignment stores it on the player,
        // and the UI slot view is then rebuilt from it.
        player.InventoryState = inventory;
        player.ProjectInventoryToUiSlots();
        // Stock is consumed only after payment and delivery have both succeeded; unlimited entries
        // stay unlimited.
        shop.Consume(templateId, quantity);
        _context.WorldLab?.RecordItemFlow(templateId, added, "shop purchase", false);
        _context.EventBus.Publish(new ItemCollectedEvent(player.PlayerId, templateId, quantity, currentTick));
        return true;
    }

    /// <summary>
    /// Sells from one bag slot. The shop buys back only template ids it lists, pays the sell price,
    /// and puts the removed units back into its stock.
    /// </summary>
    public bool TrySell(
        PlayerState player,
        int npcId,
        int inventorySlot,
        int quantity,
        int currentTick,
        out ShopCommandFailure failure,
        out string? error)
    {
        failure = ShopCommandFailure.None;
        error = null;

        if (player is null || !player.IsSpawned)
        {
            failure = ShopCommandFailure.PlayerNotReady;
            error = "Player not ready.";
            return false;
        }

        if (quantity <= 0)
        {
            failure = ShopCommandFailure.InvalidQuantity;
            error = "Invalid quantity.";
            return false;
        }

        if (!TryValidateShopContext(player, npcId, currentTick, out _, out var shop, out failure, out error))
        {
            return false;
        }

        Restock(shop, currentTick);

        var inventory = player.InventoryState;
        if (inventory.Slots is null || inventorySlot < 0 || inventorySlot >= inventory.Slots.Length)
        {
            failure = ShopCommandFailure.InvalidSlot;
            error = "Invalid slot.";
            return false;
        }

        // Reject a slot locked by an active trade before the removal and
        // money mutation.
        if (_tradeLocks is not null && _tradeLocks.IsSlotLocked(player.PlayerId, inventorySlot))
        {
            failure = ShopCommandFailure.InvalidSlot;
            error = "That item is offered in a trade.";
            return false;
        }

        var stack = inventory.Slots[inventorySlot];
        if (stack.IsEmpty)
        {
            failure = ShopCommandFailure.NotEnoughItems;
            error = "Not enough items.";
            return false;
        }

        if (stack.Quantity < quantity)
        {
            failure = ShopCommandFailure.NotEnoughItems;
            error = "Not enough items.";
            return false;
        }

        // An owner id of 0 counts as unowned and can be sold by whoever holds it; any other owner
        // must be this player.
        if (stack.OwnerEntityId != 0 && stack.OwnerEntityId != player.PlayerId)
        {
            failure = ShopCommandFailure.SlotOwnershipInvalid;
            error = "That slot does not belong to you.";
            return false;
        }

        // The shop only buys templates in its stock table, which holds the items it lists.
        if (!shop.HasItem(stack.TemplateId))
        {
            failure = ShopCommandFailure.ItemNotSold;
            error = "This specialist does not buy that item.";
            return false;
        }

        if (!_itemDb.TryGet(stack.TemplateId, out var template))
        {
            failure = ShopCommandFailure.UnknownItem;
            error = "Unknown item.";
            return false;
        }

        // Example: BaseValue 10 at sell multiplier 0.5 gives 5 each, so selling 3 credits 15.
        var unitPrice = QuoteSellPrice(template, shop.Definition);
        // Same widening principle as the purchase path: an oversized total
        // is rejected.
        long totalLong = (long)unitPrice * quantity;
        if (totalLong > int.MaxValue)
        {
            failure = ShopCommandFailure.InvalidQuantity;
            error = "Transaction total is too large.";
            return false;
        }
        var total = (int)totalLong;

        var enteredTemplateId = stack.TemplateId;
        // Only a removal count of zero or less aborts the sale; gold is credited after the items
        // have left the slot.
        var removed = _inventorySystem.DropFromSlot(ref inventory, inventorySlot, quantity, currentTick);
        if (removed <= 0)
        {
            failure = ShopCommandFailure.NotEnoughItems;
            error = "Unable to sell.";
            return false;
        }

        _walletService.Credit(player, total, WalletTransactionReason.ShopSale, enteredTemplateId, currentTick);
        player.InventoryState = inventory;
        player.ProjectInventoryToUiSlots();
        // Sold items return to the merchant's stock.
        shop.AddStock(enteredTemplateId, removed);
        // Sales are recorded as negative item flow and purchases as positive.
        _context.WorldLab?.RecordItemFlow(enteredTemplateId, -removed, "shop sale", false);
        return true;
    }

    /// <summary>
    /// Builds the shop view from the player's recorded NPC and shop ids without changing the
    /// player's interaction context; any mismatch or expired interaction yields the empty snapshot,
    /// although the shop is still restocked when validation passes.
    /// </summary>
    public ShopStateSnapshot BuildSnapshot(PlayerState? player, int currentTick)
    {
        if (player is null || !player.IsSpawned || player.ActiveNpcId <= 0 || player.ActiveShopId <= 0)
        {
            return ShopStateSnapshot.Empty;
        }

        if (!TryValidateShopContext(
                player,
                player.ActiveNpcId,
                currentTick,
                out var interaction,
                out var shop,
                out var failure,
                out var error,
                updatePlayerContext: false))
        {
            return ShopStateSnapshot.Empty;
        }

        Restock(shop, currentTick);

        var entries = new List<ShopItemSnapshot>(shop.Definition.Items.Count);
        for (int i = 0; i < shop.Definition.Items.Count; i++)
        {
            var item = shop.Definition.Items[i];
            var templateId = item.ItemTemplateId;
            // Unlimited items report a stock of -1, as stored in the runtime table; listed items
            // without an entry report 0.
            var stock = shop.Stock.TryGetValue(templateId, out var current) ? current : 0;
            var unitBuyPrice = 0;
            var unitSellPrice = 0;
            // Templates missing from the item database are still listed, with both prices left at
            // 0.
            if (_itemDb.TryGet(templateId, out var template))
            {
                if (template.AdminBound)
                {
                    continue;
                }

                unitBuyPrice = (int)MathF.Max(1f, MathF.Round(template.BaseValue * shop.Definition.BuyPriceMultiplier));
                unitSellPrice = QuoteSellPrice(template, shop.Definition);
            }

            entries.Add(new ShopItemSnapshot(
                templateId,
                stock,
                unitBuyPrice,
                unitSellPrice));
        }

        return new ShopStateSnapshot(
            true,
            interaction.NpcId,
            interaction.ShopId,
            shop.Definition.Name,
            entries);
    }

    /// <summary>
    /// Checks the request against the player's recorded NPC and shop ids and re-runs the NPC
    /// interaction for this tick. When updatePlayerContext is true, failures after the NPC id check
    /// clear the player's interaction context, and success refreshes ActiveNpcId, ActiveShopId and
    /// LastInteractionTick.
    /// </summary>
    private bool TryValidateShopContext(
        PlayerState player,
        int npcId,
        int currentTick,
        out NpcInteractionEvent interaction,
        out ShopRuntimeState shop,
        out ShopCommandFailure failure,
        out string? error,
        bool updatePlayerContext = true)
    {
        interaction = default;
        shop = null!;
        failure = ShopCommandFailure.None;
        error = null;

        // A request naming a different NPC fails without clearing the context, so the player's
        // current shop stays open.
        if (npcId <= 0 || player.ActiveNpcId != npcId)
        {
            failure = ShopCommandFailure.NpcContextInvalid;
            error = "No active NPC interaction.";
            return false;
        }

        if (!_npcSystem.TryInteract(player.PlayerId, npcId, currentTick, out interaction, out var interactionError))
        {
            if (updatePlayerContext)
            {
                player.ClearInteractionContext();
            }
            failure = ShopCommandFailure.NpcContextInvalid;
            error = interactionError ?? "Shop interaction expired.";
            return false;
        }

        if (interaction.ShopId <= 0)
        {
            if (updatePlayerContext)
            {
                player.ClearInteractionContext();
            }
            failure = ShopCommandFailure.NpcHasNoShop;
            error = "NPC has no shop.";
            return false;
        }

        // An ActiveShopId of 0 means no shop is recorded yet, so any shop the NPC offers is
        // accepted; a different positive id means the NPC now points at another shop.
        if (player.ActiveShopId > 0 && player.ActiveShopId != interaction.ShopId)
        {
            if (updatePlayerContext)
            {
                player.ClearInteractionContext();
            }
            failure = ShopCommandFailure.NpcContextInvalid;
            error = "Shop interaction context changed.";
            return false;
        }

        // A shop id that was not defined in the catalog at construction has no runtime state.
        if (!_shops.TryGetValue(interaction.ShopId, out shop!))
        {
            if (updatePlayerContext)
            {
                player.ClearInteractionContext();
            }
            failure = ShopCommandFailure.ShopUnavailable;
            error = "Shop unavailable.";
            return false;
        }

        if (updatePlayerContext)
        {
            player.ActiveNpcId = interaction.NpcId;
            player.ActiveShopId = interaction.ShopId;
            player.LastInteractionTick = currentTick;
        }
        return true;
    }

    /// <summary>
    /// The interval length comes from gameplay tuning; a value of 0 or less disables restocking
    /// entirely.
    /// </summary>
    private void Restock(ShopRuntimeState shop, int currentTick)
    {
        // Finite stock refills by one unit per elapsed interval, capped at
        // the authored amount. Authored stock <= 0 is unlimited.
        shop.Restock(currentTick, _data.GameplayTuning.NpcShopRestockTicks);
    }

    /// <summary>
    /// Mutable stock for one shop definition. A stock value of -1 means unlimited, and 0 or more is
    /// the count on hand; AuthoredStartingStock keeps the initial values as restock caps.
    /// </summary>
    private sealed class ShopRuntimeState
    {
        public ShopRuntimeState(ShopDefinition definition)
        {
            Definition = definition;
            foreach (var item in definition.Items)
            {
                // Authored stock of 0 or below becomes -1, the unlimited marker, in both tables.
                var initial = item.Stock <= 0 ? -1 : item.Stock;
                Stock[item.ItemTemplateId] = initial;
                AuthoredStartingStock[item.ItemTemplateId] = initial;
            }
        }

        public ShopDefinition Definition { get; }
        public Dictionary<int, int> Stock { get; } = new();
        private Dictionary<int, int> AuthoredStartingStock { get; } = new();

        /// <summary>
        /// Starts at 0, so the first restock counts intervals from tick 0.
        /// </summary>
        private int LastRestockTick { get; set; }

        public bool HasItem(int templateId)
        {
            return Stock.ContainsKey(templateId);
        }

        public bool CanConsume(int templateId, int quantity)
        {
            if (!Stock.TryGetValue(templateId, out var stock))
            {
                return false;
            }

            // Unlimited entries accept any quantity.
            return stock < 0 || stock >= quantity;
        }

        public void Consume(int templateId, int quantity)
        {
            if (!Stock.TryGetValue(templateId, out var stock))
            {
                return;
            }

            if (stock < 0)
            {
                // Unlimited stock remains unlimited regardless of how many
                // copies are sold to the player.
                return;
            }

            // Floors at 0 when the quantity exceeds the count on hand.
            Stock[templateId] = Math.Max(0, stock - quantity);
        }

        public void AddStock(int templateId, int quantity)
        {
            // A template not yet listed is added with exactly the given count.
            if (!Stock.TryGetValue(templateId, out var current))
            {
                Stock[templateId] = quantity;
                return;
            }

            if (current < 0)
            {
                // Adding a finite number would cap an unlimited offer.
                return;
            }

            Stock[templateId] = current + quantity;
        }

        /// <summary>
        /// Example with an interval of 100: LastRestockTick 0 and currentTick 250 give 2 intervals,
        /// so finite items gain up to 2 units and LastRestockTick becomes 200, carrying the
        /// leftover 50 ticks toward the next unit.
        /// </summary>
        public void Restock(int currentTick, int intervalTicks)
        {
            if (intervalTicks <= 0 || currentTick <= LastRestockTick)
            {
                return;
            }

            var intervals = (currentTick - LastRestockTick) / intervalTicks;
            if (intervals <= 0)
            {
                return;
            }

            LastRestockTick += intervals * intervalTicks;
            foreach (var pair in AuthoredStartingStock)
            {
                // Skips unlimited authored entries, missing or unlimited current stock, and items
                // already at or above their authored amount. Sales can push stock above that cap,
                // and restock never lowers it.
                if (pair.Value <= 0 ||
                    !Stock.TryGetValue(pair.Key, out var current) ||
                    current < 0 ||
                    current >= pair.Value)
                {
                    continue;
                }

                Stock[pair.Key] = Math.Min(pair.Value, current + intervals);
            }
        }
    }
}
