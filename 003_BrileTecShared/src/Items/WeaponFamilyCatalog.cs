using CombatCore.Attacks;

namespace BrileTec.Shared.Items;

/// <summary>
/// Resolves a weapon item to its behavioural family. Precedence: weapon-type category first
/// (bow/spear/dagger are unambiguous), then the visual shape hint, and finally the sword fallback
/// for swords and any shape the family catalog does not name.
/// </summary>
public static class WeaponFamilyCatalog
{
    /// <summary>
    /// Only types that are not listed, such as sword, fall through to the visual shape, so a sword
    /// shaped like a mace behaves as a mace.
    /// </summary>
    public static WeaponFamily Resolve(WeaponType weaponType, WeaponShapeKind shapeKind)
        => weaponType switch
        {
            WeaponType.None => WeaponFamily.Unarmed,
            WeaponType.Axe => WeaponFamily.Axe,
            WeaponType.Spear => WeaponFamily.Spear,
            WeaponType.Bow => WeaponFamily.Bow,
            WeaponType.Dagger => WeaponFamily.Dagger,
            _ => shapeKind switch
            {
                WeaponShapeKind.Dagger => WeaponFamily.Dagger,
                WeaponShapeKind.Mace => WeaponFamily.Mace,
                WeaponShapeKind.MagicStaff => WeaponFamily.Staff,
                WeaponShapeKind.Axe => WeaponFamily.Axe,
                WeaponShapeKind.Spear => WeaponFamily.Spear,
                WeaponShapeKind.Bow => WeaponFamily.Bow,
                _ => WeaponFamily.Sword,
            },
        };

    /// <summary>
    /// No item counts as unarmed.
    /// </summary>
    public static WeaponFamily Resolve(ItemTemplate? template)
        => template is null ? WeaponFamily.Unarmed : Resolve(template.WeaponType, template.Visual.ShapeKind);

    /// <summary>
    /// Structure-destruction multiplier for a family. Axe hits hardest against buildings;
    /// a bow contributes no material structure damage.
    /// </summary>
    public static float StructureDamageMultiplier(WeaponFamily family) => family switch
    {
        WeaponFamily.Axe => 1.5f,
        WeaponFamily.Mace => 1.25f,
        WeaponFamily.Sword => 1.0f,
        WeaponFamily.Spear => 0.75f,
        // Half a sword: stone is not what a dagger is aimed at.
        WeaponFamily.Dagger => 0.5f,
        WeaponFamily.Staff => 0.5f,
        WeaponFamily.Bow => 0f,
        _ => 0.25f, // Unarmed and any unresolved fallback.
    };

    public static float StructureDamageMultiplier(ItemTemplate? template)
        => StructureDamageMultiplier(Resolve(template));
}
