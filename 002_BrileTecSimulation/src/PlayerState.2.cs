using BrileTec.Shared.Diplomacy;
using BrileTec.Shared.UI;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Progression;
using BrileTec.Simulation.Quests;
using BrileTec.Simulation.Systems;
using CombatCore.Attacks;
using CombatCore.Skills;
using BrileTec.Simulation.Skills;
using CombatCore.Status;
using Stride.Core.Mathematics;
using System;
using System.Collections.Generic;

namespace BrileTec.Simulation;

/// <summary>
/// Authoritative per-player state. Forward axis is Y here and is exposed as WorldZ and
/// KnockbackVelZ through the interfaces, so X/Y map to world X/Z.
/// </summary>
public sealed class PlayerState : IKnockbackable, IStatusEffectEntity, IPositionedEntity, ICombatEntity
{
    private List<int>? _provokerPruneScratch;

    /// <summary>
    /// Records that <paramref name="provokerId"/> actively engaged this player (attack/skill), stamping
    /// the provocation clock and pruning expired entries so long-running servers do not grow the map.
    /// </summary>
    public void RecordProvoker(int provokerId, int currentTick)
    {
        // Self-provocation is ignored, so a player never appears in their own ProvokedBy map.
        if (provokerId == PlayerId)
        {
            return;
        }

        // The stamp is written before pruning, so the provoker just recorded is never removed in
        // this call. Pruning only drops entries older than the provocation window.
        ProvokedBy[provokerId] = currentTick;
        // The scratch list is reused across calls to avoid a per-call allocation. Keys are
        // collected first because removing from the dictionary while enumerating it would throw.
        _provokerPruneScratch ??= new List<int>();
        _provokerPruneScratch.Clear();
        foreach (var kvp in ProvokedBy)
        {
            if (currentTick - kvp.Value > Diplomacy.DiplomacyTuning.ProvocationWindowTicks)
            {
                _provokerPruneScratch.Add(kvp.Key);
            }
        }

        for (int i = 0; i < _provokerPruneScratch.Count; i++)
        {
            ProvokedBy.Remove(_provokerPruneScratch[i]);
        }
    }
    public int PlayerId { get; }

    public PlayerState(int playerId)
    {
        PlayerId = playerId;
        // Every equipment slot starts as a typed empty slot indexed by its EquipmentSlot value.
        // The array length of 8 must match the number of slots the cast covers.
        for (int i = 0; i < Equipment.Length; i++)
        {
            Equipment[i] = EquippedItem.EmptySlot((EquipmentSlot)i);
        }

        // Builds the UI arrays from the component state, so a fresh player already has consistent
        // Inventory and Equipment arrays.
        ProjectInventoryToUiSlots();
        ProjectEquipmentToUiSlots();
    }
    public string DisplayName { get; set; } = "";
    public string CharacterName { get; set; }

    /// <summary>Authority account role (<see cref="AuthoritativeAccountRole"/> bits: User 0, Mod 1, Admin 2); set at join.</summary>
    public byte StaffRole { get; set; }
    public int EntityId => PlayerId;
    public float X { get; set; }
    public float Y { get; set; }

    /// <summary>
    /// The interface's world Z is backed by Y. Writes through IPositionedEntity move the same
    /// field.
    /// </summary>
    float IPositionedEntity.WorldZ { get => Y; set => Y = value; }

    public float VelocityX { get; set; }
    public float VelocityY { get; set; }

    /// <summary>
    /// Actual planar displacement (world X / Z) committed in the most recent tick, after collision
    /// resolution.
    /// </summary>
    public float LastPhysicalDeltaX { get; set; }
    public float LastPhysicalDeltaY { get; set; }

    public Vector2 Position => new Vector2(X, Y);
    public Vector2 Velocity => new Vector2(VelocityX, VelocityY);

    public float InputX { get; set; }
    public float InputY { get; set; }
    public Vector2 MoveInput => new Vector2(InputX, InputY);

    public float MoveSpeed { get; set; } = PlayerMovementTuning.ResolveBaseMoveSpeed();
    public float Acceleration { get; set; } = PlayerMovementTuning.ResolveBaseAcceleration();
    public float Friction { get; set; } = PlayerMovementTuning.ResolveBaseFriction();
    public float Mass { get; set; } = 2f;
    public float Radius { get; set; } = 0.55f;

    /// <summary>Sprint intent this tick.</summary>
    public bool RunRequested { get; set; }
    /// <summary>Authoritative: sprinting this tick (with Energy drain).</summary>
    public bool IsRunning { get; set; }
    /// <summary>True after Energy runs out while sprinting; blocks sprint re-entry until Energy recovers.</summary>
    public bool RunExhaustedLockout { get; set; }
    /// <summary>0 when walking, ramps to 1 when sprinting (clean run-start).</summary>
    public float RunRampFactor { get; set; }

