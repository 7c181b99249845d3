/*
 * Moves items between a player's inventory and equipment slots, and keeps track of which weapon
 * slot is active. Each public mutation first checks that no committed attack is underway, then
 * validates the slots and the item template, and then changes the inventory and equipment
 * components. It writes both components back to the player, re-derives the weapon-swap loadout and
 * stance, refreshes the UI slot projections, and recalculates stats. Weapon-slot resolution, the
 * bow check and the loadout rules all look up templates through the same item provider. An event
 * is published only on a successful equip, and only when an event bus was supplied.
 */
using System;
using BrileTec.Shared.Items;
using BrileTec.Shared.UI;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Combat;
using CombatCore.Attacks;

namespace BrileTec.Simulation.Systems;

public sealed class EquipmentSystem
{
    // Simulation steps at 50 Hz.
    private const int SimulationTickRate = 50;

    private readonly IItemTemplateProvider _itemDb;
    private readonly InventorySystem _inventorySystem;
    private readonly StatsSystem _statSystem;
    private readonly EventBus? _eventBus;

    /// <summary>
    /// The public constructor passes no event bus, so an instance built this way never publishes
    /// ItemEquippedEvent.
    /// </summary>
    public EquipmentSystem(IItemTemplateProvider? itemDb, InventorySystem inventorySystem, StatsSystem statSystem)
        : this(itemDb, inventorySystem, statSystem, null)
    {
    }

    internal EquipmentSystem(
        IItemTemplateProvider? itemDb,
        InventorySystem inventorySystem,
        StatsSystem statSystem,
        EventBus? eventBus)
    {
        // A null provider falls back to the shared template database, but the inventory and stats
        // systems are required and throw when null.
        _itemDb = itemDb ?? ItemTemplateDatabase.Shared;
        _inventorySystem = inventorySystem ?? throw new ArgumentNullException(nameof(inventorySystem));
        _statSystem = statSystem ?? throw new ArgumentNullException(nameof(statSystem));
        _eventBus = eventBus;
    }

    /// <summary>
    /// Returns false with a user-facing message on the first failed check, in this order: missing
    /// player, attack lock, bad source slot, empty slot, unknown template, wrong target slot,
    /// missing limb, unsplit stack, missing equipment slots.
    /// </summary>
    public bool TryEquip(PlayerState player, int sourceSlot, EquipmentSlot targetSlot, int currentTick, out string? error)
    {
        error = null;
        if (player == null)
        {
            error = "Player missing.";
            return false;
        }

        if (IsEquipmentMutationLocked(player, out error))
            return false;

        var inventory = player.InventoryState;
        if (inventory.Slots == null || sourceSlot < 0 || sourceSlot >= inventory.Slots.Length)
        {
            error = "Invalid inventory slot.";
            return false;
        }

        var sourceItem = inventory.Slots[sourceSlot];
        if (sourceItem.IsEmpty)
        {
            error = "No item in slot.";
            return false;
        }

        if (!_itemDb.TryGet(sourceItem.TemplateId, out var template))
        {
            error = "Unknown item.";
            return false;
        }

        if (!template.IsEquippable || !template.CanEquip(targetSlot))
        {
            error = "Item cannot be equipped there.";
            return false;
        }

        if (!LimbInjuryRuntime.CanUseItem(player, template, targetSlot))
        {
            error = "A missing limb prevents using this item.";
            return false;
        }

        // The whole source entry is moved into a single equipment slot, so a stack of more than
        // one must be split first.
        if (template.Stackable && sourceItem.Quantity > 1)
        {
            error = "Split the stack before equipping.";
            return false;
        }

        var equipment = player.EquipmentState;
        if (equipment.Slots == null || (int)targetSlot >= equipment.Slots.Length)
        {
            error = "Equipment slots unavailable.";
            return false;
        }

        var existing = equipment.GetSlot(targetSlot);
        bool hadExisting = !existing.IsEmpty;

        // The displaced item normally returns to the slot the new item came from. When that slot
        // is a Recent Loot slot, it goes to the first empty slot found in range 20 to 60 instead,
        // and the equip fails if none is free.
        int swapDestination = sourceSlot;
        if (hadExisting && PlayerUIData.IsRecentLootSlot(sourceSlot))
        {
            swapDestination = InventorySystem.FindEmptySlotInRange(inventory, 20, 60);
            if (swapDestination < 0)
            {
                error = "No bag space to swap out equipment.";
                return false;
            }
        }

        // The source slot is cleared before the displaced item is written. When swapDestination
        // equals sourceSlot, reversing these steps would wipe the item that was just swapped out.
        equipment.SetSlot(targetSlot, sourceItem);
        inventory.Slots[sourceSlot].Clear();

        if (hadExisting)
            inventory.Slots[swapDestination] = existing;

        inventory.LastMutatedTick = currentTick;
        equipment.LastMutatedTick = currentTick;

        // Equipping into Weapon selects that slot, while an off-hand weapon becomes active only in
        // dual-wield stance with a valid secondary. NormalizeWeaponSwapLoadout may still override
        // this choice.
        if (template.WeaponType != WeaponType.None)
        {
            if (targetSlot == EquipmentSlot.Weapon)
            {
                equipment.ActiveWeaponSlot = EquipmentSlot.Weapon;
            }
            else if (player.WeaponStance == WeaponStance.DualWield && WeaponSwapLoadoutRules.IsValidSecondary(template))
            {
                equipment.ActiveWeaponSlot = EquipmentSlot.Offhand;
            }
        }

        // The components are written back first because NormalizeWeaponSwapLoadout and the
        // projections read them from the player.
        player.InventoryState = inventory;
        player.EquipmentState = equipment;
        NormalizeWeaponSwapLoadout(player, currentTick);
        player.ProjectInventoryToUiSlots();
        player.ProjectEquipmentToUiSlots();
        _statSystem.RecalculatePlayerStats(player, currentTick);
        RefreshPlayerAttackTempo(player, currentTick);

        // existingTemplateId is the displaced item, or whatever an empty slot holds when nothing
        // was swapped out.
        _eventBus?.Publish(new ItemEquippedEvent(player.PlayerId, sourceItem.TemplateId, existing.TemplateId, targetSlot, currentTick));
        return true;
    }

