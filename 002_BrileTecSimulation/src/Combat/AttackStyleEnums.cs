namespace BrileTec.Simulation.Combat;

/// <summary>
/// Attack style id.
/// </summary>
public enum AttackStyleId
{
    /// <summary>
    /// Each id's telegraph is chosen by name in Resolve, not by position, so adding an id here
    /// needs a matching case there.
    /// </summary>
    Slash,
    Thrust,
    Cleave,
    Sweep,
    Spin,
    Pommel,
    Standard,
    Lunge,
    Skewer,
    /// <summary>
    /// Weapon-specific movement modifier. Unlike the directional styles above, it
    /// has no generic click path: it is fired from a declared movement state
    /// (airborne dive for one-handed weapons), never as a selectable alternative.
    /// </summary>
    Plunge
}

/// <summary>
/// Per-style telegraph visual profile that the attack-telegraph layer reads.
/// Resolved from <see cref="AttackStyleId"/> via a switch.
/// </summary>
public enum AttackTelegraphProfile
{
    LateralSweep,    // Slash:    regular swing
    ForwardStab,     // Thrust:   regular straight
    HeavyChop,       // Cleave:   heavier
    WideArc,         // Sweep:    wider long arc
    Encircle,        // Spin:     encircles the body
    ShortPop,        // Pommel:   short pop
    MediumSwing,     // Standard: regular (configurable)
    PolearmDrive,    // Lunge:    long pole push
    SpearOverhead,   // Skewer:   overhead thrust
    GroundPlunge     // Plunge:   airborne downward strike
}
