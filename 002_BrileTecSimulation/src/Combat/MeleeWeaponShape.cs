/*
 * Defines melee hit shapes as a record of dimensions with a reach formula and size modifiers, plus
 * a static catalogue that maps weapon types to base shapes and ordered attack-style lists. Callers
 * resolve a base shape by weapon type, can pair it with a style from AttackStyleCatalog, and pick
 * styles by index or through primary and secondary defaults. Modifier bytes reshape a shape, and
 * the style-aware overload filters which modifiers apply. Lookups for weapon types without an
 * entry fall back to the Default shape and to Slash or Thrust styles.
 */
using System;
using System.Collections.Generic;
using CombatCore.Attacks;

namespace BrileTec.Simulation.Combat
{
    /// <summary>
    /// Immutable value describing a hit area; every transformation returns a modified copy through
    /// with-expressions.
    /// </summary>
    public record struct MeleeWeaponShape(
        float Length,
        float Width,
        float Offset,
        float LateralOffset,
        float TargetRadiusFactor,
        float HitPadding,
        MeleeShapeKind Kind)
    {
        /// <summary>
        /// A negative targetRadius counts as zero. Example for Default with targetRadius 1 gives
        /// 0.5 + 2.25 + 0.475 + 0.55 + 0.025 = 3.8.
        /// </summary>
        public float MaxReach(float targetRadius) =>
            Offset + Length + Width * 0.5f + MathF.Max(0f, targetRadius) * TargetRadiusFactor + HitPadding;

        /// <summary>
        /// Changes only Length and Width. Offset, LateralOffset and Kind are carried over
        /// unchanged.
        /// </summary>
        public MeleeWeaponShape WithScale(float lengthScale, float widthScale)
        {
            // Each factor is clamped into [0.4, 2.0], so 3.0 becomes 2.0 and 0.1 becomes 0.4.
            float clampedLength = MathF.Max(0.4f, MathF.Min(2.0f, lengthScale));
            float clampedWidth = MathF.Max(0.4f, MathF.Min(2.0f, widthScale));
            return this with { Length = Length * clampedLength, Width = Width * clampedWidth };
        }

        public static MeleeWeaponShape ApplyModifier(MeleeWeaponShape baseShape, byte modifierByte)
        {
            switch (modifierByte)
            {
                // Modifier 1 lengthens and narrows the shape. Both factors lie inside the clamp
                // range, so Sword becomes Length 3.834 and Width 0.605.
                case 1:
                    return baseShape.WithScale(1.42f, 0.55f);
                
                // Modifier 2 skips WithScale, so its factors are never clamped. It resets Offset
                // to 0 and forces Trapezoid, turning Sword into Length 1.215 and Width 2.86.
                case 2:
                    return baseShape with
                    {
                        Length = baseShape.Length * 0.45f,
                        Width = baseShape.Width * 2.6f,
                        Offset = 0f,
                        Kind = MeleeShapeKind.Trapezoid
                    };
                
                // Zero and every byte above 2 leave the shape unchanged.
                default:
                    return baseShape;
            }
        }

        public static MeleeWeaponShape ApplyModifier(MeleeWeaponShape baseShape, byte modifierByte, AttackStyleId styleId)
        {
            // Filtering first means a modifier the style rejects becomes 0 and returns the base
            // shape without calling the two-argument overload.
            byte effectiveModifier = ResolveModifierForStyle(modifierByte, styleId);
            return effectiveModifier == 0
                ? baseShape
                : ApplyModifier(baseShape, effectiveModifier);
        }

        /// <summary>
        /// Modifier 1 is kept for every style. Modifier 2 is kept only for the default
        /// AttackStyleId value or Standard. Any other combination yields 0, so modifier 2 with
        /// Thrust is dropped.
        /// </summary>
        public static byte ResolveModifierForStyle(byte modifierByte, AttackStyleId styleId)
        {
            return modifierByte switch
            {
                1 => (byte)1,
                2 when styleId == default || styleId == AttackStyleId.Standard => (byte)2,
                _ => (byte)0
            };
        }
    }

