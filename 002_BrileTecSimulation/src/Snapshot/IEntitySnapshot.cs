/*
 * A read-only snapshot view of an entity. It exposes planar position, team, alive state, health,
 * and attack timing: phase, start and commit ticks, direction, windup, strike and recovery tick
 * counts, locked target and animation preset.
 */
using CombatCore.Animation;
using BrileTec.Simulation.Combat;

namespace BrileTec.Simulation.Snapshot
{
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
        int AttackWindupTicks { get; }
        int AttackStrikeTicks { get; }
        int AttackRecoveryTicks { get; }
        int LockedTargetEntityId { get; }
        CombatAnimationPreset ActiveAttackPreset { get; }
    }
}
