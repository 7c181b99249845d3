using System.Collections.Generic;

namespace BrileTec.Shared.UI
{
    /// <summary>
    /// Equipment slot enum (shared between server and client).
    /// 确保服务器和客户端使用相同的槽位定义
    /// </summary>
    public enum EquipmentSlot
    {
        /// <summary>
        /// Explicit values keep slot numbering identical on server and client; never renumber an
        /// existing slot.
        /// </summary>
        Weapon = 0,
        Offhand = 1,
        Armor = 2,
        Necklace = 3,
        Accessory = 4,
        Cosmetic = 5,
        Helmet = 6,
        Boots = 7
    }

    /// <summary>
    /// 数据请求标志 - 指定需要请求哪些类型的数据
    /// </summary>
    [System.Flags]
    public enum UIDataFlags
    {
        None = 0,
        Inventory = 1 << 0,
        Equipment = 1 << 1,
        Money = 1 << 2,
        Stats = 1 << 3,
        Position = 1 << 4,
        Resources = 1 << 5,
        Progression = 1 << 6,
        Skills = 1 << 7,
        All = 0xFF
    }
    /// <summary>
    /// UI display mode.
    /// </summary>
    public enum UIDisplayMode : byte
    {
        Simple = 0,
        Advanced = 1
    }
    /// <summary>
    /// UI数据源接口 - 由服务器实现，供UI层查询数据
    /// </summary>
    public interface IUIDataProvider
    {
        /// <summary>
        /// 获取玩家的完整UI数据快照
        /// </summary>
        PlayerUIData GetPlayerUIData(int playerId);

        /// <summary>
        /// 获取玩家背包物品
        /// </summary>
        IReadOnlyList<InventorySlot> GetInventory(int playerId);

        /// <summary>
        /// 获取玩家装备
        /// </summary>
        EquippedItem? GetEquipment(int playerId, EquipmentSlot slot);

        /// <summary>
        /// 获取玩家金钱
        /// </summary>
        int GetMoney(int playerId);

        /// <summary>
        /// 获取所有活跃玩家ID列表
        /// </summary>
        IReadOnlyList<int> GetAllPlayerIds();
    }
}
