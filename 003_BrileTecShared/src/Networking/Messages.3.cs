/*
 * Immutable value holders describe storm-link states: each entry records a caster, a rank, two
 * endpoint entities, the relay entities between them, the pulse and expiry ticks, and a corridor
 * radius, and the outer snapshot groups the entries. Both constructors copy the incoming list into
 * a new array, so later changes to the caller's list do not reach the snapshot.
 */
namespace BrileTec.Shared.Networking;

public sealed class StormLinkStateEntrySnapshot
{
    public StormLinkStateEntrySnapshot(
        int instanceId,
        int casterEntityId,
        int rank,
        int endpointAEntityId,
        int endpointBEntityId,
        IReadOnlyList<int> relayEntityIds,
        int pulseTick,
        int expiryTick,
        float corridorRadius = 1f)
    {
        InstanceId = instanceId;
        CasterEntityId = casterEntityId;
        Rank = rank;
        EndpointAEntityId = endpointAEntityId;
        EndpointBEntityId = endpointBEntityId;
        // A null relay list becomes an empty array, so RelayEntityIds is never null.
        RelayEntityIds = (relayEntityIds?.ToArray()) ?? Array.Empty<int>();
        PulseTick = pulseTick;
        ExpiryTick = expiryTick;
        CorridorRadius = corridorRadius;
    }

    public int InstanceId { get; }
    public int CasterEntityId { get; }
    public int Rank { get; }
    public int EndpointAEntityId { get; }
    public int EndpointBEntityId { get; }
    public IReadOnlyList<int> RelayEntityIds { get; }
    public int PulseTick { get; }
    public int ExpiryTick { get; }
    public float CorridorRadius { get; }
}

public sealed class StormLinkStateSnapshot
{
    /// <summary>
    /// Shared instance with no entries; the same null-to-empty rule in the constructor means States
    /// is never null either.
    /// </summary>
    public static readonly StormLinkStateSnapshot Empty = new(Array.Empty<StormLinkStateEntrySnapshot>());

    public StormLinkStateSnapshot(IReadOnlyList<StormLinkStateEntrySnapshot> states)
    {
        States = (states?.ToArray()) ?? Array.Empty<StormLinkStateEntrySnapshot>();
    }

    public IReadOnlyList<StormLinkStateEntrySnapshot> States { get; }
}
