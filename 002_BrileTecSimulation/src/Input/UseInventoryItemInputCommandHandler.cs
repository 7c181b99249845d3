/*
 * Handles a player's request to use the item in one inventory slot. It runs a fixed chain of
 * checks on the player, trade lock, slot and item template, and each failed check sends a
 * rejection and stops. A skill manual is routed to TryReadSkillBook; any other item must restore
 * health, mana or energy that is not already full. One unit is removed from the slot before any
 * effect is applied, and the inventory is then written back to the player and re-projected to the
 * UI slots.
 */
using BrileTec.Shared.Events;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Progression;
using BrileTec.Simulation.Skills;
using BrileTec.Simulation.Systems;
using BrileTec.Simulation.Trade;

namespace BrileTec.Simulation.Input;

internal sealed class UseInventoryItemInputCommandHandler : ISimulationCommandHandler<UseInventoryItemInputCommand>
{
    private readonly InventorySystem _inventorySystem;
    private readonly DamageSystem _damageSystem;
    private readonly StatsSystem _statsSystem;
    private readonly ITradeLockProvider? _tradeLocks;

    public UseInventoryItemInputCommandHandler(
        InventorySystem inventorySystem,
        DamageSystem damageSystem,
        StatsSystem statsSystem,
        ITradeLockProvider? tradeLocks = null)
    {
        _inventorySystem = inventorySystem;
        _damageSystem = damageSystem;
        _statsSystem = statsSystem;
        _tradeLocks = tradeLocks;
    }

