/*
 * Immutable shop snapshot types: ShopItemSnapshot holds one item's template id, stock and buy and
 * sell prices, and ShopStateSnapshot wraps the open flag, NPC and shop ids, name and item list
 * that ShopStateSectionSerializer writes and reads.
 */
using System;

namespace BrileTec.Shared.Networking;

public readonly struct ShopItemSnapshot
{
    public ShopItemSnapshot(int templateId, int stock, int buyPrice, int sellPrice)
    {
        TemplateId = templateId;
        Stock = stock;
        BuyPrice = buyPrice;
        SellPrice = sellPrice;
    }

    public int TemplateId { get; }
    public int Stock { get; }
    public int BuyPrice { get; }
    public int SellPrice { get; }
}

public sealed class ShopStateSnapshot
{
    public ShopStateSnapshot(
        bool isOpen,
        int npcId,
        int shopId,
        string shopName,
        System.Collections.Generic.IReadOnlyList<ShopItemSnapshot> items)
    {
        IsOpen = isOpen;
        NpcId = npcId;
        ShopId = shopId;
        // A null name or item list becomes an empty value, so readers and the serializer need no
        // null checks.
        ShopName = shopName ?? string.Empty;
        Items = items ?? Array.Empty<ShopItemSnapshot>();
    }

    public bool IsOpen { get; }
    public int NpcId { get; }
    public int ShopId { get; }
    public string ShopName { get; }
    public System.Collections.Generic.IReadOnlyList<ShopItemSnapshot> Items { get; }
    public static ShopStateSnapshot Empty { get; } =
        new(false, 0, 0, string.Empty, Array.Empty<ShopItemSnapshot>());
}
