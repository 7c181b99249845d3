/*
 * Maps each weapon type to a fixed melee hit shape and to its list of selectable attack styles.
 * Resolve picks the base shape, and any type without its own case, Bow included, falls back to
 * Default. The two-argument overload combines that shape with a style looked up in
 * AttackStyleCatalog. The style helpers read Entries and fall back to hard-coded styles when a
 * type has no entry or an index is out of range, so each of them returns a usable style.
 */
using System.Collections.Generic;
using CombatCore.Attacks;

namespace BrileTec.Simulation.Combat;

public static class MeleeWeaponShapes
{
    public static MeleeWeaponShape Default { get; } = new(2.25f, 0.95f, 0.5f, -0.25f, 0.55f, 0.025f, MeleeShapeKind.Capsule);

    public static MeleeWeaponShape Sword { get; } = new(2.7f, 1.1f, 0.5f, 0f, 1f, 0.025f, MeleeShapeKind.Capsule);

    public static MeleeWeaponShape Spear { get; } = new(3.2f, 0.55f, 0.5f, 0f, 1f, 0.025f, MeleeShapeKind.Capsule);

    public static MeleeWeaponShape Axe { get; } = new(2f, 1.6f, 0.5f, 0f, 1f, 0.025f, MeleeShapeKind.Trapezoid);

    public static MeleeWeaponShape Claw { get; } = new(1.8f, 1.3f, 0.4f, 0f, 1f, 0.025f, MeleeShapeKind.Capsule);

    public static MeleeWeaponShape Resolve(WeaponType weaponType) => weaponType switch
    {
        WeaponType.Sword => Sword,
        WeaponType.Spear => Spear,
        WeaponType.Axe => Axe,
        WeaponType.Claw => Claw,
        _ => Default
    };

    /// <summary>
    /// The result is whatever ApplyTo derives from the base shape, which is passed with in as a
    /// read-only reference.
    /// </summary>
    public static MeleeWeaponShape Resolve(WeaponType weaponType, AttackStyleId styleId)
    {
        var (shape, style) = ResolveWithStyle(weaponType, styleId);
        return style.ApplyTo(in shape);
    }

    /// <summary>
    /// Returns the base shape untouched next to the style, so a caller can hold both and apply the
    /// style itself.
    /// </summary>
    public static (MeleeWeaponShape Shape, AttackStyle Style) ResolveWithStyle(WeaponType weaponType, AttackStyleId styleId)
    {
        var baseShape = Resolve(weaponType);
        var style = AttackStyleCatalog.Get(styleId);
        return (baseShape, style);
    }

    /// <summary>
    /// An entry whose default index lies outside its style list is handled like a missing entry,
    /// and types absent from Entries, such as WeaponType.None, get Slash. For Spear, index 0 gives
    /// Thrust.
    /// </summary>
    public static AttackStyleId DefaultPrimaryStyle(WeaponType weaponType)
    {
        if (Entries.TryGetValue(weaponType, out var entry) &&
            entry.DefaultPrimaryIndex >= 0 &&
            entry.DefaultPrimaryIndex < entry.AvailableStyles.Count)
        {
            return entry.AvailableStyles[entry.DefaultPrimaryIndex];
        }

        return AttackStyleId.Slash;
    }

    /// <summary>
    /// Same checks as the primary lookup, with Thrust as the fallback. For Axe, index 1 gives
    /// Slash.
    /// </summary>
    public static AttackStyleId DefaultSecondaryStyle(WeaponType weaponType)
    {
        if (Entries.TryGetValue(weaponType, out var entry) &&
            entry.DefaultSecondaryIndex >= 0 &&
            entry.DefaultSecondaryIndex < entry.AvailableStyles.Count)
        {
            return entry.AvailableStyles[entry.DefaultSecondaryIndex];
        }

        return AttackStyleId.Thrust;
    }

    /// <summary>
    /// An out-of-range index falls back to the primary default: StyleAtIndex(Spear, 5) sees 3
    /// styles, so it returns DefaultPrimaryStyle(Spear), which is Thrust.
    /// </summary>
    public static AttackStyleId StyleAtIndex(WeaponType weaponType, int index)
    {
        if (Entries.TryGetValue(weaponType, out var entry) &&
            index >= 0 &&
            index < entry.AvailableStyles.Count)
        {
            return entry.AvailableStyles[index];
        }

        return DefaultPrimaryStyle(weaponType);
    }

    /// <summary>
    /// Zero for types without an entry, even though the lookups above still return Slash or Thrust
    /// for them.
    /// </summary>
    public static int AvailableStyleCount(WeaponType weaponType) =>
        Entries.TryGetValue(weaponType, out var entry) ? entry.AvailableStyles.Count : 0;

    public static bool SupportsStyle(WeaponType weaponType, AttackStyleId styleId)
    {
        // A type missing from Entries supports only Slash, which matches the primary fallback.
        if (!Entries.TryGetValue(weaponType, out var entry))
        {
            return styleId == AttackStyleId.Slash;
        }

        for (int index = 0; index < entry.AvailableStyles.Count; index++)
        {
            if (entry.AvailableStyles[index] == styleId)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Authoritative per-weapon catalog: shape, selectable attack styles, and default style indices.
    /// </summary>
    public static IReadOnlyDictionary<WeaponType, WeaponShapeEntry> Entries { get; } = new Dictionary<WeaponType, WeaponShapeEntry>
    {
        [WeaponType.Sword] = new(Sword,
            new[] { AttackStyleId.Standard, AttackStyleId.Thrust, AttackStyleId.Slash, AttackStyleId.Pommel },
            0, 1),
        [WeaponType.Spear] = new(Spear,
            new[] { AttackStyleId.Thrust, AttackStyleId.Lunge, AttackStyleId.Skewer },
            0, 1),
        [WeaponType.Axe] = new(Axe,
            new[] { AttackStyleId.Cleave, AttackStyleId.Slash, AttackStyleId.Spin },
            0, 1),
        [WeaponType.Claw] = new(Claw,
            new[] { AttackStyleId.Slash, AttackStyleId.Thrust, AttackStyleId.Spin },
            0, 1),
        [WeaponType.Bow] = new(Default,
            new[] { AttackStyleId.BowShot, AttackStyleId.BowPrecise, AttackStyleId.BowRapid },
            0, 1),
    };
}
