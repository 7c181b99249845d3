using System.Numerics;
using System.Runtime.CompilerServices;
using CombatCore.Attacks;
using CombatCore.Damage;
using CombatCore.Status;
using BrileTec.Shared.AI;
using BrileTec.Shared.Combat;
using BrileTec.Shared.GameData;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Skills;

namespace BrileTec.Simulation.AI;

/// <summary>
/// Per-agent data bundle. Each agent is an ECS-style entity with
/// movement, combat, status, and AI components.
/// </summary>
public sealed class AIAgentState : IKnockbackable, IStatusEffectEntity, IPositionedEntity, ICombatEntity
{
    /// <summary>Shared entity identifier for squads, knockback, and projectiles.</summary>
    public int EntityId { get; }

    /// <summary>
    /// EntityId has no setter, so the id given here stays fixed for the agent's life, and squads,
    /// knockback and projectiles can keep referring to it.
    /// </summary>
    public AIAgentState(int entityId)
    {
        EntityId = entityId;
    }

    public bool AlwaysPrecise { get; set; }

    public StatusTierSlots StatusTiers { get; set; }
    public int CreatureTemplateId { get; set; }

    /// <summary>
    /// Null when the agent has no enemy skill state, so check it before use.
    /// </summary>
    public EnemySkillState? EnemySkills { get; set; }
    public int OwnerPlayerId { get; set; }
    public int BattleId { get; set; }
    /// <summary>When true this actor is a warband unit and obeys battle orders.</summary>
    public bool IsBattleUnit { get; set; }
    public BowReleaseFrame? LastBowFrame { get; set; }
    public int StrengthStunImmuneUntilTick { get; set; }
    internal float CachedBowErrorDegrees { get; set; }
    /// <summary>
    /// int.MinValue marks CachedBowErrorDegrees as not yet computed for any tick. Set the degrees
    /// and this tick together so the pair stays consistent.
    /// </summary>
    internal int CachedBowErrorTick { get; set; } = int.MinValue;

    // -- Movement -----------------------------------------------------------
    public float X { get; set; }
    public float Z { get; set; }
    public float VelocityX { get; set; }
    public float VelocityZ { get; set; }

    /// <summary>
    /// Y is always 0. The agent lives on the X/Z plane, and Position drops any height.
    /// </summary>
    public Vector3 Position => new(X, 0, Z);
    /// <summary>
    /// The Vector2's Y component carries world Z here, so read Position2D.Y as Z and not as height.
    /// </summary>
    public Vector2 Position2D => new(X, Z);

    /// <summary>
    /// This explicit interface member aliases Z, so a write through IPositionedEntity moves this
    /// agent just as setting Z does.
    /// </summary>
    float IPositionedEntity.WorldZ
    {
        get => Z;
        set => Z = value;
    }

    // -- Tactical order / behaviour ------------------------------------------
    public TacticalOrderState TacticalOrder { get; set; }
    public int TacticalOrderRevision { get; set; }

    // -- Persistent squad membership ----------------------------------------
    public int SquadRegistryOwnerId { get; set; }
    public int PlayerSquadId { get; set; }
    public int SquadFormationSlot { get; set; }
    public int SquadProtectTargetId { get; set; }
    public int SquadRegroupExpiryTick { get; set; }
    public TacticalOrderState SuspendedSquadOrder { get; set; }
    /// <summary>Server-deterministic temperament (fighting verve, stand ground, expression).</summary>
    public CombatPersonality Personality => CombatPersonality.ForActor(EntityId);

    /// <summary>When set, locomotion aims for this point (hit centre) instead of the feet.</summary>
    public Vector3? BallisticAim { get; set; }

    public bool IsCompanion { get; set; }

    internal PveParticipation PveParticipation { get; set; }

    public bool IsSummonedUnit { get; set; }
    public int SummonExpiryTick { get; set; }
    public int SummonLifetimeTicks { get; set; }

    /// <summary>Held standing order (<see cref="SquadStance"/>); pinned until the leader issues another order.</summary>
    public SquadStance SquadStance { get; set; }

