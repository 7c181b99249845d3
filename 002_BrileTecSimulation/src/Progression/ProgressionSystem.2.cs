/*
 * Handles player progression: assigning and changing classes, granting a class's starting money,
 * items, equipment and skill bar, rebuilding skill state after a restore, and turning agent deaths
 * into shared experience. The constructor subscribes OnEntityDied to the event bus, so kills flow
 * into AddExperience. That method steps through LevelCurve, grants skill points, publishes
 * LevelUpEvent and recalculates stats. Class setup runs through ApplyClassLoadout into the
 * inventory, equipment and skill helpers, then ends with one stats recalculation. SetSkillSystem
 * is a separate, later call.
 */
using System;
using System.Linq;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Events;
using BrileTec.Shared.Items;
using BrileTec.Shared.UI;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.World;
using BrileTec.Simulation.Systems;
using BrileTec.Simulation.Skills;
using CombatCore.Skills;

namespace BrileTec.Simulation.Progression
{
    /// <summary>
    /// Applies XP gain and level progression for both player and agent entities.
    /// </summary>
    public sealed class ProgressionSystem
    {
        private readonly SimulationContext _context;
        private readonly GameDataCatalog _data;
        private readonly IItemTemplateProvider _itemDb;
        private readonly InventorySystem _inventorySystem;
        private readonly EquipmentSystem _equipmentSystem;
        private readonly StatsSystem _statsSystem;
        private readonly IWalletService _walletService;
        /// <summary>
        /// Set after construction through SetSkillSystem. While it is null, clearing transient
        /// state only resets fields on the player's loadout.
        /// </summary>
        private SkillSystem? _skillSystem;

        public ProgressionSystem(
            SimulationContext context,
            GameDataCatalog data,
            IItemTemplateProvider? itemDb,
            InventorySystem inventorySystem,
            EquipmentSystem equipmentSystem,
            StatsSystem statsSystem,
            IWalletService walletService)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _data = data ?? throw new ArgumentNullException(nameof(data));
            // A null item provider falls back to the shared template database instead of throwing.
            _itemDb = itemDb ?? ItemTemplateDatabase.Shared;
            _inventorySystem = inventorySystem ?? throw new ArgumentNullException(nameof(inventorySystem));
            _equipmentSystem = equipmentSystem ?? throw new ArgumentNullException(nameof(equipmentSystem));
            _statsSystem = statsSystem ?? throw new ArgumentNullException(nameof(statsSystem));
            _walletService = walletService ?? throw new ArgumentNullException(nameof(walletService));

            // Subscribes at priority 20. From then on every EntityDiedEvent reaches OnEntityDied
            // for this instance's lifetime.
            _context.EventBus.Subscribe<EntityDiedEvent>(OnEntityDied, priority: 20);
        }

        public void SetSkillSystem(SkillSystem skillSystem)
        {
            _skillSystem = skillSystem ?? throw new ArgumentNullException(nameof(skillSystem));
        }

        public void InitializePlayer(PlayerState player, int currentTick)
        {
            if (player == null)
                return;

            // A stored level of 0 or below is raised to 1 before any class setup.
            if (player.Progression.Level <= 0)
                player.Progression.Level = 1;

            if (!string.IsNullOrWhiteSpace(player.Progression.ClassId))
            {
                // An unknown class id falls back to the "Warrior" definition. ApplyClassLoadout
                // only writes ClassId when it is blank, so in that case the stored id stays as it
                // is while the Warrior loadout is applied.
                if (!_data.TryGetClass(player.Progression.ClassId, out var classDef))
                    _data.TryGetClass("Warrior", out classDef);

                if (classDef != null)
                {
                    // ApplyClassLoadout already recalculates stats, so the early return avoids a
                    // second recalculation.
                    ApplyClassLoadout(player, classDef, currentTick);
                    return;
                }
            }

            // Reached when the player has no class or no class definition resolves, including the
            // fallback.
            _statsSystem.RecalculatePlayerStats(player, currentTick);
        }

        /// <summary>
        /// Rehydrates reconstructible skill projections on a fully restored actor.
        /// </summary>
        public void InitializeRestoredSkillState(PlayerState player)
        {
            if (player == null
                || string.IsNullOrWhiteSpace(player.Progression.ClassId))
            {
                return;
            }

            var classId = player.Progression.ClassId;
            if (!_data.TryGetClass(classId, out var classDef))
                _data.TryGetClass("Warrior", out classDef);
            if (classDef == null)
                return;

            // Clears skill states and both slot arrays first, so ApplyStartingSkills treats the
            // bar as empty. It then refills the bar from the class's starting skills and recreates
            // state for every active player skill.
            player.SkillLoadout.SkillStates.Clear();
            System.Array.Clear(player.SkillLoadout.Slots);
            System.Array.Clear(player.SkillLoadout.PassiveSlots);
            ApplyStartingSkills(player, classDef);
        }

