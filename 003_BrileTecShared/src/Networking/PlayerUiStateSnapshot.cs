/*
 * Holds the HUD state sent for each player: class, level, experience and skill points, mana,
 * energy and stamina pools, inventory, equipment, hotbar, skill levels, cooldowns and progress,
 * plus focus hints. Both constructors replace null inputs with empty collections or an empty
 * string, so consumers can enumerate every list without a null check. Two integer fields are
 * clamped so they are never negative. The container also offers a shared Empty instance for
 * snapshots with no players.
 */
using System.Collections.Generic;
using BrileTec.Shared.UI;

namespace BrileTec.Shared.Networking;

/// <summary>
/// Lightweight HUD/status snapshot kept separate from high-frequency movement and combat packets.
/// Level, XP, skills and equipped items change on discrete gameplay events, while visible resource bars
/// are normally refreshed from the high-frequency PlayerResourceState section.
/// </summary>
public sealed class PlayerUiStateSnapshot
{
    public PlayerUiStateSnapshot(IReadOnlyList<PlayerUiStatePlayerSnapshot> players)
    {
        // A null list is stored as an empty array rather than as null.
        Players = players ?? System.Array.Empty<PlayerUiStatePlayerSnapshot>();
    }

    public IReadOnlyList<PlayerUiStatePlayerSnapshot> Players { get; }

    /// <summary>
    /// This instance is built once and returned on every access.
    /// </summary>
    public static PlayerUiStateSnapshot Empty { get; } =
        new PlayerUiStateSnapshot(System.Array.Empty<PlayerUiStatePlayerSnapshot>());
}

/// <summary>
/// Because this is a struct, default(PlayerUiStatePlayerSnapshot) skips the constructor and leaves
/// ClassId and every list property null, unlike values built through the constructor.
/// </summary>
public readonly struct PlayerUiStatePlayerSnapshot
{
    /// <summary>
    /// The parameters from skillCooldownTicks onward are optional, so callers that omit them get
    /// empty lists, zeros, false and a default learning-stats value.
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
        IReadOnlyList<int>? skillCooldownTicks = null,
        int activeAuraSkillId = 0,
        int focusLockRemainingTicks = 0,
        byte focusHudModeHint = 0,
        bool focusRefillActive = false,
        IReadOnlyList<SkillProgressSnapshot>? skillProgress = null,
        IReadOnlyList<PassiveSkillSlotSnapshot>? passiveSkillSlots = null,
        SkillLearningStatsSnapshot learningStats = default)
    {
        PlayerId = playerId;
        ClassId = classId ?? string.Empty;
        Level = level;
        Experience = experience;
        ExperienceToNextLevel = experienceToNextLevel;
        SkillPoints = skillPoints;
        // Resource values and their maxima are stored as given without clamping, so a value above
        // its maximum passes through unchanged.
        Mana = mana;
        MaxMana = maxMana;
        Energy = energy;
        MaxEnergy = maxEnergy;
        Stamina = stamina;
        MaxStamina = maxStamina;
        Inventory = inventory ?? System.Array.Empty<InventorySlot>();
        Equipment = equipment ?? System.Array.Empty<EquippedItem>();
        SkillHotbar = skillHotbar ?? System.Array.Empty<int>();
        SkillLevels = skillLevels ?? System.Array.Empty<int>();
        SkillCooldownTicks = skillCooldownTicks ?? System.Array.Empty<int>();
        // Negative values are clamped to 0 (for example, -3 becomes 0), and positive values pass
        // through unchanged.
        ActiveAuraSkillId = System.Math.Max(0, activeAuraSkillId);
        FocusLockRemainingTicks = System.Math.Max(0, focusLockRemainingTicks);
        // The hint byte is stored as given, with no range check.
        FocusHudModeHint = focusHudModeHint;
        FocusRefillActive = focusRefillActive;
        SkillProgress = skillProgress ?? System.Array.Empty<SkillProgressSnapshot>();
        PassiveSkillSlots = passiveSkillSlots ?? System.Array.Empty<PassiveSkillSlotSnapshot>();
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
