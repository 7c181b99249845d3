/*
 * Weapon categories stored as a byte, with None as the unarmed case. The names after the primaries
 * are aliases that share their values, so parsing an alias yields the primary's value, and
 * formatting such a value may print any one of its names.
 */
namespace CombatCore.Attacks;

/// <summary>
/// 已裝備武器的戰鬥分類，決定附著類型與運動動畫。
/// 飾品、盔甲、消耗品與建築屬於獨立的槽類型，不屬於此處。
/// </summary>
public enum WeaponType : byte
{
    None = 0,
    Sword = 1,
    Bow = 2,
    Claw = 3,
    Spear = 4,
    Axe = 5,
    LongSword = 6,
    GreatSword = 7,
    Mace = 8,
    Dagger = 9,
    Halberd = 10,
    Shield = 11,
    SwordShield = 12,
    Whip = 13,
    Magic = 14,
    Familiar = 15,

    // Other names the callers give the same classes.
    Unarmed = None,
    UNARMED = None,
    Hand_to_Hand = None,
    Fists = None,
    SWORD = Sword,
    OneHandSword = Sword,
    Shortsword = Sword,
    Blade = Sword,
    Ranged = Bow,
    RangedLauncher = Bow,
    RangedTech = Bow,
    CLAWS = Claw,
    Polearm = Spear,
    Twinblade = LongSword,
    Hyperdash = GreatSword,
    TwoHanded = GreatSword,
    Mattock = Mace,
    Maces = Mace,
    Hammer = Mace,
    TwinSpears = Dagger,
    Magical = Magic,
}
