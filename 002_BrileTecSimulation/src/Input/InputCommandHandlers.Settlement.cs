using System;
using System.Collections.Generic;
using BrileTec.Shared.Commands;
using BrileTec.Shared.Events;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Items;
using BrileTec.Shared.Settlement;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Settlement;
using BrileTec.Simulation.Systems;

namespace BrileTec.Simulation.Input;

/// <summary>
/// Stability / repair slice (<c>Docs/control_claim_and_settlement_design.md</c> §1.2,
/// "Siege Damage &amp; Repair"). A settler whose charter role grants repair spends the server-owned
/// repair bill for a structure attributed to their settlement.
/// </summary>
/// <remarks>
/// SERVER-AUTHORITATIVE: eligibility (must be a structure of a settlement whose role grants the
/// repairer repair rights, or their own unattributed structure; not under construction, not
/// combat-locked, damaged, and able to pay the bill) is all decided here, never by the UI; the cost
/// comes from <see cref="StructureRepairRules.ComputeCost"/> /
/// <see cref="StructureRepairRules.MissingFraction"/>; and the missing health is restored through
/// <see cref="DamageSystem.QueueHealing"/> — never a direct <c>Health.Current</c> write.
/// </remarks>
internal sealed class SettlementRepairInputCommandHandler : ISimulationCommandHandler<SettlementRepairInputCommand>
{
    private readonly InventorySystem _inventory;
    private readonly Func<DamageSystem> _damageSystem;

    public SettlementRepairInputCommandHandler(InventorySystem inventory, Func<DamageSystem> damageSystem)
    {
        _inventory = inventory ?? throw new ArgumentNullException(nameof(inventory));
        _damageSystem = damageSystem ?? throw new ArgumentNullException(nameof(damageSystem));
    }

