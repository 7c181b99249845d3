/*
 * Status-effect entity that also carries a planar knockback velocity and an end tick.
 */
namespace BrileTec.Simulation.Core;

public interface IKnockbackable : IStatusEffectEntity
{
    float KnockbackVelX { get; set; }
    float KnockbackVelZ { get; set; }
    int KnockbackEndTick { get; set; }
}
