using System.Text.Json.Serialization;

namespace StrideVfxForge.Core;

/// <summary>Local placement of a layer under the effect root (rotation in degrees, per axis).</summary>
public sealed record VfxTransformSpec
{
    [JsonConstructor]
    public VfxTransformSpec(VfxVec3 position, VfxVec3 rotationDegrees, VfxVec3 scale)
    {
        Position = position;
        RotationDegrees = rotationDegrees;
        Scale = scale;
    }

    /// <summary>Placed at a position, unrotated and unscaled.</summary>
    public VfxTransformSpec(VfxVec3 position) : this(position, VfxVec3.Zero, VfxVec3.One)
    {
    }

    public VfxVec3 Position { get; init; }
    public VfxVec3 RotationDegrees { get; init; }
    public VfxVec3 Scale { get; init; }

    public static VfxTransformSpec Identity { get; } = new(VfxVec3.Zero, VfxVec3.Zero, VfxVec3.One);
}
