/*
 * Wraps a region number in its own type; equality compares Value.
 */
namespace CombatCore.Determinism;

public readonly record struct SimulationRegionId(int Value);
