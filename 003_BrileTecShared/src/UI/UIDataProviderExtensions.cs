/*
 * Convenience queries over IUIDataProvider that fetch a player's PlayerUIData or inventory and
 * filter out empty entries. When GetPlayerUIData returns null, the player counts as absent: no
 * equipment, not present, health ratio 0, not alive.
 */
using System.Collections.Generic;

namespace BrileTec.Shared.UI
{
    public static class UIDataProviderExtensions
    {
        /// <summary>
        /// This is a lazy iterator, so the lookup runs only when it is enumerated, and again on
        /// each new enumeration.
        /// </summary>
        public static IEnumerable<EquippedItem> GetAllEquipment(this IUIDataProvider provider, int playerId)
        {
            var data = provider.GetPlayerUIData(playerId);
            if (data == null)
                yield break;
            foreach (var item in data.Equipment)
            {
                if (!item.IsEmpty)
                    yield return item;
            }
        }

        public static bool HasPlayer(this IUIDataProvider provider, int playerId)
        {
            return provider.GetPlayerUIData(playerId) != null;
        }

        public static float GetHealthRatio(this IUIDataProvider provider, int playerId)
        {
            // An unknown player gives 0, whereas a known player with MaxHealth 0 gives 1 through
            // HealthRatio.
            return provider.GetPlayerUIData(playerId)?.HealthRatio ?? 0f;
        }

        public static bool IsPlayerAlive(this IUIDataProvider provider, int playerId)
        {
            return provider.GetPlayerUIData(playerId)?.IsAlive ?? false;
        }

        /// <summary>
        /// Also lazy, so GetInventory is called only once enumeration starts.
        /// </summary>
        public static IEnumerable<InventorySlot> GetNonEmptyInventory(this IUIDataProvider provider, int playerId)
        {
            var inventory = provider.GetInventory(playerId);
            foreach (var slot in inventory)
            {
                if (!slot.IsEmpty)
                    yield return slot;
            }
        }

        /// <summary>
        /// Counts occupied slots, not quantities: two slots holding 5 items each give 2.
        /// </summary>
        public static int CountInventoryItems(this IUIDataProvider provider, int playerId)
        {
            int count = 0;
            foreach (var slot in provider.GetInventory(playerId))
            {
                if (!slot.IsEmpty)
                    count++;
            }
            return count;
        }
    }
}
