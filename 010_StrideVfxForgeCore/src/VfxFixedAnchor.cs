/*
 * Holds a settable world position and forward that stay resolvable until IsResolvable is cleared;
 * TryGetWorldPosition still outputs the stored position either way.
 */
namespace StrideVfxForge.Core;

public sealed class VfxFixedAnchor : IVfxAnchor
{
    public bool IsResolvable { get; set; } = true;

    public VfxFixedAnchor(VfxVec3 position, VfxVec3 forward)
    {
        WorldPosition = position;
        Forward = forward;
    }
    public VfxVec3 WorldPosition { get; set; }
    public VfxVec3 Forward { get; set; }

    public bool TryGetWorldPosition(out VfxVec3 worldPosition)
    {
        worldPosition = WorldPosition;
        return IsResolvable;
    }
}