        public bool TryAssignClass(PlayerState player, string classId, int currentTick, out string? error)
        {
            error = null;
            if (player == null)
            {
                error = "Player unavailable.";
                return false;
            }

            // Null becomes empty and surrounding whitespace is trimmed before lookup, so " Mage "
            // and "Mage" resolve the same way.
            string normalized = (classId ?? string.Empty).Trim();
            if (!_data.TryGetClass(normalized, out var classDef) || classDef == null)
            {
                error = $"Unknown class '{normalized}'.";
                return false;
            }

            if (!string.IsNullOrWhiteSpace(player.Progression.ClassId))
            {
                // Choosing the current class again succeeds without a charge and without any state
                // change. The comparison ignores case.
                if (string.Equals(player.Progression.ClassId, classDef.Id, System.StringComparison.OrdinalIgnoreCase))
                    return true;

                // Switching from an existing class needs an active NPC flagged as a class trainer.
                // A first-time choice skips both this check and the fee.
                if (!IsInteractingWithClassTrainer(player))
                {
                    error = "Class choice is locked.";
                    return false;
                }

                int cost = ResolveClassChangeCost();
                // The fee is debited before anything changes, so a failed debit leaves the class
                // and skills untouched.
                if (!_walletService.TryDebit(
                    player,
                    cost,
                    WalletTransactionReason.ClassChangeFee,
                    player.ActiveNpcId,
                    currentTick))
                {
                    error = $"Class change costs {cost} gold.";
                    return false;
                }

                // A class change does not grant starting money, items, equipment or skills again.
                // It only resets transient skill state and recalculates stats.
                ApplyClassChange(player, classDef, currentTick);
                return true;
            }

            // First assignment: the id is stored from the definition rather than from the input,
            // so it keeps the catalog's spelling.
            player.Progression.ClassId = classDef.Id;
            ApplyClassLoadout(player, classDef, currentTick);
            return true;
        }

        private bool IsInteractingWithClassTrainer(PlayerState player)
        {
            // An ActiveNpcId of 0 or below means no NPC interaction. An id that resolves to no NPC
            // also yields false.
            if (player.ActiveNpcId <= 0)
                return false;

            var npc = _context.GetNpcIfExists(player.ActiveNpcId);
            return npc?.ClassTrainer == true;
        }

        private int ResolveClassChangeCost()
        {
            // A missing tuning block makes the change free, and a negative configured cost is
            // clamped to 0.
            return System.Math.Max(0, _data.GameplayTuning?.ClassChangeCost ?? 0);
        }

        private void ApplyClassChange(PlayerState player, ClassDefinition classDef, int currentTick)
        {
            player.Progression.ClassId = classDef.Id;
            ClearTransientSkillState(player);
            UnlockActiveSkills(player);
            _statsSystem.RecalculatePlayerStats(player, currentTick);
        }

        private void ClearTransientSkillState(PlayerState player)
        {
            // The skill system's own transient state is cleared first, when one is attached. Every
            // stored skill then loses its cooldown and toggle through SetState.
            _skillSystem?.ClearTransientState(player);

            foreach (int skillId in player.SkillLoadout.SkillStates.Keys)
            {
                var state = player.SkillLoadout.SkillStates[skillId];
                state.CooldownUntilTick = 0;
                state.IsToggled = false;
                player.SkillLoadout.SetState(skillId, state);
            }

            player.AuraActive = false;
            player.ActiveAuraSkillId = 0;
            player.WeaponSwapReadyTick = 0;
            // Aura, weapon-swap timing and seismic charge are reset to defaults so nothing from
            // the old class carries over.
            player.SeismicCharge = default(SeismicChargeState);
        }