    /// <summary>Crouch intent this tick (slows movement, grants damage bonus).</summary>
    public bool CrouchRequested { get; set; }
    /// <summary>Authoritative: crouching this tick.</summary>
    public bool IsCrouching { get; set; }
    /// <summary>0 when standing, ramps to 1 when crouched (smooth speed entry).</summary>
    public float CrouchRampFactor { get; set; }

    public int TeamId { get; set; } // legacy discriminator (Blue=0/Red=1) alongside Team
    public int ArenaIndex { get; set; }

    /// <summary>Authoritative allegiance (semantic, server-owned).</summary>
    public DiplomacyTeam Team { get; set; }

    /// <summary>Server-owned marked friendly/enemy target id for diplomacy classifications; 0 = none.</summary>
    public int SelectedTargetId { get; set; }

    /// <summary>Confirmed Forced/Civil engagement; <see cref="EngagementStance.None"/> when not engaged.</summary>
    public EngagementStance Stance { get; set; } = EngagementStance.None;

    /// <summary>Provoker entity id → <see cref="SimulationContext.CurrentTick"/> when provocation was last recorded.</summary>
    public readonly Dictionary<int, int> ProvokedBy = new();

    /// <summary>False until the player has been spawned into the world.</summary>
    public bool IsSpawned { get; set; }

    /// <summary>Per-player /god toggle.</summary>
    public bool GodModeActive { get; set; }
    /// <summary>Host operator entitlement.</summary>
    public bool IsHostOperator { get; set; }
    /// <summary>Desired god mode state.</summary>
    public bool GodModeIntent { get; set; }
    /// <summary>Gameplay health regeneration is blocked until this tick.</summary>
    public int GodRegenSuppressedUntilTick { get; set; }
    /// <summary>Full-map vision actively requested by a live client stream.</summary>
    public bool AdminVisionActive { get; set; }
    /// <summary>Last tick a gameplay input/command arrived from this player's connection.</summary>
    public int LastInputTick { get; set; }

    // Time stamps for cooldown and anti-spam
    public int LastAttackTick { get; set; }
    public float LastAttackDirX { get; set; }
    public float LastAttackDirY { get; set; }
    /// <summary>World-space facing yaw.</summary>
    public float FacingYaw { get; set; }
    /// <summary>Inclusive last tick of melee/throw/dodge/charge-skill post-attack facing clamp.</summary>
    public int PostAttackLockEndTick { get; set; }
    /// <summary>Yaw latched at the committed attack/dodge/skill intent direction; retained through the lock window.</summary>
    public float PostAttackLockYaw { get; set; }

    /// <summary>Last tick an attack command reached authoritative facing ingest.</summary>
    public int LastAttackCommandReceivedTick { get; set; }

    /// <summary>Style index of the latest attack command.</summary>
    public byte LastAttackCommandStyleIndex { get; set; }

    /// <summary>Last tick an attack was committed; -1 when none.</summary>
    public int LastAttackCommitTick { get; set; } = -1;
    public bool IsAlive { get; set; } = true;
    public float KnockbackVelX { get; set; }
    public float KnockbackVelY { get; set; }

    /// <summary>
    /// Knockback on world Z is stored in KnockbackVelY, consistent with the Y-as-Z mapping.
    /// </summary>
    float IKnockbackable.KnockbackVelZ { get => KnockbackVelY; set => KnockbackVelY = value; }

    /// <summary>
    /// Tick at which the current knockback window ends and the body reverts to normal locomotion.
    /// 0 when no window is active (set by <see cref="Core.KnockbackController.ApplyKnockback"/>).
    /// </summary>
    public int KnockbackEndTick { get; set; }

    // Jump state (0 = grounded). Single-press parabola.
    public int JumpTicksRemaining { get; set; }   // counts down; also the elevation index
    public int JumpTotalTicks { get; set; }        // immutable total jump duration once started
    public float JumpHeight { get; set; }          // apex height, derived from the jump tick

    // Plunge state.
    public bool PlungeTriggered { get; set; }
    public bool PlungePending { get; set; }
    public bool IsPlunging { get; set; }           // true while a plunge is active
    public int PlungeApexHoldTicks { get; set; }   // peak-hold frames spent since max via apex-arm (debug)
    public float PlungeFromHeight { get; set; }    // JumpHeight at drop start; fall spans to floor from here

    // Plunge landing point.
    public bool HasPlungeSteerTarget { get; set; }
    public float PlungeSteerTargetX { get; set; }  // landing-target X (world units)
    public float PlungeSteerTargetY { get; set; }  // landing-target Z (world units)

    /// <summary>
    /// Airborne is derived purely from the jump countdown. Any path that zeroes JumpTicksRemaining,
    /// such as ResetJump, counts as landing.
    /// </summary>
    public bool IsAirborne => JumpTicksRemaining > 0;

