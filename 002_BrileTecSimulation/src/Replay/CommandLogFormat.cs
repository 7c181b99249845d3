/*
 * Records for a command log's header (version, seed, tick rate, content hash, identity) and its
 * per-tick player joins.
 */
using System.Text.Json;

namespace BrileTec.Simulation.Replay;

public sealed record CommandLogHeader(
    int Version,
    ulong Seed,
    int TickRate,
    string ContentHash)
{
    public CommandLogIdentity Identity { get; init; }
}

public sealed record CommandLogPlayerJoin(
    int Tick,
    int PlayerId,
    string Name);