    public static class MeleeWeaponShapes
    {
        /// <summary>
        /// Fallback shape, used for Bow and for any weapon type that Resolve does not list. It is
        /// the only preset with a nonzero LateralOffset and a TargetRadiusFactor below 1.
        /// </summary>
        public static MeleeWeaponShape Default { get; } = new(
            Length: 2.25f,
            Width: 0.95f,
            Offset: 0.5f,
            LateralOffset: -0.25f,
            TargetRadiusFactor: 0.55f,
            HitPadding: 0.025f,
            Kind: MeleeShapeKind.Capsule);

        public static MeleeWeaponShape Sword { get; } = new(
            Length: 2.7f,
            Width: 1.1f,
            Offset: 0.5f,
            LateralOffset: 0.00f,
            TargetRadiusFactor: 1.0f,
            HitPadding: 0.025f,
            Kind: MeleeShapeKind.Capsule);

        public static MeleeWeaponShape Spear { get; } = new(
            Length: 3.2f,
            Width: 0.55f,
            Offset: 0.5f,
            LateralOffset: 0.00f,
            TargetRadiusFactor: 1.0f,
            HitPadding: 0.025f,
            Kind: MeleeShapeKind.Capsule);

        public static MeleeWeaponShape Axe { get; } = new(
            Length: 2.0f,
            Width: 1.6f,
            Offset: 0.5f,
            LateralOffset: 0.00f,
            TargetRadiusFactor: 1.0f,
            HitPadding: 0.025f,
            Kind: MeleeShapeKind.Trapezoid);

        public static MeleeWeaponShape Claw { get; } = new(
            Length: 1.8f,
            Width: 1.3f,
            Offset: 0.4f,
            LateralOffset: 0.00f,
            TargetRadiusFactor: 1.0f,
            HitPadding: 0.025f,
            Kind: MeleeShapeKind.Capsule);

        /// <summary>
        /// 各武器形状条目（基础形状 + 默认主副样式 + 可用样式列表）。
        /// </summary>
        public static IReadOnlyDictionary<WeaponType, WeaponShapeEntry> Entries { get; } =
            new Dictionary<WeaponType, WeaponShapeEntry>
            {
                [WeaponType.Sword] = new WeaponShapeEntry(
                    Sword,
                    new[] { AttackStyleId.Standard, AttackStyleId.Thrust, AttackStyleId.Slash, AttackStyleId.Pommel },
                    0,
                    1),
                [WeaponType.Spear] = new WeaponShapeEntry(
                    Spear,
                    new[] { AttackStyleId.Thrust, AttackStyleId.Lunge, AttackStyleId.Skewer },
                    0,
                    1),
                [WeaponType.Axe] = new WeaponShapeEntry(
                    Axe,
                    new[] { AttackStyleId.Cleave, AttackStyleId.Slash, AttackStyleId.Spin },
                    0,
                    1),
                [WeaponType.Claw] = new WeaponShapeEntry(
                    Claw,
                    new[] { AttackStyleId.Slash, AttackStyleId.Thrust, AttackStyleId.Spin },
                    0,
                    1),
                [WeaponType.Bow] = new WeaponShapeEntry(
                    Default,
                    new[] { AttackStyleId.BowShot, AttackStyleId.BowPrecise, AttackStyleId.BowRapid },
                    0,
                    1),
            };

        /// <summary>
        /// Any weapon type not matched here, including Bow, resolves to Default. This agrees with
        /// the Bow entry's shape.
        /// </summary>
        public static MeleeWeaponShape Resolve(WeaponType weaponType) => weaponType switch
        {
            WeaponType.Sword => Sword,
            WeaponType.Spear => Spear,
            WeaponType.Axe => Axe,
            WeaponType.Claw => Claw,
            _ => Default,
        };