    // Dive Jump ascent window (0 = not in dive jump)
    public int DiveAscentTicks { get; set; }        // counts down high → 0
    public int DiveAscentTotalTicks { get; set; }   // original total for presentation progress
    /// <summary>
    /// Target entity id locked for the duration of a Dive Jump window (0 = no lock).
    /// </summary>
    public int DiveLockTargetId { get; set; }
    /// <summary>Movement multiplier applied to WASD while airborne (see <see cref="PlayerJumpTuning.AirControlFactor"/> / PlungeAirControlFactor).</summary>
    public float DiveAirControlMultiplier { get; set; } = 1f;

    public int LastDamageSourceId { get; set; } = 0;
    public int LastAttackerId { get; set; } = 0;
    public int LastAttackedTick { get; set; } = -1;

    /// <summary>
    /// Authoritative simulation coins, only mutated on the simulation thread via inventory add/remove patterns.
    /// </summary>
    public int Money { get; set; }

    public bool AuraActive { get; set; }
    public int ActiveAuraSkillId { get; set; }

    /// <summary>
    /// Seismic Charge hold state.
    /// </summary>
    public Skills.SeismicChargeState SeismicCharge { get; set; }

    /// <summary>
    /// Large Supershock hold state.
    /// </summary>
    public Skills.SupershockChargeState SupershockCharge { get; set; }

    public WeaponStance WeaponStance { get; set; }
    public int WeaponSwapReadyTick { get; set; }

    public InventoryComponent InventoryState { get; set; } = InventoryComponent.Create(60);
    public EquipmentComponent EquipmentState { get; set; } = EquipmentComponent.Create(8);

    public InventorySlot[] Inventory { get; } = new InventorySlot[60];
    public EquippedItem[] Equipment { get; } = new EquippedItem[8];
    public int ActiveNpcId { get; set; }
    public int ActiveShopId { get; set; }
    public int ActiveCraftingStationId { get; set; }
    public int LastInteractionTick { get; set; }
    public VitalsComponent Vitals { get; set; } = VitalsComponent.Create(100f);
    public CombatStatsComponent CombatStats { get; set; } = CombatStatsComponent.Default;
    public StatusEffectComponent StatusEffects { get; set; } = StatusEffectComponent.Create();
    public AttackStateComponent AttackPhase { get; set; } = AttackStateComponent.Default;
    public PlayerProgressionComponent Progression { get; } = new PlayerProgressionComponent();
    public ResourcePoolComponent Resources { get; set; } = new ResourcePoolComponent();
    public SkillLoadoutComponent SkillLoadout { get; } = new SkillLoadoutComponent();
    public QuestProgressComponent Quests { get; } = new QuestProgressComponent();
    public ProfessionProgressComponent Professions { get; } = new ProfessionProgressComponent();
    public ExternalWalletState ExternalWallet { get; } = new ExternalWalletState();

    /// <summary>Dialog state.</summary>
    public Scenario.PlayerDialogComponent Dialog { get; } = new Scenario.PlayerDialogComponent();

    /// <summary>Scenario progress.</summary>
    public Scenario.ScenarioProgressComponent Scenario { get; } = new Scenario.ScenarioProgressComponent();
    public SquadCommandState SquadOrders { get; } = new SquadCommandState();

    public PlayerUIData ToUIData(int tick)
    {
        // Re-projects the component state first, so the snapshot never carries stale slot arrays.
        ProjectInventoryToUiSlots();
        ProjectEquipmentToUiSlots();

        var data = new PlayerUIData
        {
            PlayerId = PlayerId,
            DisplayName = DisplayName,
            Role = StaffRole,
            Money = Money,
            Level = Progression.Level,
            Experience = Progression.Experience,
            ExperienceToNextLevel = Progression.Level > 0
                ? BrileTec.Simulation.Progression.LevelCurve.GetExperienceForNextLevel(Progression.Level)
                : 0,
            SkillPoints = Progression.SkillPoints,
            ClassId = Progression.ClassId,
            Mana = Resources.Mana,
            MaxMana = Resources.MaxMana,
            Energy = Resources.Energy,
            MaxEnergy = Resources.MaxEnergy,
            Stamina = Resources.Stamina,
            MaxStamina = Resources.MaxStamina,
            TeamId = TeamId,
            Health = Vitals.Health,
            MaxHealth = Vitals.MaxHealth,
            IsAlive = IsAlive,
            PositionX = X,
            PositionY = Y,
            ActiveAuraSkillId = AuraActive ? ActiveAuraSkillId : 0,
            LastSyncTick = tick
        };

        // Both bounds guard against a UI payload array shorter or longer than the state arrays.
        // Extra entries on either side are left untouched.
        for (int i = 0; i < Inventory.Length && i < data.Inventory.Length; i++)
        {
            data.Inventory[i] = Inventory[i];
        }

        for (int i = 0; i < Equipment.Length && i < data.Equipment.Length; i++)
        {
            data.Equipment[i] = Equipment[i];
        }

        for (int i = 0; i < SkillLoadout.Slots.Length && i < data.SkillHotbar.Length; i++)
        {
            int skillId = SkillLoadout.Slots[i];
            data.SkillHotbar[i] = skillId;
            // An empty hotbar slot (id 0 or negative) leaves its level and cooldown entries at
            // their defaults and creates no runtime state.
            if (skillId <= 0)
            {
                continue;
            }

            SkillRuntimeState state = SkillLoadout.GetOrCreateState(skillId);
            data.SkillLevels[i] = state.Level;
            // Remaining cooldown is clamped at zero. For example, CooldownUntilTick 100 at tick
            // 130 reports 0, not -30.
            data.SkillCooldownTicks[i] = Math.Max(0, state.CooldownUntilTick - tick);
        }

        return data;
    }

