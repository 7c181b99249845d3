/*
 * Runs NPC shops. It keeps a runtime stock table for each shop definition and handles buying,
 * selling and the shop view sent to a player. Each entry point first checks the player. Then
 * TryValidateShopContext confirms that the player's active NPC still offers the matching shop. The
 * shop is then restocked up to the current tick before any stock is read. Prices are the item
 * template's BaseValue times the shop's buy or sell multiplier, rounded and raised to at least 1.
 * Money moves through the wallet service and items through the inventory system, and the player's
 * inventory is assigned back only once both sides have succeeded.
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
    /// <summary>
    /// Mutable state for one shop. A stock value of -1 means unlimited, and a non-negative value
    /// counts the units left.
    /// </summary>
    private sealed class ShopRuntimeState
    {
        public ShopRuntimeState(ShopDefinition definition)
        {
            Definition = definition;
            foreach (var item in definition.Items)
            {
                // Authored stock of zero or less becomes -1 (unlimited). The same value is stored
                // as the restock target, so unlimited items are never restocked.
                var initialStock = item.Stock <= 0 ? -1 : item.Stock;
                Stock[item.ItemTemplateId] = initialStock;
                AuthoredStartingStock[item.ItemTemplateId] = initialStock;
            }
        }

        public ShopDefinition Definition { get; }
        public Dictionary<int, int> Stock { get; } = [];
        private Dictionary<int, int> AuthoredStartingStock { get; } = [];
        private int LastRestockTick { get; set; }

        public bool HasItem(int templateId)
        {
            return Stock.ContainsKey(templateId);
        }

        public bool CanConsume(int templateId, int quantity)
        {
            if (!Stock.TryGetValue(templateId, out var available))
            {
                return false;
            }

            // Unlimited (-1) stock can always be consumed; otherwise the stock must cover the
            // whole quantity.
            return available < 0 || available >= quantity;
        }

        public void Consume(int templateId, int quantity)
        {
            if (!Stock.TryGetValue(templateId, out var available))
            {
                return;
            }

            if (available < 0)
            {
                return;
            }

            // Floored at zero so stock never goes negative. Unlimited entries and ids without an
            // entry are left unchanged.
            Stock[templateId] = Math.Max(0, available - quantity);
        }

        public void AddStock(int templateId, int quantity)
        {
            if (!Stock.TryGetValue(templateId, out var available))
            {
                // An id without an entry starts at the added quantity. An existing unlimited entry
                // absorbs additions and stays -1.
                Stock[templateId] = quantity;
                return;
            }

            if (available < 0)
            {
                return;
            }

            Stock[templateId] = available + quantity;
        }

        /// <summary>
        /// Adds one unit per full interval elapsed since LastRestockTick, capped at the authored
        /// starting stock. LastRestockTick advances by whole intervals only, so leftover ticks
        /// carry over to the next call. Example: interval 100, LastRestockTick 0, tick 250 gives 2
        /// intervals and LastRestockTick 200; an item with target 10 at stock 3 rises to 5. A
        /// non-positive interval disables restocking.
        /// </summary>
        public void Restock(int currentTick, int intervalTicks)
        {
            if (intervalTicks <= 0 || currentTick <= LastRestockTick)
            {
                return;
            }

            var missedIntervals = (currentTick - LastRestockTick) / intervalTicks;
            if (missedIntervals <= 0)
            {
                return;
            }

            LastRestockTick += missedIntervals * intervalTicks;
            foreach (var (templateId, target) in AuthoredStartingStock)
            {
                // Skips authored-unlimited items, entries that are currently unlimited, and items
                // already at or above target (for example after players sold extra units), so
                // restocking never lowers stock.
                if (target <= 0 || !Stock.TryGetValue(templateId, out var available) || available < 0 || available >= target)
                {
                    continue;
                }

                Stock[templateId] = Math.Min(target, available + missedIntervals);
            }
        }
    }

    private readonly SimulationContext _context;
    private readonly GameDataCatalog _data;
    private readonly IItemTemplateProvider _itemDb;
    private readonly InventorySystem _inventorySystem;
    private readonly NpcSystem _npcSystem;
    private readonly IWalletService _walletService;
    /// <summary>
    /// Keyed by shop definition Id and filled once from the catalog during construction.
    /// </summary>
    private readonly Dictionary<int, ShopRuntimeState> _shops = [];
    /// <summary>
    /// Optional. While it is unset, TrySell does not check whether a slot is offered in a trade.
    /// </summary>
    private ITradeLockProvider? _tradeLocks;

    public ShopSystem(
        SimulationContext context,
        GameDataCatalog data,
        IItemTemplateProvider itemDb,
        InventorySystem inventorySystem,
        NpcSystem npcSystem,
        IWalletService walletService)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _data = data ?? throw new ArgumentNullException(nameof(data));
        // Unlike the other dependencies, a null item provider falls back to the shared database
        // instead of throwing.
        _itemDb = itemDb ?? ItemTemplateDatabase.Shared;
        _inventorySystem = inventorySystem ?? throw new ArgumentNullException(nameof(inventorySystem));
        _npcSystem = npcSystem ?? throw new ArgumentNullException(nameof(npcSystem));
        _walletService = walletService ?? throw new ArgumentNullException(nameof(walletService));
        InitializeShops();
    }

    public void SetTradeLockProvider(ITradeLockProvider provider)
    {
        _tradeLocks = provider;
    }

    private void InitializeShops()
    {
        // Rebuilding the runtime state resets every shop's stock to its authored values.
        _shops.Clear();
        foreach (var shop in _data.Shops.Values)
        {
            _shops[shop.Id] = new ShopRuntimeState(shop);
        }
    }

    /// <summary>
    /// The checks run in a fixed order: player ready, quantity, shop context, item listed, template
    /// known, stock, total size, money, bag space. Only after all of them pass is the wallet
    /// debited. On false, failure and error describe the first check that failed, and any debit
    /// already made is refunded.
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

        // Restocking first makes sure the stock check below sees every interval that has elapsed.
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

        if (!shop.CanConsume(templateId, quantity))
        {
            failure = ShopCommandFailure.OutOfStock;
            error = "Out of stock.";
            return false;
        }

        // Example: BaseValue 10 with multiplier 1.5 costs 15. A BaseValue 1 item at multiplier 0.3
        // rounds to 0 and is raised to 1.
        var unitPrice = (int)MathF.Max(1f, MathF.Round(template.BaseValue * shop.Definition.BuyPriceMultiplier));
        // The product is computed in long, so 1000 per unit times 3,000,000 gives 3,000,000,000.
        // That is above int.MaxValue and is rejected rather than wrapped.
        var total = unitPrice * (long)quantity;
        if (total > int.MaxValue)
        {
            failure = ShopCommandFailure.InvalidQuantity;
            error = "Transaction total is too large.";
            return false;
        }

        var totalInt = (int)total;
        // This early check gives a clear error. The wallet debit below can still fail, and it
        // reports the same failure.
        if (player.Money < totalInt)
        {
            failure = ShopCommandFailure.NotEnoughMoney;
            error = "Not enough gold.";
            return false;
        }

        var inventory = player.InventoryState;
        if (!_inventorySystem.CanFitBag(in inventory, templateId, quantity))
        {
            failure = ShopCommandFailure.InventoryFull;
            error = "Inventory full.";
            return false;
        }

        if (!_walletService.TryDebit(
            player,
            totalInt,
            WalletTransactionReason.ShopPurchase,
            templateId,
            currentTick))
        {
            failure = ShopCommandFailure.NotEnoughMoney;
            error = "Not enough gold.";
            return false;
        }

        // The add works on the local inventory; player.InventoryState is assigned only after every
        // requested unit was added.
        var added = _inventorySystem.AddBagItem(ref inventory, player.PlayerId, templateId, quantity, false, currentTick);
        if (added != quantity)
        {
            // On a partial add the full total is credited back, the local inventory is not
            // assigned, and shop stock is untouched.
            _walletService.Credit(
                player,
                totalInt,
                WalletTransactionReason.ShopPurchaseRefund,
                templateId,
                currentTick);
            failure = ShopCommandFailure.InventoryFull;
            error = "Inventory full.";
            return false;
        }

        player.InventoryState = inventory;
        player.ProjectInventoryToUiSlots();
        // Stock is consumed only after payment and delivery have both succeeded.
        shop.Consume(templateId, quantity);

        _context.EventBus.Publish(new ItemCollectedEvent(player.PlayerId, templateId, quantity, currentTick));
        return true;
    }

    /// <summary>
    /// Sells part or all of one inventory slot to the shop of npcId. The shop buys only template
    /// ids it lists, pays at its sell multiplier, and adds the sold units to its stock. Before
    /// anything changes, the slot is checked for range, trade lock, quantity, ownership and whether
    /// the shop lists it.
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

        if (!TryValidateShopContext(player, npcId, currentTick, out var interaction, out var shop, out failure, out error))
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

        if (_tradeLocks is not null && _tradeLocks.IsSlotLocked(player.PlayerId, inventorySlot))
        {
            failure = ShopCommandFailure.InvalidSlot;
            error = "That item is offered in a trade.";
            return false;
        }

        var instance = inventory.Slots[inventorySlot];
        if (instance.IsEmpty || instance.Quantity < quantity)
        {
            failure = ShopCommandFailure.NotEnoughItems;
            error = "Not enough items.";
            return false;
        }

        // An OwnerEntityId of 0 is treated as unowned, so whoever holds the item may sell it.
        if (instance.OwnerEntityId != 0 && instance.OwnerEntityId != player.PlayerId)
        {
            failure = ShopCommandFailure.SlotOwnershipInvalid;
            error = "That slot does not belong to you.";
            return false;
        }

        if (!shop.HasItem(instance.TemplateId))
        {
            failure = ShopCommandFailure.ItemNotSold;
            error = "This specialist does not buy that item.";
            return false;
        }

        if (!_itemDb.TryGet(instance.TemplateId, out var template))
        {
            failure = ShopCommandFailure.UnknownItem;
            error = "Unknown item.";
            return false;
        }

        var unitPrice = (int)MathF.Max(1f, MathF.Round(template.BaseValue * shop.Definition.SellPriceMultiplier));
        var total = unitPrice * (long)quantity;
        if (total > int.MaxValue)
        {
            failure = ShopCommandFailure.InvalidQuantity;
            error = "Transaction total is too large.";
            return false;
        }

        var totalInt = (int)total;
        // The template id is captured before dropping, because the drop can empty the slot.
        var soldTemplateId = instance.TemplateId;
        var sold = _inventorySystem.DropFromSlot(ref inventory, inventorySlot, quantity, currentTick);
        if (sold <= 0)
        {
            failure = ShopCommandFailure.NotEnoughItems;
            error = "Unable to sell.";
            return false;
        }

        // Payment is credited only after the items have left the local inventory.
        _walletService.Credit(
            player,
            totalInt,
            WalletTransactionReason.ShopSale,
            soldTemplateId,
            currentTick);

        player.InventoryState = inventory;
        player.ProjectInventoryToUiSlots();
        // Sold units raise the shop's stock; unlimited entries stay -1.
        shop.AddStock(soldTemplateId, sold);
        return true;
    }

    /// <summary>
    /// Returns Empty when the player has no active NPC or shop, or when validation fails.
    /// Validation runs with updatePlayerContext false, so building the view neither clears nor
    /// refreshes the player's interaction context. Every authored offer is listed in its authored
    /// order.
    /// </summary>
    public ShopStateSnapshot BuildSnapshot(PlayerState player, int currentTick)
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
                out _,
                out _,
                updatePlayerContext: false))
        {
            return ShopStateSnapshot.Empty;
        }

        Restock(shop, currentTick);
        var items = new List<ShopItemSnapshot>(shop.Definition.Items.Count);
        for (var i = 0; i < shop.Definition.Items.Count; i++)
        {
            var offer = shop.Definition.Items[i];
            var templateId = offer.ItemTemplateId;
            // Stock is -1 for unlimited items and falls back to 0 when there is no entry.
            var stock = shop.Stock.TryGetValue(templateId, out var stockValue) ? stockValue : 0;
            var buyPrice = 0;
            var sellPrice = 0;

            // Templates the provider cannot resolve are still listed, with both prices left at 0.
            if (_itemDb.TryGet(templateId, out var template))
            {
                buyPrice = (int)MathF.Max(1f, MathF.Round(template.BaseValue * shop.Definition.BuyPriceMultiplier));
                sellPrice = (int)MathF.Max(1f, MathF.Round(template.BaseValue * shop.Definition.SellPriceMultiplier));
            }

            items.Add(new ShopItemSnapshot(templateId, stock, buyPrice, sellPrice));
        }

        return new ShopStateSnapshot(
            true,
            interaction.NpcId,
            interaction.ShopId,
            shop.Definition.Name,
            items);
    }

    /// <summary>
    /// Confirms that npcId is the player's active NPC and that the NPC system accepts an
    /// interaction this tick. The interaction must be a shop with a positive id that matches any
    /// shop already active for the player, and that shop must have runtime state. With
    /// updatePlayerContext true, every failure after the NPC id check clears the player's
    /// interaction context, and success records the NPC, the shop and the tick.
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
        shop = default!;
        failure = ShopCommandFailure.None;
        error = null;

        // Rejected before the NPC system is asked, and the player's context is left as it is.
        if (npcId <= 0 || player.ActiveNpcId != npcId)
        {
            failure = ShopCommandFailure.NpcContextInvalid;
            error = "No active NPC interaction.";
            return false;
        }

        if (!_npcSystem.TryInteract(player.PlayerId, npcId, currentTick, out interaction, out var npcError))
        {
            if (updatePlayerContext)
            {
                player.ClearInteractionContext();
            }
            failure = ShopCommandFailure.NpcContextInvalid;
            // The NPC system's own message is preferred, with a generic text when it gives none.
            error = npcError ?? "Shop interaction expired.";
            return false;
        }

        if (interaction.Kind != NpcInteractionKind.Shop || interaction.ShopId <= 0)
        {
            if (updatePlayerContext)
            {
                player.ClearInteractionContext();
            }
            failure = ShopCommandFailure.NpcHasNoShop;
            error = "NPC has no shop.";
            return false;
        }

        // An ActiveShopId of zero or less means no shop has been recorded yet, so any shop is
        // accepted. A different positive id means the NPC now offers another shop.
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

        if (!_shops.TryGetValue(interaction.ShopId, out var runtimeShop))
        {
            if (updatePlayerContext)
            {
                player.ClearInteractionContext();
            }
            failure = ShopCommandFailure.ShopUnavailable;
            error = "Shop unavailable.";
            return false;
        }

        shop = runtimeShop;
        if (updatePlayerContext)
        {
            player.ActiveNpcId = interaction.NpcId;
            player.ActiveShopId = interaction.ShopId;
            player.LastInteractionTick = currentTick;
        }
        return true;
    }

    private void Restock(ShopRuntimeState shop, int currentTick)
    {
        // The interval comes from gameplay tuning; a value of zero or less makes
        // ShopRuntimeState.Restock do nothing.
        shop.Restock(currentTick, _data.GameplayTuning.NpcShopRestockTicks);
    }
}
