namespace CombatCore.Equipment;

/// <summary>
/// Attack modifier bytes as MeleeWeaponShape.ApplyModifier reads them: 1 makes the swing longer
/// and narrower, 2 heavier and wider; 0 changes nothing.
/// </summary>
public static class StyleModifierId
{
    public const byte None = 0;
    public const byte Precise = 1;
    public const byte Heavy = 2;
}
