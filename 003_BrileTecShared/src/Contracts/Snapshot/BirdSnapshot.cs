using System.Numerics;

namespace BrileTec.Shared.Contracts.Snapshot;

/// <summary>
/// One bird as the server captures it and BirdSectionSerializer sends it, in wire order.
/// </summary>
public readonly record struct BirdSnapshot(
    int EntityId,
    int ArenaIndex,
    int TreeIndex,
    int Branch,
    byte Palette,
    BirdActivity Activity,
    Vector3 Position,
    Vector3 Velocity,
    float Heading,
    int PhaseTick,
    int Revision,
    Vector3 Destination,
    float DestinationHeading);
