using System;
using System.Collections.Generic;
using System.Linq;
using CombatCore.Attacks;

namespace BrileTec.Shared.Items;

// Defines a type of item.
public sealed class ItemTemplate
{
    /// <summary>
    /// Only the id and name are rejected. Every other input is normalized rather than refused.
    /// </summary>
    public ItemTemplate(
        int templateId,
        string name,
        string description,
        string rarity,
        bool stackable,
        int maxStack,
        int maxDurability,
        string? category = null,
        IReadOnlyDictionary<string, int>? stats = null,
        EquipmentSlotMask equipSlots = EquipmentSlotMask.None,
        CombatCore.Attacks.WeaponType weaponType = default,
        int baseValue = 0,
        ItemVisualSpec? visual = null,
        SkillBookSpec? skillBook = null,
        int? passiveSkillId = null,
        bool adminBound = false,
        Combat.CuttingProfile? cutting = null)
    {
        if (templateId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(templateId));
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Name is required.", nameof(name));
        }

        TemplateId = templateId;
        Name = name.Trim();
        Description = description?.Trim() ?? string.Empty;
        // A blank or null rarity becomes "Common".
        Rarity = string.IsNullOrWhiteSpace(rarity) ? "Common" : rarity.Trim();
        Stackable = stackable;
        // At least 1 even for non-stackable items, so 0 or -3 becomes 1.
        MaxStack = Math.Max(1, maxStack);
        // Negative durability becomes 0.
        MaxDurability = Math.Max(0, maxDurability);
        Category = category?.Trim() ?? string.Empty;
        // The copy is case-insensitive, so "heal" finds "Heal", and later edits to the caller's
        // map do not show here. Source keys that differ only in case make the copy throw
        // ArgumentException.
        Stats = stats is null
            ? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, int>(stats, StringComparer.OrdinalIgnoreCase);
        EquipSlots = equipSlots;
        WeaponType = weaponType;
        // Clamped non-negative.
        BaseValue = Math.Max(0, baseValue);
        // A missing visual falls back to the default spec.
        Visual = visual ?? new ItemVisualSpec();
        SkillBook = skillBook;
        // 0 and negatives are normalized to null.
        PassiveSkillId = passiveSkillId is > 0 ? passiveSkillId : null;
        AdminBound = adminBound;
        // Each template given no profile gets its own new instance.
        Cutting = cutting ?? new Combat.CuttingProfile();
    }

    public Combat.CuttingProfile Cutting { get; }
    public int TemplateId { get; }
    public string Name { get; }
    public string Description { get; }
    public string Rarity { get; }
    public bool Stackable { get; }
    public int MaxStack { get; }
    public int MaxDurability { get; }

    // A free-form label, kept as plain text (not an enum). Empty when none was given.
    public string Category { get; }

    // Named stat contributions, keyed case-insensitively by a free text name
    // (e.g. "Heal", "ManaRestore", "EnergyRestore"). Copied from the
    // constructor argument.
    public IReadOnlyDictionary<string, int> Stats { get; }

    // Which equipment slot(s) this template can be worn in. EquipmentSlotMask.None
    // means the item is not equippable at all.
    public EquipmentSlotMask EquipSlots { get; }

    // The item's weapon type.
    public CombatCore.Attacks.WeaponType WeaponType { get; }

    // Vendor-reference price, never negative.
    public int BaseValue { get; }

    // The item's visual spec; default when none was given.
    public ItemVisualSpec Visual { get; }

    // Non-null only when this item is a skill book. null = never a skill
    // book.
    public SkillBookSpec? SkillBook { get; }

    // The item's passive skill id; null when none was given or it was not positive.
    public int? PassiveSkillId { get; }

    public bool AdminBound { get; }

    /// <summary>True when a non-empty equip slot set is declared.</summary>
    public bool IsEquippable => EquipSlots != EquipmentSlotMask.None;

    /// <summary>Checks whether this template can be worn in one client/UI slot.</summary>
    public bool CanEquip(UI.EquipmentSlot slot) =>
        (EquipSlots & slot.ToMask()) != EquipmentSlotMask.None;

    /// <summary>Reads a named numeric stat from this template's durable stat map.</summary>
    public bool TryGetStatValue(string statKey, out int value)
    {
        // A null key would make the dictionary lookup throw, so blank keys are answered as absent
        // before it.
        if (string.IsNullOrWhiteSpace(statKey))
        {
            value = 0;
            return false;
        }

        return Stats.TryGetValue(statKey, out value);
    }

    public bool TryGetHealAmount(out int amount) => TryGetPositiveStatAmount("Heal", out amount);

    public bool TryGetManaAmount(out int amount) => TryGetPositiveStatAmount("ManaRestore", out amount);

    public bool TryGetEnergyAmount(out int amount) => TryGetPositiveStatAmount("EnergyRestore", out amount);

    /// <summary>
    /// Zero or negative values count as absent. A Heal of -5 gives false with amount 0.
    /// </summary>
    private bool TryGetPositiveStatAmount(string statKey, out int amount)
    {
        if (TryGetStatValue(statKey, out amount) && amount > 0)
        {
            return true;
        }

        amount = 0;
        return false;
    }

    /// <summary>
    /// Both sides must be stackable and share a template id. A null other gives false.
    /// </summary>
    public bool IsStackableWith(ItemTemplate other) =>
        other is not null && Stackable && other.Stackable && other.TemplateId == TemplateId;

    public override string ToString()
    {
        var stats = Stats.Count == 0
            ? "no stats"
            : string.Join(", ", Stats.Select(s => $"{s.Key}:{s.Value}"));
        return $"#{TemplateId} {Name} ({Rarity}) stack:{Stackable}/{MaxStack} dur:{MaxDurability} stats[{stats}]";
    }
}
