/*
 * Moves items between a player's inventory and equipment slots and keeps the active weapon slot
 * consistent with what is equipped. TryEquip and TryUnequip validate in a fixed order, mutate the
 * inventory and equipment states, stamp both with the current tick and write them back to the
 * player. They then run NormalizeWeaponSwapLoadout, the UI slot projections, stat recalculation
 * and RefreshPlayerAttackTempo. Weapon switching takes the same path without inventory work.
 * ResolveWeaponSlot and HasWeaponInSlot use the item templates to decide which hand actually holds
 * a weapon.
 */
using BrileTec.Shared.Items;
using CombatCore.Attacks;
using BrileTec.Shared.UI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Components;

namespace BrileTec.Simulation.Systems;

public sealed class EquipmentSystem
{
    private const int SimulationTickRate = 50;
    private readonly IItemTemplateProvider _itemDb;
    private readonly InventorySystem _inventorySystem;
    private readonly StatsSystem _statSystem;

    public EquipmentSystem(IItemTemplateProvider itemDb, InventorySystem inventorySystem, StatsSystem statSystem)
    {
        // A null provider falls back to the shared template database instead of throwing, unlike
        // the two systems below.
        _itemDb = itemDb ?? ItemTemplateDatabase.Shared;
        _inventorySystem = inventorySystem ?? throw new ArgumentNullException(nameof(inventorySystem));
        _statSystem = statSystem ?? throw new ArgumentNullException(nameof(statSystem));
    }

    public bool TryEquip(PlayerState player, int sourceSlot, EquipmentSlot targetSlot, int currentTick, out string? error)
    {
        error = null;
        if (player == null)
        {
            error = "Player missing.";
            return false;
        }

        // Checked before any slot validation, so a locked player gets the lock message even for an
        // otherwise invalid request.
        if (IsEquipmentMutationLocked(player, out error))
            return false;

        var inventory = player.InventoryState;
        if (inventory.Slots == null || sourceSlot < 0 || sourceSlot >= inventory.Slots.Length)
        {
            error = "Invalid inventory slot.";
            return false;
        }

        var item = inventory.Slots[sourceSlot];
        if (item.IsEmpty)
        {
            error = "No item in slot.";
            return false;
        }

        if (!_itemDb.TryGet(item.TemplateId, out var template))
        {
            error = "Unknown item.";
            return false;
        }

        if (!template.IsEquippable || !template.CanEquip(targetSlot))
        {
            error = "Item cannot be equipped there.";
            return false;
        }

        // Only a single item of a stackable template can be equipped; a stack of 5 is refused
        // rather than split here.
        if (template.Stackable && item.Quantity > 1)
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
        var hadExisting = !existing.IsEmpty;
        // By default the displaced item returns to the slot the new item came from, making the
        // equip a straight swap. From a Recent Loot slot it goes to an empty slot found in the 20
        // to 60 search instead, and the equip fails before anything moves if none is free.
        var swapDestination = sourceSlot;
        if (hadExisting && PlayerUIData.IsRecentLootSlot(sourceSlot))
        {
            swapDestination = InventorySystem.FindEmptySlotInRange(in inventory, 20, 60);
            if (swapDestination < 0)
            {
                error = "No bag space to swap out equipment.";
                return false;
            }
        }

        // The source is cleared before the displaced item is written, so when swapDestination
        // equals sourceSlot the clear cannot wipe the swapped item. Example: equipping bag slot 25
        // into MainHand over a sword leaves the new item in MainHand and the sword in slot 25.
        equipment.SetSlot(targetSlot, item);
        inventory.Slots[sourceSlot].Clear();
        if (hadExisting)
        {
            inventory.Slots[swapDestination] = existing;
        }

        inventory.LastMutatedTick = currentTick;
        equipment.LastMutatedTick = currentTick;

        // A weapon in MainHand makes MainHand active. A weapon in any other slot makes OffHand
        // active only in Secondary stance with a valid secondary template; otherwise the active
        // slot is left as it was, and normalization may still change it.
        if (template.WeaponType != WeaponType.None)
        {
            var activeSlot = targetSlot == EquipmentSlot.MainHand
                ? EquipmentSlot.MainHand
                : (player.WeaponStance == WeaponStance.Secondary && WeaponSwapLoadoutRules.IsValidSecondary(template)
                    ? EquipmentSlot.OffHand
                    : EquipmentSlot.MainHand);
            if (targetSlot == EquipmentSlot.MainHand)
            {
                equipment.ActiveWeaponSlot = EquipmentSlot.MainHand;
            }
            else if (activeSlot == EquipmentSlot.OffHand)
            {
                equipment.ActiveWeaponSlot = EquipmentSlot.OffHand;
            }
        }

        // Normalization reads player.EquipmentState itself, so the updated states must be stored
        // on the player before it runs.
        player.InventoryState = inventory;
        player.EquipmentState = equipment;
        NormalizeWeaponSwapLoadout(player, currentTick);
        player.ProjectInventoryToUiSlots();
        player.ProjectEquipmentToUiSlots();
        _statSystem.RecalculatePlayerStats(player, currentTick);
        RefreshPlayerAttackTempo(player, currentTick);
        return true;
    }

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

