/*
 * Holds each beam cast's identity with its ordered segment list, gathered into one state object
 * that has a shared empty instance for the no-path case.
 */
using BrileTec.Shared.Contracts.Snapshot;

namespace BrileTec.Shared.Networking;

public sealed record BeamPathEntrySnapshot(int CastId, IReadOnlyList<BeamPathSegmentSnapshot> Segments);

public sealed class BeamPathStateSnapshot
{
    public BeamPathStateSnapshot(IReadOnlyList<BeamPathEntrySnapshot> paths) => Paths = paths;

    public IReadOnlyList<BeamPathEntrySnapshot> Paths { get; }

    public static BeamPathStateSnapshot Empty { get; } =
        new(Array.Empty<BeamPathEntrySnapshot>());
}
