namespace BrileTec.Shared.GameData;

/// <summary>
/// Values are implicit, so Self is 0 and inserting a member anywhere but the end renumbers every
/// later one.
/// </summary>
public enum SkillTargetMode : byte
{
    Self,
    Point,
    Direction,
}

/// <summary>
/// Values are positional, so a new theme goes after SupershockWamper to keep existing values
/// meaning the same theme.
/// </summary>
public enum SkillVisualTheme : byte
{
    Neutral,
    Fire,
    Frost,
    Nature,
    Poison,
    Shadow,
    Holy,
    Arcane,
    Lightning,
    SupershockGray,
    SupershockRadiat,
    SupershockWamper,
}

/// <summary>Presentation family selected by immutable skill content.</summary>
public enum SkillPresentationFamily
{
    None, Blast, FireDome, FireColumn, Beam, ArcBeam, Projectile, Burst, Aura,
    Cleave, Guard, Seismic, Lightning, Poison, Blink, Dive, Meteors, Summon,
    Web,
}

/// <summary>Structured character animation selected by content, never by a skill ID.</summary>
public enum SkillPoseKind
{
    None, WeaponSwap, Taunt, Cleave, Guard, Seismic, Bow, Teleport,
    /// <summary>One forward thrust for a beam or ranged-beam cast.</summary>
    CastPulse,
    /// <summary>Raised offering cast for bursts, aura, channels, and summons.</summary>
    CastBurst,
}

public enum SupershockPath : byte { None, GrayBang, RadiatPower, Wamper }

/// <summary>
/// None is the zero value, so a default-initialized requirement reads as None.
/// </summary>
public enum SkillWeaponRequirement : byte
{
    None,
    Melee,
    Ranged,
}

/// <summary>Durable element behavior used by combat apply, readout, and presentation.</summary>
public enum StatusFamily : byte { None, Poison, Burn }
