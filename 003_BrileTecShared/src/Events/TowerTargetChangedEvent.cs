/*
 * Records a tower switching from one target entity id to another.
 */
namespace BrileTec.Shared.Events;

public readonly record struct TowerTargetChangedEvent(
    int TowerEntityId,
    int PreviousTargetId,
    int NewTargetId,
    int Tick) : ISimulationEvent;
