/*
 * Holds one beam path segment's endpoints, contact kind, normal and optional hit ids (defaulting
 * to 0 and -1); Length is the straight-line distance between the endpoints.
 */
using CombatCore.Determinism;

namespace BrileTec.Shared.Networking;

/// <summary>One visible beam-path segment.</summary>
public readonly record struct BeamPathSegmentSnapshot(
    System.Numerics.Vector2 Start,
    System.Numerics.Vector2 End,
    BeamContactKind Contact,
    System.Numerics.Vector2 Normal,
    int TargetEntityId = 0,
    int WallId = -1)
{
    public float Length => System.Numerics.Vector2.Distance(Start, End);
}
