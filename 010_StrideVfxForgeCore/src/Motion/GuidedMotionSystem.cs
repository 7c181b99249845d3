using System.Numerics;

namespace StrideVfxForge.Core.Motion;

/// <summary>
/// A pool of guided motion players addressed by <see cref="MotionHandle"/>s (slot plus
/// generation, so a handle to a finished or stopped motion goes stale instead of reaching the
/// slot's next occupant). Bodies with an <see cref="IMotionBodyDriver"/> are driven physically;
/// bodies without one run on the timed fallback. <see cref="Update"/> advances every motion and
/// queues its events as <see cref="MotionReceipt"/>s; a completed motion stops the effect bound
/// to it and frees its slot.
/// </summary>
public sealed class GuidedMotionSystem
{
    private sealed class Slot
    {
        public long Generation;
        public GuidedMotionPlayer? Player;
        public IMotionBodyDriver? Body;
        public VfxHandle Effect;
        public bool Stepped;
    }

    private readonly object _gate = new();
    private readonly List<Slot> _slots = new();
    private readonly Queue<MotionReceipt> _receipts = new();

    public MotionHandle Start(MotionRecipe recipe, MotionBodyState initialState, IMotionBodyDriver? body = null)
    {
        var player = new GuidedMotionPlayer(recipe, initialState);
        if (body is null) player.FallbackToTimed();
        lock (_gate)
        {
            var index = _slots.FindIndex(static s => s.Player is null);
            if (index < 0)
            {
                _slots.Add(new Slot());
                index = _slots.Count - 1;
            }

            var slot = _slots[index];
            slot.Player = player;
            slot.Body = body;
            slot.Effect = default;
            slot.Stepped = false;
            return new MotionHandle(this, index, slot.Generation);
        }
    }

    /// <summary>
    /// Advances every live motion by <paramref name="deltaTime"/>; call it once per physics step,
    /// before the engine integrates. A physically driven body first reports the state the last
    /// step left it in (arrival, contact recovery), then gets the guide's acceleration and torque
    /// as impulses scaled by its mass.
    /// </summary>
    public void Update(float deltaTime)
    {
        if (!float.IsFinite(deltaTime) || deltaTime < 0) return;
        lock (_gate)
        {
            for (int index = 0; index < _slots.Count; index++)
            {
                var slot = _slots[index];
                if (slot.Player is not { } player) continue;
                if (slot.Body is { } stepped && slot.Stepped && player.Mode == MotionMode.Physical) player.AfterPhysicsStep(stepped.ReadState());
                player.UpdateFrame(deltaTime);
                slot.Stepped = false;
                if (slot.Body is { } body && player.Mode == MotionMode.Physical && deltaTime > 0)
                {
                    var drive = player.BeforePhysicsStep(deltaTime, body.ReadState());
                    if (drive.Acceleration != Vector3.Zero) body.ApplyLinearImpulse(drive.Acceleration * body.Mass * deltaTime);
                    if (drive.Torque != Vector3.Zero) body.ApplyAngularImpulse(drive.Torque * deltaTime);
                    slot.Stepped = true;
                }

                var handle = new MotionHandle(this, index, slot.Generation);
                while (player.TryDequeueEvent(out var motionEvent)) _receipts.Enqueue(new MotionReceipt(handle, motionEvent));
                if (player.IsComplete) Release(slot);
            }
        }
    }

    public bool TryDequeueReceipt(out MotionReceipt receipt)
    {
        lock (_gate) return _receipts.TryDequeue(out receipt);
    }

    internal bool IsAlive(MotionHandle handle)
    {
        lock (_gate) return Resolve(handle) is { } player && !player.IsComplete;
    }

    internal bool TryGetState(MotionHandle handle, out MotionBodyState state)
    {
        lock (_gate)
        {
            state = default;
            if (Resolve(handle) is not { } player) return false;
            state = player.State;
            return !player.IsComplete;
        }
    }

    internal bool PublishAnchor(MotionHandle handle, MotionAnchorPose anchor) => With(handle, player => player.PublishAnchor(anchor));
    internal bool SetMode(MotionHandle handle, MotionMode mode) => With(handle, player => player.SetMode(mode));
    internal bool SetScalar(MotionHandle handle, string name, float value) => With(handle, player => player.SetScalar(name, value));
    internal bool SetVector(MotionHandle handle, string name, Vector3 value) => With(handle, player => player.SetVector(name, value));
    internal bool Signal(MotionHandle handle, string signal, string? identity) => With(handle, player => player.Signal(signal, identity));

    /// <summary>Cancels the motion at once: its Cancelled event is queued and the slot freed.</summary>
    internal bool Stop(MotionHandle handle)
    {
        lock (_gate)
        {
            if (Resolve(handle) is not { } player) return false;
            player.Dispose();
            while (player.TryDequeueEvent(out var motionEvent)) _receipts.Enqueue(new MotionReceipt(handle, motionEvent));
            Release(_slots[handle.Slot]);
            return true;
        }
    }

    /// <summary>Ties an effect to the motion; the effect is stopped when the motion ends.</summary>
    internal bool BindEffect(MotionHandle handle, VfxHandle effect)
    {
        lock (_gate)
        {
            if (Resolve(handle) is null) return false;
            _slots[handle.Slot].Effect = effect;
            return true;
        }
    }

    private bool With(MotionHandle handle, Action<GuidedMotionPlayer> action)
    {
        lock (_gate)
        {
            if (Resolve(handle) is not { } player || player.IsComplete) return false;
            action(player);
            return true;
        }
    }

    private GuidedMotionPlayer? Resolve(MotionHandle handle) =>
        handle.BelongsTo(this) && handle.Slot >= 0 && handle.Slot < _slots.Count && _slots[handle.Slot].Generation == handle.Generation
            ? _slots[handle.Slot].Player
            : null;

    private static void Release(Slot slot)
    {
        if (slot.Effect.IsAlive) slot.Effect.Stop();
        slot.Player = null;
        slot.Body = null;
        slot.Effect = default;
        slot.Stepped = false;
        slot.Generation++;
    }
}
