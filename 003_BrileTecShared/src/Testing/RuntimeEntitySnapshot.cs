/*
 * Immutable record of one entity's id, type, X/Z position, arena and alive flag.
 */
namespace BrileTec.Shared.Testing;

public sealed record RuntimeEntitySnapshot(
    int EntityId,
    string EntityType,
    float X,
    float Z,
    int ArenaIndex,
    bool IsAlive);
