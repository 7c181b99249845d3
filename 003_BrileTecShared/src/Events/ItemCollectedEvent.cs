namespace BrileTec.Shared.Events;

/// <summary>
/// A player collected a quantity of an item.
/// </summary>
public readonly record struct ItemCollectedEvent(
    int PlayerId,
    int ItemTemplateId,
    int Quantity,
    int Tick) : ISimulationEvent;