    public void Apply(SettlementRepairInputCommand command, SimulationCommandContext context)
    {
        PlayerState player = context.Context.GetPlayerIfExists(command.PlayerId);
        if (player == null || !player.IsSpawned || !player.IsAlive)
        {
            Reject(context, command.PlayerId, "Repair denied: player not ready.");
            return;
        }

        DamageSystem damage = _damageSystem();
        if (damage == null)
        {
            Reject(context, command.PlayerId, "Repair unavailable right now.");
            return;
        }

        TowerState tower = context.Context.GetTowerIfExists(command.TowerId);
        if (tower == null || !tower.IsAlive || !tower.IsSpawned)
        {
            Reject(context, command.PlayerId, "Structure unavailable.");
            return;
        }

        if (tower.IsUnderConstruction(context.CurrentTick))
        {
            Reject(context, command.PlayerId, "Cannot repair: still under construction.");
            return;
        }

        // Settlement structures need a charter role that can repair; unattributed ones only their owner.
        string actorKey = string.Empty;
        SettlementCharter charter = null;
        // A SettlementId above 0 means the tower belongs to a settlement, and its charter's role
        // grants decide who may repair, not the tower's owner.
        if (tower.SettlementId > 0)
        {
            if (!context.Context.Settlements.TryGetCharter(tower.SettlementId, out charter))
            {
                Reject(context, command.PlayerId, "That structure's settlement no longer exists.");
                return;
            }
            // An abandoned charter blocks repairs for every role until its upkeep is settled.
            if (charter.OperationsLocked)
            {
                Reject(context, command.PlayerId, $"{charter.Name} is abandoned — settle its upkeep before repairing.");
                return;
            }
            // Roles are stored by settler key, so a slot with no bound key is refused even if the
            // player owns the tower.
            bool resolved = context.Context.Settlements.TryResolveSettlerKey(command.PlayerId, out actorKey);
            if (!resolved || !SettlementRoleGrants.Grants(
                    charter.ResolveRole(actorKey),
                    SettlementPermissions.Repair))
            {
                Reject(context, command.PlayerId,
                    $"Your charter role cannot repair the structures of {charter.Name}.");
                return;
            }
        }
        else if (tower.OwnerPlayerId != command.PlayerId)
        {
            Reject(context, command.PlayerId, "Cannot repair: not your structure.");
            return;
        }

        // Both values are checked because the fraction drives the cost and missingHealth drives
        // the healing; either being zero or less means there is nothing to repair.
        float missingFraction = StructureRepairRules.MissingFraction(tower.Vitals.Health, tower.Vitals.MaxHealth);
        float missingHealth = MathF.Max(0f, tower.Vitals.MaxHealth - tower.Vitals.Health);
        if (missingFraction <= 0f || missingHealth <= 0f)
        {
            Reject(context, command.PlayerId, "That structure is already at full health.");
            return;
        }

        // Repair stays locked for a window after the last hit; tower.LastDamageTick sets when the
        // window starts.
        int lockoutRemaining = StructureRepairRules.RemainingLockoutTicks(context.CurrentTick, tower.LastDamageTick);
        if (lockoutRemaining > 0)
        {
            int secondsLeft = StructureRepairRules.LockoutSecondsRemaining(lockoutRemaining);
            Reject(context, command.PlayerId, $"Cannot repair under attack: wait {secondsLeft}s after the last hit.");
            return;
        }

        // If no build piece definition is found the bill is empty and the repair is free.
        // TryConsume accepts an empty bill.
        List<(int ItemTemplateId, int Quantity)> bill =
            context.Context.GameData.TryGetBuildPiece(tower.BuildTemplateId, out BuildPieceDefinition def)
                ? StructureRepairRules.ComputeCost(def.Materials, missingFraction)
                : new List<(int ItemTemplateId, int Quantity)>();

        // Payment is taken before healing is queued, so a shortfall leaves both the inventory and
        // the tower's health unchanged.
        if (!TryConsume(player, bill, context.CurrentTick, out string shortfall))
        {
            Reject(context, command.PlayerId, $"Repair needs {shortfall}.");
            return;
        }

        // Healing is queued, not written to Health directly, so the damage system applies it. The
        // amount is the full missing health, not a share of the bill paid.
        damage.QueueHealing(
            BrileTec.Shared.Networking.SimulationEntityId.EncodeTower(tower.TowerId),
            command.PlayerId,
            missingHealth,
            1f);

        string paid = DescribeBill(bill);
        SimLogger.Event($"Structure {tower.StructureId} (tower {tower.TowerId}) repaired by Player {command.PlayerId}: +{missingHealth:0.#} hp for {paid}");
        // This message reports full health before the queued healing has run, so it reads
        // MaxHealth twice.
        context.NotifyPlayer(command.PlayerId, $"Repaired for {paid}: {tower.Vitals.MaxHealth:0}/{tower.Vitals.MaxHealth:0}.");
        if (charter != null)
        {
            SettlementCommandSupport.RaiseAudit(
                context,
                charter.SettlementId,
                SettlementAuditAction.StructureRepaired,
                actorKey,
                detail: $"structure {tower.StructureId}: +{missingHealth:0.#} hp for {paid}");
        }
    }

    private static void Reject(SimulationCommandContext context, int playerId, string message)
    {
        context.NotifyRejected(playerId, CommandRejectionReason.StructureRepairRejected, message);
    }

