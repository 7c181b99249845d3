using System;

namespace BrileTec.Shared.UI;

/// <summary>
/// Phases run None → Selecting → Committed → Casting → Ending → None. Ending is a 0.25 s fade that
/// only Observe clears, so Observe must keep being called every frame.
/// </summary>
public sealed class HeldSkillState
{
    public const double AcknowledgeTimeoutSeconds = 2;
    public const double ConfirmBufferSeconds = 0.5;
    public const double EndFadeSeconds = 0.25;
    /// <summary>
    /// Cast shapes are sized from catalogue facts excluding remote animation lag. A
    /// released cast can legitimately remain visible for that unsmoothed travel bound
    /// before the caster predicts completion; keep this presentation grace outside
    /// Selecting where a catalogue mismatch can leak its held-only gesture.
    /// </summary>
    public const double CastGraceSeconds = 2.6;

    private double _confirmQueuedAt;
    private int _staleCastId;

    public HeldSkillPhase Phase { get; private set; }
    public int Slot { get; private set; } = -1;
    public int SkillId { get; private set; }
    public HeldSkillSource Source { get; private set; }
    public HeldSkillShape Shape { get; private set; }
    public double PhaseStartedAt { get; private set; }
    public double CommittedAt { get; private set; }
    public float CastSeconds { get; private set; }
    public bool ConfirmQueued { get; private set; }
    public int ObservedCastId { get; private set; }
    public HeldSkillEndReason LastEndReason { get; private set; }

    /// <summary>
    /// A Tab wheel keeps Selecting while the key is held. Releasing only leaves
    /// this browsing step, so the peek-key confirm gate still decides whether
    /// the chosen skill is committed or discarded.
    /// </summary>
    public bool IsBrowsing { get; private set; }

    public bool IsSelecting => Phase == HeldSkillPhase.Selecting;
    public bool IsInFlight => Phase is HeldSkillPhase.Committed or HeldSkillPhase.Casting;
    public bool IsVisible => Phase != HeldSkillPhase.None;

    public void Select(int slot, int skillId, HeldSkillSource source, HeldSkillShape shape, double now)
    {
        // -1 is reserved to mean no slot.
        if (slot < 0) throw new ArgumentOutOfRangeException(nameof(slot));
        // Superseded is recorded only when a hold was already visible.
        if (Phase != HeldSkillPhase.None) LastEndReason = HeldSkillEndReason.Superseded;
        Slot = slot;
        SkillId = skillId;
        Source = source;
        Shape = shape;
        CommittedAt = 0;
        CastSeconds = 0;
        ObservedCastId = 0;
        _staleCastId = 0;
        ConfirmQueued = false;
        IsBrowsing = source == HeldSkillSource.Wheel;
        Enter(HeldSkillPhase.Selecting, now);
    }

    /// <summary>
    /// Release the currently highlighted Tab entry without adopting the selected
    /// skill. Only an already committed or casting hold continues as a held peek.
    /// </summary>
    public bool TryDiscard(double now)
    {
        if (Phase != HeldSkillPhase.Selecting) return false;
        End(HeldSkillEndReason.Discarded, now);
        return true;
    }

    /// <summary>
    /// Leave Tab browsing before the peek key is released. The player must
    /// explicitly pick the skill; otherwise the release discards the browse.
    /// </summary>
    public bool TryPick()
    {
        if (Phase != HeldSkillPhase.Selecting || !IsBrowsing) return false;
        IsBrowsing = false;
        return true;
    }

    public void QueueConfirm(double now)
    {
        if (Phase != HeldSkillPhase.Selecting) return;
        ConfirmQueued = true;
        _confirmQueuedAt = now;
    }

