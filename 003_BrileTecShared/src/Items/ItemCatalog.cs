using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrileTec.Shared.Items;

/// <summary>
/// Nine bits, 0 through 8, are in use, which leaves seven for new slots in the ushort.
/// </summary>
[System.Flags]
public enum EquipmentSlotMask : ushort
{
    None = 0,
    Weapon = 1 << 0,
    Offhand = 1 << 1,
    Armor = 1 << 2,
    Necklace = 1 << 3,
    Accessory = 1 << 4,
    Cosmetic = 1 << 5,
    Helmet = 1 << 6,
    Boots = 1 << 7,
    Device = 1 << 8,
    /// <summary>
    /// Any is 511 (0x1FF). A slot added above is outside Any until it is ORed in here.
    /// </summary>
    Any = Weapon | Offhand | Armor | Necklace | Accessory | Cosmetic | Helmet | Boots | Device,
}

/// <summary>
/// Body style for armor.
/// </summary>
public enum ArmorStyle : byte
{
    /// <summary>Cloth tunic silhouette, no metal palette override.</summary>
    None = 0,
    /// <summary>Cloth — robes, tunics, mages garb.</summary>
    Cloth = 1,
    /// <summary>Leather — hide buckles and straps.</summary>
    Leather = 2,
    /// <summary>Heavy plate — default chest fields, broad metal.</summary>
    Plate = 3,
    /// <summary>Heavy plate with fish-scale pauldrons.</summary>
    Scale = 4,
    /// <summary>Field crystalstuff — multiplies the per-plate and emblem light fields for a strong crystal-glow emission.</summary>
    Crystal = 5,
}

/// <summary>
/// The shared names carry different numbers than in WeaponShapeKind (Sword is 1 here and 0 there),
/// so a direct cast between the two maps to the wrong member.
/// </summary>
public enum WeaponFamily : byte
{
    Unarmed = 0,
    Sword = 1,
    Dagger = 2,
    Mace = 3,
    Axe = 4,
    Spear = 5,
    Staff = 6,
    Bow = 7,
}

/// <summary>
/// Bow is 6 here but 7 in WeaponFamily, and Sword is 0 here but 1 there; convert by name, not by
/// number.
/// </summary>
public enum WeaponShapeKind : byte
{
    /// <summary>Default — broad one-edged sword, the existing blade profile.</summary>
    Sword = 0,
    /// <summary>Shorter, narrower blade with a thin point. Reads as a knife/dagger.</summary>
    Dagger = 1,
    /// <summary>Longer, wider blade — the bigger sword silhouette.</summary>
    Greatsword = 2,
    /// <summary>Long thin point, narrow shaft. The thrust-style weapon.</summary>
    Spear = 3,
    /// <summary>Curved wedge axe blade. Blunt edge: heavy, slow swings.</summary>
    Axe = 4,
    /// <summary>Melee blunt — wood grip with a heavy stone/metal head on top. Hammer/mace silhouette.</summary>
    Mace = 5,
    /// <summary>Ranged — the equipped weapon becomes a recurve bow; the ammunition held in the other hand reads as the arrow.</summary>
    Bow = 6,
    /// <summary>Ranged — casting focus: bamboo shaft with a glowing crystal head. The Staff's ball fires its cast projectile.</summary>
    MagicStaff = 7,
}

/// <summary>
/// Here None is 0, unlike PommelStyle, where None is 3.
/// </summary>
public enum GuardStyle : byte
{
    None = 0,
    Crossguard = 1,
    Disc = 2,
    Curved = 3,
    Spiked = 4,
}

/// <summary>
/// None is 3, not 0, so a zero-initialized pommel reads as Round rather than None.
/// </summary>
public enum PommelStyle : byte
{
    Round = 0,
    Square = 1,
    Spiked = 2,
    None = 3,
}

/// <summary>
/// Where a creature loot stack materializes in the wider world once the
/// container settles. Defaults to auto-classification per item, but a
/// <c>WorldDropHint</c> can override the choice when a particular item should
/// always materialize as one specific shape (a named drop, or hiding a generated display model
/// behind a normal sack until we author an item-specific body).
/// </summary>
public enum WorldDropPresentation : byte
{
    /// <summary>Server picks per item shape and category. Bandaid → small bundle, sword → equipped, etc.</summary>
    Auto = 0,
    /// <summary>Force a small zip-tied bundle / scroll / pouch / etc. (<see cref="SmallItemRenderer"/>).</summary>
    SmallItem = 1,
    /// <summary>Force an equipped human model wearing/wielding the item — sword in hand, chest on torso, etc.</summary>
    EquippedModel = 2,
    /// <summary>Force the bundled-sack package (<see cref="WorldDropRenderer"/>) regardless of shape.</summary>
    CarriedBag = 3,
}
