/*
 * Applies the server rules for choosing or changing a player's class, provisioning a character,
 * and awarding experience. First-time class choice and initialization both go through
 * ApplyClassLoadout, which grants money, items, equipment, the starter Data Loom and skills, then
 * recalculates stats. Each of those grants is guarded by a scenario flag or an existing-state
 * check, so a rerun does not grant twice. A switch to another class needs a class-trainer NPC and
 * a gold fee, and it only resets transient skill state. Experience reaches AddExperience either
 * through the death-event subscription, which splits a kill reward among participants, or through
 * GrantExperience.
 */
namespace BrileTec.Simulation.Progression;
using System;
using BrileTec.Shared.Combat;
using BrileTec.Shared.Events;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Items;
using BrileTec.Shared.UI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Skills;
using BrileTec.Simulation.Systems;

/// <summary>
/// Authoritative dynamic class-change and leveling rules.
/// Stats are recalculated as a pure server-side function after every state mutation.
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
    /// Optional. When it is absent, clearing transient state only touches the loadout's own skill
    /// states and the player fields.
    /// </summary>
    private readonly SkillSystem? _skillSystem;
    /// <summary>
    /// Scenario flag and item template used by EnsureStarterLoom for the one-time Data Loom grant.
    /// </summary>
    public const string StarterLoomFlag = "loom.issued";
    public const int StarterLoomTemplateId = 6070;
    /// <summary>Scenario flag that stops starting money from being credited more than once.</summary>
    public const string StartingMoneyFlag = "money.issued";
    /// <summary>Scenario flag that stops starting items from being granted more than once.</summary>
    public const string StartingItemsFlag = "items.issued";

    /// <summary>Fires when a player successfully locks or switches class.</summary>
    public event Action<int, string, int>? ClassChosen;

    /// <summary>
    /// Every dependency except itemDb and skillSystem is required. A null itemDb falls back to the
    /// context's item templates.
    /// </summary>
    public ProgressionSystem(SimulationContext context, GameDataCatalog data,
                             IItemTemplateProvider itemDb, InventorySystem inventorySystem,
                             EquipmentSystem equipmentSystem, StatsSystem statsSystem,
                             IWalletService walletService, SkillSystem? skillSystem = null)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _itemDb = itemDb ?? context.ItemTemplates;
        _inventorySystem = inventorySystem ?? throw new ArgumentNullException(nameof(inventorySystem));
        _equipmentSystem = equipmentSystem ?? throw new ArgumentNullException(nameof(equipmentSystem));
        _statsSystem = statsSystem ?? throw new ArgumentNullException(nameof(statsSystem));
        _walletService = walletService ?? throw new ArgumentNullException(nameof(walletService));
        _skillSystem = skillSystem;

        // Each constructed instance subscribes to deaths at priority 20, so each instance awards
        // kill XP.
        _context.EventBus.Subscribe<EntityDiedEvent>(OnEntityDied, priority: 20);
    }

    /// <summary>
    /// Idempotent character initialization/recovery. Existing inventory and equipped
    /// state are preserved; missing packages use conservative server-authored rules.
    /// </summary>
    public void InitializePlayer(PlayerState player, int currentTick)
    {
        if (player == null) return;
        // A level below 1 is repaired before any grant or stats calculation reads it.
        if (player.Progression.Level <= 0)
            player.Progression.Level = 1;

        if (!string.IsNullOrWhiteSpace(player.Progression.ClassId))
        {
            // An unknown stored class falls back to the Warrior definition. If that lookup also
            // fails, only stats are recalculated.
            if (!_data.TryGetClass(player.Progression.ClassId, out var classDef))
                _data.TryGetClass("Warrior", out classDef);
            if (classDef != null)
            {
                // ApplyClassLoadout finishes with its own stats recalculation, which is why this
                // returns early.
                ApplyClassLoadout(player, classDef, currentTick);
                return;
            }
        }

        // A player with no class gets a stats recalculation only, with no loadout.
        _statsSystem.RecalculatePlayerStats(player, currentTick);
    }

    /// <summary>
    /// Recreates skill API compatibility bindings whose opaque state is deliberately
    /// session-local. Skill points, cooldown pools and authored action bars are durable.
    /// </summary>
    public void InitializeRestoredSkillState(PlayerState player)
    {
        if (player == null || string.IsNullOrWhiteSpace(player.Progression.ClassId))
            return;
        // Uses the same Warrior fallback as InitializePlayer. A player with no class is left
        // untouched.
        if (!_data.TryGetClass(player.Progression.ClassId, out var classDef))
            _data.TryGetClass("Warrior", out classDef);
        if (classDef == null)
            return;

        // Existing skill states and slots are kept; ApplyStartingSkills only fills in the class
        // starting skills when nothing is slotted.
        ApplyStartingSkills(player, classDef);
    }

    /// <summary>
    /// Locks a class for new characters or switches an existing character at a licensed trainer.
    /// Ordinary levels and currency do not unlock changes; gold class changes are explicit.
    /// </summary>
    public bool TryAssignClass(PlayerState player, string classId, int currentTick, out string? error)
    {
        error = null;
        if (player == null) { error = "Player unavailable."; return false; }
        // A null class id becomes empty, and surrounding whitespace is trimmed before the lookup.
        var requested = (classId ?? string.Empty).Trim();
        if (!_data.TryGetClass(requested, out var classDef) || classDef == null)
        {
            error = $"Unknown class '{requested}'.";
            return false;
        }

        if (!string.IsNullOrWhiteSpace(player.Progression.ClassId))
        {
            // Choosing the current class again (case-insensitive) succeeds with no fee and no
            // ClassChosen event.
            if (string.Equals(player.Progression.ClassId, classDef.Id, StringComparison.OrdinalIgnoreCase))
                return true;
            // A player who already has a class can switch only while the selected NPC is a class
            // trainer.
            if (!IsInteractingWithClassTrainer(player))
            {
                error = "Class choice is locked.";
                return false;
            }

            var cost = ResolveClassChangeCost();
            // The fee is debited before anything changes, so a failed debit leaves class and
            // skills as they were.
            if (!_walletService.TryDebit(player, cost, WalletTransactionReason.ClassChangeFee,
                player.ActiveNpcId, currentTick))
            {
                error = $"Class change costs {cost} gold.";
                return false;
            }
            // A switch does not rerun the loadout: no starting money, items, equipment or Data
            // Loom, only a skill reset and stats.
            ApplyClassChange(player, classDef, currentTick);
            ClassChosen?.Invoke(player.PlayerId, classDef.Id, currentTick);
            return true;
        }

        // First-time choice: the class is stored and the full starting loadout is provisioned.
        player.Progression.ClassId = classDef.Id;
        ApplyClassLoadout(player, classDef, currentTick);
        ClassChosen?.Invoke(player.PlayerId, classDef.Id, currentTick);
        return true;
    }

    /// <summary>
    /// Verifies the selected active NPC is a class trainer.
    /// </summary>
    private bool IsInteractingWithClassTrainer(PlayerState player)
    {
        // An ActiveNpcId of zero or less means no NPC is selected.
        if (player.ActiveNpcId <= 0) return false;
        var npc = _context.GetNpcIfExists(player.ActiveNpcId);
        // An NPC that no longer exists counts as not being a trainer.
        return npc?.ClassTrainer == true;
    }

    private int ResolveClassChangeCost()
    {
        // A missing tuning table or a negative configured cost makes the change free.
        return Math.Max(0, _data.GameplayTuning?.ClassChangeCost ?? 0);
    }

    private void ApplyClassChange(PlayerState player, ClassDefinition classDef, int currentTick)
    {
        player.Progression.ClassId = classDef.Id;
        // Transient state is cleared and skill states are ensured before stats are recalculated
        // last, so stats see the reset skills.
        ClearTransientSkillState(player);
        UnlockActiveSkills(player);
        _statsSystem.RecalculatePlayerStats(player, currentTick);
    }

    private void ClearTransientSkillState(PlayerState player)
    {
        _skillSystem?.ClearTransientState(player);
        // Each skill state gets its cooldown and toggle cleared and is then written back through
        // SetState.
        foreach (var pair in player.SkillLoadout.SkillStates)
        {
            var state = pair.Value;
            state.CooldownUntilTick = 0;
            state.IsToggled = false;
            player.SkillLoadout.SetState(pair.Key, state);
        }
        // Aura, weapon-swap timer and seismic charge are reset so nothing from the old class
        // carries over.
        player.AuraActive = false;
        player.ActiveAuraSkillId = 0;
        player.WeaponSwapReadyTick = 0;
        player.SeismicCharge = default;
    }

    private void ApplyClassLoadout(PlayerState player, ClassDefinition classDef, int currentTick)
    {
        // Only fills an empty ClassId. A class that is already stored, including one set by
        // TryAssignClass, is kept.
        if (string.IsNullOrWhiteSpace(player.Progression.ClassId))
            player.Progression.ClassId = classDef.Id;

        // Starting money goes only once, and only to players with no money, so a rerun does not
        // pay it twice.
        if (!player.Scenario.Flags.Contains(StartingMoneyFlag))
        {
            // Money is credited only when the balance is zero or below and the class grants some.
            // The flag is set either way, so a player who already had money never receives it
            // later.
            if (player.Money <= 0 && classDef.StartingMoney > 0)
                _walletService.Credit(player, classDef.StartingMoney, WalletTransactionReason.ClassStartingGrant,
                    0, currentTick);
            player.Scenario.Flags.Add(StartingMoneyFlag);
        }

        // The grants run first and stats are recalculated last, after the final equipment and
        // skills are in place.
        ApplyStartingInventory(player, classDef, currentTick);
        ApplyStartingEquipment(player, classDef, currentTick);
        EnsureStarterLoom(player, currentTick);
        ApplyStartingSkills(player, classDef);
        _statsSystem.RecalculatePlayerStats(player, currentTick);
    }

    private void ApplyStartingInventory(PlayerState player, ClassDefinition classDef, int currentTick)
    {
        // A null slot array is replaced with a fresh 60-slot inventory.
        if (player.InventoryState.Slots == null)
            player.InventoryState = InventoryComponent.Create(60);

        // Any non-empty slot means the character was already provisioned.
        var hasExistingItems = false;
        foreach (var item in player.InventoryState.Slots)
        {
            if (!item.IsEmpty)
            {
                hasExistingItems = true;
                break;
            }
        }
        // Starting items go only once, and only into a completely empty bag. Any existing item
        // means the character was already provisioned.
        if (!player.Scenario.Flags.Add(StartingItemsFlag) || hasExistingItems || classDef.StartingItems.Length == 0)
            return;

        // Flags.Add has already recorded the grant at this point, so items that do not fit are
        // never retried.
        var inventory = player.InventoryState;
        foreach (var templateId in classDef.StartingItems)
        {
            // Template ids that are unknown to the item database are skipped.
            if (!_itemDb.TryGet(templateId, out _))
                continue;

            var added = _inventorySystem.AddBagItem(ref inventory, player.PlayerId,
                templateId, quantity: 1, allowPartial: true, currentTick);
            // Adding nothing at all stops the remaining starting items.
            if (added <= 0)
                break;
        }

        // The inventory was passed by ref; it is stored back and then projected to the UI slots.
        player.InventoryState = inventory;
        player.ProjectInventoryToUiSlots();
    }

    private void ApplyStartingEquipment(PlayerState player, ClassDefinition classDef, int currentTick)
    {
        if (classDef.StartingEquipment == null || classDef.StartingEquipment.Count == 0)
            return;

        var equipment = player.EquipmentState;
        // Missing or empty equipment is replaced with 9 slots.
        if (equipment.Slots == null || equipment.Slots.Length == 0)
            equipment = EquipmentComponent.Create(9);

        var changed = false;
        foreach (var (slotName, templateId) in classDef.StartingEquipment)
        {
            // Slot names that do not parse to EquipmentSlot (ignoring case), non-positive template
            // ids and out-of-range slots are skipped.
            if (!Enum.TryParse<EquipmentSlot>(slotName, ignoreCase: true, out var slot))
                continue;
            if (templateId <= 0) continue;

            if ((int)slot < 0 || equipment.Slots is null || (int)slot >= equipment.Slots.Length)
                continue;

            var current = equipment.GetSlot(slot);
            // Occupied slots are never overwritten, so starting equipment only fills gaps. Each
            // new item starts at its template's maximum durability.
            if (!current.IsEmpty) continue;
            if (!_itemDb.TryGet(templateId, out var tmpl)) continue;
            if (!tmpl.CanEquip(slot)) continue;

            equipment.SetSlot(slot, new ItemInstance
            {
                TemplateId = templateId,
                Quantity = 1,
                Durability = tmpl.MaxDurability,
                OwnerEntityId = player.PlayerId,
            });
            changed = true;
        }

        // If nothing was placed, the equipment state is not stored back, even when a fresh
        // component was created above.
        if (!changed) return;

        // Enforce the main hand as the active wield loadout.
        equipment.ActiveWeaponSlot = EquipmentSlot.Weapon;
        equipment.LastMutatedTick = currentTick;
        player.EquipmentState = equipment;
        player.ProjectEquipmentToUiSlots();
        // Weapon-swap normalization runs after the active slot is forced to the main hand and the
        // state is projected.
        _equipmentSystem.NormalizeWeaponSwapLoadout(player, currentTick);
    }

    /// <summary>
    /// Outcomes of EnsureStarterLoom. Only Equipped and AlreadyOwned set the flag; MissingTemplate
    /// leaves it unset, so a later call can try again.
    /// </summary>
    public enum StarterLoomOutcome { Skipped, AlreadyIssued, AlreadyOwned, Equipped, MissingTemplate }

    /// <summary>Issues the one account-scoped default Data Loom reference for loadout boards.</summary>
    public StarterLoomOutcome EnsureStarterLoom(PlayerState player, int currentTick)
    {
        // A player with no class is skipped, because the loom belongs to a provisioned character.
        if (string.IsNullOrWhiteSpace(player.Progression.ClassId))
            return StarterLoomOutcome.Skipped;
        if (player.Scenario.Flags.Contains(StarterLoomFlag))
            return StarterLoomOutcome.AlreadyIssued;
        if (!_itemDb.TryGet(StarterLoomTemplateId, out var template) ||
            !template.CanEquip(EquipmentSlot.Device))
            return StarterLoomOutcome.MissingTemplate;
        // A device-capable item already equipped or in the bag records the flag without granting
        // another.
        if (OwnsDevice(player.EquipmentState.Slots) || OwnsDevice(player.InventoryState.Slots))
        {
            player.Scenario.Flags.Add(StarterLoomFlag);
            return StarterLoomOutcome.AlreadyOwned;
        }

        var equipment = player.EquipmentState;
        // A slot array too short to hold the Device slot is expanded to 9, keeping the existing
        // items and the active weapon slot.
        if (equipment.Slots == null || equipment.Slots.Length <= (int)EquipmentSlot.Device)
        {
            var expanded = EquipmentComponent.Create(9);
            if (equipment.Slots != null)
            {
                Array.Copy(equipment.Slots, expanded.Slots, Math.Min(equipment.Slots.Length, expanded.Slots.Length));
                expanded.ActiveWeaponSlot = equipment.ActiveWeaponSlot;
            }
            equipment = expanded;
        }

        equipment.SetSlot(EquipmentSlot.Device, new ItemInstance
        {
            TemplateId = StarterLoomTemplateId,
            Quantity = 1,
            Durability = template.MaxDurability,
            OwnerEntityId = player.PlayerId,
        });
        equipment.LastMutatedTick = currentTick;
        player.EquipmentState = equipment;
        player.ProjectEquipmentToUiSlots();
        // The flag is recorded only after the loom is equipped.
        player.Scenario.Flags.Add(StarterLoomFlag);
        return StarterLoomOutcome.Equipped;
    }

    private bool OwnsDevice(ItemInstance[]? slots)
    {
        if (slots == null) return false;
        foreach (var item in slots)
        {
            // Empty slots and templates that are unknown to the item database are ignored.
            if (item.IsEmpty || !_itemDb.TryGet(item.TemplateId, out var template)) continue;
            if (template.CanEquip(EquipmentSlot.Device)) return true;
        }
        return false;
    }

    private void ApplyStartingSkills(PlayerState player, ClassDefinition classDef)
    {
        UnlockActiveSkills(player);
        // Any non-zero slot counts as an authored bar, and then no starting skill is placed.
        var slotted = Array.Exists(player.SkillLoadout.Slots, skillId => skillId != 0);
        if (slotted) return;

        // Up to five starting skills go into the slots by index. A rejected skill leaves its own
        // index empty rather than shifting later skills forward.
        for (var i = 0; i < classDef.StartingSkills.Length && i < 5; i++)
        {
            var skillId = classDef.StartingSkills[i];
            if (!_data.TryGetSkill(skillId, out var skillDef)
                || skillDef.EnemyOnly || skillDef.Kind != SkillKind.Active)
                continue;
            player.SkillLoadout.Slots[i] = skillId;
        }
    }

    private void UnlockActiveSkills(PlayerState player)
    {
        // Every catalog skill that is active and not enemy-only gets a state, whatever the
        // player's class.
        foreach (var skill in _data.Skills.Values)
        {
            if (!skill.EnemyOnly && skill.Kind == SkillKind.Active)
                player.SkillLoadout.GetOrCreateState(skill.Id);
        }
    }

    private void OnEntityDied(EntityDiedEvent evt)
    {
        // No kill XP is awarded while LastCartScene is set.
        if (_context.LastCartScene != null)
            return;
        var dyingAgent = _context.GetAgentIfExists(evt.EntityId);
        if (dyingAgent == null) return;
        var recipients = PveParticipation.ResolveRecipients(_context, evt, dyingAgent);
        if (recipients.Length == 0)
            return;

        // The reward is split across eligible participants.
        // A deterministic remainder keeps awards stable and never mints extra progress.
        var totalXpReward = dyingAgent.Level * 6;
        if (dyingAgent.CreatureTemplateId > 0 &&
            _data.TryGetCreature(dyingAgent.CreatureTemplateId, out var killedCreature))
            totalXpReward = Math.Max(1, killedCreature.XpReward);
        var xpReward = totalXpReward / recipients.Length;
        // Splitting 10 among 3 recipients gives 3 each with a remainder of 1, so the awards are 4,
        // 3 and 3 in recipient order.
        var remainder = totalXpReward % recipients.Length;
        for (var i = 0; i < recipients.Length; i++)
        {
            var award = xpReward + (i < remainder ? 1 : 0);
            // When the total is smaller than the recipient count, later recipients get 0 and are
            // skipped; 1 XP among 3 goes only to the first.
            if (award <= 0)
                continue;
            var recipient = _context.GetPlayerIfExists(recipients[i]);
            // A recipient who no longer exists is skipped, and their share is not redistributed.
            if (recipient != null)
                AddExperience(recipient, award, evt.Tick);
        }
    }

    /// <summary>Authoritatively grants XP using the same level/recalculation rules as PvE kills.</summary>
    public bool GrantExperience(PlayerState player, int amount, int currentTick)
        => AddExperience(player, amount, currentTick);

    private bool AddExperience(PlayerState player, int amount, int currentTick)
    {
        if (amount <= 0) return false;
        // At the cap, experience is zeroed and the gain is discarded.
        if (player.Progression.Level >= LevelCurve.MaxPrototypeLevel)
        {
            player.Progression.Level = LevelCurve.MaxPrototypeLevel;
            player.Progression.Experience = 0;
            return false;
        }

        player.Progression.Experience += amount;
        var leveled = false;
        // At level 1 with 0 XP, gaining 250 passes 100 (level 2, 150 left) and then 118 (level 3,
        // 32 left). That adds 20 skill points and publishes two LevelUpEvents.
        while (player.Progression.Level < LevelCurve.MaxPrototypeLevel)
        {
            var request = LevelCurve.GetExperienceForNextLevel(player.Progression.Level);
            // A non-positive requirement ends the loop, so a zero from the curve can never level
            // forever.
            if (request <= 0 || player.Progression.Experience < request)
                break;
            player.Progression.Experience -= request;
            player.Progression.Level++;
            player.Progression.SkillPoints += 10;
            leveled = true;
            _context.EventBus.Publish(new LevelUpEvent(player.PlayerId, player.Progression.Level, currentTick));
        }
        // Reaching the cap discards any leftover experience.
        if (player.Progression.Level >= LevelCurve.MaxPrototypeLevel)
        {
            player.Progression.Level = LevelCurve.MaxPrototypeLevel;
            player.Progression.Experience = 0;
        }
        // Stats are recalculated only when at least one level was gained.
        if (leveled)
            _statsSystem.RecalculatePlayerStats(player, currentTick);
        return leveled;
    }
}
