/*
 * Builds an immutable snapshot of one actor's combat state for UI and automation. The constructor
 * copies every incoming list and dictionary into read-only wrappers, so later changes to the
 * caller's collections do not show through. It also derives a typed reason code from the
 * human-readable attack reason through CombatReadoutReasons.FromLegacy. Target geometry and skill
 * effects are optional, default to empty and are left out of JSON output, while AttackReasonCode
 * is written only when it is not null.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using GameAgent.Abstractions;
using BrileTec.Shared.GameData;

namespace BrileTec.Shared.UI;

/// <summary>Label semantics of one combat-wheel cell.</summary>
public sealed record CombatSkillEffectReadout(int HotbarSlot, int SkillId, SkillEffectType EffectType);

/// <summary>
/// All four values are nullable, so one readout can carry no target, no damage numbers or no
/// assumption text independently.
/// </summary>
public sealed record ConditionalDamageReadout(int? TargetId, float? Normal, float? Critical, string? Assumption);

/// <summary>Server-owned combat state for UI and automation.</summary>
public sealed class ActorCombatReadout
{
	/// <summary>
	/// skills and targets must not be null because ToArray is called on them directly, whereas a
	/// null targetGeometry or skillEffects falls back to an empty collection.
	/// </summary>
	public ActorCombatReadout(
		int actorId,
		int tick,
		int ticksPerSecond,
		string contentHash,
		long ruleRevision,
		float moveSpeed,
		CombatPhaseReadout currentAttack,
		CombatPhaseReadout nextNormalAttack,
		ActionReadiness attackReadiness,
		string attackReason,
		IReadOnlyList<SkillActionReadout> skills,
		IReadOnlyList<CombatTargetReadout> targets,
		bool targetsTruncated,
		ConditionalDamageReadout damage,
		float? energy = null,
		float? maxEnergy = null,
		int sceneEpoch = 0,
		IReadOnlyDictionary<int, CombatTargetGeometryReadout>? targetGeometry = null,
		IReadOnlyList<CombatSkillEffectReadout>? skillEffects = null)
	{
		ActorId = actorId;
		Tick = tick;
		TicksPerSecond = ticksPerSecond;
		ContentHash = contentHash;
		RuleRevision = ruleRevision;
		MoveSpeed = moveSpeed;
		CurrentAttack = currentAttack;
		NextNormalAttack = nextNormalAttack;
		AttackReadiness = attackReadiness;
		AttackReason = attackReason;
		// Derived once from the string at construction; because the property is init, an object
		// initializer can still overwrite it afterwards.
		AttackReasonCode = CombatReadoutReasons.FromLegacy(attackReason);
		// ToArray takes a copy before wrapping, so the readout does not alias the caller's list.
		Skills = Array.AsReadOnly(skills.ToArray());
		Targets = Array.AsReadOnly(targets.ToArray());
		TargetsTruncated = targetsTruncated;
		Damage = damage;
		Energy = energy;
		MaxEnergy = maxEnergy;
		SceneEpoch = sceneEpoch;
		// Copies the entries into a new dictionary before wrapping it, so the caller's map is not
		// shared; a null argument becomes an empty map.
		TargetGeometry = new ReadOnlyDictionary<int, CombatTargetGeometryReadout>(
			(targetGeometry ?? new Dictionary<int, CombatTargetGeometryReadout>())
				.ToDictionary(t => t.Key, t => t.Value));
		SkillEffects = Array.AsReadOnly((skillEffects ?? Array.Empty<CombatSkillEffectReadout>()).ToArray());
	}

	public int ActorId { get; }
	/// <summary>
	/// Geometry and skill effects exist only on the in-memory object and never appear in serialized
	/// output.
	/// </summary>
	[JsonIgnore]
	public IReadOnlyDictionary<int, CombatTargetGeometryReadout> TargetGeometry { get; }
	[JsonIgnore]
	public IReadOnlyList<CombatSkillEffectReadout> SkillEffects { get; }
	public int Tick { get; }
	public int TicksPerSecond { get; }
	public string ContentHash { get; }
	public long RuleRevision { get; }
	/// <summary>Whether live WASD keys are held. This is intentionally absent from simulation snapshots: stopping rewrites the controller heading, while the last accepted heading can be replayed.</summary>
	[JsonIgnore]
	public bool? HasMovementInput { get; init; }
	public float MoveSpeed { get; }
	public bool IsRunning { get; init; }
	public CombatPhaseReadout CurrentAttack { get; }
	public CombatPhaseReadout NextNormalAttack { get; }
	public ActionReadiness AttackReadiness { get; }
	public string AttackReason { get; }
	/// <summary>
	/// Omitted from JSON when null, which happens for an empty attack reason.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public CombatReadoutReason? AttackReasonCode { get; init; }
	public IReadOnlyList<SkillActionReadout> Skills { get; }
	public IReadOnlyList<CombatTargetReadout> Targets { get; }
	public bool TargetsTruncated { get; }
	public ConditionalDamageReadout Damage { get; }
	public float? Energy { get; }
	public float? MaxEnergy { get; }
	public int SceneEpoch { get; }
}

/// <summary>Typed view of the human-readable combat readiness reasons.</summary>
public static class CombatReadoutReasons
{
	/// <summary>
	/// Matches exact, case-sensitive text: a message differing even in punctuation maps to Other.
	/// Several messages share one code, so "Slow to a walk before attacking." and "... casting."
	/// both give MovementTooFast. Null or empty text gives null, meaning no reason at all, which is
	/// distinct from Other.
	/// </summary>
	public static CombatReadoutReason? FromLegacy(string reason) => reason switch
	{
		null or "" => null,
		"Player not ready." => CombatReadoutReason.NotReady,
		"Stunned." => CombatReadoutReason.Stunned,
		"Channel blocks basic attacks." => CombatReadoutReason.Channeling,
		"Weapon swap in progress." => CombatReadoutReason.WeaponSwapping,
		"Slow to a walk before attacking." or "Slow to a walk before casting." => CombatReadoutReason.MovementTooFast,
		"Attack in progress." or "Already attacking." => CombatReadoutReason.InProgress,
		"Airborne attack routing requires live input." or "Cannot dive while airborne." => CombatReadoutReason.AirborneAutomation,
		"A target point or direction is required." => CombatReadoutReason.Placementless,
		"No skill assigned." => CombatReadoutReason.Unassigned,
		"Passive skills cannot be cast from the hotbar." => CombatReadoutReason.PassiveHotbarCast,
		"Already casting." => CombatReadoutReason.AlreadyCasting,
		"Rooted." => CombatReadoutReason.Rooted,
		"Seismic Charge is already armed." or "Storm Link already active." => CombatReadoutReason.AlreadyArmed,
		"Skill is not unlocked." => CombatReadoutReason.Locked,
		"Skill on cooldown." => CombatReadoutReason.Cooldown,
		"A ranged stance and bow are required." => CombatReadoutReason.RangedStanceRequired,
		"A melee weapon is required." => CombatReadoutReason.MeleeWeaponRequired,
		"Mana is locked while energy is in use." => CombatReadoutReason.ManaLocked,
		"Not enough energy." or "Not enough mana." => CombatReadoutReason.Cost,
		"Observe-only actor." => CombatReadoutReason.ObserveOnly,
		_ => CombatReadoutReason.Other,
	};
}
