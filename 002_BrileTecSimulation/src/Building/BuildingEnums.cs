/*
 * Byte-backed enumerations for building line-of-sight modes, enclosure kinds, projectile types,
 * roof supports, skill projectile outcomes and tower debris parts.
 */
namespace BrileTec.Simulation.Building
{
    public enum BuildEnvironmentLosMode : byte
    {
        None = 0,
        Wall = 1,
        Ceiling = 2,
    }

    public enum BuildStructureEnvironmentKind : byte
    {
        None = 0,
        PartialEnclosure = 1,
        ClosedEnclosure = 2,
    }

    public enum ProjectileType : byte
    {
        Homing = 0,
        Straight = 1,
        AOE = 2,
        Piercing = 3,
    }

    public enum RoofSupportKind : byte
    {
        BuiltWall = 0,
        StaticWall = 1,
        DoorFrame = 2,
    }

    /// <summary>
    /// Internal, so projectile resolution outcomes are visible only within this assembly.
    /// </summary>
    internal enum SkillProjectileResolutionKind : byte
    {
        EntityHit = 0,
        WallHit = 1,
        Expired = 2,
    }

    public enum TowerDebrisPartKind : byte
    {
        Base = 0,
        Stem = 1,
        Head = 2,
        Weapon = 3,
    }
}
