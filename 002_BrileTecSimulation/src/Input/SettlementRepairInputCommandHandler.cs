/*
 * Repairs a structure by charging materials from the actor's inventory and queueing healing for
 * the missing health. The checks run in a fixed order, and each failure rejects with the
 * structure-repair reason before anything is spent. The order is: the actor is spawned and alive;
 * a damage system is available; the tower exists, is alive and is not under construction; the
 * actor has authority; health is missing; and the post-hit lockout has passed. The bill scales the
 * build piece's materials by the missing fraction. TryConsume checks and removes the whole bill,
 * and the healing is queued only after it succeeds, so a rejected repair leaves the inventory
 * unchanged.
 */
namespace BrileTec.Simulation.Input;

using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Settlement;
using BrileTec.Simulation.Systems;
using BrileTec.Shared.Events;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Items;
using BrileTec.Shared.Networking;
using BrileTec.Shared.Settlement;

/// <summary>
/// Repairs a structure at a material cost proportional to how much health is
/// restored. Repairing your own lone structure is free of authority; a structure
/// stamped to a settlement needs the charter permission
/// <see cref="SettlementPermissions.BuildStructures"/>.
/// </summary>
internal sealed class SettlementRepairInputCommandHandler :
    ISimulationCommandHandler<SettlementRepairInputCommand>
{
    private readonly InventorySystem _inventory;
    /// <summary>
    /// The damage system is fetched through a delegate on every command and may come back null,
    /// which rejects the repair.
    /// </summary>
    private readonly Func<DamageSystem> _damageSystem;

    public SettlementRepairInputCommandHandler(
        InventorySystem inventory,
        Func<DamageSystem> damageSystem)
    {
        _inventory = inventory ?? throw new ArgumentNullException(nameof(inventory));
        _damageSystem = damageSystem ?? throw new ArgumentNullException(nameof(damageSystem));
    }

    public void Apply(SettlementRepairInputCommand command, SimulationCommandContext context)
    {
        // A dead or unspawned actor is rejected the same way as a missing one.
        PlayerState? actor = context.Context.GetPlayerIfExists(command.PlayerId);
        if (actor is null || !actor.IsSpawned || !actor.IsAlive)
        {
            Reject(context, command.PlayerId, "Repair denied: player not ready.");
            return;
        }

        var damage = _damageSystem();
        if (damage is null)
        {
            Reject(context, command.PlayerId, "Repair unavailable right now.");
            return;
        }

        TowerState? target = context.Context.GetTowerIfExists(command.TowerId);
        if (target is null || !target.IsAlive || !target.IsSpawned)
        {
            Reject(context, command.PlayerId, "Structure unavailable.");
            return;
        }

        // A structure still being built cannot be repaired, even though it is already alive and
        // spawned.
        if (target.IsUnderConstruction(context.CurrentTick))
        {
            Reject(context, command.PlayerId, "Cannot repair: still under construction.");
            return;
        }

        // Settlement structures defer to the charter; a lone one is the owner's own.
        string actorKey = string.Empty;
        SettlementCharter? charter = null;
        // A positive SettlementId means the structure is stamped to a charter, and disband resets
        // it to 0. In that case authority comes from the charter role; otherwise only the owning
        // player id may repair.
        if (target.SettlementId > 0)
        {
            if (!context.Context.Settlements.TryGetCharter(target.SettlementId, out charter))
            {
                Reject(context, command.PlayerId, "That structure's settlement no longer exists.");
                return;
            }

            // An abandoned charter blocks repairs for every member until its upkeep is settled.
            if (charter.OperationsLocked)
            {
                Reject(context, command.PlayerId, $"{charter.Name} is abandoned — settle its upkeep before repairing.");
                return;
            }

            // A player with no bound settler key is rejected even if the role lookup on an empty
            // key returned something.
            bool resolved = context.Context.Settlements.TryResolveSettlerKey(command.PlayerId, out actorKey);
            SettlementRole role = charter.ResolveRole(actorKey);
            if (!resolved || !SettlementRoleGrants.Grants(role, SettlementPermissions.Build))
            {
                Reject(context, command.PlayerId,
                    $"Your charter role cannot repair the structures of {charter.Name}.");
                return;
            }
        }
        else if (target.OwnerPlayerId != command.PlayerId)
        {
            Reject(context, command.PlayerId, "Cannot repair: not your structure.");
            return;
        }

        // Both measures must be positive. missingHp is simply MaxHealth minus Health, so 400 max
        // with 300 current gives 100.
        float missingFraction = StructureRepairRules.MissingFraction(
            target.Vitals.Health, target.Vitals.MaxHealth);
        float missingHp = MathF.Max(0f, target.Vitals.MaxHealth - target.Vitals.Health);
        if (missingFraction <= 0f || missingHp <= 0f)
        {
            Reject(context, command.PlayerId, "That structure is already at full health.");
            return;
        }

        // A structure is not mended while it is still under attack.
        int lockoutRemaining = StructureRepairRules.RemainingLockoutTicks(
            context.CurrentTick, target.LastDamageTick);
        // The remaining lockout ticks are turned into whole seconds only for the message.
        if (lockoutRemaining > 0)
        {
            int seconds = StructureRepairRules.LockoutSecondsRemaining(lockoutRemaining);
            Reject(context, command.PlayerId,
                $"Cannot repair under attack: wait {seconds}s after the last hit.");
            return;
        }

        // The bill scales the piece's own build materials by the missing fraction;
        // a piece without a known definition repairs for free.
        List<(int TemplateId, int Quantity)> bill =
            context.Context.GameData.TryGetBuildPiece(target.BuildTemplateId, out BuildPieceDefinition? repairPiece)
                ? StructureRepairRules.ComputeCost(repairPiece!.Materials, missingFraction)
                : new List<(int TemplateId, int Quantity)>();

        // Nothing is removed unless every material in the bill is available. An empty bill passes
        // at once.
        if (!TryConsume(actor, bill, context.Context.ItemTemplates, context.CurrentTick, out string? shortfall))
        {
            Reject(context, command.PlayerId, $"Repair needs {shortfall}.");
            return;
        }

        // The optional world lab logs each consumed material as a negative flow.
        foreach ((int TemplateId, int Quantity) in bill)
            context.Context.WorldLab?.RecordItemFlow(TemplateId, -Quantity, "structure repair");

        // The whole missing hp is queued in one step, not applied here, as ordinary (not automatic
        // area) support healing.
        damage.QueueHealing(
            SimulationEntityId.EncodeTower(target.TowerId),
            command.PlayerId,
            missingHp,
            sourceOutputMultiplier: 1f,
            sourceKind: DamageSourceKind.Unspecified,
            automaticAreaSupport: false);

        // An empty bill is shown as "free" in the log, the player message and the audit.
        string costText = DescribeBill(bill, context.Context.ItemTemplates);
        SimLogger.Event($"Structure {target.StructureId} (tower {target.TowerId}) repaired by Player {command.PlayerId}: +{missingHp:0.#} hp for {costText}");
        context.NotifyPlayer(command.PlayerId,
            $"Repaired for {costText}: {target.Vitals.MaxHealth:0}/{target.Vitals.MaxHealth:0}.",
            GameMessageType.Info);
        // Only settlement structures are audited. For them, actorKey was set during the authority
        // check.
        if (charter is not null)
            SettlementCommandSupport.RaiseAudit(context, charter.SettlementId, SettlementAuditAction.Repair,
                actorKey, null, $"structure {target.StructureId}: +{missingHp:0.#} hp for {costText}");
    }

    /// <summary>
    /// Uses the structure-repair rejection reason rather than the shared settlement helper.
    /// </summary>
    private static void Reject(SimulationCommandContext context, int playerId, string message) =>
        context.NotifyRejected(playerId, CommandRejectionReason.StructureRepairRejected, message);

    /// <summary>
    /// Atomic consume of the whole bill, mirroring <see cref="InventorySystem.RemoveItem"/>
    /// per material. Returns the first shortfall for an honest message.
    /// </summary>
    private bool TryConsume(
        PlayerState player,
        List<(int TemplateId, int Quantity)> bill,
        IItemTemplateProvider items,
        int currentTick,
        out string? shortfall)
    {
        shortfall = null;
        if (bill.Count == 0)
            return true;

        InventoryComponent inventory = player.InventoryState;
        // A null slot array is replaced by an empty one, so every material then counts as zero and
        // any non-empty bill fails with "you have 0".
        if (inventory.Slots is null)
        {
            inventory.Slots = Array.Empty<ItemInstance>();
        }
        else
        {
            // Removals work on a copy of the slot array. The updated component is stored on the
            // player only after every removal succeeds, so a mid-bill failure leaves the stored
            // slots as they were.
            ItemInstance[] copy = new ItemInstance[inventory.Slots.Length];
            Array.Copy(inventory.Slots, copy, copy.Length);
            inventory.Slots = copy;
        }

        // The first pass checks every count before anything is removed, and reports the first
        // material that falls short.
        for (int i = 0; i < bill.Count; i++)
        {
            (int templateId, int quantity) = bill[i];
            int have = CountItem(in inventory, templateId);
            if (have < quantity)
            {
                shortfall = $"{quantity}× {DescribeItem(templateId, items)} (you have {have})";
                return false;
            }
        }

        for (int i = 0; i < bill.Count; i++)
        {
            (int templateId, int quantity) = bill[i];
            // The second pass fails only if RemoveItem takes fewer than asked.
            if (_inventory.RemoveItem(ref inventory, templateId, quantity, currentTick) != quantity)
            {
                shortfall = $"{quantity}× {DescribeItem(templateId, items)}";
                return false;
            }
        }

        // The component is written back and then projected to the UI slots, in that order.
        player.InventoryState = inventory;
        player.ProjectInventoryToUiSlots();
        return true;
    }

    /// <summary>
    /// Sums every non-empty stack of the template. Stacks of 20 and 15 give 35. Ids of zero or
    /// below count as none.
    /// </summary>
    private static int CountItem(in InventoryComponent inventory, int templateId)
    {
        if (templateId <= 0 || inventory.Slots is null)
            return 0;

        int total = 0;
        for (int i = 0; i < inventory.Slots.Length; i++)
        {
            ItemInstance stack = inventory.Slots[i];
            if (!stack.IsEmpty && stack.TemplateId == templateId)
                total += stack.Quantity;
        }
        return total;
    }

    private static string DescribeBill(List<(int TemplateId, int Quantity)> bill, IItemTemplateProvider items)
    {
        if (bill.Count == 0)
            return "free";

        string[] parts = new string[bill.Count];
        for (int i = 0; i < bill.Count; i++)
            parts[i] = $"{bill[i].Quantity}× {DescribeItem(bill[i].TemplateId, items)}";
        // Produces text such as "3× Plank, 2× item 17".
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Falls back to "item" plus the id when the template is unknown or has a blank name.
    /// </summary>
    private static string DescribeItem(int templateId, IItemTemplateProvider items) =>
        items.TryGet(templateId, out ItemTemplate template) && !string.IsNullOrWhiteSpace(template.Name)
            ? template.Name!
            : $"item {templateId}";
}
