/*
 * Holds an immutable per-player picture of class, level and experience, resource pools, inventory,
 * equipment, skill bars, cooldowns, focus state and skill learning data. Values are set only in
 * the constructor. It normalizes input so that a constructed snapshot has no null list or class
 * id, and its aura skill id and focus lock tick count are never negative. The snapshot class
 * groups players in a read-only list, with a shared Empty instance for the case of none.
 */
using System;
using System.Collections.Generic;
using BrileTec.Shared.UI;

namespace BrileTec.Shared.Networking;

public sealed class PlayerUiStateSnapshot
{
    public static PlayerUiStateSnapshot Empty { get; } = new(Array.Empty<PlayerUiStatePlayerSnapshot>());

    public PlayerUiStateSnapshot(IReadOnlyList<PlayerUiStatePlayerSnapshot> players)
    {
        // A null player list becomes an empty array, and a given list is kept by reference.
        Players = players ?? Array.Empty<PlayerUiStatePlayerSnapshot>();
    }

    public IReadOnlyList<PlayerUiStatePlayerSnapshot> Players { get; }
}

public readonly struct PlayerUiStatePlayerSnapshot
{
    /// <summary>
    /// Parameters from skillCooldownTicks onward are optional, so callers that leave them out get
    /// empty lists, zero counters, false and a default learning-stats value.
    /// </summary>
    public PlayerUiStatePlayerSnapshot(
        int playerId,
        string classId,
        int level,
        int experience,
        int experienceToNextLevel,
        int skillPoints,
        float mana,
        float maxMana,
        float energy,
        float maxEnergy,
        float stamina,
        float maxStamina,
        IReadOnlyList<InventorySlot> inventory,
        IReadOnlyList<EquippedItem> equipment,
        IReadOnlyList<int> skillHotbar,
        IReadOnlyList<int> skillLevels,
        IReadOnlyList<int> skillCooldownTicks = null,
        int activeAuraSkillId = 0,
        int focusLockRemainingTicks = 0,
        byte focusHudModeHint = 0,
        bool focusRefillActive = false,
        IReadOnlyList<SkillProgressSnapshot> skillProgress = null,
        IReadOnlyList<PassiveSkillSlotSnapshot> passiveSkillSlots = null,
        SkillLearningStatsSnapshot learningStats = default)
    {
        PlayerId = playerId;
        // Each reference input is swapped for an empty value when null, so readers can iterate
        // without null checks. This holds only for instances built through this constructor, since
        // a default-initialized struct leaves these properties null.
        ClassId = classId ?? string.Empty;
        Level = level;
        Experience = experience;
        ExperienceToNextLevel = experienceToNextLevel;
        SkillPoints = skillPoints;
        Mana = mana;
        MaxMana = maxMana;
        Energy = energy;
        MaxEnergy = maxEnergy;
        Stamina = stamina;
        MaxStamina = maxStamina;
        Inventory = inventory ?? Array.Empty<InventorySlot>();
        Equipment = equipment ?? Array.Empty<EquippedItem>();
        SkillHotbar = skillHotbar ?? Array.Empty<int>();
        SkillLevels = skillLevels ?? Array.Empty<int>();
        SkillCooldownTicks = skillCooldownTicks ?? Array.Empty<int>();
        // Negative values clamp to zero, so -5 ticks becomes 0, while positive values pass through
        // unchanged.
        ActiveAuraSkillId = Math.Max(0, activeAuraSkillId);
        FocusLockRemainingTicks = Math.Max(0, focusLockRemainingTicks);
        FocusHudModeHint = focusHudModeHint;
        FocusRefillActive = focusRefillActive;
        SkillProgress = skillProgress ?? Array.Empty<SkillProgressSnapshot>();
        PassiveSkillSlots = passiveSkillSlots ?? Array.Empty<PassiveSkillSlotSnapshot>();
        LearningStats = learningStats;
    }

    public int PlayerId { get; }
    public string ClassId { get; }
    public int Level { get; }
    public int Experience { get; }
    public int ExperienceToNextLevel { get; }
    public int SkillPoints { get; }
    public float Mana { get; }
    public float MaxMana { get; }
    public float Energy { get; }
    public float MaxEnergy { get; }
    public float Stamina { get; }
    public float MaxStamina { get; }
    public IReadOnlyList<InventorySlot> Inventory { get; }
    public IReadOnlyList<EquippedItem> Equipment { get; }
    public IReadOnlyList<int> SkillHotbar { get; }
    public IReadOnlyList<int> SkillLevels { get; }
    public IReadOnlyList<int> SkillCooldownTicks { get; }
    public int ActiveAuraSkillId { get; }
    public int FocusLockRemainingTicks { get; }
    public byte FocusHudModeHint { get; }
    public bool FocusRefillActive { get; }
    public IReadOnlyList<SkillProgressSnapshot> SkillProgress { get; }
    public IReadOnlyList<PassiveSkillSlotSnapshot> PassiveSkillSlots { get; }
    public SkillLearningStatsSnapshot LearningStats { get; }
}