        // A negative destination asks for automatic placement in an empty slot from the 20 to 60
        // search; an explicit Recent Loot destination is refused, matching the one-way rule in its
        // error message.
        var targetSlot = destinationSlot;
        if (targetSlot < 0)
        {
            targetSlot = InventorySystem.FindEmptySlotInRange(in inventory, 20, 60);
        }
        else if (PlayerUIData.IsRecentLootSlot(targetSlot))
        {
            error = "Recent Loot is a one-way cache — unequip into a bag.";
            return false;
        }

        // Also catches a failed automatic search, which yields a negative index, and an explicit
        // index past the end.
        if (targetSlot < 0 || targetSlot >= inventory.Slots.Length)
        {
            error = "No inventory space.";
            return false;
        }

        // Unequip never swaps; an occupied destination fails without changing anything.
        if (!inventory.Slots[targetSlot].IsEmpty)
        {
            error = "Destination slot is occupied.";
            return false;
        }

        inventory.Slots[targetSlot] = item;
        equipment.SetSlot(sourceSlot, default);

        inventory.LastMutatedTick = currentTick;
        equipment.LastMutatedTick = currentTick;
        // If the removed item was the active weapon, the active slot falls back to MainHand, which
        // may itself now be empty.
        if (equipment.ActiveWeaponSlot == sourceSlot)
        {
            equipment.ActiveWeaponSlot = EquipmentSlot.MainHand;
        }

