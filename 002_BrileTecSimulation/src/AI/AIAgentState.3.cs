/*
 * Holds the mutable, per-entity live state of one AI-driven agent: position, velocity, component
 * structs for tuning, AI, vitals, combat, status and attack phase, plus many tick-stamped fields
 * for morale, firing spots, abilities, squads, summons and knockback. It implements the knockback,
 * status, positioned and combat entity interfaces, so other systems read and write it through
 * those contracts. Tick fields are compared against a caller-supplied current tick, and several
 * use -1 to mean unset.
 */
using System;
using System.Numerics;
using CombatCore.Attacks;
using CombatCore.Damage;
using CombatCore.Status;
using BrileTec.Shared.AI;
using BrileTec.Shared.GameData;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Skills;

namespace BrileTec.Simulation.AI;

public sealed class AIAgentState : IKnockbackable, IStatusEffectEntity, IPositionedEntity, ICombatEntity
{
    public int EntityId { get; }
    public string DisplayName { get; set; } = "";
    public float X { get; set; }
    public float Z { get; set; }
    /// <summary>
    /// Writing WorldZ through IPositionedEntity updates the same Z the public property exposes.
    /// </summary>
    float IPositionedEntity.WorldZ
    {
        get => Z;
        set => Z = value;
    }
    public float VelocityX { get; set; }
    public float VelocityZ { get; set; }
    public float Radius { get; set; } = 0.5f;
    public float Height { get; set; } = 2.7f;
    /// <summary>
    /// Because AIAgentComponent is a struct, changing one field means reading Agent, modifying the
    /// copy and assigning it back. Assigning a field directly through the property does not
    /// compile.
    /// </summary>
    public AIAgentComponent Agent { get; set; } = AIAgentComponent.CreateWaveEnemy();
    public AIStateComponent State { get; set; } = AIStateComponent.Default;
    public VitalsComponent Vitals { get; set; } = VitalsComponent.Create(50f);
    public CombatStatsComponent CombatStats { get; set; } = CombatStatsComponent.Neutral;
    public StatusEffectComponent StatusEffects { get; set; } = StatusEffectComponent.Create();
    public AttackStateComponent AttackPhase { get; set; } = AttackStateComponent.Default;

    public int CreatureTemplateId { get; set; }

    public EnemySkillState? EnemySkills { get; set; }

    /// <summary>
    /// Kept separately from Agent.TeamId, which defaults to 1 through CreateWaveEnemy. Nothing in
    /// this class copies one value into the other.
    /// </summary>
    public int TeamId { get; set; } = 1;
    public int Level { get; set; } = 1;
    public bool IsAlive { get; set; } = true;
    public int OwnerPlayerId { get; set; }
    public bool IsCompanion { get; set; }

    internal PveParticipation PveParticipation { get; set; }
    public bool IsSummonedUnit { get; set; }
    public int SummonExpiryTick { get; set; }
    public int SummonLifetimeTicks { get; set; }
    public int LastAttackCommitTick { get; set; } = -1;
    public int SpawnTick { get; set; } = -1;
    public int LastInteractionTick { get; set; } = -1;
    public float Courage { get; set; } = 1f;
    /// <summary>
    /// This is fixed point with 8 fractional bits, so 256 means 1.0.
    /// </summary>
    public ushort MoraleCourageScaleQ8 { get; set; } = 256;
    public int MoraleAvengeTargetId { get; set; }
    public int MoraleExpiresAtTick { get; set; }
    /// <summary>
    /// Returns 1 once currentTick reaches MoraleExpiresAtTick, and otherwise returns the Q8 value
    /// divided by 256. For example, 384 gives 1.5 at tick 99 when the expiry tick is 100, and 1
    /// from tick 100 on. With the expiry tick at its default of 0, any tick of 0 or more returns 1.
    /// </summary>
    public float MoraleCourageScale(int currentTick) =>
        currentTick >= MoraleExpiresAtTick ? 1f : MoraleCourageScaleQ8 / 256f;
    public float FiringSpotX { get; set; }
    public float FiringSpotZ { get; set; }
    public int FiringSpotTargetId { get; set; }
    public bool FiringSpotValid { get; set; }
    public int FiringSpotRecheckTick { get; set; } = -1;
    public bool CanMoveWhileAttacking { get; set; }
    public bool NeverFlee { get; set; }
    public float PackLoyalty { get; set; } = 0.45f;
    public SpecialAbilityId Ability { get; set; }
    public int AbilityCooldownTicks { get; set; }
    public int AbilityCooldownEndTick { get; set; } = -1;
    public SpecialAbilityId PendingAbility { get; set; }
    public byte BossPhase { get; set; }
    public bool IsWorldAnchored { get; set; }
    public bool IsExpeditionHelper { get; set; }
    public FreeRoamerMood RoamerMood { get; set; }
    public int RoamerLeaderEntityId { get; set; }

    /// <summary>
    /// Starts as an empty array, not null, so callers can iterate without a null check.
    /// </summary>
    public Vector3[] AuthoredPatrol { get; set; } = Array.Empty<Vector3>();

    // World knockback (IKnockbackable)
    public float KnockbackVelX { get; set; }
    public float KnockbackVelZ { get; set; }
    public int KnockbackEndTick { get; set; }

    // Last received hit
    public int LastDamageSourceId { get; set; }
    public DamageImpactProfile LastDamageImpactProfile { get; set; }
    public float LastDamageImpactDirectionX { get; set; }
    public float LastDamageImpactDirectionZ { get; set; }

    public AIAgentState(int entityId)
    {
        EntityId = entityId;
    }

    /// <summary>
    /// Projects onto the ground plane with Y fixed at 0. Height is not reflected here.
    /// </summary>
    public Vector3 Position => new(X, 0, Z);
    public Vector2 Position2D => new(X, Z);
    public bool IsSpawned { get; set; }
    public int ArenaIndex { get; set; }
    public AgentControlOverride? ControlOverride { get; set; }
    public byte ArchetypeId { get; set; }
    public WeaponType EquippedWeaponType { get; set; }
    public CreatureClass Class { get; set; }
    /// <summary>
    /// It has no initializer, so it is null until assigned.
    /// </summary>
    public string AgentKey { get; set; }
    public bool IsManagedBot { get; set; }

    public SquadStance SquadStance { get; set; }

    public SquadPositionMode SquadPositionMode { get; set; }

    public float SquadHomeX { get; set; }
    public float SquadHomeZ { get; set; }

    public SquadStance TempSquadStance { get; set; }
    /// <summary>
    /// The comparison is strictly greater than, so at the expiry tick itself the standing
    /// SquadStance applies again.
    /// </summary>
    public int TempSquadStanceExpiryTick { get; set; }

    /// <summary>The stance currently acting — `TempSquadStance` while its window is
    /// open, else the standing `SquadStance`.</summary>
    public SquadStance EffectiveSquadStance(int currentTick)
        => TempSquadStanceExpiryTick > currentTick ? TempSquadStance : SquadStance;

    public byte GoldPurseTier { get; set; }
}
