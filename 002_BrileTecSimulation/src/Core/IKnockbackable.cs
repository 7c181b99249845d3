/*
 * Adds settable planar knockback velocity and an end tick to a status-effect entity.
 */
namespace BrileTec.Simulation.Core
{
    public interface IKnockbackable : IStatusEffectEntity
    {
        float KnockbackVelX { get; set; }
        float KnockbackVelZ { get; set; }
        int KnockbackEndTick { get; set; }
    }
}
