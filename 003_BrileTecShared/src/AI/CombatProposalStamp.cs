/*
 * Stamps a combat proposal with the battle, actor, controlling owner, order revision and tick
 * window it was made for, and decides whether it may still be applied.
 */
namespace BrileTec.Shared.AI;

public readonly record struct CombatProposalStamp(
    int BattleId,
    int ActorId,
    int ControlOwnerId,
    int OrderRevision,
    int ObservationTick,
    int ExpiresAtTick)
{
    /// <summary>
    /// Every identity field must match exactly. The observation tick must be non-negative and not
    /// after the current tick, and the current tick must be before expiry. The window may be at
    /// most 250 ticks: observed at 100 and expiring at 400 is rejected. The span is computed as a
    /// long so extreme ticks cannot wrap.
    /// </summary>
    public bool CanApply(int battleId, int actorId, int ownerId, int orderRevision, int currentTick)
    {
        return BattleId == battleId
            && ActorId == actorId
            && ControlOwnerId == ownerId
            && OrderRevision == orderRevision
            && ObservationTick >= 0
            && ObservationTick <= currentTick
            && currentTick < ExpiresAtTick
            && (long)ExpiresAtTick - ObservationTick <= 250;
    }
}
