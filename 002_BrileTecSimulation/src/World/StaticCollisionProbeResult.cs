using Stride.Core.Mathematics;

namespace BrileTec.Simulation.World;

/// Collision probe result.
public readonly record struct StaticCollisionProbeResult(byte Kind,
    bool LowJumpable,
    Vector3 Center,
    Vector3 Size,
    float SurfaceGap,
    float Penetration)
{
    /// Internal sentinel for no blocking collider.
    public static readonly StaticCollisionProbeResult None = new(255, false, Vector3.Zero, Vector3.Zero, float.MaxValue, 0f);

    /// Whether any blocking collider contains the probe.
    public bool HasBlocker => Kind != 255;
}
