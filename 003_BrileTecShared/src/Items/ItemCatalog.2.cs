/*
 * Byte-backed weapon families starting at Unarmed = 0, and display modes for dropped items
 * starting at Auto = 0.
 */
namespace BrileTec.Shared.Items;

public enum WeaponFamily : byte
{
    Unarmed,
    Sword,
    Dagger,
    Mace,
    Axe,
    Spear,
    Staff,
    Bow
}

public enum WorldDropPresentation : byte
{
    Auto,
    SmallItem,
    EquippedModel,
    CarriedBag,
}