    /// <summary>Near-field battle-unit tactical stance.</summary>
    public SquadPositionMode SquadPositionMode { get; set; }

    /// <summary>World point recalled members relax around.</summary>
    public float SquadHomeX { get; set; }
    public float SquadHomeZ { get; set; }

    /// <summary>Short-lived temporary stance; restores <see cref="SquadStance"/> on expiry.</summary>
    public SquadStance TempSquadStance { get; set; }
    /// <summary>
    /// EffectiveSquadStance uses TempSquadStance only while this tick is strictly after the current
    /// tick. With expiry 120, tick 119 gets the temporary stance and tick 120 falls back to
    /// SquadStance. The default 0 leaves the temporary stance inactive from tick 0.
    /// </summary>
    public int TempSquadStanceExpiryTick { get; set; }

    /// <summary>Resolves standing + transient stance at <paramref name="currentTick"/>.</summary>
    public SquadStance EffectiveSquadStance(int currentTick) =>
        TempSquadStanceExpiryTick <= currentTick ? SquadStance : TempSquadStance;

    public float Radius { get; set; } = 0.5f;
    public float Height { get; set; } = 2.7f;

    public float KnockbackVelX { get; set; }
    public float KnockbackVelZ { get; set; }
    public int KnockbackEndTick { get; set; }

    // -- Loot profile -------------------------------------------------------
    public byte GoldPurseTier { get; set; }
    public bool IsManagedBot { get; set; }

    /// <summary>Server-assigned agent identity (e.g. "skeleton-guard") for conversation routing.</summary>
    public string AgentKey { get; set; }

    /// <summary>
    /// DisplayName starts empty. AgentKey above and NeutralSpawnAreaId below have no initializer
    /// and stay null until assigned, so null-check those two before use.
    /// </summary>
    public string DisplayName { get; set; } = "";

    /// <summary>Identity of the conversation session currently allowed to move this agent.</summary>
    public long ConversationGeneration { get; set; }

    /// <summary>Last verified authored-agent conversation receipt; runtime presentation state only.</summary>
    public string LastConversationReceipt { get; set; } = "";

    /// <summary>True once the spawn-event has been dispatched (or if spawned at world start).</summary>
    public bool IsSpawned { get; set; }

    /// <summary>Set for neutral fixture pool members so conversation recovery only targets that area's pool.</summary>
    public string NeutralSpawnAreaId { get; set; }

    /// <summary>
    /// Starts true and does not depend on IsSpawned, so an agent whose spawn event has not been
    /// dispatched still reads as alive.
    /// </summary>
    public bool IsAlive { get; set; } = true;

    /// <summary>Entity ID of the attacker that caused the last death.</summary>
    public int LastDamageSourceId { get; set; }

    /// <summary>Combat contract for the most recent accepted hit; used by presentation cues.</summary>
    public DamageImpactProfile LastDamageImpactProfile { get; set; }

    /// <summary>Horizontal normalized overlap direction from the most recent accepted hit.</summary>
    public float LastDamageImpactDirectionX { get; set; }
    /// <summary>
    /// With LastDamageImpactDirectionX this forms one horizontal direction, so write both from the
    /// same hit.
    /// </summary>
    public float LastDamageImpactDirectionZ { get; set; }

    /// <summary>Tick at which the last attack got committed (windup started). -1 if never.</summary>
    public int LastAttackCommitTick { get; set; } = -1;

    /// <summary>Tick at which this agent was first activated. -1 if not yet spawned.</summary>
    public int SpawnTick { get; set; } = -1;

    /// <summary>Arena index this agent belongs to.</summary>
    public int ArenaIndex { get; set; }

    /// <summary>Tick of the agent's last player interaction (any combat action). -1 = never interacted.</summary>
    public int LastInteractionTick { get; set; } = -1;