    /// <summary>
    /// Checks the whole bill against a private copy of the inventory slots, then removes it, so a
    /// shortfall is caught before anything is consumed and the charge is all-or-nothing: the copy is
    /// only written back to the player when every removal succeeded.
    /// </summary>
    private bool TryConsume(PlayerState player, List<(int ItemTemplateId, int Quantity)> bill, int currentTick, out string shortfall)
    {
        shortfall = null;
        if (bill.Count == 0)
        {
            return true; // fractional bill rounded to nothing: a free repair still restores health
        }

        // The slots array is copied before any removal, so the player's live array is untouched
        // unless every removal succeeds and the copy is written back below.
        InventoryComponent inventoryComponent = player.InventoryState;
        if (inventoryComponent.Slots == null)
        {
            inventoryComponent.Slots = Array.Empty<ItemInstance>();
        }
        else
        {
            ItemInstance[] ownedSlots = new ItemInstance[inventoryComponent.Slots.Length];
            Array.Copy(inventoryComponent.Slots, ownedSlots, ownedSlots.Length);
            inventoryComponent.Slots = ownedSlots;
        }

        // The whole bill is checked before anything is removed, so a later missing item never
        // leaves earlier items already taken.
        for (int i = 0; i < bill.Count; i++)
        {
            int have = CountItem(in inventoryComponent, bill[i].ItemTemplateId);
            if (have < bill[i].Quantity)
            {
                shortfall = $"{bill[i].Quantity}× {DescribeItem(bill[i].ItemTemplateId)} (you have {have})";
                return false;
            }
        }

        // A partial removal here returns false without writing the copy back, so the player keeps
        // the original slots.
        for (int i = 0; i < bill.Count; i++)
        {
            int removed = _inventory.RemoveItem(ref inventoryComponent, bill[i].ItemTemplateId, bill[i].Quantity, currentTick);
            if (removed != bill[i].Quantity)
            {
                shortfall = $"{bill[i].Quantity}× {DescribeItem(bill[i].ItemTemplateId)}";
                return false;
            }
        }

        player.InventoryState = inventoryComponent;
        // The UI slots are refreshed only after the new inventory is stored.
        player.ProjectInventoryToUiSlots();
        return true;
    }

    private static int CountItem(in InventoryComponent inventory, int templateId)
    {
        // Template ids of 0 or less never match an item and count as zero held.
        if (templateId <= 0 || inventory.Slots == null)
        {
            return 0;
        }

        int count = 0;
        for (int i = 0; i < inventory.Slots.Length; i++)
        {
            ItemInstance instance = inventory.Slots[i];
            if (!instance.IsEmpty && instance.TemplateId == templateId)
            {
                count += instance.Quantity;
            }
        }

        return count;
    }

    private static string DescribeBill(List<(int ItemTemplateId, int Quantity)> bill)
    {
        if (bill.Count == 0)
        {
            return "free";
        }

        string[] parts = new string[bill.Count];
        for (int i = 0; i < bill.Count; i++)
        {
            parts[i] = $"{bill[i].Quantity}× {DescribeItem(bill[i].ItemTemplateId)}";
        }

        return string.Join(", ", parts);
    }

    private static string DescribeItem(int templateId)
    {
        return ItemTemplateDatabase.Shared.TryGet(templateId, out ItemTemplate template) && !string.IsNullOrWhiteSpace(template.Name)
            ? template.Name
            : $"item {templateId}";
    }
}

// ---- Settlement economy & admin ------------------------------------------------------------------
// All mutations validate against the charter API and reject with a reason rather than mutating
// unauthorized state.

/// <summary>
/// Donation / treasury funding (design §1.2): moves the caller's own money into the settlement's
/// treasury account. Any charter member may fund the treasury; non-members are refused.
/// </summary>
internal sealed class SettlementDepositInputCommandHandler : ISimulationCommandHandler<SettlementDepositInputCommand>
{
    private readonly IWalletService _wallet;

    public SettlementDepositInputCommandHandler(IWalletService wallet)
    {
        _wallet = wallet ?? throw new ArgumentNullException(nameof(wallet));
    }

    public void Apply(SettlementDepositInputCommand command, SimulationCommandContext context)
    {
        if (!SettlementCommandSupport.TryResolveActor(
                context, command.PlayerId, out PlayerState player, out string actorKey, out string denial))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, denial);
            return;
        }

        if (!context.Context.Settlements.TryGetCharter(command.SettlementId, out SettlementCharter charter))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "No such settlement.");
            return;
        }

        // The two lowest roles are not members.
        SettlementRole role = charter.ResolveRole(actorKey);
        // Roles None and SettlerOutsider cannot deposit; every other role resolved from the
        // charter can.
        bool notMember = role is SettlementRole.None or SettlementRole.SettlerOutsider;
        if (notMember)
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "Only members can fund the treasury.");
            return;
        }

        // The amount is checked after membership, so non-members get the membership reason first.
        if (command.Amount <= 0)
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "Deposit a positive amount.");
            return;
        }

        // The debit and the treasury credit go through one wallet call; a false result is reported
        // as not enough gold.
        if (!_wallet.TryDebitToAccount(
                player,
                EconomyAccountRef.SettlementTreasury(charter.SettlementId),
                command.Amount,
                WalletTransactionReason.SettlementDeposit,
                charter.SettlementId,
                context.CurrentTick))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "Not enough gold.");
            return;
        }

        SettlementCommandSupport.RaiseAudit(
            context,
            charter.SettlementId,
            SettlementAuditAction.ResourcesAdded,
            actorKey,
            detail: $"{command.Amount}g");
    }
}