    public void ProjectInventoryToUiSlots() => CopyInventoryToUiSlots(Inventory.AsSpan());

    public void CopyInventoryToUiSlots(Span<InventorySlot> destination)
    {
        // The destination must hold at least 60 slots. Only the first Inventory.Length entries are
        // cleared and written.
        if (destination.Length < Inventory.Length)
        {
            throw new ArgumentException($"Inventory projection requires {Inventory.Length} slots.", nameof(destination));
        }

        // Clears the slots first, so slots beyond the component's length, or a null component
        // array, read as empty.
        destination[..Inventory.Length].Fill(InventorySlot.Empty);
        if (InventoryState.Slots is null)
        {
            return;
        }

        int count = Math.Min(InventoryState.Slots.Length, Inventory.Length);
        for (int i = 0; i < count; i++)
        {
            ItemInstance item = InventoryState.Slots[i];
            // Non-empty items with a quantity of zero or less are also shown as empty.
            destination[i] = item.IsEmpty || item.Quantity <= 0
                ? InventorySlot.Empty
                : new InventorySlot(item.TemplateId, item.Quantity);
        }
    }

    public void ProjectEquipmentToUiSlots()
    {
        for (int i = 0; i < Equipment.Length; i++)
        {
            var slot = (EquipmentSlot)i;
            // A missing or short equipment component yields empty slots rather than an index
            // error.
            if (EquipmentState.Slots is null || i >= EquipmentState.Slots.Length)
            {
                Equipment[i] = EquippedItem.EmptySlot(slot);
                continue;
            }

            ItemInstance equipped = EquipmentState.Slots[i];
            Equipment[i] = equipped.IsEmpty
                ? EquippedItem.EmptySlot(slot)
                : new EquippedItem(equipped.TemplateId, slot);
        }
    }

    public void ClearInteractionContext()
    {
        ActiveNpcId = 0;
        ActiveShopId = 0;
        ActiveCraftingStationId = 0;
        LastInteractionTick = 0;
    }

    /// <summary>
    /// Clears every jump, plunge and dive field together, and restores the air-control multiplier
    /// to its neutral 1. Partial clearing could leave IsAirborne false with a plunge still flagged.
    /// </summary>
    public void ResetJump()
    {
        JumpTicksRemaining = 0;
        JumpTotalTicks = 0;
        JumpHeight = 0f;
        PlungeTriggered = false;
        PlungePending = false;
        IsPlunging = false;
        PlungeApexHoldTicks = 0;
        PlungeFromHeight = 0f;
        HasPlungeSteerTarget = false;
        PlungeSteerTargetX = 0f;
        PlungeSteerTargetY = 0f;
        DiveAscentTicks = 0;
        DiveAscentTotalTicks = 0;
        DiveLockTargetId = 0;
        DiveAirControlMultiplier = 1f;
        LastPhysicalDeltaX = 0f;
        LastPhysicalDeltaY = 0f;
    }

    /// <summary>
    /// Commits a plunge: represent the rest of the route in JumpHeight only.
    /// The caller chooses whether the route begins now or continues from the current peak.
    /// </summary>
    public void BeginPlunge(int dropTicks, float? fromHeightOverride = null)
    {
        // The drop lasts at least one tick, so the plunge curve never sees totalTicks of 0.
        int drop = Math.Max(1, dropTicks);
        IsPlunging = true;
        // With no override, the drop starts from the current JumpHeight. The jump clock is
        // restarted so the countdown now tracks the drop rather than the original arc.
        PlungeFromHeight = fromHeightOverride ?? JumpHeight;
        JumpTotalTicks = drop;
        JumpTicksRemaining = drop;
    }
}
