namespace CombatCore.Damage;

/// <summary>
/// SimulationEventPayload packs the type into 4 bits, so every value stays within 0..15.
/// </summary>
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
    Bleed = 8,
    Explosion = 9,
    /// <summary>
    /// No damage type given; the default scaling leaves it unscaled.
    /// </summary>
    None = 10,
    /// <summary>
    /// Set at the top of the 4-bit range so new elements can be added before it.
    /// </summary>
    True = 15,

    // Other names the callers give the same types.
    Magic = Magical,
    Arcane = Magical,
    Normal = Physical,
    Ballistic = Physical,
    Cold = Ice,
    Burn = Fire,
    Necrotic = Shadow,
    Explosive = Explosion,
    Unspecified = None,
    Pure = True,
}
