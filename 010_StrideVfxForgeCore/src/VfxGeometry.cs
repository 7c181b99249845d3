namespace StrideVfxForge.Core;

public enum VfxDistortionKind
{
    Pressure,
    Heat,
}

/// <summary>
/// Optional sampling contract for a 3D control point. A plain <see cref="VfxVec3"/> remains a point.
/// A class that also implements this interface may provide a segment without requiring extra fields.
/// </summary>
public interface IVfxSegmentAnchor
{
    /// <summary>Returns true when the object owns an active segment that is different from its point.</summary>
    bool TryGetSegment(out VfxVec3 start, out VfxVec3 endpoint);
}
