/*
 * Records which option a player picked at a decision point, and when.
 */
namespace BrileTec.Shared.Events;

public readonly record struct DecisionChosenEvent(
    int PlayerId,
    int DecisionPointId,
    int OptionId,
    int Tick) : ISimulationEvent;
