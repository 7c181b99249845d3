/*
 * Immutable records describing pending healing, attack phase timings in ticks, and per-slot skill
 * readiness.
 */
namespace GameAgent.Abstractions;

public sealed record PendingHealingObservation(float RemainingAmount,int FinalTick);

public sealed record AttackTimingObservation(int StartTick,int WindupTicks,int StrikeTicks,int RecoveryTicks);

public sealed record SkillAvailabilityObservation(
	int HotbarSlot,
	int SkillId,
	string Readiness,
	string Reason,
	float? ResourceCost,
	int? ResourceLimitedCastCount,
	bool? ResourceUnlimited,
	int? CooldownUntilTick,
	int? CooldownDurationTicks,
	float? Range,
	string TargetMode){
	/// <summary>
	/// Purpose sits outside the positional parameters, so only an object initializer sets it;
	/// otherwise it keeps its default.
	/// </summary>
	public SkillPurpose Purpose{get;init;}
}