    public void Apply(UseInventoryItemInputCommand command, SimulationCommandContext context)
    {
        // A missing or unspawned player returns silently with no rejection notice, unlike every
        // later failure.
        var player = context.Context.GetPlayerIfExists(command.PlayerId);
        if (player is not { IsSpawned: true })
        {
            return;
        }

        // The trade lock is checked before death and slot bounds, so a slot offered in a trade
        // gets the trade rejection even when the player is dead or the index is out of range.
        if (_tradeLocks is not null && _tradeLocks.IsSlotLocked(command.PlayerId, command.SlotIndex))
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.TradeActionRejected,
                "That item is offered in a trade.");
            return;
        }

        if (!player.IsAlive || player.Vitals.IsDead)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.InventoryUseRejected, "Items cannot be used while dead.");
            return;
        }

        // Changes made through this local by DropFromSlot only reach the player once it is
        // assigned back to player.InventoryState.
        var inventoryState = player.InventoryState;
        // Valid indexes run from 0 to Length - 1; with 10 slots, index 10 or -1 is rejected.
        if (inventoryState.Slots is null
            || command.SlotIndex < 0
            || command.SlotIndex >= inventoryState.Slots.Length)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.InventoryUseRejected, "Invalid inventory slot.");
            return;
        }

        var instance = inventoryState.Slots[command.SlotIndex];
        if (instance.IsEmpty)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.InventoryUseRejected, "No item in that slot.");
            return;
        }

        if (!context.Context.ItemTemplates.TryGet(instance.TemplateId, out var template))
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.InventoryUseRejected, "Unknown item.");
            return;
        }

        // A skill manual takes priority, so its heal, mana or energy amounts are never looked at.
        if (template.SkillBook is not null)
        {
            TryReadSkillBook(command, context, player, template.SkillBook, ref inventoryState);
            return;
        }

        var hasHeal = template.TryGetHealAmount(out var healAmount);
        var hasMana = template.TryGetManaAmount(out var manaAmount);
        var hasEnergy = template.TryGetEnergyAmount(out var energyAmount);
        if (!hasHeal && !hasMana && !hasEnergy)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.InventoryUseRejected, "Item cannot be used.");
            return;
        }

        var resources = player.Resources;
        // The 0.01 margin counts nearly full values as full: 99.995 health of 100 does not want
        // healing. Mana and energy also need a positive maximum, so a player with no mana pool
        // never counts as wanting mana.
        var wantsHeal = hasHeal && player.Vitals.Health < player.Vitals.MaxHealth - 0.01f;
        var wantsMana = hasMana && resources.MaxMana > 0f && resources.Mana < resources.MaxMana - 0.01f;
        var wantsEnergy = hasEnergy && resources.MaxEnergy > 0f && resources.Energy < resources.MaxEnergy - 0.01f;
        if (!wantsHeal && !wantsMana && !wantsEnergy)
        {
            // The message names health only for a pure healing item; an item with heal plus mana
            // gets "Resources are already full."
            var onlyHealItem = hasHeal && !hasMana && !hasEnergy;
            var reason = onlyHealItem ? "Health is already full." : "Resources are already full.";
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.InventoryUseRejected, reason);
            return;
        }

        // Removal happens only after the item is known to help, and before effects, so a failed
        // removal grants nothing.
        var consumed = _inventorySystem.DropFromSlot(ref inventoryState, command.SlotIndex, 1, context.CurrentTick);
        if (consumed <= 0)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.InventoryUseRejected, "Unable to consume item.");
            return;
        }

        player.InventoryState = inventoryState;
        player.ProjectInventoryToUiSlots();

        // When the damage system is present, healing is queued with the player as both source and
        // target; otherwise Vitals.Heal applies it at once.
        if (wantsHeal && _damageSystem is not null)
        {
            _damageSystem.QueueHealing(player.PlayerId, player.PlayerId, healAmount);
        }
        else if (wantsHeal)
        {
            player.Vitals = player.Vitals.Heal(healAmount);
        }

        if (wantsMana || wantsEnergy)
        {
            // Resources are read again so the update starts from the player's current values
            // rather than those read for the checks above.
            resources = player.Resources;
            if (wantsMana)
            {
                // Only wanted resources change, and each is capped at its maximum: 80 of 100 mana
                // plus 50 becomes 100.
                resources.Mana = System.Math.Clamp(resources.Mana + manaAmount, 0f, resources.MaxMana);
            }

            if (wantsEnergy)
            {
                resources.Energy = System.Math.Clamp(resources.Energy + energyAmount, 0f, resources.MaxEnergy);
            }

            player.Resources = resources;
        }
    }

    /// <summary>
    /// Previews the manual's requirement and mastery gain, removes one manual, adds the mastery
    /// points to the skill's state, recalculates stats, commits the inventory and tells the player
    /// the result. The manual is removed before mastery is granted, so a failed removal leaves the
    /// skill untouched.
    /// </summary>
    private void TryReadSkillBook(
        UseInventoryItemInputCommand command,
        SimulationCommandContext context,
        PlayerState player,
        Shared.Items.SkillBookSpec book,
        ref InventoryComponent inventoryState)
    {
        if (_statsSystem is null)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.InventoryUseRejected, "Skill training is unavailable.");
            return;
        }

        if (!SkillBookLearning.TryPreview(
                context.Context.GameData,
                _statsSystem,
                player,
                book,
                out var skill,
                out var requirementValue,
                out var masteryAmount,
                out var reason))
        {
            // Falls back to a generic message when the preview gives no reason.
            context.NotifyRejected(
                command.PlayerId,
                CommandRejectionReason.InventoryUseRejected,
                reason ?? "This skill manual cannot be read.");
            return;
        }

        var consumed = _inventorySystem.DropFromSlot(ref inventoryState, command.SlotIndex, 1, context.CurrentTick);
        if (consumed <= 0)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.InventoryUseRejected, "Unable to consume skill manual.");
            return;
        }

        // The skill state is fetched or created, changed and then stored back with SetState. Stats
        // are recalculated only after that, so they include the new mastery.
        var state = player.SkillLoadout.GetOrCreateState(book.SkillId);
        state.MasteryPoints += masteryAmount;
        player.SkillLoadout.SetState(book.SkillId, state);
        _statsSystem.RecalculatePlayerStats(player, context.CurrentTick);
        player.InventoryState = inventoryState;
        player.ProjectInventoryToUiSlots();
        // The "0.#" format shows at most one decimal: 12.34 prints as 12.3 and 12 prints as 12.
        context.NotifyPlayer(
            command.PlayerId,
            $"{skill.Name}: +{masteryAmount} Mastery ({book.RequirementStat} {requirementValue:0.#}).");
    }
}
