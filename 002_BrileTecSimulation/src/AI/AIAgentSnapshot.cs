/*
 * An immutable per-entity view of an AI agent: position, state, health, attack-phase timing,
 * identity and summon data. Three constructors chain from fewest to most parameters, and the
 * shorter ones pass defaults for everything they omit. The init-only properties (bow frame, combat
 * record, running flag, carried weapon, loot bag) are set only through object initializers.
 * WithReplicatedTraits rebuilds a copy through the full constructor with five new values and
 * copies the init-only ones across. Explicit interface members expose the position and attack
 * direction under the interface's names.
 */
using System.Numerics;
using BrileTec.Shared.AI;
using BrileTec.Shared.Combat;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Snapshot;
using CombatCore.Animation;
using CombatCore.Attacks;

namespace BrileTec.Simulation.AI;

/// <summary>
/// Immutable snapshot of an AI agent entity for rendering purposes.
/// Stride reads this without accessing the ISimulation directly.
///
/// Optional <see cref="BowFrame"/> carries the bow-release frame on the
/// snapshot. Default null on every non-bow path.
/// </summary>
public readonly struct AIAgentSnapshot : IEntitySnapshot
{
    /// <summary>
    /// Identifies which simulation entity this snapshot describes; the snapshot holds values only,
    /// not a reference to the entity.
    /// </summary>
    public int EntityId { get; }

    /// <summary>Bow-release frame; null on non-bow paths.</summary>
    public BowReleaseFrame? BowFrame { get; init; }

    /// <summary>Nested combat / identity record.</summary>
    public ActorCombatSnapshot Combat { get; init; }

    public string DisplayName { get; }
    public float X { get; }
    public float Z { get; }
    /// <summary>
    /// Carries the AI state as the caller reads it; the struct neither checks it nor derives it
    /// from the other fields.
    /// </summary>
    public AIState CurrentState { get; }
    /// <summary>
    /// Only the full constructor sets this from a caller value, and both shorter constructors pass
    /// Aggressive; WithReplicatedTraits is the way to replace it on an existing snapshot.
    /// </summary>
    public AIBehaviorType BehaviorType { get; }
    public Vector3 FacingDirection { get; }
    public int TargetEntityId { get; }
    public int TeamId { get; }
    /// <summary>
    /// IsAlive is passed in separately and is not computed from Health, so a caller could supply
    /// zero health with IsAlive true.
    /// </summary>
    public float Health { get; }
    public float MaxHealth { get; }
    public bool IsAlive { get; }

    // Attack phase replication (from AttackStateComponent)
    public AttackPhase CurrentAttackPhase { get; }
    /// <summary>
    /// The basic constructor passes 0 here, together with a Steady phase and a zero attack
    /// direction.
    /// </summary>
    public int AttackPhaseStartTick { get; }
    /// <summary>
    /// Defaults to -1 unless the full constructor is given a value; both shorter constructors pass
    /// -1 explicitly.
    /// </summary>
    public int LastAttackCommitTick { get; }
    public float AttackDirX { get; }
    public float AttackDirZ { get; }
    /// <summary>
    /// The basic constructor fills the windup, strike and recovery counts from
    /// AttackStateComponent.Default, so they stay valid even when no attack is running.
    /// </summary>
    public int AttackWindupTicks { get; }
    public int AttackStrikeTicks { get; }
    public int AttackRecoveryTicks { get; }
    /// <summary>
    /// Separate from TargetEntityId; both shorter constructors leave it at 0.
    /// </summary>
    public int LockedTargetEntityId { get; }
    public CombatAnimationPreset ActiveAttackPreset { get; }
    public WeaponType EquippedWeaponType { get; }
    public byte ArchetypeId { get; }
    public int CreatureTemplateId { get; }
    public int OwnerPlayerId { get; }
    public bool IsCompanion { get; }
    public byte GoldPurseTier { get; }
    /// <summary>
    /// No constructor assigns this or the next two init-only properties, so they stay false, 0 and
    /// false unless an object initializer sets them.
    /// </summary>
    public bool IsRunning { get; init; }
    public int CarriedWeaponTemplateId { get; init; }
    public bool HasLootBag { get; init; }
    /// <summary>
    /// The full constructor takes this parameter before goldPurseTier, which is the reverse of the
    /// order these two properties are declared in, so positional callers must follow the parameter
    /// list.
    /// </summary>
    public SpecialAbilityId PendingAbility { get; }
    /// <summary>
    /// Both shorter constructors pass 0 for the expiry tick and the lifetime.
    /// </summary>
    public int SummonExpiryTick { get; }
    public int SummonLifetimeTicks { get; }

    /// <summary>
    /// Basic constructor; attack phase defaults to none with the default
    /// attack timings.
    /// </summary>
    public AIAgentSnapshot(
        int entityId,
        string displayName, float x, float z,
        AIState currentState, Vector3 facingDirection, int targetEntityId,
        int teamId, float health, float maxHealth, bool isAlive)
        : this(entityId, displayName, x, z, currentState, facingDirection,
               targetEntityId, teamId, health, maxHealth, isAlive,
               AttackPhase.Steady, 0, 0f, 0f, AttackStateComponent.Default.WindupTicks, AttackStateComponent.Default.StrikeTicks, AttackStateComponent.Default.RecoveryTicks) { }

    /// <summary>
    /// Constructor with attack phase data.
    /// </summary>
    public AIAgentSnapshot(
        int entityId,
        string displayName, float x, float z,
        AIState currentState, Vector3 facingDirection, int targetEntityId,
        int teamId, float health, float maxHealth, bool isAlive,
        AttackPhase attackPhase, int attackPhaseStartTick, float attackDirX, float attackDirZ,
        int attackWindupTicks, int attackStrikeTicks, int attackRecoveryTicks)
        : this(entityId, displayName, x, z, currentState, facingDirection,
               targetEntityId, teamId, health, maxHealth, isAlive,
               attackPhase, attackPhaseStartTick, attackDirX, attackDirZ,
               attackWindupTicks, attackStrikeTicks, attackRecoveryTicks,
               -1, 0, CombatAnimationPreset.None, default(WeaponType), 0, 0, 0, false, AIBehaviorType.Aggressive, SpecialAbilityId.None, 0, 0, 0) { }

    /// <summary>
    /// Full constructor.
    /// </summary>
    public AIAgentSnapshot(
        int entityId,
        string displayName, float x, float z,
        AIState currentState, Vector3 facingDirection, int targetEntityId,
        int teamId, float health, float maxHealth, bool isAlive,
        AttackPhase attackPhase, int attackPhaseStartTick, float attackDirX, float attackDirZ,
        int attackWindupTicks, int attackStrikeTicks, int attackRecoveryTicks,
        int lastAttackCommitTick = -1,
        int lockedTargetEntityId = 0,
        CombatAnimationPreset activeAttackPreset = CombatAnimationPreset.None,
        WeaponType equippedWeaponType = default,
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
        // Assigns every get-only property from its parameter. BowFrame, Combat and the three
        // init-only flags are not touched here; they keep their defaults, null for BowFrame, until
        // an initializer sets them.
        EntityId = entityId;
        DisplayName = displayName;
        X = x;
        Z = z;
        CurrentState = currentState;
        // The behaviour parameter comes near the end of the parameter list even though the
        // property is assigned early; the order in which the properties are assigned does not
        // affect the result.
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
    /// Copy carrying the fields the follow-up snapshot sections replicate (behaviour, pending
    /// ability, purse tier, summon timing); every other field, the init-only ones included, is
    /// kept.
    /// </summary>
    internal AIAgentSnapshot WithReplicatedTraits(AIBehaviorType behaviorType, SpecialAbilityId pendingAbility,
        byte goldPurseTier, int summonExpiryTick, int summonLifetimeTicks)
        => new(EntityId, DisplayName, X, Z, CurrentState, FacingDirection, TargetEntityId, TeamId, Health, MaxHealth,
            IsAlive, CurrentAttackPhase, AttackPhaseStartTick, AttackDirX, AttackDirZ, AttackWindupTicks,
            AttackStrikeTicks, AttackRecoveryTicks, LastAttackCommitTick, LockedTargetEntityId, ActiveAttackPreset,
            EquippedWeaponType, ArchetypeId, CreatureTemplateId, OwnerPlayerId, IsCompanion, behaviorType,
            pendingAbility, goldPurseTier, summonExpiryTick, summonLifetimeTicks)
        {
            BowFrame = BowFrame,
            Combat = Combat,
            IsRunning = IsRunning,
            CarriedWeaponTemplateId = CarriedWeaponTemplateId,
            HasLootBag = HasLootBag,
        };

    /// <summary>True when the entity is in any active attack phase (not None).</summary>
    public bool IsAttacking => CurrentAttackPhase != AttackPhase.Steady;

    // IEntitySnapshot — map long-standing Stride accessor names (X → WorldX, Z → WorldZ)
    // and the attack direction fields to their interface names.
    float IEntitySnapshot.WorldX => X;
    /// <summary>
    /// Explicit implementation, so WorldX and WorldZ can be reached only through an IEntitySnapshot
    /// reference, while X and Z remain the public names on the struct.
    /// </summary>
    float IEntitySnapshot.WorldZ => Z;

    /// <summary>
    /// Forwards the stored attack direction, which is (0, 0) on snapshots built with the basic
    /// constructor.
    /// </summary>
    float IEntitySnapshot.AttackPhaseDirX => AttackDirX;
    float IEntitySnapshot.AttackPhaseDirZ => AttackDirZ;
}
