/*
 * Lets UI code read per-player summary data, inventory, a single equipment slot, money and all
 * player ids.
 */
using System.Collections.Generic;

namespace BrileTec.Shared.UI;

public interface IUIDataProvider
{
    PlayerUIData GetPlayerUIData(int playerId);
    IReadOnlyList<InventorySlot> GetInventory(int playerId);
    EquippedItem? GetEquipment(int playerId, EquipmentSlot slot);
    int GetMoney(int playerId);
    IReadOnlyList<int> GetAllPlayerIds();
}
