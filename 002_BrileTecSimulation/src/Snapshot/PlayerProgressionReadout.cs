/*
 * Copies a player's progression, resources, equipment, skill loadout and the catalog's class list
 * into new read-only arrays in one constructor pass, so later changes to the player's collections
 * do not show through. Skills and classes are sorted, so their order does not depend on the order
 * of the source collections.
 */
using BrileTec.Shared.GameData;
using BrileTec.Shared.UI;

namespace BrileTec.Simulation.Snapshot;

public sealed class PlayerProgressionReadout
{
    internal PlayerProgressionReadout(PlayerState player, GameDataCatalog data)
    {
        ClassId = player.Progression.ClassId;
        Level = player.Progression.Level;
        Experience = player.Progression.Experience;
        SkillPoints = player.Progression.SkillPoints;
        Mana = player.Resources.Mana;
        MaxMana = player.Resources.MaxMana;
        Stamina = player.Resources.Stamina;
        MaxStamina = player.Resources.MaxStamina;
        ActiveWeaponSlot = (int)player.EquipmentState.ActiveWeaponSlot;
        // Builds one entry per EquipmentSlot value, so Equipment has exactly as many items as the
        // enum has values.
        Equipment = Array.AsReadOnly(Enum.GetValues<EquipmentSlot>()
            .Select(slot => new EquippedItem(player.EquipmentState.GetSlot(slot).TemplateId, slot))
            .ToArray());

        Hotbar = Array.AsReadOnly(player.SkillLoadout.Slots.ToArray());
        PassiveSlots = Array.AsReadOnly(player.SkillLoadout.PassiveSlots.ToArray());
        // Sorted by skill id, so ids 7 and 2 come out as 2 then 7; a skill state's Level becomes
        // the record's Rank.
        LearnedSkills = Array.AsReadOnly(player.SkillLoadout.SkillStates
            .OrderBy(entry => entry.Key)
            .Select(entry => new Skill(entry.Key, entry.Value.Level, entry.Value.MasteryPoints))
            .ToArray());
        // The ordinal sort compares character codes, so "Archer" precedes "mage" and "Mage"
        // precedes "mage" regardless of culture.
        Classes = Array.AsReadOnly(data.Classes.Values
            .OrderBy(entry => entry.Id, StringComparer.Ordinal)
            .Select(entry => new ClassChoice(entry.Id, entry.DisplayName))
            .ToArray());
    }

    public string ClassId { get; }
    public int Level { get; }
    public int Experience { get; }
    public int SkillPoints { get; }
    public float Mana { get; }
    public float MaxMana { get; }
    public float Stamina { get; }
    public float MaxStamina { get; }
    public int ActiveWeaponSlot { get; }
    public IReadOnlyList<EquippedItem> Equipment { get; }
    public IReadOnlyList<int> Hotbar { get; }
    public IReadOnlyList<int> PassiveSlots { get; }
    public IReadOnlyList<Skill> LearnedSkills { get; }
    public IReadOnlyList<ClassChoice> Classes { get; }

    public sealed record Skill(int SkillId, int Rank, int MasteryPoints);
    public sealed record ClassChoice(string ClassId, string Name);
}