        private void ApplyClassLoadout(PlayerState player, ClassDefinition classDef, int currentTick)
        {
            if (string.IsNullOrWhiteSpace(player.Progression.ClassId))
                player.Progression.ClassId = classDef.Id;

            // Starting money is credited only when the player has none, so a repeated loadout does
            // not grant it again.
            if (player.Money <= 0 && classDef.StartingMoney > 0)
            {
                _walletService.Credit(
                    player,
                    classDef.StartingMoney,
                    WalletTransactionReason.ClassStartingGrant,
                    sourceEntityId: 0,
                    currentTick: currentTick);
            }

            // Inventory and equipment are applied before skills, and stats are recalculated last
            // so they see the final gear.
            ApplyStartingInventory(player, classDef, currentTick);
            ApplyStartingEquipment(player, classDef, currentTick);
            ApplyStartingSkills(player, classDef);
            _statsSystem.RecalculatePlayerStats(player, currentTick);
        }

        private void ApplyStartingInventory(PlayerState player, ClassDefinition classDef, int currentTick)
        {
            // A player with no slots gets a 60-slot inventory before the emptiness check.
            if (player.InventoryState.Slots == null)
                player.InventoryState = InventoryComponent.Create(60);

            bool inventoryAlreadyPopulated = false;
            foreach (var slot in player.InventoryState.Slots)
            {
                if (!slot.IsEmpty)
                {
                    inventoryAlreadyPopulated = true;
                    break;
                }
            }

            // Starting items are granted only into a completely empty inventory. Any existing item
            // skips the whole grant.
            if (inventoryAlreadyPopulated || classDef.StartingItems.Length == 0)
                return;

            var inventory = player.InventoryState;
            foreach (int templateId in classDef.StartingItems)
            {
                // Template ids unknown to the item provider are skipped rather than added.
                if (!_itemDb.TryGet(templateId, out _))
                    continue;

                // AddBagItem updates the local inventory by ref. The result is stored back on the
                // player and projected to the UI slots after the loop.
                int added = _inventorySystem.AddBagItem(ref inventory, player.PlayerId, templateId, 1, allowPartial: true, currentTick);
                // A result of 0 or less means the bag took nothing, so the remaining starting
                // items are not tried.
                if (added <= 0)
                    break;
            }

            player.InventoryState = inventory;
            player.ProjectInventoryToUiSlots();
        }

        private void ApplyStartingEquipment(PlayerState player, ClassDefinition classDef, int currentTick)
        {
            if (classDef.StartingEquipment == null || classDef.StartingEquipment.Count == 0)
                return;

            var equipment = player.EquipmentState;
            // A player with a missing or zero-length slot array gets an 8-slot equipment
            // component.
            if (equipment.Slots == null || equipment.Slots.Length == 0)
                equipment = EquipmentComponent.Create(8);

            bool changed = false;
            foreach (var (slotToken, templateId) in classDef.StartingEquipment)
            {
                // Slot names are matched case-insensitively. Unparsable names, non-positive
                // template ids and slots outside the array are skipped.
                if (!Enum.TryParse(slotToken, true, out EquipmentSlot slot))
                    continue;

                if (templateId <= 0 || (int)slot < 0 || equipment.Slots == null || (int)slot >= equipment.Slots.Length)
                    continue;

                ItemInstance current = equipment.GetSlot(slot);
                // The item is not placed if the slot is occupied, the template is unknown, or the
                // template cannot go in that slot.
                if (!current.IsEmpty || !_itemDb.TryGet(templateId, out ItemTemplate template) || !template.CanEquip(slot))
                    continue;

                equipment.SetSlot(slot, new ItemInstance
                {
                    TemplateId = templateId,
                    Quantity = 1,
                    Durability = template.MaxDurability,
                    OwnerEntityId = player.PlayerId,
                });
                changed = true;
            }

            if (!changed)
                return;

            // Runs only when at least one item was placed. It makes MainHand the active weapon
            // slot, stamps the tick, stores and projects the equipment, then normalises the
            // weapon-swap loadout.
            equipment.ActiveWeaponSlot = EquipmentSlot.MainHand;
            equipment.LastMutatedTick = currentTick;
            player.EquipmentState = equipment;
            player.ProjectEquipmentToUiSlots();
            _equipmentSystem.NormalizeWeaponSwapLoadout(player, currentTick);
        }

        private void ApplyStartingSkills(PlayerState player, ClassDefinition classDef)
        {
            // Unlocking runs on every call, even when the bar is already filled, so newly added
            // catalog skills get state.
            UnlockActiveSkills(player);
            bool skillBarAlreadyPopulated = Array.Exists(player.SkillLoadout.Slots, skillId => skillId != 0);
            if (skillBarAlreadyPopulated)
                return;

            // Fills at most the first five starting skills, each at its own index. An entry that
            // is enemy-only, not active or unknown leaves its slot at 0 instead of shifting later
            // skills forward.
            for (int i = 0; i < classDef.StartingSkills.Length && i < 5; i++)
            {
                int skillId = classDef.StartingSkills[i];
                if (_data.TryGetSkill(skillId, out var skillDef) && !skillDef.EnemyOnly && skillDef.Kind == SkillKind.Active)
                    player.SkillLoadout.Slots[i] = skillId;
            }
        }

