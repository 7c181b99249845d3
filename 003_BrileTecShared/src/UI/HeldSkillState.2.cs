/*
 * Tracks one hotbar or wheel skill through Selecting, Committed, Casting and Ending before
 * returning to None, using timestamps that the caller passes as now. Select starts a selection;
 * QueueConfirm buffers a confirm, which DrainQueuedConfirm fires once the gate opens or drops
 * after a short buffer. Commit moves to Committed. Observe, called repeatedly with the current
 * cast id and lock flag, advances to Casting, ends on completion or timeout, and clears after the
 * fade. Each end records LastEndReason, which survives Clear.
 */
namespace BrileTec.Shared.UI;

/// <summary>Pointer-free phases for a committed skill ("nothing happened"
/// is never a terminal answer, and resting on a long cast is legal).</summary>
public sealed class HeldSkillState
{
	public const double AcknowledgeTimeoutSeconds = 2d;
	public const double ConfirmBufferSeconds = 0.5;
	public const double EndFadeSeconds = 0.25;
	public const double CastGraceSeconds = 2.6;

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
	public bool IsBrowsing { get; private set; }

	public bool IsSelecting => Phase == HeldSkillPhase.Selecting;
	public bool IsInFlight => Phase is HeldSkillPhase.Committed or HeldSkillPhase.Casting;
	public bool IsVisible => Phase != HeldSkillPhase.None;

	public void Select(
		int slot,
		int skillId,
		HeldSkillSource source,
		HeldSkillShape shape,
		double now)
	{
		if (slot < 0)
			throw new ArgumentOutOfRangeException(nameof(slot));

		// Starting over a visible state records Superseded as the reason the previous one ended.
		if (Phase != HeldSkillPhase.None)
			LastEndReason = HeldSkillEndReason.Superseded;

		Slot = slot;
		SkillId = skillId;
		Source = source;
		Shape = shape;
		CommittedAt = 0;
		CastSeconds = 0;
		ObservedCastId = 0;
		// Dropping the stale cast id here keeps a later Commit from inheriting an earlier one.
		_staleCastId = 0;
		ConfirmQueued = false;
		// Only wheel selections start in browsing mode; TryPick is the single way to leave it
		// without ending.
		IsBrowsing = source == HeldSkillSource.Wheel;
		Enter(HeldSkillPhase.Selecting, now);
	}

	// Release over the center start is the same cancellation gesture as
	// Escape. Only this state's guard decides: callers never duplicate it.
	public bool TryDiscard(double now)
	{
		if (Phase != HeldSkillPhase.Selecting)
			return false;

		End(HeldSkillEndReason.Discarded, now);
		return true;
	}

	public bool TryPick()
	{
		if (Phase != HeldSkillPhase.Selecting || !IsBrowsing)
			return false;

		IsBrowsing = false;
		return true;
	}

	public void QueueConfirm(double now)
	{
		if (Phase != HeldSkillPhase.Selecting)
			return;

		ConfirmQueued = true;
		_confirmQueuedAt = now;
	}

	public HeldSkillConfirm DrainQueuedConfirm(double now, bool gateOpen)
	{
		if (!ConfirmQueued || Phase != HeldSkillPhase.Selecting)
			return HeldSkillConfirm.None;

		if (gateOpen)
		{
			ConfirmQueued = false;
			return HeldSkillConfirm.Fire;
		}

		// Example: queued at 10.0 with the gate closed, now 10.3 returns Wait and now 10.5 returns
		// Expired.
		if (now - _confirmQueuedAt < ConfirmBufferSeconds)
			return HeldSkillConfirm.Wait;

		ConfirmQueued = false;
		return HeldSkillConfirm.Expired;
	}

	public void Commit(
		int slot,
		int skillId,
		HeldSkillSource source,
		HeldSkillShape shape,
		double now,
		int staleCastId,
		float castSeconds)
	{
		// A Commit with no matching selection runs Select first, so a visible state from another
		// slot or skill is marked Superseded.
		if (Phase != HeldSkillPhase.Selecting || Slot != slot || SkillId != skillId)
			Select(slot, skillId, source, shape, now);

		CommittedAt = now;
		CastSeconds = MathF.Max(0, castSeconds);
		// staleCastId is the cast id already present before committing; Observe ignores it, so a
		// leftover cast does not count as acknowledgement.
		_staleCastId = staleCastId;
		ObservedCastId = 0;
		ConfirmQueued = false;
		IsBrowsing = false;
		Enter(HeldSkillPhase.Committed, now);
	}

	public void Observe(double now, int castId, bool attackLocked)
	{
		bool casting = castId != 0 && castId != _staleCastId;

		switch (Phase)
		{
			case HeldSkillPhase.Committed:
				// Either a fresh cast id or an attack lock counts as the server acknowledging the
				// commit.
				if (casting || attackLocked)
				{
					ObservedCastId = casting ? castId : 0;
					Enter(HeldSkillPhase.Casting, now);
				}
				else if (now - CommittedAt >= AcknowledgeTimeoutSeconds)
				{
					End(HeldSkillEndReason.TimedOut, now);
				}
				break;

			case HeldSkillPhase.Casting:
				if (casting)
					ObservedCastId = castId;

				if (!casting && !attackLocked)
				{
					End(HeldSkillEndReason.Completed, now);
				}
				else if (Shape != HeldSkillShape.Channel &&
					now - CommittedAt >= CastSeconds + CastGraceSeconds)
				{
					End(HeldSkillEndReason.TimedOut, now);
				}
				break;

			// None and Selecting are not advanced by Observe; Ending clears after the 0.25 second
			// fade.
			case HeldSkillPhase.Ending:
				if (now - PhaseStartedAt >= EndFadeSeconds)
					Clear();
				break;
		}
	}

	public void NotifyRejected(double now)
	{
		// Rejection ends only Committed or Casting; a selection in progress is untouched.
		if (IsInFlight)
			End(HeldSkillEndReason.Rejected, now);
	}

	public void Reset()
	{
		if (Phase != HeldSkillPhase.None)
			LastEndReason = HeldSkillEndReason.Reset;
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
		// Source, Shape, PhaseStartedAt and LastEndReason are left as they were, so the last end
		// reason stays readable after clearing.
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

	private double _confirmQueuedAt;
	private int _staleCastId;
}
