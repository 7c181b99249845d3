using System;
using System.Collections.Generic;
using CombatCore.Attacks;
using CombatCore.Skills;
using CombatCore.Status;
using BrileTec.Shared.Combat;
using BrileTec.Shared.Diplomacy;
using BrileTec.Shared.Identity;
using BrileTec.Shared.UI;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Diplomacy;
using BrileTec.Simulation.Input;
using BrileTec.Simulation.Players;
using Stride.Core.Mathematics;
using BrileTec.Simulation.Progression;
using BrileTec.Simulation.Quests;
using BrileTec.Simulation.Scenario;
using BrileTec.Simulation.Skills;
using BrileTec.Simulation.Systems;

namespace BrileTec.Simulation
{
    /// <summary>Canonical authoritative state for one player controller.</summary>
    public sealed class PlayerState
        : IKnockbackable, IStatusEffectEntity, IPositionedEntity, ICombatEntity
    {
        public CharacterAppearance Appearance { get; set; }
        public int PlayerId { get; }
        public int EntityId => PlayerId;
        public string ResidentKey { get; set; }
        public long ConversationGeneration { get; set; }
        public BowReleaseFrame? LastBowFrame { get; set; }
        public int StrengthStunImmuneUntilTick { get; set; }

        /// <summary>Server-side character identity (not user identity).</summary>
        public string CharacterName { get; set; }

        /// <summary>Persisted global role byte (0 standard, 1 moderator, 2 admin) from the characters table.</summary>
        public byte StaffRole { get; set; }

        public string DisplayName { get; set; } = "";

        public float X { get; set; }
        /// <summary>
        /// Topdown ground coordinate on the Stride Z axis. Retained as <see cref="Y"/> so every
        /// legacy caller and serialized contract keeps one unambiguous surface coordinate system.
        /// </summary>
        public float Y { get; set; }
        /// <summary>
        /// The explicit interface maps world Z onto Y, so a write through IPositionedEntity.WorldZ
        /// changes Y and the two never disagree.
        /// </summary>
        float IPositionedEntity.WorldZ { get => Y; set => Y = value; }
        public float VelocityX { get; set; }
        public float VelocityY { get; set; }
        public float LastPhysicalDeltaX { get; set; }
        public float LastPhysicalDeltaY { get; set; }

        public float InputX { get; set; }
        public float InputY { get; set; }

        /// <summary>Player's running intent - true only when actively holding both directional input and the run key.</summary>
        public bool RunRequested { get; set; }

        /// <summary>Whether the player is currently running (adaptive run state with exhaustion lockout).</summary>
        public bool IsRunning { get; set; }

        /// <summary>True after Tired Legs forces a walk until nonzero movement is released and pressed again.</summary>
        public bool RunExhaustedLockout { get; set; }

        /// <summary>True only after run-button recovery.</summary>
        public bool RunRearmRequired { get; set; }

        /// <summary>
        /// True while the current attack action's brief brake window is active.
        /// Engine-owned; not serialized.
        /// </summary>
        public bool RunAttackBraking { get; set; }

        /// <summary>
        /// True while the independent running gait owns the locomotion pose. It is forced false
        /// by the running attack interrupt and therefore never competes with the attack action.
        /// </summary>
        public bool RunGaitActive { get; set; }
        internal ICommand PendingLocomotionAction { get; set; }
        internal int PendingLocomotionActionUntilTick { get; set; }

        /// <summary>Current run acceleration factor (0.0 = walk speed, 1.0 = full run). Driven by HeldRunSystem.</summary>
        public float RunRampFactor { get; set; }

        public float RunEntrySpeedRatio { get; set; } = 1.2f;

        /// <summary>Set by ShiftCrouchSystem when the player is crouching.</summary>
        public bool CrouchRequested { get; set; }

        /// <summary>True while the player is actively crouching (crouch ramp has begun).</summary>
        public bool IsCrouching { get; set; }

        /// <summary>Current crouch animation ramp factor (0.0 = standing, 1.0 = fully crouched). Driven by ShiftCrouchSystem.</summary>
        public float CrouchRampFactor { get; set; }
        public float DeviceRecoveryRemainingSeconds { get; set; }
        public int DeviceCharge { get; set; } = 2;
        /// <summary>
        /// Authoritative per-influence status tiers. Each effect resolves independently.
        /// </summary>
        public StatusTierSlots StatusTiers { get; set; }
        public float MoveSpeed { get; set; } = PlayerMovementTuning.ResolveBaseMoveSpeed();
        public float Acceleration { get; set; } = PlayerMovementTuning.ResolveBaseAcceleration();
        public float Friction { get; set; } = PlayerMovementTuning.ResolveBaseFriction();
        public float Mass { get; set; } = 2.0f;


        /// <summary>Self-applied WASD direction steering during the jump. 1.0 = full control, 0 = no steering. Set by JumpSystem.</summary>
        public float DiveAirControlMultiplier { get; set; } = 1.0f;

        public float Radius { get; set; } = 0.55f;

        public VitalsComponent Vitals { get; set; } = VitalsComponent.Create(100f);
        public CombatStatsComponent CombatStats { get; set; } = CombatStatsComponent.Default;
        public StatusEffectComponent StatusEffects { get; set; } = StatusEffectComponent.Create();
        public LimbInjuryState Injuries { get; } = new LimbInjuryState();

        public int TeamId { get; set; }

        /// <summary>
        /// Bowl-arena arrival slot (0-based), stamped by <c>ArenaAssignmentSystem</c> when this
        /// member is staged into a shared arena run.
        /// </summary>
        public int ArenaIndex { get; set; }

        /// <summary>Operator-declared diplomacy team.</summary>
        public DiplomacyTeam Team { get; set; }

        /// <summary>
        /// Recent provocation map. Keys are the provoker ids; values are the server tick of the
        /// most recent provocation.
        /// </summary>
        public readonly Dictionary<int, int> ProvokedBy = new Dictionary<int, int>();

        private List<int> _provokerPruneScratch;

        /// <summary>
        /// Server-owned stance scalar. Defaults to <see cref="EngagementStance.Passive"/>.
        /// </summary>
        public EngagementStance Stance { get; set; } = EngagementStance.Defensive;

        /// <summary>Records a provocation from <paramref name="provokerId"/> and prunes expired ones.</summary>
        public void RecordProvoker(int provokerId, int currentTick)
        {
            // This returns before the pruning pass, so a self-strike leaves older expired entries
            // in place until the next real provocation.
            if (provokerId == PlayerId) return; // self-strike never provokes
            // Overwrites any earlier tick for the same provoker, so only the latest provocation
            // counts toward the window.
            ProvokedBy[provokerId] = currentTick;
            // The scratch list is created on first use and reused after that. Keys are collected
            // first and removed after the loop, because removing from a Dictionary while
            // enumerating it throws.
            if (_provokerPruneScratch == null)
                _provokerPruneScratch = new List<int>();
            _provokerPruneScratch.Clear();
            foreach (var entry in ProvokedBy)
            {
                // Strictly greater, so an entry exactly ProvocationWindowTicks old survives. With
                // a window of 300, a tick recorded at 100 is kept at 400 and pruned at 401. The
                // entry just written has age 0 and stays.
                if (currentTick - entry.Value > DiplomacyTuning.ProvocationWindowTicks)
                    _provokerPruneScratch.Add(entry.Key);
            }
            for (var i = 0; i < _provokerPruneScratch.Count; i++)
                ProvokedBy.Remove(_provokerPruneScratch[i]);
        }

        public bool IsAlive { get; set; } = true;
        public bool IsSpawned { get; set; }
        /// <summary>
        /// Administrative invulnerability: ignores incoming damage while true.
        /// </summary>
        public bool GodModeActive { get; set; }

        /// <summary>Operator-protected host identity.</summary>
        public bool IsHostOperator { get; set; }

        /// <summary>Player-owned operator intent.</summary>
        public bool GodModeIntent { get; set; }

        /// <summary>Tick until which health regeneration stays suppressed after a god-mode absorb.</summary>
        public int GodRegenSuppressedUntilTick { get; set; }

        /// <summary>
        /// Whether this player can see the entire arena map (admin reconnaissance).
        /// Caller MUST verify staff status before enabling.
        /// </summary>
        public bool AdminVisionActive { get; set; }

        public int LastInputTick { get; set; }
        public int LastAttackTick { get; set; }
        public float LastAttackDirX { get; set; }
        public float LastAttackDirY { get; set; }
        public float FacingYaw { get; set; }

        /// <summary>End tick of the post-commit yaw lock; 0 when not armed.</summary>
        public int PostAttackLockEndTick { get; set; }

        /// <summary>World yaw authored by the accepted attack command for the post-commit lock.</summary>
        public float PostAttackLockYaw { get; set; }

        /// <summary>Server receipt tick for the most recent attack command.</summary>
        public int LastAttackCommandReceivedTick { get; set; }

        /// <summary>Retained skill/style discriminator.</summary>
        public byte LastAttackCommandStyleIndex { get; set; }
        public float KnockbackVelX { get; set; }
        public float KnockbackVelY { get; set; }
        /// <summary>
        /// Knockback Z velocity is stored in KnockbackVelY, in line with Y holding the Stride Z
        /// coordinate.
        /// </summary>
        float IKnockbackable.KnockbackVelZ { get => KnockbackVelY; set => KnockbackVelY = value; }
        public int KnockbackEndTick { get; set; }

        /// <summary>Server-authoritative attack phase.</summary>
        public AttackStateComponent AttackPhase { get; set; } = AttackStateComponent.Default;
        /// <summary>
        /// -1 marks that no attack has been committed yet, matching LastAttackedTick.
        /// </summary>
        public int LastAttackCommitTick { get; set; } = -1;

        /// <summary>Tick of the last attack on this player; -1 means never attacked.</summary>
        public int LastAttackedTick { get; set; } = -1;

        public int JumpTicksRemaining { get; set; }
        public int JumpTotalTicks { get; set; }
        public float JumpHeight { get; set; }
        public bool PlungeTriggered { get; set; }
        public bool PlungePending { get; set; }
        public bool IsPlunging { get; set; }
        public int PlungeApexHoldTicks { get; set; }
        public float PlungeFromHeight { get; set; }
        public bool HasPlungeSteerTarget { get; set; }
        public float PlungeSteerTargetX { get; set; }
        public float PlungeSteerTargetY { get; set; }

        /// <summary>
        /// Airborne state is derived only from the jump countdown. ResetJump grounds the player,
        /// and BeginPlunge always leaves at least one tick.
        /// </summary>
        public bool IsAirborne => JumpTicksRemaining > 0;

        public int DiveAscentTicks { get; set; }
        public int DiveAscentTotalTicks { get; set; }
        public int DiveLockTargetId { get; set; }
        public int LastDamageSourceId { get; set; }
        public int LastAttackerId { get; set; }
        public int Money { get; set; }

        public bool AuraActive { get; set; }
        public int ActiveAuraSkillId { get; set; }
        public SeismicChargeState SeismicCharge { get; set; }
        public SupershockChargeState SupershockCharge { get; set; }
        public LaserChannelState LaserChannel { get; set; }
        public WeaponStance WeaponStance { get; set; }
        public int WeaponSwapReadyTick { get; set; }

        /// <summary>
        /// This capacity of 60 must match the Inventory array and the constant in
        /// CopyInventoryToUiSlots, or projected slots get dropped or the copy throws.
        /// </summary>
        public InventoryComponent InventoryState { get; set; } = InventoryComponent.Create(60);

        /// <summary>
        /// This capacity of 9 must match the Equipment array length, because projection walks
        /// Equipment by index.
        /// </summary>
        public EquipmentComponent EquipmentState { get; set; } = EquipmentComponent.Create(9);

        public InventorySlot[] Inventory { get; } = new InventorySlot[60];
        public EquippedItem[] Equipment { get; } = new EquippedItem[9];

        public ExternalWalletState ExternalWallet { get; } = new ExternalWalletState();

        public PlayerProgressionComponent Progression { get; } = new PlayerProgressionComponent();

        /// <summary>Mana, energy and stamina pools.</summary>
        public ResourcePoolComponent Resources { get; set; } = new ResourcePoolComponent();

        /// <summary>Skill hotbar layout and per-skill runtime state.</summary>
        public SkillLoadoutComponent SkillLoadout { get; } = new SkillLoadoutComponent();

        public QuestProgressComponent Quests { get; } = new QuestProgressComponent();
        public GuideProgressComponent GuideProgress { get; } = new GuideProgressComponent();

        /// <summary>
        /// Learned profession knowledge. Profession level remains in <see cref="Progression"/>.
        /// </summary>
        public ProfessionProgressComponent Professions { get; } = new ProfessionProgressComponent();

        public PlayerDialogComponent Dialog { get; } = new PlayerDialogComponent();
        public ScenarioProgressComponent Scenario { get; } = new ScenarioProgressComponent();

        public int ActiveNpcId { get; set; }
        public int ActiveShopId { get; set; }
        public int ActiveCraftingStationId { get; set; }
        public int LastInteractionTick { get; set; }

        public int SelectedTargetId { get; set; }

        public PlayerSquadRegistry PlayerSquads { get; } = new PlayerSquadRegistry();

        public SquadCommandState SquadOrders { get; } = new SquadCommandState();

        public PlayerState(int playerId)
        {
            PlayerId = playerId;
            // Index i holds the slot for (EquipmentSlot)i. Every projection relies on that
            // index-to-enum mapping.
            for (var i = 0; i < Equipment.Length; i++)
                Equipment[i] = EquippedItem.EmptySlot((EquipmentSlot)i);
            // Projecting during construction means the UI arrays hold explicit empty slots and
            // never default struct values.
            ProjectInventoryToUiSlots();
            ProjectEquipmentToUiSlots();
        }

        public void ProjectInventoryToUiSlots()
        {
            CopyInventoryToUiSlots(Inventory);
        }

        public void CopyInventoryToUiSlots(Span<InventorySlot> destination)
        {
            // The capacity is fixed at 60 here rather than read from the component. A source with
            // more slots is cut off, and one with fewer leaves the tail empty.
            const int inventoryCapacity = 60;
            // A shorter destination is rejected. With a longer one, only the first 60 entries are
            // written and the rest are untouched.
            if (destination.Length < inventoryCapacity)
                throw new ArgumentException($"Inventory projection requires {inventoryCapacity} slots.", nameof(destination));

            // Clearing first means a null source, or one shorter than 60, still leaves every
            // projected slot set to Empty.
            destination.Slice(0, inventoryCapacity).Fill(InventorySlot.Empty);
            if (InventoryState.Slots == null)
                return;

            var slotCount = Math.Min(InventoryState.Slots.Length, inventoryCapacity);
            for (var i = 0; i < slotCount; i++)
            {
                var item = InventoryState.Slots[i];
                // A slot that is not flagged empty but holds zero or negative quantity is still
                // shown as Empty.
                destination[i] = item.IsEmpty || item.Quantity <= 0
                    ? InventorySlot.Empty
                    : new InventorySlot(item.TemplateId, item.Quantity);
            }
        }

        public void ProjectEquipmentToUiSlots()
        {
            for (var i = 0; i < Equipment.Length; i++)
            {
                var slot = (EquipmentSlot)i;
                // A null or short equipment array yields an empty slot for that index rather than
                // an index error.
                if (EquipmentState.Slots == null || i >= EquipmentState.Slots.Length)
                {
                    Equipment[i] = EquippedItem.EmptySlot(slot);
                    continue;
                }

                var item = EquipmentState.Slots[i];
                // Only the template id carries over. The UI equipment entry does not include
                // quantity.
                Equipment[i] = item.IsEmpty
                    ? EquippedItem.EmptySlot(slot)
                    : new EquippedItem(item.TemplateId, slot);
            }
        }

        public Vector2 Position => new Vector2(X, Y);
        public Vector2 Velocity => new Vector2(VelocityX, VelocityY);
        public Vector2 MoveInput => new Vector2(InputX, InputY);

        public PlayerUIData ToUIData(int tick)
        {
            // Both projections are refreshed first, so the copied arrays reflect the current
            // component state and not the last projection.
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
                    ? LevelCurve.GetExperienceForNextLevel(Progression.Level)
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

            // Each copy is bounded by both array lengths, so a size mismatch truncates instead of
            // throwing.
            for (var i = 0; i < Inventory.Length && i < data.Inventory.Length; i++)
                data.Inventory[i] = Inventory[i];
            for (var i = 0; i < Equipment.Length && i < data.Equipment.Length; i++)
                data.Equipment[i] = Equipment[i];
            for (var i = 0; i < SkillLoadout.Slots.Length && i < data.SkillHotbar.Length; i++)
            {
                var skillId = SkillLoadout.Slots[i];
                data.SkillHotbar[i] = skillId;
                // A skill id of 0 or less is an empty hotbar slot. Its level and cooldown keep
                // their default values.
                if (skillId > 0)
                {
                    var state = SkillLoadout.GetOrCreateState(skillId);
                    data.SkillLevels[i] = state.Level;
                    // Remaining cooldown is clamped at zero. With CooldownUntilTick 130, tick 100
                    // gives 30 and tick 140 gives 0.
                    data.SkillCooldownTicks[i] = Math.Max(0, state.CooldownUntilTick - tick);
                }
            }
            return data;
        }

        public void ClearInteractionContext()
        {
            ActiveNpcId = 0;
            ActiveShopId = 0;
            ActiveCraftingStationId = 0;
            LastInteractionTick = 0;
        }

        /// <summary>
        /// This clears jump, plunge and dive state together, restores full air control and zeroes
        /// the last physical delta, which ends IsAirborne.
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

        public void BeginPlunge(int dropTicks, float? fromHeightOverride = null)
        {
            // A dropTicks of zero or less becomes 1, so the plunge lasts at least one tick and the
            // player counts as airborne.
            var safeTicks = Math.Max(1, dropTicks);
            IsPlunging = true;
            // Without an override, the plunge starts from the current JumpHeight.
            PlungeFromHeight = fromHeightOverride ?? JumpHeight;
            // Both counters are overwritten, so any jump in progress restarts its countdown from
            // the full drop length.
            JumpTotalTicks = safeTicks;
            JumpTicksRemaining = safeTicks;
        }
    }
}
