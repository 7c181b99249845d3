using CombatCore.Attacks;

namespace BrileTec.Shared.Items;

/// <summary>
/// Bridges the per-instance <see cref="WeaponShapeKind"/> cosmetic to the shared <see cref="WeaponType"/> class taxonomy used by combat.
/// </summary>
public static class WeaponShapeKindExtensions
{
	/// <summary>
	/// Many shapes fold into Sword, so this is lossy: round-tripping through ToDefaultShapeKind can
	/// change the shape (Mace → Sword → Sword).
	/// </summary>
	public static WeaponType ToWeaponType(this WeaponShapeKind kind)
		=> kind switch
		{
			WeaponShapeKind.Spear => WeaponType.Spear,
			WeaponShapeKind.Axe => WeaponType.Axe,
			WeaponShapeKind.Bow => WeaponType.Ranged,
			WeaponShapeKind.Dagger => WeaponType.Sword,
			WeaponShapeKind.Greatsword => WeaponType.Sword,
			WeaponShapeKind.Mace => WeaponType.Sword,
			WeaponShapeKind.MagicStaff => WeaponType.Sword,
			_ => WeaponType.Sword,
		};

	/// <summary>Reverse bridge: pick a reasonable default cosmetic for a class when the author didn't pick one.</summary>
	public static WeaponShapeKind ToDefaultShapeKind(this WeaponType type)
		=> type switch
		{
			WeaponType.Spear => WeaponShapeKind.Spear,
			WeaponType.Axe => WeaponShapeKind.Axe,
			WeaponType.Magic => WeaponShapeKind.MagicStaff,
			WeaponType.Ranged => WeaponShapeKind.Bow,
			_ => WeaponShapeKind.Sword,
		};
}
