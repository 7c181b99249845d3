/*
 * Holds a mutable snapshot of one player's UI-facing state: identity, progression, vital stats,
 * position, a fixed-size inventory, equipment, skill hotbar and passive skill arrays, plus dirty
 * flags and a sync tick. The arrays and the list are created once per instance and have no
 * setters, so Clone, CopyFrom and Reset overwrite their contents in place instead of replacing
 * them. The constructor seeds inventory slots with InventorySlot.Empty and each equipment entry
 * with an empty placeholder for its own slot, and Reset restores those same empty contents. The
 * index-based setters ignore indexes outside their arrays, and the equipment getter falls back to
 * an empty item.
 */
using System.Collections.Generic;
using System.Numerics;
using BrileTec.Shared.Networking;

namespace BrileTec.Shared.UI;

public sealed class PlayerUIData
{
    /// <summary>
    /// Inventory layout: indexes 0–19 are the recent-loot area, followed by two bags of 20 slots
    /// each.
    /// </summary>
    public const int RecentLootSlots = 20;
    public const int BagSlots = 20;
    public const int BagCount = 2;
    /// <summary>
    /// Index of the first bag slot, 20; the second bag starts at BagRangeStart + BagSlots, which is
    /// 40.
    /// </summary>
    public const int BagRangeStart = RecentLootSlots;
    /// <summary>
    /// 20 + 20 * 2 = 60 slots, the length of the Inventory array.
    /// </summary>
    public const int InventorySize = RecentLootSlots + BagSlots * BagCount;
    public const int EquipmentSlotCount = 8;
    public const int SkillSlotCount = 5;
    public const int PassiveSkillSlotCount = 2;

    public static bool IsRecentLootSlot(int slotIndex) => slotIndex >= 0 && slotIndex < RecentLootSlots;
    /// <summary>
    /// Maps an inventory index to 0 for recent loot, 1 for the first bag and 2 for the second:
    /// index 5 gives 0, 25 gives 1 and 45 gives 2. Only the upper boundaries are tested, so a
    /// negative index gives 0 and any index of 40 or more gives 2.
    /// </summary>
    public static int ContainerOf(int slotIndex) => slotIndex < RecentLootSlots ? 0 : (slotIndex < RecentLootSlots + BagSlots ? 1 : 2);

