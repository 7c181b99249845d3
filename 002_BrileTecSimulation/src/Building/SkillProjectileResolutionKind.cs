/*
 * Internal byte-backed outcomes that record how a skill projectile ended.
 */
namespace BrileTec.Simulation.Building;

internal enum SkillProjectileResolutionKind : byte
{
    EntityHit = 0,
    WallHit = 1,
    Expired = 2
}
