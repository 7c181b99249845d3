namespace BrileTec.Shared.Combat;

public enum DamageType
{
    Physical = 0,
    Magical = 1,
    Fire = 2,
    Ice = 3,
    Lightning = 4,
    Poison = 5,
    Holy = 6,
    Shadow = 7,
    /// <summary>
    /// Set well apart from the elemental values so new elements can be added before it.
    /// </summary>
    True = 99,
}
