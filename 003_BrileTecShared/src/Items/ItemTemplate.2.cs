/*
 * Defines one kind of item, with values normalized once in the constructor and exposed through
 * get-only properties. The constructor rejects bad ids and names, trims text, clamps numeric
 * limits, copies stats into a case-insensitive dictionary and turns non-positive passive skill ids
 * into null. The query methods only read that state: slot checks test mask bits, stat lookups go
 * through one shared key check, and stacking compares template ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileTec.Shared.UI;
using CombatCore.Attacks;

namespace BrileTec.Shared.Items;

public sealed class ItemTemplate
{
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
        WeaponType weaponType = WeaponType.None,
        int baseValue = 0,
        ItemVisualSpec? visual = null,
        SkillBookSpec? skillBook = null,
        int? passiveSkillId = null)
    {
        if (templateId <= 0)
            throw new ArgumentOutOfRangeException(nameof(templateId));

        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Name is required.", nameof(name));

        TemplateId = templateId;
        Name = name.Trim();
        Description = description?.Trim() ?? string.Empty;
        // A blank or whitespace rarity falls back to "Common".
        Rarity = string.IsNullOrWhiteSpace(rarity) ? "Common" : rarity.Trim();
        Stackable = stackable;
        // A stack size of at least 1 is kept even for non-stackable items, so a maxStack of 0
        // becomes 1.
        MaxStack = Math.Max(1, maxStack);
        MaxDurability = Math.Max(0, maxDurability);
        Category = category?.Trim() ?? string.Empty;
        // Copying keeps later changes to the caller's dictionary out of this template. Under the
        // case-insensitive comparer, input keys that differ only by case, such as "Heal" and
        // "heal", make the copy throw ArgumentException.
        Stats = stats != null
            ? new Dictionary<string, int>(stats, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        EquipSlots = equipSlots;
        WeaponType = weaponType;
        BaseValue = Math.Max(0, baseValue);
        Visual = visual ?? new ItemVisualSpec();
        SkillBook = skillBook;
        // Zero or negative ids, such as 0 or -3, are stored as null.
        PassiveSkillId = passiveSkillId == null || passiveSkillId.Value <= 0 ? null : passiveSkillId;
    }

    public int TemplateId { get; }
    public string Name { get; }
    public string Description { get; }
    public string Rarity { get; }
    public bool Stackable { get; }
    public int MaxStack { get; }
    public int MaxDurability { get; }
    public string Category { get; }
    public IReadOnlyDictionary<string, int> Stats { get; }
    public EquipmentSlotMask EquipSlots { get; }
    public WeaponType WeaponType { get; }
    public int BaseValue { get; }
    public ItemVisualSpec Visual { get; }
    public SkillBookSpec? SkillBook { get; }
    public int? PassiveSkillId { get; }

    public bool IsEquippable => EquipSlots != EquipmentSlotMask.None;

    /// <summary>
    /// Returns true when the slot's mask shares any bit with EquipSlots.
    /// </summary>
    public bool CanEquip(EquipmentSlot slot)
        => (EquipSlots & slot.ToMask()) != 0;

    public bool TryGetStatValue(string statKey, out int value)
    {
        // A blank key returns false before the dictionary lookup, which would throw on a null key.
        if (string.IsNullOrWhiteSpace(statKey))
        {
            value = 0;
            return false;
        }

        return Stats.TryGetValue(statKey, out value);
    }

    public bool TryGetHealAmount(out int amount)
        => TryGetPositiveStatAmount("Heal", out amount);

    public bool TryGetManaAmount(out int amount)
        => TryGetPositiveStatAmount("ManaRestore", out amount);

    public bool TryGetEnergyAmount(out int amount)
        => TryGetPositiveStatAmount("EnergyRestore", out amount);

    private bool TryGetPositiveStatAmount(string statKey, out int amount)
    {
        // A stat that is present but not positive is treated as absent. For example, Heal:-5
        // returns false with amount 0.
        if (TryGetStatValue(statKey, out amount) && amount > 0)
            return true;

        amount = 0;
        return false;
    }

    /// <summary>
    /// Only the template id and both Stackable flags are compared. MaxStack is not checked here.
    /// </summary>
    public bool IsStackableWith(ItemTemplate? other)
        => other is not null
           && Stackable
           && other.Stackable
           && other.TemplateId == TemplateId;

    public override string ToString()
    {
        var statsText = Stats.Count == 0
            ? "no stats"
            : string.Join(", ", Stats.Select(s => $"{s.Key}:{s.Value}"));

        return $"#{TemplateId} {Name} ({Rarity}) stack:{Stackable}/{MaxStack} dur:{MaxDurability} stats[{statsText}]";
    }
}