    // -- Authored behaviour (DungeonAgents) ---------------------------------
    public FreeRoamerMood RoamerMood { get; set; }
    public int RoamerLeaderEntityId { get; set; }
    public bool IsWorldAnchored { get; set; }
    public bool IsExpeditionHelper { get; set; }
    /// <summary>Explicit approach destination for authored agents.</summary>
    public Vector3? AuthoredApproachTarget { get; set; }
    public int AuthoredApproachPlayerId { get; set; }
    public float AuthoredApproachHealth { get; set; }

    /// <summary>Authored-only control pin chosen by an active script.</summary>
    public AgentControlOverride? ControlOverride { get; set; }

    /// <summary>Authored archetype identity; 0 = "no archetype".</summary>
    public byte ArchetypeId { get; set; }

    /// <summary>Equipped weapon type for combat code.</summary>
    public WeaponType EquippedWeaponType { get; set; }

    // -- Creature class profile --------------------------------------------
    /// <summary>Creature classification — selects threat profile.</summary>
    public CreatureClass Class { get; set; }

    /// <summary>Creature archetype and injury traits used by deterministic wounds and maneuvers.</summary>
    public CreatureTraitProfile Traits { get; set; } = new();

    /// <summary>Numeric cutting-body profile used by Lacerating resolution.</summary>
    public CuttingProfile Cutting { get; set; } = new();

    /// <summary>Concrete collected traits learned by this simulated actor.</summary>
    public CreatureTraitState TraitState { get; } = new();

    /// <summary>Deterministic limb injuries recorded on this actor.</summary>
    public LimbInjuryState Injuries { get; } = new();

    /// <summary>This pack member's own [0..1] loyalty — not a pack-wide modifier.</summary>
    public float PackLoyalty { get; set; } = 0.45f;

    /// <summary>Server-authoritative pneuma loot plans for spawned monsters.</summary>
    public IReadOnlyList<BrileTec.Simulation.Systems.PlannedCreatureDrop> PlannedLoot { get; set; } = [];

    /// <summary>
    /// PlannedLoot starts as an empty list, so an empty plan and no plan look the same. This flag
    /// keeps the two apart.
    /// </summary>
    public bool LootPlanAssigned { get; set; }

    /// <summary>Set once a monster's pneuma has actually dropped at death.</summary>
    public bool LootEmitted { get; set; }

    /// <summary>Template id of the weapon this creature carries (0 = unarmed). Loot is
    /// produced at drop-roll time, not spawn time.</summary>
    public int CarriedWeaponTemplateId { get; set; }

    // -- Locomotion ---------------------------------------------------------
    public bool CanMoveWhileAttacking { get; set; }

    /// <summary>True while this enemy is in run posture.</summary>
    public bool IsRunning { get; set; }

    /// <summary>Running-entry speed as a fraction of walk speed (player ratio by default).</summary>
    public float RunEntrySpeedRatio { get; set; } = 1.2f;

    // -- Run / jump / special abilities -------------------------------------
    /// <summary>Authored-only explicit run request.</summary>
    public bool RunRequested { get; set; }

    public bool NeverFlee { get; set; }

    public SpecialAbilityId Ability { get; set; }
    /// <summary>
    /// Uses -1 for "not set", like LastAttackCommitTick and SpawnTick, so a new agent starts with
    /// no cooldown end recorded.
    /// </summary>
    public int AbilityCooldownEndTick { get; set; } = -1;
    public int AbilityCooldownTicks { get; set; }
    public SpecialAbilityId PendingAbility { get; set; }

    /// <summary>Boss combat phase.</summary>
    public byte BossPhase { get; set; }

    // -- Agent component (AI behavior state) --------------------------------
    public AIAgentComponent Agent { get; set; } = AIAgentComponent.CreateWaveEnemy(1.35f, 15f, 3.5f);

    // -- AI state component --------------------------------------------------
    public AIStateComponent State { get; set; } = AIStateComponent.Default;

    // -- Vitals component (health) ------------------------------------------
    public VitalsComponent Vitals { get; set; } = VitalsComponent.Create(50f);

