using System.Collections.Generic;
using System.Linq;

namespace BrileTec.Shared.UI;

/// <summary>
/// Extension methods for IUIDataProvider that provide higher-level queries
/// derived from the primary snapshot data.
/// </summary>
public static class UIDataProviderExtensions
{
    /// <summary>
    /// Gets all items in a player's equipment slots.
    /// </summary>
    public static IEnumerable<EquippedItem> GetAllEquipment(this IUIDataProvider provider, int playerId)
    {
        // A player missing from the snapshot gives an empty sequence instead of an error.
        var data = provider.GetPlayerUIData(playerId);
        if (data == null)
            yield break;

        // Empty equipment slots are skipped, so the result may be shorter than the slot count.
        foreach (var item in data.Equipment)
        {
            if (!item.IsEmpty)
                yield return item;
        }
    }

    /// <summary>
    /// Checks if a player exists in the current snapshot.
    /// </summary>
    public static bool HasPlayer(this IUIDataProvider provider, int playerId) =>
        provider.GetPlayerUIData(playerId) is not null;

    /// <summary>
    /// Gets the player's current health ratio, or 0 if player not found.
    /// </summary>
    public static float GetHealthRatio(this IUIDataProvider provider, int playerId) =>
        provider.GetPlayerUIData(playerId)?.HealthRatio ?? 0f;

    /// <summary>
    /// Checks if a player is alive in the current snapshot.
    /// </summary>
    public static bool IsPlayerAlive(this IUIDataProvider provider, int playerId) =>
        provider.GetPlayerUIData(playerId)?.IsAlive ?? false;

    /// <summary>
    /// Gets all non-empty inventory slots for a player.
    /// </summary>
    public static IEnumerable<InventorySlot> GetNonEmptyInventory(this IUIDataProvider provider, int playerId)
    {
        // Runs lazily, so the inventory is fetched only on first enumeration and again on each new
        // enumeration.
        var inventory = provider.GetInventory(playerId);
        foreach (var slot in inventory)
        {
            if (!slot.IsEmpty)
                yield return slot;
        }
    }

    /// <summary>
    /// Counts non-empty inventory slots for a player.
    /// </summary>
    public static int CountInventoryItems(this IUIDataProvider provider, int playerId)
    {
        // Same filter as GetNonEmptyInventory, counted directly so no iterator is created.
        var count = 0;
        var inventory = provider.GetInventory(playerId);
        foreach (var slot in inventory)
        {
            if (!slot.IsEmpty)
                count++;
        }
        return count;
    }
}