    public int PlayerId { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public string ClassId { get; set; } = string.Empty;
    public int Level { get; set; } = 1;
    public int Experience { get; set; }
    public int ExperienceToNextLevel { get; set; }
    public int SkillPoints { get; set; }
    public int Money { get; set; }
    public int TeamId { get; set; }
    public byte Role { get; set; }
    public bool GodModeActive { get; set; }
    public float Health { get; set; }
    public float MaxHealth { get; set; }
    /// <summary>
    /// Ratio of Health to MaxHealth, clamped to 0–1. A MaxHealth of zero or less reads as full (1),
    /// so the division never runs with a zero divisor. Health 45 of 60 gives 0.75.
    /// </summary>
    public float HealthRatio => MaxHealth > 0f ? Math.Clamp(Health / MaxHealth, 0f, 1f) : 1f;
    /// <summary>
    /// Truncates rather than rounds: a ratio of 0.999 gives 99, and only exactly full health shows
    /// 100.
    /// </summary>
    public int HealthPercent => (int)(HealthRatio * 100f);
    public float Mana { get; set; }
    public float MaxMana { get; set; }
    public float Energy { get; set; }
    public float MaxEnergy { get; set; }
    public float Stamina { get; set; }
    public float MaxStamina { get; set; }
    public bool IsAlive { get; set; } = true;
    public float PositionX { get; set; }
    public float PositionY { get; set; }

    /// <summary>
    /// Callers change elements in place, and the copy methods below copy exactly InventorySize,
    /// EquipmentSlotCount, SkillSlotCount and PassiveSkillSlotCount elements, matching these
    /// lengths.
    /// </summary>
    public InventorySlot[] Inventory { get; } = new InventorySlot[InventorySize];
    public EquippedItem[] Equipment { get; } = new EquippedItem[EquipmentSlotCount];
    public int[] SkillHotbar { get; } = new int[SkillSlotCount];
    public int[] SkillLevels { get; } = new int[SkillSlotCount];
    public int[] SkillCooldownTicks { get; } = new int[SkillSlotCount];
    public List<SkillProgressSnapshot> SkillProgress { get; } = [];
    public PassiveSkillSlotSnapshot[] PassiveSkillSlots { get; } = new PassiveSkillSlotSnapshot[PassiveSkillSlotCount];
    public SkillLearningStatsSnapshot LearningStats { get; set; }
    public int ActiveAuraSkillId { get; set; }

    /// <summary>
    /// Carried through Clone and CopyFrom and set to None by Reset; nothing in this class sets
    /// flags when a property changes.
    /// </summary>
    public UIDataFlags DirtyFlags { get; set; }
    public int LastSyncTick { get; set; }

    /// <summary>
    /// PassiveSkillSlots and LearningStats keep their default values and SkillProgress starts
    /// empty.
    /// </summary>
    public PlayerUIData()
    {
        Array.Fill(Inventory, InventorySlot.Empty);
        // Equipment needs a different placeholder at each index rather than one shared value, so
        // it is filled by InitializeEmptyEquipment instead of Array.Fill.
        InitializeEmptyEquipment(Equipment);
        Array.Fill(SkillHotbar, 0);
        Array.Fill(SkillLevels, 0);
        Array.Fill(SkillCooldownTicks, 0);
    }

    /// <summary>
    /// Copies the scalar properties, then copies every array element and SkillProgress entry into
    /// the clone's own arrays and list, so replacing a slot on the clone leaves this instance
    /// unchanged. The empty contents seeded by the constructor are fully overwritten, because each
    /// copy uses the full array length.
    /// </summary>
    public PlayerUIData Clone()
    {
        var clone = new PlayerUIData
        {
            PlayerId = PlayerId,
            DisplayName = DisplayName,
            ClassId = ClassId,
            Level = Level,
            Experience = Experience,
            ExperienceToNextLevel = ExperienceToNextLevel,
            SkillPoints = SkillPoints,
            Money = Money,
            TeamId = TeamId,
            Role = Role,
            GodModeActive = GodModeActive,
            Health = Health,
            MaxHealth = MaxHealth,
            Mana = Mana,
            MaxMana = MaxMana,
            Energy = Energy,
            MaxEnergy = MaxEnergy,
            Stamina = Stamina,
            MaxStamina = MaxStamina,
            IsAlive = IsAlive,
            PositionX = PositionX,
            PositionY = PositionY,
            ActiveAuraSkillId = ActiveAuraSkillId,
            DirtyFlags = DirtyFlags,
            LastSyncTick = LastSyncTick
        };

        Array.Copy(Inventory, clone.Inventory, InventorySize);
        Array.Copy(Equipment, clone.Equipment, EquipmentSlotCount);
        Array.Copy(SkillHotbar, clone.SkillHotbar, SkillSlotCount);
        Array.Copy(SkillLevels, clone.SkillLevels, SkillSlotCount);
        Array.Copy(SkillCooldownTicks, clone.SkillCooldownTicks, SkillSlotCount);
        clone.SkillProgress.AddRange(SkillProgress);
        Array.Copy(PassiveSkillSlots, clone.PassiveSkillSlots, PassiveSkillSlotCount);
        clone.LearningStats = LearningStats;
        return clone;
    }

    public void CopyFrom(PlayerUIData other)
    {
        // A copy onto itself is skipped; otherwise SkillProgress.Clear followed by AddRange from
        // the same list would leave the list empty.
        if (other == null || ReferenceEquals(this, other))
            return;

        PlayerId = other.PlayerId;
        DisplayName = other.DisplayName;
        ClassId = other.ClassId;
        Level = other.Level;
        Experience = other.Experience;
        ExperienceToNextLevel = other.ExperienceToNextLevel;
        SkillPoints = other.SkillPoints;
        Money = other.Money;
        TeamId = other.TeamId;
        Role = other.Role;
        GodModeActive = other.GodModeActive;
        Health = other.Health;
        MaxHealth = other.MaxHealth;
        Mana = other.Mana;
        MaxMana = other.MaxMana;
        Energy = other.Energy;
        MaxEnergy = other.MaxEnergy;
        Stamina = other.Stamina;
        MaxStamina = other.MaxStamina;
        IsAlive = other.IsAlive;
        PositionX = other.PositionX;
        PositionY = other.PositionY;
        ActiveAuraSkillId = other.ActiveAuraSkillId;

        DirtyFlags = other.DirtyFlags;
        LastSyncTick = other.LastSyncTick;

        Array.Copy(other.Inventory, Inventory, InventorySize);
        Array.Copy(other.Equipment, Equipment, EquipmentSlotCount);
        Array.Copy(other.SkillHotbar, SkillHotbar, SkillSlotCount);
        Array.Copy(other.SkillLevels, SkillLevels, SkillSlotCount);
        Array.Copy(other.SkillCooldownTicks, SkillCooldownTicks, SkillSlotCount);
        // Cleared first so the list ends up holding exactly the other instance's entries instead
        // of appending them to the old ones.
        SkillProgress.Clear();
        SkillProgress.AddRange(other.SkillProgress);
        Array.Copy(other.PassiveSkillSlots, PassiveSkillSlots, PassiveSkillSlotCount);
        LearningStats = other.LearningStats;
    }

    /// <summary>
    /// Returns the instance to empty state in place, keeping the same array and list objects so
    /// existing references to Inventory, Equipment and the others stay valid. Level returns to 1
    /// and IsAlive to true, matching the property initializers rather than zero.
    /// </summary>
    public void Reset()
    {
        PlayerId = 0;
        DisplayName = string.Empty;
        ClassId = string.Empty;
        Level = 1;
        Experience = 0;
        ExperienceToNextLevel = 0;
        SkillPoints = 0;
        Money = 0;
        TeamId = 0;
        Role = 0;
        GodModeActive = false;
        Health = 0f;
        MaxHealth = 0f;
        Mana = 0f;
        MaxMana = 0f;
        Energy = 0f;
        MaxEnergy = 0f;
        Stamina = 0f;
        MaxStamina = 0f;
        IsAlive = true;
        PositionX = 0f;
        PositionY = 0f;
        ActiveAuraSkillId = 0;

        DirtyFlags = UIDataFlags.None;
        LastSyncTick = 0;

        Array.Fill(Inventory, InventorySlot.Empty);
        InitializeEmptyEquipment(Equipment);
        Array.Fill(SkillHotbar, 0);
        Array.Fill(SkillLevels, 0);
        Array.Fill(SkillCooldownTicks, 0);
        SkillProgress.Clear();
        // Passive slots are cleared explicitly here because they may hold values from earlier use.
        Array.Fill(PassiveSkillSlots, default);
        LearningStats = default;
    }

    /// <summary>
    /// Out-of-range indexes, including negative ones, are ignored without error.
    /// </summary>
    public void SetInventorySlot(int index, InventorySlot slot)
    {
        if (index >= 0 && index < InventorySize)
            Inventory[index] = slot;
    }

    /// <summary>
    /// The EquipmentSlot value is used directly as the array index, in the same order
    /// InitializeEmptyEquipment uses. Values outside 0–7 are ignored.
    /// </summary>
    public void SetEquipment(EquipmentSlot slot, EquippedItem item)
    {
        var index = (int)slot;
        if (index >= 0 && index < EquipmentSlotCount)
            Equipment[index] = item;
    }

    public EquippedItem GetEquipment(EquipmentSlot slot)
    {
        var index = (int)slot;
        // An out-of-range slot yields EquippedItem.Empty, not the per-slot placeholder that the
        // array holds for empty slots.
        return index >= 0 && index < EquipmentSlotCount ? Equipment[index] : EquippedItem.Empty;
    }

    /// <summary>
    /// Index i receives EquippedItem.EmptySlot((EquipmentSlot)i), so each position holds a
    /// placeholder built for the EquipmentSlot with the same numeric value. The loop runs to the
    /// array's own length.
    /// </summary>
    private static void InitializeEmptyEquipment(EquippedItem[] equipment)
    {
        for (var i = 0; i < equipment.Length; i++)
            equipment[i] = EquippedItem.EmptySlot((EquipmentSlot)i);
    }
}
