/*
 * Wraps a slot number and generation issued by a GuidedMotionSystem, and forwards every operation
 * to that owner system. A default handle has no owner, so each call returns false and TryGetState
 * gives a default state.
 */
using System.Numerics;

namespace StrideVfxForge.Core.Motion;

public readonly struct MotionHandle
{
    private readonly GuidedMotionSystem _owner;
    internal MotionHandle(GuidedMotionSystem owner, int slot, long generation)
    {
        _owner = owner;
        Slot = slot;
        Generation = generation;
    }
    public int Slot { get; }
    public long Generation { get; }
    /// <summary>
    /// The null-conditional call compared with true turns a missing owner into false instead of a
    /// nullable result.
    /// </summary>
    public bool IsAlive => _owner?.IsAlive(this) == true;
    /// <summary>
    /// Compares by object identity, so another system instance never counts as the owner.
    /// </summary>
    internal bool BelongsTo(GuidedMotionSystem owner) => ReferenceEquals(_owner, owner);
    public bool TryGetState(out MotionBodyState state)
    {
        // The out value has to be set here because the owner call below is skipped when there is
        // no owner.
        state = default;
        return _owner?.TryGetState(this, out state) == true;
    }
    public bool PublishAnchor(MotionAnchorPose anchor) => _owner?.PublishAnchor(this, anchor) == true;
    public bool SetMode(MotionMode mode) => _owner?.SetMode(this, mode) == true;
    public bool SetScalar(string name, float value) => _owner?.SetScalar(this, name, value) == true;
    public bool SetVector(string name, Vector3 value) => _owner?.SetVector(this, name, value) == true;
    public bool Signal(string signal, string identity = null) => _owner?.Signal(this, signal, identity) == true;
    public bool Stop() => _owner?.Stop(this) == true;
    public bool BindEffect(VfxHandle effect) => _owner?.BindEffect(this, effect) == true;
}
