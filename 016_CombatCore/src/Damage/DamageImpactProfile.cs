namespace CombatCore.Damage;

/// <summary>
/// How a hit lands, for reactions and presentation. SimulationEventPayload packs it into 3 bits,
/// so every value stays within 0..7.
/// </summary>
public enum DamageImpactProfile : byte
{
    None = 0,
    Standard = 1,
    Heavy = 2,
    Piercing = 3,
    /// <summary>
    /// Explosions and other area blasts; like Piercing, they cut no limbs.
    /// </summary>
    Detonation = 4,
    StatusTick = 5,
    MagicHit = 6,

    // Other names the callers give the same profiles.
    Physical = None,
    Normal = Standard,
    NormalHit = Standard,
    Combat = Standard,
    Cut = Standard,
    Slash = Standard,
    QuickCut = Standard,
    Cleave = Standard,
    HeavyStrike = Heavy,
    WindupEnd = Heavy,
    AreaImpact = Heavy,
    GroundedImpact = Heavy,
    Pierce = Piercing,
    Crush = Piercing,
    Thrust = Piercing,
    Arrow = Piercing,
    Projectile = Piercing,
    TowerProjectile = Piercing,
    Explosion = Detonation,
    Strong = Detonation,
    Area = Detonation,
    AreaOfEffect = Detonation,
    EnvironmentalEruption = Detonation,
    Chronostorm = MagicHit,
    EnvironmentalForceField = MagicHit,
}
