/*
 * Wraps a shard number in its own type, apart from region ids.
 */
namespace CombatCore.Determinism;

public readonly record struct SimulationShardId(int Value);
