/*
 * Immutable value type naming an arena index and its X/Z grid bounds.
 */
namespace BrileTec.Simulation.Settlement;

public readonly record struct SettlementArea(
    string Name,
    int ArenaIndex,
    int MinGridX,
    int MinGridZ,
    int MaxGridX,
    int MaxGridZ);