        /// <summary>基础形状 × 样式修饰的解析结果。</summary>
        public static MeleeWeaponShape Resolve(WeaponType weaponType, AttackStyleId styleId)
        {
            // The style is applied on top of the unmodified base shape. Modifier bytes play no
            // part in this path.
            var (baseShape, style) = ResolveWithStyle(weaponType, styleId);
            return style.ApplyTo(baseShape);
        }

        /// <summary>返回基础形状与目标样式定义。</summary>
        public static (MeleeWeaponShape baseShape, AttackStyle style) ResolveWithStyle(
            WeaponType weaponType, AttackStyleId styleId)
        {
            // The base shape comes from the switch above, not from Entries, so a weapon needs no
            // entry to get a shape.
            var baseShape = Resolve(weaponType);
            var style = AttackStyleCatalog.Get(styleId);
            return (baseShape, style);
        }

        /// <summary>主攻时的默认样式（条目未注册时回退 Slash 样式）。</summary>
        public static AttackStyleId DefaultPrimaryStyle(WeaponType weaponType)
        {
            // Every registered entry uses primary index 0, so Sword yields Standard and Spear
            // yields Thrust.
            if (Entries.TryGetValue(weaponType, out var entry) &&
                entry.DefaultPrimaryIndex >= 0 &&
                entry.DefaultPrimaryIndex < entry.AvailableStyles.Count)
            {
                return entry.AvailableStyles[entry.DefaultPrimaryIndex];
            }

            // Used when the weapon has no entry or its index is out of range.
            return AttackStyleId.Slash;
        }

        /// <summary>副攻时的默认样式。</summary>
        public static AttackStyleId DefaultSecondaryStyle(WeaponType weaponType)
        {
            // Secondary index is 1 in every entry. Sword yields Thrust, Spear Lunge, Axe Slash,
            // Claw Thrust and Bow BowPrecise.
            if (Entries.TryGetValue(weaponType, out var entry) &&
                entry.DefaultSecondaryIndex >= 0 &&
                entry.DefaultSecondaryIndex < entry.AvailableStyles.Count)
            {
                return entry.AvailableStyles[entry.DefaultSecondaryIndex];
            }

            // Fallback for a missing entry or an out-of-range secondary index.
            return AttackStyleId.Thrust;
        }

        /// <summary>按索引取样式。</summary>
        public static AttackStyleId StyleAtIndex(WeaponType weaponType, int index)
        {
            if (Entries.TryGetValue(weaponType, out var entry) &&
                index >= 0 &&
                index < entry.AvailableStyles.Count)
            {
                return entry.AvailableStyles[index];
            }

            // An out-of-range index falls back to the primary style, so Axe with index 5 returns
            // Cleave. A weapon with no entry ends at Slash.
            return DefaultPrimaryStyle(weaponType);
        }

        /// <summary>该武器可用样式数（无条目则 0）。</summary>
        public static int AvailableStyleCount(WeaponType weaponType)
        {
            // Callers can cycle indices in [0, count). With a count of 0, StyleAtIndex still
            // returns Slash.
            return Entries.TryGetValue(weaponType, out var entry) ? entry.AvailableStyles.Count : 0;
        }

        /// <summary>判断某武器是否支持指定样式。</summary>
        public static bool SupportsStyle(WeaponType weaponType, AttackStyleId styleId)
        {
            if (!Entries.TryGetValue(weaponType, out var entry))
            {
                // Weapons with no entry accept only Slash, the same style that DefaultPrimaryStyle
                // and StyleAtIndex return for them.
                return styleId == AttackStyleId.Slash;
            }

            // Linear scan in catalogue order. The style lists have at most four items.
            for (int i = 0; i < entry.AvailableStyles.Count; i++)
            {
                if (entry.AvailableStyles[i] == styleId) return true;
            }

            return false;
        }
    }
}