/// <summary>
/// Leaving the settlement (design §1.2 / §1.7). The owner can never leave (they must disband).
/// </summary>
internal sealed class SettlementLeaveInputCommandHandler : ISimulationCommandHandler<SettlementLeaveInputCommand>
{
    public void Apply(SettlementLeaveInputCommand command, SimulationCommandContext context)
    {
        if (!SettlementCommandSupport.TryResolveActor(
                context, command.PlayerId, out PlayerState _, out string actorKey, out string denial))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, denial);
            return;
        }

        if (!context.Context.Settlements.TryGetCharter(command.SettlementId, out SettlementCharter charter))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "No such settlement.");
            return;
        }

        // Ordinal comparison is used because founder and settler keys are identifiers, not display
        // text.
        if (string.Equals(actorKey, charter.FounderKey, StringComparison.Ordinal))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "The owner cannot leave — disband the settlement instead.");
            return;
        }

        // RemoveMember returning false means the key was not on the roster; nothing has changed,
        // so the command is just refused.
        if (!charter.RemoveMember(actorKey))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, $"You are not a member of {charter.Name}.");
            return;
        }

        SettlementCommandSupport.RaiseAudit(
            context,
            charter.SettlementId,
            SettlementAuditAction.MemberLeft,
            actorKey,
            actorKey,
            detail: "left");
    }
}

/// <summary>
/// Settlement disband (design §1.11 / §1.7): only the owner may disband. The treasury is refunded to
/// the owner's wallet as far as the wallet can hold it and any remainder is forfeited to the sink;
/// only then is the charter removed, its structures detached from it, and a system message emitted.
/// </summary>
internal sealed class SettlementDisbandInputCommandHandler : ISimulationCommandHandler<SettlementDisbandInputCommand>
{
    private readonly IWalletService _wallet;
    private readonly ChatSystem _chatSystem;

    public SettlementDisbandInputCommandHandler(IWalletService wallet, ChatSystem chatSystem)
    {
        _wallet = wallet ?? throw new ArgumentNullException(nameof(wallet));
        _chatSystem = chatSystem;
    }