        player.InventoryState = inventory;
        player.EquipmentState = equipment;
        NormalizeWeaponSwapLoadout(player, currentTick);
        player.ProjectInventoryToUiSlots();
        player.ProjectEquipmentToUiSlots();
        _statSystem.RecalculatePlayerStats(player, currentTick);
        RefreshPlayerAttackTempo(player, currentTick);
        return true;
    }

    public bool TrySwitchWeapon(PlayerState player, EquipmentSlot preferredSlot, int currentTick, out string? error)
    {
        return TrySwitchWeaponCore(player, preferredSlot, currentTick, allowCommittedSkillSwap: false, out error);
    }

    internal bool TrySwitchWeaponForCommittedSkill(PlayerState player, EquipmentSlot preferredSlot, int currentTick, out string? error)
    {
        return TrySwitchWeaponCore(player, preferredSlot, currentTick, allowCommittedSkillSwap: true, out error);
    }

    /// <summary>
    /// Only the committed-skill entry bypasses the attack lock. The requested slot is a preference
    /// that ResolveWeaponSlot may override, and neither the weapon stance nor the inventory is
    /// touched.
    /// </summary>
    private bool TrySwitchWeaponCore(PlayerState player, EquipmentSlot preferredSlot, int currentTick, bool allowCommittedSkillSwap, out string? error)
    {
        error = null;
        if (player == null)
        {
            error = "Player missing.";
            return false;
        }

        if (!allowCommittedSkillSwap && IsEquipmentMutationLocked(player, out error))
            return false;

        var equipment = player.EquipmentState;
        if (equipment.Slots == null || equipment.Slots.Length == 0)
        {
            error = "Equipment unavailable.";
            return false;
        }

        var resolved = ResolveWeaponSlot(equipment, preferredSlot);
        equipment.ActiveWeaponSlot = resolved;
        equipment.LastMutatedTick = currentTick;
        player.EquipmentState = equipment;
        player.ProjectEquipmentToUiSlots();
        _statSystem.RecalculatePlayerStats(player, currentTick);
        RefreshPlayerAttackTempo(player, currentTick);
        return true;
    }

    private static bool IsEquipmentMutationLocked(PlayerState player, out string? error)
    {
        // Active and Recovery phases, or any remaining sub-strikes, block equipment changes; every
        // other phase allows them.
        if (player.AttackPhase.CurrentPhase is AttackPhase.Active or AttackPhase.Recovery ||
            player.AttackPhase.SubStrikesRemaining > 0)
        {
            error = "Equipment cannot be changed while an attack still has committed strikes.";
            return true;
        }

        error = null;
        return false;
    }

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

        var mainTemplateId = equipment.GetSlot(EquipmentSlot.MainHand).TemplateId;
        var offTemplateId = equipment.GetSlot(EquipmentSlot.OffHand).TemplateId;
        var loadoutReady = WeaponSwapLoadoutRules.HasRequiredLoadout(_itemDb, mainTemplateId, offTemplateId);
        var secondaryValid = WeaponSwapLoadoutRules.IsValidSecondary(_itemDb, offTemplateId);

        // A Secondary stance cannot remain without a complete loadout, so it drops to Primary and
        // the swap ready tick resets to zero.
        if (!loadoutReady && player.WeaponStance == WeaponStance.Secondary)
        {
            player.WeaponStance = WeaponStance.Primary;
            player.WeaponSwapReadyTick = 0;
        }

        // With a complete loadout the stance alone picks the hand. Without one, OffHand is never
        // kept active, MainHand is also forced when the off-hand item is not a valid secondary,
        // and otherwise the current slot stays.
        if (loadoutReady)
        {
            equipment.ActiveWeaponSlot = player.WeaponStance == WeaponStance.Secondary
                ? EquipmentSlot.OffHand
                : EquipmentSlot.MainHand;
        }
        else if (equipment.ActiveWeaponSlot == EquipmentSlot.OffHand || !secondaryValid)
        {
            equipment.ActiveWeaponSlot = EquipmentSlot.MainHand;
        }

        // The tick is stamped even when no field changed.
        equipment.LastMutatedTick = currentTick;
        player.EquipmentState = equipment;
    }

    private void RefreshPlayerAttackTempo(PlayerState player, int currentTick)
    {
    }

    public bool TryGetActiveWeapon(PlayerState player, out ItemTemplate? template, out EquipmentSlot slot)
    {
        template = null;
        slot = EquipmentSlot.MainHand;
        if (player == null)
        {
            return false;
        }

        var equipment = player.EquipmentState;
        if (equipment.Slots == null || equipment.Slots.Length == 0)
        {
            return false;
        }

        // The stored active slot is re-resolved, so the reported slot can differ from
        // ActiveWeaponSlot; slot is set even when the method returns false.
        slot = ResolveWeaponSlot(equipment, equipment.ActiveWeaponSlot);
        var item = equipment.GetSlot(slot);
        if (item.IsEmpty)
        {
            return false;
        }

        return _itemDb.TryGet(item.TemplateId, out template);
    }

    private EquipmentSlot ResolveWeaponSlot(EquipmentComponent equipment, EquipmentSlot preferredSlot)
    {
        // Fallback order is the preferred slot, then MainHand, then OffHand, and finally MainHand
        // even if empty. Example: preferring an empty OffHand while MainHand holds a sword yields
        // MainHand.
        if (HasWeaponInSlot(equipment, preferredSlot))
        {
            return preferredSlot;
        }

        if (preferredSlot != EquipmentSlot.MainHand && HasWeaponInSlot(equipment, EquipmentSlot.MainHand))
        {
            return EquipmentSlot.MainHand;
        }

        if (preferredSlot != EquipmentSlot.OffHand && HasWeaponInSlot(equipment, EquipmentSlot.OffHand))
        {
            return EquipmentSlot.OffHand;
        }

        return EquipmentSlot.MainHand;
    }

    private bool HasWeaponInSlot(EquipmentComponent equipment, EquipmentSlot slot)
    {
        // Out-of-range slots, empty slots and unknown templates all count as holding no weapon.
        if (equipment.Slots == null || (int)slot >= equipment.Slots.Length)
        {
            return false;
        }

        var instance = equipment.GetSlot(slot);
        if (instance.IsEmpty)
        {
            return false;
        }

        return _itemDb.TryGet(instance.TemplateId, out var template) && template.WeaponType != WeaponType.None;
    }
}