    /// <summary>
    /// A negative destinationSlot means any free bag slot. An explicit slot must be empty and must
    /// not be a Recent Loot slot.
    /// </summary>
    public bool TryUnequip(PlayerState player, EquipmentSlot sourceSlot, int destinationSlot, int currentTick, out string? error)
    {
        error = null;
        if (player == null)
        {
            error = "Player missing.";
            return false;
        }

        if (IsEquipmentMutationLocked(player, out error))
            return false;

        var equipment = player.EquipmentState;
        if (equipment.Slots == null || (int)sourceSlot >= equipment.Slots.Length)
        {
            error = "Invalid equipment slot.";
            return false;
        }

        var item = equipment.GetSlot(sourceSlot);
        if (item.IsEmpty)
        {
            error = "Nothing equipped.";
            return false;
        }

        var inventory = player.InventoryState;
        if (inventory.Slots == null)
        {
            error = "Inventory unavailable.";
            return false;
        }

        int targetSlot = destinationSlot;
        if (targetSlot < 0)
        {
            targetSlot = InventorySystem.FindEmptySlotInRange(inventory, 20, 60);
        }
        else if (PlayerUIData.IsRecentLootSlot(targetSlot))
        {
            error = "Recent Loot is a one-way cache — unequip into a bag.";
            return false;
        }

        // A failed automatic search returns a negative index, so it reports no space here, as does
        // an explicit index beyond the inventory.
        if (targetSlot < 0 || targetSlot >= inventory.Slots.Length)
        {
            error = "No inventory space.";
            return false;
        }

        if (!inventory.Slots[targetSlot].IsEmpty)
        {
            error = "Destination slot is occupied.";
            return false;
        }

        inventory.Slots[targetSlot] = item;
        equipment.SetSlot(sourceSlot, default);
        inventory.LastMutatedTick = currentTick;
        equipment.LastMutatedTick = currentTick;

        // If the unequipped slot was the active one, selection falls back to the main weapon slot
        // before normalization.
        if (equipment.ActiveWeaponSlot == sourceSlot)
            equipment.ActiveWeaponSlot = EquipmentSlot.Weapon;

        player.InventoryState = inventory;
        player.EquipmentState = equipment;
        NormalizeWeaponSwapLoadout(player, currentTick);
        player.ProjectInventoryToUiSlots();
        player.ProjectEquipmentToUiSlots();
        _statSystem.RecalculatePlayerStats(player, currentTick);
        RefreshPlayerAttackTempo(player, currentTick);

        return true;
    }

