/*
 * Internal enumerations for the nested publish mode, the stages of a simulation tick, and the
 * severity of a stage failure.
 */
namespace BrileTec.Simulation.Core
{
    internal enum NestedPublishMode : byte
    {
        SameTick = 0,
    }

    /// <summary>
    /// Stage values ascend from 0 to 13 in the order listed.
    /// </summary>
    internal enum SimulationTickStage : byte
    {
        Input = 0,
        Attack = 1,
        Skill = 2,
        AI = 3,
        Physics = 4,
        Tower = 5,
        Projectile = 6,
        Respawn = 7,
        Status = 8,
        Resource = 9,
        Damage = 10,
        Wave = 11,
        EventBus = 12,
        Snapshot = 13,
    }

    internal enum StageFailureSeverity : byte
    {
        Recoverable = 0,
        TickInvalidating = 1,
        WorldFatal = 2,
    }
}