    public void Apply(SettlementDisbandInputCommand command, SimulationCommandContext context)
    {
        if (!SettlementCommandSupport.TryResolveActor(
                context, command.PlayerId, out PlayerState player, out string actorKey, out string denial))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, denial);
            return;
        }

        if (!context.Context.Settlements.TryGetCharter(command.SettlementId, out SettlementCharter charter))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "No such settlement.");
            return;
        }

        // Only the founder key may disband; the role alone is not enough.
        if (!string.Equals(actorKey, charter.FounderKey, StringComparison.Ordinal))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "Only the owner can disband the settlement.");
            return;
        }

        // Refund the treasury to the owner's wallet, capped by the wallet's capacity; whatever remains
        // is forfeited to the sink so the narration matches the mechanics.
        EconomyAccountRef treasuryAccount = EconomyAccountRef.SettlementTreasury(charter.SettlementId);
        // TreasuryBalance is wider than int, so it is clamped into int range before the refund; a
        // negative balance clamps to 0, so nothing is refunded.
        int refundCapacity = (int)Math.Clamp(charter.TreasuryBalance, 0, int.MaxValue);
        // Room left in the wallet, so the credit cannot overflow player.Money. Example: Money
        // 2,147,483,000 leaves room for 647 gold.
        int walletCapacity = int.MaxValue - player.Money;
        // The refund is the smaller of the treasury and the wallet's room. Example: treasury 5,000
        // with room 647 refunds 647, and the other 4,353 goes to the sink below.
        int refund = Math.Min(refundCapacity, walletCapacity);
        int refunded = 0;
        if (refund > 0)
        {
            // A failed credit is not fatal: refunded stays 0 and the forfeit loop below drains the
            // whole balance.
            if (_wallet.TryCreditFromAccount(treasuryAccount, player, refund, WalletTransactionReason.SettlementDisbandRefund, charter.SettlementId, context.CurrentTick))
            {
                refunded = refund;
            }
        }

        long forfeited = 0;
        // A balance above int.MaxValue cannot move in one transfer, so the loop sends int-sized
        // chunks until the balance reaches zero. It ends only if each successful transfer lowers
        // TreasuryBalance.
        while (charter.TreasuryBalance > 0)
        {
            // Each chunk is at most int.MaxValue because the transfer amount is an int.
            int chunk = (int)Math.Min(charter.TreasuryBalance, int.MaxValue);
            if (!_wallet.TryTransferAccounts(
                    treasuryAccount,
                    EconomyAccountRef.Sink,
                    chunk,
                    WalletTransactionReason.SettlementDisbandForfeit,
                    charter.SettlementId,
                    context.CurrentTick))
            {
                // A balance the ledger cannot cover must never be silently zeroed — that would destroy gold.
                SettlementCommandSupport.Reject(context, command.PlayerId, "The settlement treasury could not be drained; the charter was preserved.");
                // Chunks moved before a failure stay in the sink; only the charter and the tower
                // links are kept.
                return;
            }

            forfeited += chunk;
        }

        // The charter is removed only after the treasury is empty, so a failed drain above leaves
        // it in place with its towers still attached.
        if (!context.Context.Settlements.RemoveCharter(charter.SettlementId))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "The settlement charter changed before disband could complete.");
            return;
        }

        // Every tower of the removed settlement is set back to 0 so none keeps an id that no
        // longer resolves. SettlementId 0 counts as unattributed, and repair then falls back to
        // the owner check.
        foreach (TowerState tower in context.Context.GetAllTowers())
        {
            if (tower.SettlementId == charter.SettlementId)
            {
                tower.SettlementId = 0;
            }
        }

        // charter.SettlementId is read from the local reference after removal, so the audit still
        // names the settlement.
        SettlementCommandSupport.RaiseAudit(
            context,
            charter.SettlementId,
            SettlementAuditAction.SettlementDisbanded,
            actorKey,
            detail: $"refunded {refunded}g; forfeited {forfeited}g");
        SettlementCommandSupport.EmitSystem(
            _chatSystem,
            context,
            command.PlayerId,
            $"The settlement of {charter.Name} has been disbanded.");
    }
}

/// <summary>
/// Mercy / pardon (design §1.8): a charter role granted
/// <see cref="SettlementPermissions.PunishAggressor"/> clears an open wanted incident. The incident's
/// audit history is preserved — only its status changes.
/// </summary>
internal sealed class SettlementPardonInputCommandHandler : ISimulationCommandHandler<SettlementPardonInputCommand>
{
    public void Apply(SettlementPardonInputCommand command, SimulationCommandContext context)
    {
        if (!SettlementCommandSupport.TryResolveActor(
                context, command.PlayerId, out PlayerState _, out string actorKey, out string denial))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, denial);
            return;
        }

        if (!context.Context.Settlements.TryGetCharter(command.SettlementId, out SettlementCharter charter))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "No such settlement.");
            return;
        }

        if (!SettlementRoleGrants.Grants(
                charter.ResolveRole(actorKey),
                SettlementPermissions.PunishAggressor))
        {
            SettlementCommandSupport.Reject(
                context,
                command.PlayerId,
                $"Your charter role cannot pardon aggressors against {charter.Name}.");
            return;
        }

        // Only Open incidents can be pardoned; a blank key, an unknown key or an already resolved
        // incident is refused with the same reason.
        if (string.IsNullOrWhiteSpace(command.AggressorKey)
            || !charter.Incidents.TryGetValue(command.AggressorKey, out SettlementIncident incident)
            || incident.Status != SettlementIncidentStatus.Open)
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "That incident is no longer active.");
            return;
        }

        // The resolution time is stored in world-age ticks, not the raw simulation tick.
        long now = context.Context.Settlements.WorldAgeTicks(context.CurrentTick);
        // A copy with the new status replaces the incident, so its other fields, including its
        // history, carry over unchanged.
        charter.SetIncident(incident with
        {
            Status = SettlementIncidentStatus.Pardoned,
            ResolvedWorldTick = now,
            Resolution = SettlementIncidentResolution.Pardoned,
        });

        SettlementCommandSupport.RaiseAudit(
            context,
            charter.SettlementId,
            SettlementAuditAction.IncidentPardoned,
            actorKey,
            command.AggressorKey,
            "incident pardoned");
        context.NotifyPlayer(
            command.PlayerId,
            $"Pardoned the aggressor in {charter.Name}.");
    }
}

