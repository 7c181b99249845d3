/*
 * Stages of one simulation tick, numbered implicitly from 0 in declaration order.
 */
namespace BrileTec.Simulation.Core;

internal enum SimulationTickStage : byte
{
    Input,
    Attack,
    Skill,
    AI,
    Physics,
    Tower,
    Projectile,
    Respawn,
    Status,
    Resource,
    Damage,
    Wave,
    EventBus,
    Snapshot
}
