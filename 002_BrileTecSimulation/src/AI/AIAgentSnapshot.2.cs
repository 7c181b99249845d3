/*
 * Gives an immutable, read-only view of one AI agent for a single moment: position, health, AI
 * state, attack timing and identity data, exposed through IEntitySnapshot. Three constructors
 * chain from short to full. The shorter ones fill attack timing from AttackStateComponent.Default,
 * an idle phase, a last commit tick of -1 and no locked target. The full constructor copies every
 * argument into its matching property, and the explicit interface members map the interface's
 * world and attack-direction names onto X, Z, AttackDirX and AttackDirZ.
 */
using System.Numerics;
using CombatCore.Animation;
using CombatCore.Attacks;
using BrileTec.Shared.GameData;
using BrileTec.Shared.AI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Snapshot;

namespace BrileTec.Simulation.AI;

public readonly struct AIAgentSnapshot : IEntitySnapshot
{
    public int EntityId { get; }
    /// <summary>
    /// Comes straight from the constructor and can be null if a caller passes null.
    /// </summary>
    public string DisplayName { get; }
    public float X { get; }
    public float Z { get; }
    public AIState CurrentState { get; }
    public AIBehaviorType BehaviorType { get; }
    public Vector3 FacingDirection { get; }
    public int TargetEntityId { get; }
    public int TeamId { get; }
    public float Health { get; }
    public float MaxHealth { get; }
    public bool IsAlive { get; }
    /// <summary>
    /// Derived from the phase rather than stored, so it can never disagree with CurrentAttackPhase.
    /// </summary>
    public bool IsAttacking => CurrentAttackPhase != Combat.AttackPhase.Idle;
    public AttackPhase CurrentAttackPhase { get; }
    public int AttackPhaseStartTick { get; }
    /// <summary>
    /// -1 is the value the shorter constructors use when no attack commit is known.
    /// </summary>
    public int LastAttackCommitTick { get; }
    public float AttackDirX { get; }
    public float AttackDirZ { get; }
    public int AttackWindupTicks { get; }
    public int AttackStrikeTicks { get; }
    public int AttackRecoveryTicks { get; }
    /// <summary>
    /// 0 is the value the shorter constructors use for no locked target.
    /// </summary>
    public int LockedTargetEntityId { get; }
    public CombatAnimationPreset ActiveAttackPreset { get; }
    public WeaponType EquippedWeaponType { get; }
    public byte ArchetypeId { get; }
    public int CreatureTemplateId { get; }
    public int OwnerPlayerId { get; }
    public bool IsCompanion { get; }
    public byte GoldPurseTier { get; }
    public SpecialAbilityId PendingAbility { get; }
    public int SummonExpiryTick { get; }
    public int SummonLifetimeTicks { get; }

    /// <summary>
    /// Builds a snapshot of an agent that is not attacking. The phase is Idle, the start tick is 0,
    /// the attack direction is zero, and phase lengths are copied from AttackStateComponent.Default
    /// so consumers still get non-default durations.
    /// </summary>
    public AIAgentSnapshot(
        int entityId,
        string displayName,
        float x,
        float z,
        AIState currentState,
        Vector3 facingDirection,
        int targetEntityId,
        int teamId,
        float health,
        float maxHealth,
        bool isAlive)
        : this(
            entityId,
            displayName,
            x,
            z,
            currentState,
            facingDirection,
            targetEntityId,
            teamId,
            health,
            maxHealth,
            isAlive,
            AttackPhase.Idle,
            0,
            0f,
            0f,
            AttackStateComponent.Default.WindupTicks,
            AttackStateComponent.Default.StrikeTicks,
            AttackStateComponent.Default.RecoveryTicks)
    {
    }

    /// <summary>
    /// Adds attack state, then forwards with lastAttackCommitTick -1 and lockedTargetEntityId 0.
    /// Every optional field after those takes the full constructor's defaults, including
    /// BehaviorType, which becomes Aggressive.
    /// </summary>
    public AIAgentSnapshot(
        int entityId,
        string displayName,
        float x,
        float z,
        AIState currentState,
        Vector3 facingDirection,
        int targetEntityId,
        int teamId,
        float health,
        float maxHealth,
        bool isAlive,
        AttackPhase attackPhase,
        int attackPhaseStartTick,
        float attackDirX,
        float attackDirZ,
        int attackWindupTicks,
        int attackStrikeTicks,
        int attackRecoveryTicks)
        : this(
            entityId,
            displayName,
            x,
            z,
            currentState,
            facingDirection,
            targetEntityId,
            teamId,
            health,
            maxHealth,
            isAlive,
            attackPhase,
            attackPhaseStartTick,
            attackDirX,
            attackDirZ,
            attackWindupTicks,
            attackStrikeTicks,
            attackRecoveryTicks,
            lastAttackCommitTick: -1,
            lockedTargetEntityId: 0)
    {
    }

    /// <summary>
    /// Optional parameters follow a different order than the properties: pendingAbility comes
    /// before goldPurseTier. Callers passing these positionally must follow this signature; named
    /// arguments avoid mistakes.
    /// </summary>
    public AIAgentSnapshot(
        int entityId,
        string displayName,
        float x,
        float z,
        AIState currentState,
        Vector3 facingDirection,
        int targetEntityId,
        int teamId,
        float health,
        float maxHealth,
        bool isAlive,
        AttackPhase attackPhase,
        int attackPhaseStartTick,
        float attackDirX,
        float attackDirZ,
        int attackWindupTicks,
        int attackStrikeTicks,
        int attackRecoveryTicks,
        int lastAttackCommitTick = -1,
        int lockedTargetEntityId = 0,
        CombatAnimationPreset activeAttackPreset = CombatAnimationPreset.IdleStance,
        WeaponType equippedWeaponType = WeaponType.Unarmed,
        byte archetypeId = 0,
        int creatureTemplateId = 0,
        int ownerPlayerId = 0,
        bool isCompanion = false,
        AIBehaviorType behaviorType = AIBehaviorType.Aggressive,
        SpecialAbilityId pendingAbility = SpecialAbilityId.None,
        byte goldPurseTier = 0,
        int summonExpiryTick = 0,
        int summonLifetimeTicks = 0)
    {
        EntityId = entityId;
        DisplayName = displayName;
        X = x;
        Z = z;
        CurrentState = currentState;
        // The behaviour comes from the optional parameter, so snapshots built through the shorter
        // overloads always report Aggressive, even for passive or player agents.
        BehaviorType = behaviorType;
        FacingDirection = facingDirection;
        TargetEntityId = targetEntityId;
        TeamId = teamId;
        Health = health;
        MaxHealth = maxHealth;
        IsAlive = isAlive;
        LastAttackCommitTick = lastAttackCommitTick;
        CurrentAttackPhase = attackPhase;
        AttackPhaseStartTick = attackPhaseStartTick;
        AttackDirX = attackDirX;
        AttackDirZ = attackDirZ;
        AttackWindupTicks = attackWindupTicks;
        AttackStrikeTicks = attackStrikeTicks;
        AttackRecoveryTicks = attackRecoveryTicks;
        LockedTargetEntityId = lockedTargetEntityId;
        ActiveAttackPreset = activeAttackPreset;
        EquippedWeaponType = equippedWeaponType;
        ArchetypeId = archetypeId;
        CreatureTemplateId = creatureTemplateId;
        OwnerPlayerId = ownerPlayerId;
        IsCompanion = isCompanion;
        PendingAbility = pendingAbility;
        GoldPurseTier = goldPurseTier;
        SummonExpiryTick = summonExpiryTick;
        SummonLifetimeTicks = summonLifetimeTicks;
    }

    /// <summary>
    /// IEntitySnapshot consumers read position and attack direction through these names, which
    /// simply forward to the public properties.
    /// </summary>
    float IEntitySnapshot.WorldX => X;
    float IEntitySnapshot.WorldZ => Z;
    float IEntitySnapshot.AttackPhaseDirX => AttackDirX;
    float IEntitySnapshot.AttackPhaseDirZ => AttackDirZ;
}