/// <summary>
/// Binds a connection-scoped player slot to a stable settler key. Structures of an account displaced
/// from that slot go back to its offline owner slot; the bound account's structures follow it to the
/// new slot; unkeyed structures owned by the slot adopt the key.
/// </summary>
internal sealed class BindSettlerIdentityCommandHandler : ISimulationCommandHandler<BindSettlerIdentityCommand>
{
    public void Apply(BindSettlerIdentityCommand command, SimulationCommandContext context)
    {
        if (string.IsNullOrWhiteSpace(command.SettlerKey) || command.PlayerId <= 0)
        {
            return;
        }

        SettlementService settlements = context.Context.Settlements;
        // The bind reports any key that held this slot before, so that account's towers can be
        // moved off the slot before the slot is reassigned.
        string displacedKey = settlements.BindLiveAndGetDisplacedKey(command.SettlerKey, command.PlayerId, command.DisplayName);
        // ResolveOfflineOwnerSlot is called only when a key was displaced; otherwise
        // displacedOwnerSlot stays 0 and is never used.
        int displacedOwnerSlot = displacedKey == null ? 0 : settlements.ResolveOfflineOwnerSlot(displacedKey);
        foreach (TowerState tower in context.Context.GetAllTowers())
        {
            // The branch order matters. The displaced key is checked first so its towers leave
            // this slot even when they still carry the slot's player id.
            if (displacedKey != null && string.Equals(tower.OwnerSettlerKey, displacedKey, StringComparison.Ordinal))
            {
                tower.OwnerPlayerId = displacedOwnerSlot;
            }
            else if (string.Equals(tower.OwnerSettlerKey, command.SettlerKey, StringComparison.Ordinal))
            {
                tower.OwnerPlayerId = command.PlayerId;
            }
            else if (tower.OwnerSettlerKey == null && tower.OwnerPlayerId == command.PlayerId)
            {
                tower.OwnerSettlerKey = command.SettlerKey;
            }
        }
    }
}

/// <summary>
/// Releases a settler key's live binding and moves its structures to the account's offline owner
/// slot. Ignored when a caller is given that is no longer the bound live holder.
/// </summary>
internal sealed class UnbindSettlerIdentityCommandHandler : ISimulationCommandHandler<UnbindSettlerIdentityCommand>
{
    public void Apply(UnbindSettlerIdentityCommand command, SimulationCommandContext context)
    {
        if (string.IsNullOrWhiteSpace(command.SettlerKey))
        {
            return;
        }

        SettlementService settlements = context.Context.Settlements;
        // A caller id of 0 skips the holder check. A positive id that no longer matches the live
        // holder makes the command a no-op, so a stale unbind cannot release a newer connection
        // that reuses the slot.
        if (command.PlayerId > 0
            && settlements.TryResolveLivePlayer(command.SettlerKey, out int livePlayerId)
            && livePlayerId != command.PlayerId)
        {
            return;
        }

        // Towers are reassigned to the offline slot before UnbindLive, while the key is still
        // bound.
        int offlineOwnerSlot = settlements.ResolveOfflineOwnerSlot(command.SettlerKey);
        foreach (TowerState tower in context.Context.GetAllTowers())
        {
            if (string.Equals(tower.OwnerSettlerKey, command.SettlerKey, StringComparison.Ordinal))
            {
                tower.OwnerPlayerId = offlineOwnerSlot;
            }
        }

        settlements.UnbindLive(command.SettlerKey);
    }
}
