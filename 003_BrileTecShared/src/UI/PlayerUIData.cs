/*
 * Holds one player's UI snapshot: identity, progression, resources, position, a fixed 60-slot
 * inventory split into containers, equipment, skill slots and sync bookkeeping. The fixed arrays
 * are created once and never replaced, so Clone, CopyFrom and Reset write into them element by
 * element. The constructor and Reset put them into the same empty state, filling inventory with
 * InventorySlot.Empty and giving each equipment slot its own empty entry. ContainerOf and
 * IsRecentLootSlot map an inventory index to the recent-loot area or one of the two bags.
 */
using System;
using System.Collections.Generic;
using BrileTec.Shared.Networking;

namespace BrileTec.Shared.UI;

public sealed class PlayerUIData
{
    /// <summary>Leading container slots reserved as the 20 most recent item/currency pickups.</summary>
    public const int RecentLootSlots = 20;
    /// <summary>Slots per bag container (20..39 and 40..59).</summary>
    public const int BagSlots = 20;
    /// <summary>Number of bag containers.</summary>
    public const int BagCount = 2;
    /// <summary>First slot index of the bag containers.</summary>
    public const int BagRangeStart = RecentLootSlots;
    public const int InventorySize = 60;
    public const int EquipmentSlotCount = 9;
    public const int SkillSlotCount = 5;
    public const int PassiveSkillSlotCount = 2;

    /// <summary>True for the recent-loot container (slots 0-19).</summary>
    public static bool IsRecentLootSlot(int slotIndex) => slotIndex is >= 0 and < RecentLootSlots;

    /// <summary>Index of the container owning an inventory slot: 0 = recent loot, 1 and 2 = bags.</summary>
    public static int ContainerOf(int slotIndex)
    {
        // Negative indexes fall through here too, so they map to container 0, though
        // IsRecentLootSlot rejects them.
        if (slotIndex < RecentLootSlots) return 0;
        // Example: slot 25 gives 1, slot 45 gives 2. There is no upper check, so 60 or more also
        // gives 2.
        return slotIndex < RecentLootSlots + BagSlots ? 1 : 2;
    }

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
    /// <summary>
    /// Starts at 2, the same value Reset restores.
    /// </summary>
    public int DeviceCharge { get; set; } = 2;
    public float DeviceRecoveryRemainingSeconds { get; set; }

    public float Health { get; set; }
    public float MaxHealth { get; set; }
    public float Mana { get; set; }
    public float MaxMana { get; set; }
    public float Energy { get; set; }
    public float MaxEnergy { get; set; }
    public float Stamina { get; set; }
    public float MaxStamina { get; set; }
    public bool IsAlive { get; set; } = true;

    public float PositionX { get; set; }
    public float PositionY { get; set; }

    public InventorySlot[] Inventory { get; } = new InventorySlot[InventorySize];
    public EquippedItem[] Equipment { get; } = new EquippedItem[EquipmentSlotCount];

    public int[] SkillHotbar { get; } = new int[SkillSlotCount];
    public int[] SkillLevels { get; } = new int[SkillSlotCount];
    public int[] SkillCooldownTicks { get; } = new int[SkillSlotCount];
    public List<SkillProgressSnapshot> SkillProgress { get; } = new();
    public PassiveSkillSlotSnapshot[] PassiveSkillSlots { get; } = new PassiveSkillSlotSnapshot[PassiveSkillSlotCount];
    public SkillLearningStatsSnapshot LearningStats { get; set; }
    public int ActiveAuraSkillId { get; set; }

    /// <summary>
    /// With MaxHealth 0 the ratio is 1, not 0. Example: 30 of 120 gives 0.25.
    /// </summary>
    public float HealthRatio => MaxHealth > 0 ? Math.Clamp(Health / MaxHealth, 0f, 1f) : 1f;
    /// <summary>
    /// Truncates rather than rounds: a ratio of 0.999 gives 99.
    /// </summary>
    public int HealthPercent => (int)(HealthRatio * 100);

    public UIDataFlags DirtyFlags { get; set; }
    public int LastSyncTick { get; set; }

    public PlayerUIData()
    {
        // The constructor leaves PassiveSkillSlots, SkillProgress and LearningStats at their
        // defaults; Reset clears those too.
        Array.Fill(Inventory, InventorySlot.Empty);
        InitializeEmptyEquipment(Equipment);
        Array.Fill(SkillHotbar, 0);
        Array.Fill(SkillLevels, 0);
        Array.Fill(SkillCooldownTicks, 0);
    }