    // -- Combat stats component (attack/armor/level) -------------------------
    public CombatStatsComponent CombatStats { get; set; } = CombatStatsComponent.Neutral;

    // -- Status effect component ---------------------------------------------
    public StatusEffectComponent StatusEffects { get; set; } = StatusEffectComponent.Create();

    // -- Attack phase component (wind-up / active / recovery) ----------------
    public AttackStateComponent AttackPhase { get; set; } = AttackStateComponent.Default;

    // -- Team assignment ------------------------------------------------------
    /// <summary>Team ID for hostility and friendly-fire.</summary>
    public int TeamId { get; set; } = 1;

    // -- Level ---------------------------------------------------------------
    public int Level { get; set; } = 1;

    // -- Tactical state ------------------------------------------------------
    /// <summary>Scales each hit this actor takes: 1 = normal, &gt;1 shaken, &lt;1 determined.</summary>
    public float Courage { get; set; } = 1f;
    /// <summary>Server-authored Q8.8 hit multiplier; not arbitrary client state.</summary>
    public ushort MoraleCourageScaleQ8 { get; set; } = 256;
    /// <summary>Entity the avenge path still has to kill, 0 when none.</summary>
    public int MoraleAvengeTargetId { get; set; }
    /// <summary>Expiry for the courage drift.</summary>
    public int MoraleExpiresAtTick { get; set; }
    /// <summary>One rout, one rally, and one avenge burst per actor per encounter.</summary>
    public int CourageCyclesCompleted { get; set; }
    /// <summary>Current hit multiplier once courage drift is applied at <paramref name="currentTick"/>.</summary>
    public float MoraleCourageScale(int currentTick) =>
        currentTick >= MoraleExpiresAtTick ? 1f : MoraleCourageScaleQ8 / 256f;

    /// <summary>Internal formation spacing.</summary>
    public float SquadFormationSpacing { get; set; } = 1.4f;

    /// <summary>Short-lived near-field repositioning for a blocked authored squad.</summary>
    public SquadPositioningState Positioning { get; } = new();

    /// <summary>Authored standing-order machine.</summary>
    public TacticalOrderStatus StandingOrderStatus { get; set; } = TacticalOrderStatus.Holding;

    /// <summary>
    /// Get-only and created with the agent, so the perception object is never replaced and its
    /// state is changed in place.
    /// </summary>
    public CombatPerception Perception { get; } = new();

    // -- Authored patrol locomotion ------------------------------------------
    /// <summary>Designer waypoints for patrol behavior.</summary>
    public Vector3[] AuthoredPatrol { get; set; } = [];

    // -- Combat reposition spot -------------------------------------------------
    /// <summary>The flanking stand point selected for the current (or whole) swing
    /// window. LocomotionSystem walks toward this fixed point every tick —
    /// re-rolling it every tick was a random walk around the target.</summary>
    public float FiringSpotX { get; set; }
    /// <summary>
    /// Read together with FiringSpotX. The coordinates hold a planned point only while
    /// FiringSpotValid is true, and a default 0,0 is not a spot.
    /// </summary>
    public float FiringSpotZ { get; set; }
    public int FiringSpotTargetId { get; set; }
    /// <summary>
    /// Check this before using FiringSpotX/Z or FiringSpotTargetId. It starts false.
    /// </summary>
    public bool FiringSpotValid { get; set; }

    /// <summary>Opposite-side finalist retained for one bounded committed return.</summary>
    public float AlternateFiringSpotX { get; set; }
    public float AlternateFiringSpotZ { get; set; }
    /// <summary>
    /// Starts false. The alternate coordinates above hold a point only while this is set.
    /// </summary>
    public bool AlternateFiringSpotValid { get; set; }

    /// <summary>Anchor for declaring that the target left the commitment corridor.</summary>
    public Vector3 FiringSpotObservedTarget { get; set; }

    /// <summary>Tick at which the held spot should be re-planned (deterministic key).</summary>
    public int FiringSpotRecheckTick { get; set; } = -1;
}
