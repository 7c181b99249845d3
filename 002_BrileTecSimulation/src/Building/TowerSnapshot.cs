/*
 * Holds an immutable copy of one tower or wall piece's state at a single tick, for the
 * presentation layer to read. The full constructor takes every field and clamps build progress.
 * The shorter overload fills the remaining fields with the same values the full constructor uses
 * as defaults. WithSettlementIdentity copies every field and replaces only the three settlement
 * values. The IEntitySnapshot members are implemented explicitly, so a tower appears to generic
 * snapshot code as an entity with a flat X/Z world position.
 */
using System.Numerics;
using BrileTec.Simulation.Snapshot;
using BrileTec.Simulation.Combat;
using CombatCore.Animation;
using BrileTec.Shared.GameData;

namespace BrileTec.Simulation.Building;

/// <summary>
/// 방어 타워/벽 스냅샷. 프레젠테이션에서 포탑 정점/종류를 그리는 데 사용.
/// </summary>
public readonly struct TowerSnapshot : IEntitySnapshot
{
	public int TowerId { get; }
	public int OwnerPlayerId { get; }
	public Vector3 Position { get; }
	public Vector3 TurretDirection { get; }
	public int CurrentTargetId { get; }
	public int TeamId { get; }
	public float Health { get; }
	public float MaxHealth { get; }
	public float AttackRange { get; }
	public bool IsAlive { get; }
	public AttackPhase CurrentAttackPhase { get; }
	public int AttackPhaseStartTick { get; }
	public int LastAttackCommitTick { get; }
	public float AttackDirX { get; }
	public float AttackDirZ { get; }
	public int AttackWindupTicks { get; }
	public int AttackStrikeTicks { get; }
	public int AttackRecoveryTicks { get; }
	public int LockedTargetEntityId { get; }
	public CombatCore.Animation.CombatAnimationPreset ActiveAttackPreset { get; }
	public int BuildTemplateId { get; }
	public BuildPieceKind BuildPieceKind { get; }
	public int Rotation { get; }
	public int BuildStartedTick { get; }
	public int BuildCompleteTick { get; }
	public float BuildProgress { get; }
	public bool IsUnderConstruction { get; }
	public long StructureId { get; }
	public int SettlementId { get; }
	public bool GateOpen { get; }

	/// <summary>
	/// Every parameter after isAlive is optional. A call that passes only the first ten arguments
	/// yields a finished defensive tower in the Steady phase: progress 1, not under construction,
	/// no recorded attack commit (-1), no locked target (0) and no settlement (0).
	/// </summary>
	public TowerSnapshot(int towerId, int ownerPlayerId, Vector3 position, Vector3 turretDirection,
		int currentTargetId, int teamId, float health, float maxHealth, float attackRange, bool isAlive,
		AttackPhase currentAttackPhase = AttackPhase.Steady,
		int attackPhaseStartTick = 0,
		float attackDirX = 0f,
		float attackDirZ = 0f,
		int attackWindupTicks = 0,
		int attackStrikeTicks = 0,
		int attackRecoveryTicks = 0,
		int lastAttackCommitTick = -1,
		int lockedTargetEntityId = 0,
		CombatCore.Animation.CombatAnimationPreset activeAttackPreset = CombatCore.Animation.CombatAnimationPreset.TowerAutoShot,
		int buildTemplateId = 3001,
		BuildPieceKind buildPieceKind = BuildPieceKind.DefensiveTower,
		int rotation = 0,
		int buildStartedTick = -1,
		int buildCompleteTick = -1,
		float buildProgress = 1f,
		bool isUnderConstruction = false,
		long structureId = 0L,
		int settlementId = 0,
		bool gateOpen = false)
	{
		TowerId = towerId;
		OwnerPlayerId = ownerPlayerId;
		Position = position;
		TurretDirection = turretDirection;
		CurrentTargetId = currentTargetId;
		TeamId = teamId;
		Health = health;
		MaxHealth = maxHealth;
		AttackRange = attackRange;
		IsAlive = isAlive;
		CurrentAttackPhase = currentAttackPhase;
		LastAttackCommitTick = lastAttackCommitTick;
		AttackPhaseStartTick = attackPhaseStartTick;
		AttackDirX = attackDirX;
		AttackDirZ = attackDirZ;
		AttackWindupTicks = attackWindupTicks;
		AttackStrikeTicks = attackStrikeTicks;
		AttackRecoveryTicks = attackRecoveryTicks;
		LockedTargetEntityId = lockedTargetEntityId;
		ActiveAttackPreset = activeAttackPreset;
		BuildTemplateId = buildTemplateId;
		BuildPieceKind = buildPieceKind;
		Rotation = rotation;
		BuildStartedTick = buildStartedTick;
		BuildCompleteTick = buildCompleteTick;
		// Progress is kept in 0..1 whatever the caller passes, so 1.3 is stored as 1 and -0.2 as
		// 0.
		BuildProgress = Math.Clamp(buildProgress, 0f, 1f);
		IsUnderConstruction = isUnderConstruction;
		StructureId = structureId;
		SettlementId = settlementId;
		GateOpen = gateOpen;
	}

	/// <summary>
	/// When a call passes exactly these seventeen arguments, C# picks this overload over the
	/// optional-parameter one. It forwards -1 for the last attack commit, 0 for the locked target
	/// and the same build and settlement values as the full constructor's defaults.
	/// </summary>
	public TowerSnapshot(int towerId, int ownerPlayerId, Vector3 position, Vector3 turretDirection,
		int currentTargetId, int teamId, float health, float maxHealth, float attackRange, bool isAlive,
		AttackPhase currentAttackPhase, int attackPhaseStartTick,
		float attackDirX, float attackDirZ,
		int attackWindupTicks, int attackStrikeTicks, int attackRecoveryTicks)
		: this(towerId, ownerPlayerId, position, turretDirection, currentTargetId, teamId, health, maxHealth,
			attackRange, isAlive, currentAttackPhase, attackPhaseStartTick, attackDirX, attackDirZ,
			attackWindupTicks, attackStrikeTicks, attackRecoveryTicks, -1, 0,
			CombatCore.Animation.CombatAnimationPreset.TowerAutoShot, 3001, BuildPieceKind.DefensiveTower, 0, -1, -1, 1f, false, 0L, 0, false)
	{
	}

	/// <summary>
	/// Because the struct is readonly, changing a field means building a new snapshot. Every
	/// current value is passed through unchanged, so build progress is clamped again, which has no
	/// effect on a value that is already in range.
	/// </summary>
	internal TowerSnapshot WithSettlementIdentity(long structureId, int settlementId, bool gateOpen)
	{
		return new TowerSnapshot(
			TowerId, OwnerPlayerId, Position, TurretDirection, CurrentTargetId, TeamId, Health, MaxHealth,
			AttackRange, IsAlive, CurrentAttackPhase, AttackPhaseStartTick, AttackDirX, AttackDirZ,
			AttackWindupTicks, AttackStrikeTicks, AttackRecoveryTicks, LastAttackCommitTick,
			LockedTargetEntityId, ActiveAttackPreset, BuildTemplateId, BuildPieceKind, Rotation,
			BuildStartedTick, BuildCompleteTick, BuildProgress, IsUnderConstruction,
			structureId, settlementId, gateOpen);
	}

	/// <summary>
	/// These members are reachable only through an IEntitySnapshot reference. Position.X maps to
	/// WorldX and Position.Z to WorldZ, and the height component Y is not exposed.
	/// </summary>
	int IEntitySnapshot.EntityId => TowerId;
	float IEntitySnapshot.WorldX => Position.X;
	float IEntitySnapshot.WorldZ => Position.Z;

	float IEntitySnapshot.AttackPhaseDirX => AttackDirX;
	float IEntitySnapshot.AttackPhaseDirZ => AttackDirZ;
}