    /// <summary>
    /// Player-issued switches are rejected while an attack is committed or has queued sub-strikes.
    /// </summary>
    public bool TrySwitchWeapon(PlayerState player, EquipmentSlot preferredSlot, int currentTick, out string? error)
    {
        return TrySwitchWeaponCore(player, preferredSlot, currentTick, false, out error);
    }

    // A committed skill may switch weapons even while an attack is in progress.
    internal bool TrySwitchWeaponForCommittedSkill(PlayerState player, EquipmentSlot preferredSlot, int currentTick, out string? error)
    {
        return TrySwitchWeaponCore(player, preferredSlot, currentTick, true, out error);
    }

    private bool TrySwitchWeaponCore(
        PlayerState player,
        EquipmentSlot preferredSlot,
        int currentTick,
        bool allowCommittedSkillSwap,
        out string? error)
    {
        error = null;
        if (player == null)
        {
            error = "Player missing.";
            return false;
        }

        // The ordinary command stays locked during a committed attack; the
        // committed-skill path skips this check.
        if (!allowCommittedSkillSwap && IsEquipmentMutationLocked(player, out error))
            return false;

        var equipment = player.EquipmentState;
        if (equipment.Slots == null || equipment.Slots.Length == 0)
        {
            error = "Equipment unavailable.";
            return false;
        }

        // The request falls back when the preferred slot holds no weapon. For example, asking for
        // Offhand when only Weapon holds a sword resolves to Weapon.
        var resolvedSlot = ResolveWeaponSlot(equipment, preferredSlot);

        var requestedItem = equipment.GetSlot(resolvedSlot);
        // The limb check runs only when the resolved slot holds an item with a known template, so
        // switching to an empty slot still succeeds.
        if (!requestedItem.IsEmpty
            && _itemDb.TryGet(requestedItem.TemplateId, out var requestedTemplate)
            && !LimbInjuryRuntime.CanUseItem(player, requestedTemplate, resolvedSlot))
        {
            error = "A missing limb prevents using this item.";
            return false;
        }

        // Only the equipment changes here, so the inventory projection and loadout normalization
        // are not rerun.
        equipment.ActiveWeaponSlot = resolvedSlot;
        equipment.LastMutatedTick = currentTick;
        player.EquipmentState = equipment;
        player.ProjectEquipmentToUiSlots();
        _statSystem.RecalculatePlayerStats(player, currentTick);
        RefreshPlayerAttackTempo(player, currentTick);
        return true;
    }

    // Equipment cannot change while an attack is committed or still has
    // queued sub-strikes.
    private static bool IsEquipmentMutationLocked(PlayerState player, out string? error)
    {
        var phase = player.AttackPhase.CurrentPhase;
        bool committed = phase == AttackPhase.Preparing || phase == AttackPhase.Strike;
        bool hasQueuedSubStrike = player.AttackPhase.SubStrikesRemaining > 0;
        if (committed || hasQueuedSubStrike)
        {
            error = "Equipment cannot be changed while an attack still has committed strikes.";
            return true;
        }

        // Clearing error keeps a successful caller's out value null.
        error = null;
        return false;
    }

    /// <summary>
    /// Decides whether the Weapon and Offhand pair can be dual-wielded. If so, the active slot
    /// follows the current stance. If not, an Offhand selection, or any selection when the
    /// secondary is ineligible, is forced back to Weapon and the stance is re-derived from the
    /// active weapon.
    /// </summary>
    public void NormalizeWeaponSwapLoadout(PlayerState player, int currentTick)
    {
        if (player == null)
        {
            return;
        }

        var equipment = player.EquipmentState;
        if (equipment.Slots == null || equipment.Slots.Length == 0)
        {
            return;
        }

        int primaryTemplateId = equipment.GetSlot(EquipmentSlot.Weapon).TemplateId;
        int secondaryTemplateId = equipment.GetSlot(EquipmentSlot.Offhand).TemplateId;
        bool hasLoadout = WeaponSwapLoadoutRules.HasRequiredLoadout(_itemDb, primaryTemplateId, secondaryTemplateId);
        bool secondaryEligible = WeaponSwapLoadoutRules.IsValidSecondary(_itemDb, secondaryTemplateId);
        // A ranged weapon in the main slot rules out dual wielding even when the pair otherwise
        // meets the loadout rules.
        bool dualWieldEligible = hasLoadout && !IsBow(primaryTemplateId);

        if (dualWieldEligible)
        {
            equipment.ActiveWeaponSlot = player.WeaponStance == WeaponStance.DualWield
                ? EquipmentSlot.Offhand
                : EquipmentSlot.Weapon;
        }
        else if (equipment.ActiveWeaponSlot == EquipmentSlot.Offhand || !secondaryEligible)
        {
            equipment.ActiveWeaponSlot = EquipmentSlot.Weapon;
        }

        // The tick is bumped on every call that reaches this point, even if the active slot did
        // not change.
        equipment.LastMutatedTick = currentTick;
        player.EquipmentState = equipment;

        if (dualWieldEligible)
        {
            // A valid dual-wield loadout keeps the player's chosen stance.
            return;
        }

        var resolvedStance = ResolveWieldedStance(player, _itemDb);
        if (player.WeaponStance != resolvedStance)
        {
            // A stance change resets WeaponSwapReadyTick to 0.
            player.WeaponStance = resolvedStance;
            player.WeaponSwapReadyTick = 0;
        }
    }

