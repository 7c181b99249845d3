/*
 * Byte-backed combat enumerations for attack modifiers, attack phases, attack spec kinds, attack
 * styles, telegraph profiles, damage source kinds and melee hit shapes.
 */
namespace BrileTec.Simulation.Combat
{
    public enum AttackModifierId : byte
    {
        None = 0,
        FastSplash = 1,
        SlowAOE = 2,
    }

    /// <summary>
    /// Steady is zero, so a default-initialised phase reads as Steady.
    /// </summary>
    public enum AttackPhase : byte
    {
        Steady = 0,
        Preparing = 1,
        Strike = 2,
        Recovery = 3,
        Repositioning = 4,
    }

    /// <summary>
    /// None is zero, so an unset spec kind reads as None rather than Melee.
    /// </summary>
    public enum AttackSpecKind : byte
    {
        None = 0,
        Melee = 1,
        Ranged = 2,
    }

    /// <summary>
    /// Styles are numbered 0 to 12 without gaps; Slash is the default value.
    /// </summary>
    public enum AttackStyleId : byte
    {
        Slash = 0,
        Thrust = 1,
        Cleave = 2,
        Sweep = 3,
        Spin = 4,
        Pommel = 5,
        Standard = 6,
        Lunge = 7,
        Skewer = 8,
        Plunge = 9,
        BowShot = 10,
        BowPrecise = 11,
        BowRapid = 12,
    }

    public enum AttackTelegraphProfile : byte
    {
        Default = 0,
        LateralSweep = 1,
        ForwardStab = 2,
        HeavyChop = 3,
        WideArc = 4,
        Encircle = 5,
        ShortPop = 6,
        MediumSwing = 7,
        PolearmDrive = 8,
        SpearOverhead = 9,
        GroundPlunge = 10,
    }

    /// <summary>
    /// Unspecified is zero, so a default-initialised source reads as Unspecified.
    /// </summary>
    public enum DamageSourceKind : byte
    {
        Unspecified = 0,
        Player = 1,
        Creature = 2,
        Tower = 3,
    }

    public enum MeleeShapeKind : byte
    {
        Capsule = 0,
        Wedge = 1,
        Trapezoid = 2,
        Radial = 3,
    }
}
