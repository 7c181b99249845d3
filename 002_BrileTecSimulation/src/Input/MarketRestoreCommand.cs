using System;
using System.Collections.Generic;

namespace BrileTec.Simulation.Input;

/// <summary>
/// Deterministic server-only restore of the global Market board from PERSISTENCE.
/// Must be enqueued at the head of the authoritative pre-start input queue (before any
/// other gameplay command) so the restored listing ids replay the same way on every
/// participant. Never client-initiated.
/// </summary>
public sealed class MarketRestoreCommand : IOrderedCommand
{
    public const int MaxListingsPerCommand = 100;

    public int Tick { get; }
    public long NextListingId { get; }
    public IReadOnlyList<RestoredMarketListingRecord> Listings { get; }
    public int CommandId { get; }
    /// <summary>
    /// Always zero because this command belongs to no player or entity.
    /// </summary>
    public int SourceEntityId => 0;

    public MarketRestoreCommand(
        int tick,
        long nextListingId,
        IReadOnlyList<RestoredMarketListingRecord>? listings,
        int commandId = 0)
    {
        Tick = tick;
        NextListingId = nextListingId;
        // A null list becomes an empty array, so consumers can iterate Listings without a null
        // check; an empty restore is valid.
        Listings = listings ?? Array.Empty<RestoredMarketListingRecord>();
        CommandId = commandId;
    }
}