    /// <summary>
    /// Returns Ranged only when the resolved active weapon is a ranged template, and Primary in
    /// every other case, including when no weapon resolves.
    /// </summary>
    public static WeaponStance ResolveWieldedStance(PlayerState player, IItemTemplateProvider itemDb)
    {
        if (PlayerMeleeLoadout.TryResolveActiveWeapon(player, itemDb, out var template, out _)
            && template.WeaponType == WeaponType.Ranged)
        {
            return WeaponStance.Ranged;
        }

        return WeaponStance.Primary;
    }

    public WeaponStance ResolveWieldedStance(PlayerState player)
    {
        return ResolveWieldedStance(player, _itemDb);
    }

    /// <summary>
    /// Ids of zero or below are never treated as bows, and no template lookup is made for them.
    /// </summary>
    private bool IsBow(int templateId)
    {
        return templateId > 0
            && _itemDb.TryGet(templateId, out var bowTemplate)
            && bowTemplate.WeaponType == WeaponType.Ranged;
    }

    private void RefreshPlayerAttackTempo(PlayerState player, int currentTick)
    {
    }


    /// <summary>
    /// The slot out value is the resolved slot, even when the method returns false because that
    /// slot is empty or its template is unknown.
    /// </summary>
    public bool TryGetActiveWeapon(PlayerState player, out ItemTemplate? template, out EquipmentSlot slot)
    {
        template = null;
        slot = EquipmentSlot.Weapon;
        if (player == null)
        {
            return false;
        }

        var equipment = player.EquipmentState;
        if (equipment.Slots == null || equipment.Slots.Length == 0)
        {
            return false;
        }

        slot = ResolveWeaponSlot(equipment, equipment.ActiveWeaponSlot);
        var item = equipment.GetSlot(slot);
        if (item.IsEmpty)
        {
            return false;
        }

        return _itemDb.TryGet(item.TemplateId, out template);
    }

    /// <summary>
    /// Tries the preferred slot, then Weapon, then Offhand, and picks the first that holds a
    /// weapon. If none does, it defaults to Weapon.
    /// </summary>
    private EquipmentSlot ResolveWeaponSlot(EquipmentComponent equipment, EquipmentSlot preferredSlot)
    {
        if (HasWeaponInSlot(equipment, preferredSlot))
        {
            return preferredSlot;
        }

        if (preferredSlot != EquipmentSlot.Weapon && HasWeaponInSlot(equipment, EquipmentSlot.Weapon))
        {
            return EquipmentSlot.Weapon;
        }

        if (preferredSlot != EquipmentSlot.Offhand && HasWeaponInSlot(equipment, EquipmentSlot.Offhand))
        {
            return EquipmentSlot.Offhand;
        }

        return EquipmentSlot.Weapon;
    }

    /// <summary>
    /// A slot counts only if it lies within the array, is not empty, and its template has a weapon
    /// type other than None.
    /// </summary>
    private bool HasWeaponInSlot(EquipmentComponent equipment, EquipmentSlot slot)
    {
        if (equipment.Slots == null || (int)slot >= equipment.Slots.Length)
        {
            return false;
        }

        var item = equipment.GetSlot(slot);
        if (item.IsEmpty)
        {
            return false;
        }

        return _itemDb.TryGet(item.TemplateId, out var template) && template.WeaponType != WeaponType.None;
    }
}
