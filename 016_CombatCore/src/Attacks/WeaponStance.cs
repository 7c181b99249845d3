namespace CombatCore.Attacks;

/// <summary>
/// Which of the two loadout slots is drawn: the primary weapon or the ranged offhand.
/// </summary>
public enum WeaponStance : byte
{
    Primary = 0,
    Ranged = 1,

    // Other names the callers give the same stances.
    Default = Primary,
    Main = Primary,
    MainHand = Primary,
    Melee = Primary,
    Weapon = Primary,
    Secondary = Ranged,
    OffHand = Ranged,
    DualWield = Ranged,
    AlternateStance = Ranged,
    Knockback = Ranged,
}
