using System.Numerics;

namespace BrileTec.Shared.WorldObjects;

/// <summary>The nearest hit against the world's box objects: where it lies along the
/// segment, where it is, and the face normal it was struck on.</summary>
public readonly record struct ObjectColliderHit(float Fraction, Vector3 Position, Vector3 Normal);
