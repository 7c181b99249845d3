/*
 * Read-only view of one entity for snapshots: identity, team, a position on the X/Z plane, health,
 * and the timing and direction of its current attack.
 */
using CombatCore.Animation;
using BrileTec.Simulation.Combat;

namespace BrileTec.Simulation.Snapshot;

public interface IEntitySnapshot
{
    int EntityId { get; }
    float WorldX { get; }
    float WorldZ { get; }
    int TeamId { get; }
    bool IsAlive { get; }
    float Health { get; }
    float MaxHealth { get; }
    AttackPhase CurrentAttackPhase { get; }
    int LastAttackCommitTick { get; }
    int AttackPhaseStartTick { get; }
    float AttackPhaseDirX { get; }
    float AttackPhaseDirZ { get; }
    /// <summary>
    /// The windup, strike and recovery lengths are counted in ticks, like the int tick fields above
    /// them.
    /// </summary>
    int AttackWindupTicks { get; }
    int AttackStrikeTicks { get; }
    int AttackRecoveryTicks { get; }
    int LockedTargetEntityId { get; }
    CombatAnimationPreset ActiveAttackPreset { get; }
}
