/*
 * Classifies skills by pose, presentation family and status family. Each enum starts at None = 0,
 * so an unset value reads as none.
 */
namespace BrileTec.Shared.GameData;

public enum SkillPoseKind
{
    None,
    WeaponSwap,
    Taunt,
    Cleave,
    Guard,
    Seismic,
    Bow,
    Teleport,
    CastPulse,
    CastBurst
}

public enum SkillPresentationFamily
{
    None,
    Blast,
    FireDome,
    FireColumn,
    Beam,
    ArcBeam,
    Projectile,
    Burst,
    Aura,
    Cleave,
    Guard,
    Seismic,
    Lightning,
    Poison,
    Blink,
    Dive,
    Meteors,
    Summon,
    Web
}

public enum StatusFamily : byte
{
    None,
    Poison,
    Burn
}
