/*
 * Byte-backed shop specialties, where None = 0 is also the enum's default value.
 */
namespace BrileTec.Shared.GameData;

public enum ShopSpecialty : byte
{
    None,
    Weapons,
    Armor,
    Supplies,
    Materials,
    Skills,
    Prototype
}