    public HeldSkillConfirm DrainQueuedConfirm(double now, bool gateOpen)
    {
        // A queued confirm is ignored once the phase leaves Selecting.
        if (!ConfirmQueued || Phase != HeldSkillPhase.Selecting) return HeldSkillConfirm.None;
        if (gateOpen)
        {
            ConfirmQueued = false;
            return HeldSkillConfirm.Fire;
        }

        // A confirm queued at 10.0 with the gate shut returns Wait at 10.4 and Expired at 10.5.
        if (now - _confirmQueuedAt < ConfirmBufferSeconds) return HeldSkillConfirm.Wait;
        ConfirmQueued = false;
        return HeldSkillConfirm.Expired;
    }

    public void Commit(int slot, int skillId, HeldSkillSource source, HeldSkillShape shape, double now, int staleCastId, float castSeconds)
    {
        // A commit that does not match the current selection selects first, which resets every
        // per-hold field.
        if (Phase != HeldSkillPhase.Selecting || Slot != slot || SkillId != skillId)
            Select(slot, skillId, source, shape, now);

        CommittedAt = now;
        // Negative cast times are clamped to 0.
        CastSeconds = MathF.Max(0, castSeconds);
        _staleCastId = staleCastId;
        ObservedCastId = 0;
        ConfirmQueued = false;
        IsBrowsing = false;
        Enter(HeldSkillPhase.Committed, now);
    }

    public void Observe(double now, int castId, bool attackLocked)
    {
        // 0 means no cast. The id captured at commit belongs to an earlier cast, so seeing it
        // again is not an acknowledgement.
        var hasFreshCast = castId != 0 && castId != _staleCastId;
        switch (Phase)
        {
            case HeldSkillPhase.Committed:
                if (hasFreshCast || attackLocked)
                {
                    // A lock with no fresh id enters Casting with ObservedCastId 0.
                    ObservedCastId = hasFreshCast ? castId : 0;
                    Enter(HeldSkillPhase.Casting, now);
                }
                else if (now - CommittedAt >= AcknowledgeTimeoutSeconds)
                {
                    End(HeldSkillEndReason.TimedOut, now);
                }

                break;
            case HeldSkillPhase.Casting:
                if (hasFreshCast) ObservedCastId = castId;
                if (!hasFreshCast && !attackLocked)
                {
                    End(HeldSkillEndReason.Completed, now);
                }
                else if (Shape != HeldSkillShape.Channel && now - CommittedAt >= CastSeconds + CastGraceSeconds)
                {
                    // Delayed timed casts have a known nominal end. Release the
                    // held-only overlay after the combat writer's animation bound,
                    // while preserving the observed cast id so its remaining
                    // projection can keep rendering without the peek wheel.
                    End(HeldSkillEndReason.TimedOut, now);
                }

                break;
            case HeldSkillPhase.Ending:
                if (now - PhaseStartedAt >= EndFadeSeconds) Clear();
                break;
        }
    }

    public void NotifyRejected(double now)
    {
        // A hold that is still Selecting is not affected by a rejection.
        if (IsInFlight) End(HeldSkillEndReason.Rejected, now);
    }

    public void Reset()
    {
        if (Phase != HeldSkillPhase.None) LastEndReason = HeldSkillEndReason.Reset;
        // Reset skips the Ending fade and clears at once.
        Clear();
    }

    private void End(HeldSkillEndReason reason, double now)
    {
        LastEndReason = reason;
        ConfirmQueued = false;
        IsBrowsing = false;
        Enter(HeldSkillPhase.Ending, now);
    }

    private void Enter(HeldSkillPhase phase, double now)
    {
        Phase = phase;
        PhaseStartedAt = now;
    }

    private void Clear()
    {
        // Source, Shape and LastEndReason survive clearing, so the end reason stays readable after
        // the hold vanishes.
        Phase = HeldSkillPhase.None;
        Slot = -1;
        SkillId = 0;
        CommittedAt = 0;
        CastSeconds = 0;
        ObservedCastId = 0;
        _staleCastId = 0;
        ConfirmQueued = false;
        IsBrowsing = false;
    }
}