    public PlayerUIData Clone()
    {
        // The copy also takes DirtyFlags and LastSyncTick, so it keeps the source's pending sync
        // state.
        var copy = new PlayerUIData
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
            DeviceCharge = DeviceCharge,
            DeviceRecoveryRemainingSeconds = DeviceRecoveryRemainingSeconds,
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

        // Elements are copied into the clone's own arrays and list, so later slot assignments on
        // either object don't affect the other.
        Array.Copy(Inventory, copy.Inventory, InventorySize);
        Array.Copy(Equipment, copy.Equipment, EquipmentSlotCount);
        Array.Copy(SkillHotbar, copy.SkillHotbar, SkillSlotCount);
        Array.Copy(SkillLevels, copy.SkillLevels, SkillSlotCount);
        Array.Copy(SkillCooldownTicks, copy.SkillCooldownTicks, SkillSlotCount);
        copy.SkillProgress.AddRange(SkillProgress);
        Array.Copy(PassiveSkillSlots, copy.PassiveSkillSlots, PassiveSkillSlotCount);
        copy.LearningStats = LearningStats;
        return copy;
    }

    public void CopyFrom(PlayerUIData other)
    {
        // Skipping self-copy matters: SkillProgress.Clear would empty the list before AddRange
        // reads it, losing every entry.
        if (other == null || ReferenceEquals(this, other)) return;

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
        DeviceCharge = other.DeviceCharge;
        DeviceRecoveryRemainingSeconds = other.DeviceRecoveryRemainingSeconds;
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
        // The list is cleared first so entries from the previous state don't remain alongside the
        // copied ones.
        SkillProgress.Clear();
        SkillProgress.AddRange(other.SkillProgress);
        Array.Copy(other.PassiveSkillSlots, PassiveSkillSlots, PassiveSkillSlotCount);
        LearningStats = other.LearningStats;
    }

    /// <summary>
    /// Returns every field to the constructor's starting values, including Level 1, IsAlive true
    /// and DeviceCharge 2.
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
        DeviceCharge = 2;
        DeviceRecoveryRemainingSeconds = 0;
        Health = 0;
        MaxHealth = 0;
        Mana = 0;
        MaxMana = 0;
        Energy = 0;
        MaxEnergy = 0;
        Stamina = 0;
        MaxStamina = 0;
        IsAlive = true;
        PositionX = 0;
        PositionY = 0;
        ActiveAuraSkillId = 0;
        DirtyFlags = UIDataFlags.None;
        LastSyncTick = 0;

        Array.Fill(Inventory, InventorySlot.Empty);
        InitializeEmptyEquipment(Equipment);
        Array.Fill(SkillHotbar, 0);
        Array.Fill(SkillLevels, 0);
        Array.Fill(SkillCooldownTicks, 0);
        SkillProgress.Clear();
        Array.Fill(PassiveSkillSlots, default(PassiveSkillSlotSnapshot));
        LearningStats = default;
    }

    private static void InitializeEmptyEquipment(EquippedItem[] equipment)
    {
        // Slot i is cast to EquipmentSlot, so array order follows the enum's numeric values 0 to 8
        // and each entry is labelled with its own slot.
        for (int i = 0; i < equipment.Length; i++) equipment[i] = EquippedItem.EmptySlot((EquipmentSlot)i);
    }

    public void SetInventorySlot(int index, InventorySlot slot)
    {
        // Out-of-range indexes are ignored without error.
        if (index < 0 || index >= InventorySize) return;
        Inventory[index] = slot;
    }

    public void SetEquipment(EquipmentSlot slot, EquippedItem item)
    {
        int index = (int)slot;
        // Enum values outside 0..8 are ignored, matching how GetEquipment bounds the same index.
        if (index < 0 || index >= EquipmentSlotCount) return;
        Equipment[index] = item;
    }

    public EquippedItem GetEquipment(EquipmentSlot slot)
    {
        int index = (int)slot;
        // An out-of-range slot returns EquippedItem.Empty rather than a slot-specific empty entry.
        return index >= 0 && index < EquipmentSlotCount ? Equipment[index] : EquippedItem.Empty;
    }
}
