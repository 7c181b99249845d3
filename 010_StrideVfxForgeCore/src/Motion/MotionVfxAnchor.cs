/*
 * Exposes a moving motion body as a VFX anchor. The body's state comes from either a player or a
 * handle, depending on which constructor was used.
 */
using System;

namespace StrideVfxForge.Core.Motion;

public sealed class MotionVfxAnchor : IVfxAnchor
{
    private readonly MotionHandle _handle;
    private readonly GuidedMotionPlayer _player;

    /// <summary>
    /// Leaves _player null, so TryState reads from the handle.
    /// </summary>
    public MotionVfxAnchor(MotionHandle handle) => _handle = handle;
    public MotionVfxAnchor(GuidedMotionPlayer player)
        => _player = player ?? throw new ArgumentNullException(nameof(player));

    private bool TryState(out MotionBodyState state)
    {
        // The player takes precedence. Its state is returned even after completion, and only the
        // alive flag becomes false.
        if (_player != null) { state = _player.State; return !_player.IsComplete; }
        return _handle.TryGetState(out state);
    }

    public bool TryGetWorldPosition(out VfxVec3 worldPosition)
    {
        var alive = TryState(out var state);
        // The position is still written when the body is not alive. A failed handle lookup yields
        // the default origin.
        worldPosition = new VfxVec3(state.Position.X, state.Position.Y, state.Position.Z);
        return alive;
    }

    public VfxVec3 Forward
    {
        get
        {
            if (!TryState(out var state)) return VfxVec3.Forward;
            // Rotates unit +Z by the body's quaternion. For example, an identity rotation gives
            // (0, 0, 1).
            var value = System.Numerics.Vector3.Transform(System.Numerics.Vector3.UnitZ, state.Rotation);
            return new VfxVec3(value.X, value.Y, value.Z);
        }
    }
}