        private void UnlockActiveSkills(PlayerState player)
        {
            foreach (var skillDef in _data.Skills.Values)
            {
                // Every non-enemy active skill in the catalog gets a state entry, whatever the
                // player's class.
                if (skillDef.EnemyOnly || skillDef.Kind != SkillKind.Active)
                    continue;

                player.SkillLoadout.GetOrCreateState(skillDef.Id);
            }
        }

        private void OnEntityDied(EntityDiedEvent evt)
        {
            // Only agent deaths award experience. Deaths of entities that are not agents return
            // here.
            var agent = _context.GetAgentIfExists(evt.EntityId);
            if (agent == null)
                return;

            int[] recipientIds = PveParticipation.ResolveRecipients(_context, evt, agent);
            if (recipientIds.Length == 0)
                return;

            // By default an agent is worth its level times 6, so a level 5 agent gives 30. A
            // creature template with an entry replaces this with its XpReward, raised to at least
            // 1.
            int xpReward = agent.Level * 6;
            if (agent.CreatureTemplateId > 0 && _data.TryGetCreature(agent.CreatureTemplateId, out var creatureDef))
                xpReward = Math.Max(1, creatureDef.XpReward);
            // The reward is split evenly, and the first recipients each get one extra point from
            // the remainder. Example: 10 across 3 gives 4, 3 and 3. With 2 across 3 the last
            // recipient gets 0 and is skipped.
            int share = xpReward / recipientIds.Length;
            int remainder = xpReward % recipientIds.Length;
            for (int i = 0; i < recipientIds.Length; i++)
            {
                int experience = share + (i < remainder ? 1 : 0);
                if (experience <= 0)
                    continue;

                PlayerState recipient = _context.GetPlayerIfExists(recipientIds[i]);
                if (recipient != null)
                    AddExperience(recipient, experience, evt.Tick);
            }
        }

        /// <summary>
        /// Grants combat experience through the same bounded level-curve path used by mob kills.
        /// </summary>
        public bool GrantExperience(PlayerState player, int amount, int currentTick) =>
            AddExperience(player, amount, currentTick);

        private bool AddExperience(PlayerState player, int amount, int currentTick)
        {
            if (amount <= 0)
                return false;

            // At the ceiling, experience is reset to 0 and nothing is granted.
            if (player.Progression.Level >= LevelCurve.MaxPrototypeLevel)
            {
                player.Progression.Level = LevelCurve.MaxPrototypeLevel;
                player.Progression.Experience = 0;
                return false;
            }

            player.Progression.Experience += amount;
            bool leveledUp = false;

            // Several levels can be gained from one grant. Example: level 1 with 50 experience
            // gains 200, making 250. Level 2 costs 100, leaving 150. Level 3 costs 118, leaving
            // 32. The loop stops because level 3 needs 139.
            while (player.Progression.Level < LevelCurve.MaxPrototypeLevel)
            {
                int xpRequired = LevelCurve.GetExperienceForNextLevel(player.Progression.Level);
                // A cost of 0 or less means LevelCurve has no next level, which also ends the
                // loop.
                if (xpRequired <= 0 || player.Progression.Experience < xpRequired)
                    break;

                player.Progression.Experience -= xpRequired;
                player.Progression.Level++;
                player.Progression.SkillPoints += 10; // Grant points
                leveledUp = true;

                // One LevelUpEvent is published for each level gained, in order, and each carries
                // the new level.
                _context.EventBus.Publish(new LevelUpEvent(player.PlayerId, player.Progression.Level, currentTick));
            }

            // Reaching the ceiling discards any leftover experience, so a capped player always
            // stores 0.
            if (player.Progression.Level >= LevelCurve.MaxPrototypeLevel)
            {
                player.Progression.Level = LevelCurve.MaxPrototypeLevel;
                player.Progression.Experience = 0;
            }

            // Stats are recalculated once after all level gains, not once per level.
            if (leveledUp)
                _statsSystem.RecalculatePlayerStats(player, currentTick);

            return leveledUp;
        }
    }
}
