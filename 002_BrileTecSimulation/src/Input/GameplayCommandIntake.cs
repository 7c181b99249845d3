/*
 * Defines gameplay input commands for the simulation and handlers for some of them. A guarded
 * wrapper lets an inner command act only while the actor's conversation key and generation still
 * match, and it emits a single completion receipt per message. The cooperation command moves a
 * managed bot onto a player's team. The truce restore command checks a saved world age against the
 * settlement clock before restoring records. The admin grant handler fills the bag with
 * admin-bound templates, equips the best of them, recalculates stats and reports anything it
 * skipped.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using BrileTec.Shared.Commands;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Systems;

namespace BrileTec.Simulation.Input;

/// <summary>
/// Tick, source and command id come from Inner where it provides them, so ordering follows the
/// wrapped command and not the wrapper.
/// </summary>
public sealed record ConversationGuardedInputCommand(
    ICommand Inner,
    int ActorId,
    string AgentKey,
    long Generation,
    string MessageId) : IOrderedCommand
{
    public int Tick => Inner?.Tick ?? 0;

    /// <summary>
    /// Falls back to ActorId when Inner is not ordered, while CommandId falls back to 0 in that
    /// case.
    /// </summary>
    public int SourceEntityId => (Inner as IOrderedCommand)?.SourceEntityId ?? ActorId;

    public int CommandId => (Inner as IOrderedCommand)?.CommandId ?? 0;

    /// <summary>
    /// The player path needs a non-null ResidentKey equal to AgentKey and a matching generation.
    /// The agent path needs a live agent with the same key and generation. A stale generation left
    /// by a later conversation makes the command no longer current.
    /// </summary>
    public bool IsCurrent(SimulationContext context)
    {
        // Players are checked first, so an actor id that resolves to a player never reaches the
        // agent or lease checks.
        var player = context.GetPlayerIfExists(ActorId);
        if (player is not null)
            return player.ResidentKey != null
                && player.ResidentKey == AgentKey
                && player.ConversationGeneration == Generation;
        var agent = context.GetAgentIfExists(ActorId);
        if (agent is null || !agent.IsAlive
            || agent.AgentKey != AgentKey
            || agent.ConversationGeneration != Generation)
            return false;
        // A control command is rejected only while another session holds an unexpired lease. With
        // ExpiresAtTick 100 and CurrentTick 100 the lease counts as expired, and the command
        // passes.
        if (Inner is AgentControlCommand command
            && agent.ControlOverride is { } lease
            && lease.ExpiresAtTick > context.CurrentTick
            && !string.IsNullOrEmpty(lease.OwnerSessionId)
            && lease.OwnerSessionId != command.Override.OwnerSessionId)
            return false;
        return true;
    }

    /// <summary>
    /// Sends at most one receipt per message id per agent; a missing agent, an empty MessageId or a
    /// repeat of LastConversationReceipt all return without emitting.
    /// </summary>
    public void EmitReceipt(SimulationContext context, ChatSystem? chat)
    {
        var agent = context.GetAgentIfExists(ActorId);
        if (agent is null || string.IsNullOrEmpty(MessageId) ||
            agent.LastConversationReceipt == MessageId) return;
        // No receipt is sent when the override the agent now holds differs from the one this
        // command carried.
        if (Inner is AgentControlCommand control &&
            !Equals(agent.ControlOverride, control.Override)) return;
        // For cooperation, the receipt needs the agent to be on the player's team, which the
        // cooperation command's Apply sets.
        if (Inner is AgentCooperationInputCommand cooperation &&
            agent.TeamId != context.GetPlayerIfExists(cooperation.PlayerId)?.TeamId)
            return;
        // The receipt id is stored before emitting, so a later call with the same message is
        // suppressed even when chat is null.
        agent.LastConversationReceipt = MessageId;
        // Zero sender and empty name fields; routing relies on the arena channel and index, and
        // the metadata marks the message as a completed notice.
        chat?.EmitServerPayload(new BrileTec.Shared.Networking.ChatMessagePayload(
            0, "", "",
            ChatChannel.Arena,
            arenaIndex: agent.ArenaIndex,
            metadata: new()
            {
                MessageId = MessageId,
                AgentKey = AgentKey,
                RecipientName = agent.DisplayName,
                Kind = GameAgent.Abstractions.ConversationMessageKind.Notice,
                Disposition = GameAgent.Abstractions.ConversationDisposition.Completed
            }));
    }
}

public sealed record AgentCooperationInputCommand(
    int Tick,
    int AgentId,
    int PlayerId) : ICommand
{
    public void Apply(SimulationContext context)
    {
        var agent = context.GetAgentIfExists(AgentId);
        var player = context.GetPlayerIfExists(PlayerId);
        // Only live, managed, non-summoned bots with an AgentKey can join, and only with a live
        // player in the same arena; on any failed check the command does nothing.
        if (agent is null || player is null || !agent.IsAlive || !player.IsAlive ||
            !agent.IsManagedBot || agent.AgentKey is null ||
            agent.IsSummonedUnit || agent.ArenaIndex != player.ArenaIndex)
            return;
        agent.TeamId = player.TeamId;
        // Drop a prior target/survival engagement. Host target validation
        // can otherwise keep alternating survival attacks between the
        // player and the non-allied source.
        agent.State = agent.State with { TargetEntityId = 0 };
    }
}

/// <summary>
/// Carries saved truce records plus the world age they were saved at; SourceEntityId is fixed at 0.
/// </summary>
public sealed class DepartureTruceRestoreCommand : IOrderedCommand
{
    public int Tick { get; }
    public int CommandId { get; }
    public int SourceEntityId => 0;
    public long SavedWorldAgeTicks { get; }
    public IReadOnlyList<BrileTec.Simulation.Social.DepartureTruceWorldRecord> Records { get; }

    public DepartureTruceRestoreCommand(
        int tick, long savedWorldAgeTicks,
        IReadOnlyList<BrileTec.Simulation.Social.DepartureTruceWorldRecord> records,
        int commandId = 0)
    {
        Tick = tick;                         SavedWorldAgeTicks = savedWorldAgeTicks;
        // Copies the incoming list into a fresh array, so later changes to the caller's list do
        // not reach the command; a null list becomes empty.
        Records = Array.AsReadOnly(records?.ToArray() ??
                                   Array.Empty<BrileTec.Simulation.Social.DepartureTruceWorldRecord>());
        CommandId = commandId;
    }
}

internal sealed class DepartureTruceRestoreCommandHandler :
    ISimulationCommandHandler<DepartureTruceRestoreCommand>
{
    /// <summary>
    /// Derives the saved age as worldAge minus the current tick. For example, if WorldAgeTicks(500)
    /// is 1700, then SavedWorldAgeTicks must be 1200. A negative or mismatched value throws instead
    /// of restoring.
    /// </summary>
    public void Apply(DepartureTruceRestoreCommand command,
        SimulationCommandContext context)
    {
        long worldAge = context.Context.Settlements.WorldAgeTicks(context.CurrentTick);
        if (command.SavedWorldAgeTicks < 0
            || worldAge - context.CurrentTick != command.SavedWorldAgeTicks)
            throw new System.InvalidOperationException(
                "Departure truce restore world age does not match the world seed.");
        context.Context.DepartureTruces.RestoreWorldState(command.Records, worldAge, context.CurrentTick);
    }
}

// Admin & Testing System Batch 2: typed grant actions. The host authorises
// the caller, then enqueues one ordered command; arbitrary item ids/counts are
// never accepted from the control channel.
public sealed class GrantAdminBoundSetInputCommand : PlayerOrderedInputCommand
{
    public GrantAdminBoundSetInputCommand(int tick, int playerId, int commandId = 0)
        : base(tick, playerId, commandId) { }
}

internal sealed class GrantAdminBoundSetInputCommandHandler : ISimulationCommandHandler<GrantAdminBoundSetInputCommand>
{
    private readonly BrileTec.Simulation.Systems.InventorySystem _inventory;
    private readonly BrileTec.Simulation.Systems.EquipmentSystem _equipment;
    private readonly BrileTec.Simulation.Systems.StatsSystem _stats;
    private readonly BrileTec.Shared.Items.IItemTemplateProvider _catalog;

    public GrantAdminBoundSetInputCommandHandler(
        BrileTec.Simulation.Systems.InventorySystem inventory,
        BrileTec.Simulation.Systems.EquipmentSystem equipment,
        BrileTec.Simulation.Systems.StatsSystem stats,
        BrileTec.Shared.Items.IItemTemplateProvider? catalog)
    {
        _inventory = inventory;
        _equipment = equipment;
        _stats = stats;
        // A null catalog falls back to the shared template database.
        _catalog = catalog ?? BrileTec.Shared.Items.ItemTemplateDatabase.Shared;
    }

    public void Apply(GrantAdminBoundSetInputCommand command, SimulationCommandContext context)
    {
        var player = context.Context.GetPlayerIfExists(command.PlayerId);
        if (player is null || !player.IsSpawned) return;
        // Missing systems notify the player and return before the god-mode gate is checked.
        if (_inventory is null || _equipment is null || _stats is null)
        {
            context.NotifyPlayer(command.PlayerId, "Admin-bound grant unavailable right now.");
            return;
        }
        // Server-authoritative god-mode gate (see GodModeBypass): this is the
        // one entry point that mints Admin-bound gear, so it requires the
        // session to be in god mode.
        if (!GodModeBypass.IsActive(player))
        {
            context.NotifyPlayer(command.PlayerId, "Enable god mode to obtain admin-bound items.");
            return;
        }
        // The ids are sorted so that grant order, and which items fail for lack of space, does not
        // depend on the catalog's enumeration order.
        var ids = new List<int>();
        foreach (var t in _catalog.All)
            if (t.AdminBound) ids.Add(t.TemplateId);
        ids.Sort();
        if (ids.Count == 0)
        {
            context.NotifyPlayer(command.PlayerId, "No admin-bound items are defined.");
            return;
        }

        int now = context.CurrentTick;
        int granted = 0;
        int skipped = 0;
        var inv = player.InventoryState;
        foreach (int templateId in ids)
        {
            // Adds one item per template with allowPartial false; a non-zero leftover counts the
            // template as skipped. The local inventory copy is changed by ref and written back
            // afterwards.
            int leftover = _inventory.AddBagItem(ref inv, command.PlayerId, templateId, 1, allowPartial: false, now);
            if (leftover == 0) granted++; else skipped++;
        }
        player.InventoryState = inv;
        player.ProjectInventoryToUiSlots();

        // When nothing was granted, equipping and stat recalculation are skipped.
        if (granted == 0)
        {
            context.NotifyPlayer(command.PlayerId, "No bag space for the admin-bound set.");
            return;
        }

        // Stats are recalculated after equipping, and both UI projections are redone because
        // equipping can move items out of the bag.
        var equipSkips = AdminBoundSetEquipper.EquipBest(player, _equipment, _catalog, now);
        _stats.RecalculatePlayerStats(player, now);
        player.ProjectInventoryToUiSlots();
        player.ProjectEquipmentToUiSlots();

        // The count summary is sent only when some items were skipped; a full grant with no equip
        // failures sends no message.
        if (skipped > 0)
            context.NotifyPlayer(command.PlayerId, $"Granted {granted} admin-bound item(s); {skipped} skipped (stock/capacity).");
        foreach (var skip in equipSkips)
        {
            // Unknown templates are named by their id with a leading '#'.
            string name = _catalog.TryGet(skip.TemplateId, out var tpl) ? tpl.Name : $"#{skip.TemplateId}";
            context.NotifyPlayer(command.PlayerId, $"Couldn't equip {name}: {skip.Reason}");
        }
    }
}

/// <summary>
/// Wraps a guide progress payload in a player-ordered command so it is sequenced with that player's
/// other input.
/// </summary>
public sealed class GuideProgressInputCommand : PlayerOrderedInputCommand
{
    public GuideProgressCommand Payload { get; }

    public GuideProgressInputCommand(int tick, int playerId,
        GuideProgressCommand payload, int commandId = 0) : base(tick, playerId, commandId) =>
        Payload = payload;
}

// Presentation Rebuild: host-only attacker timing hint. Clients may display a
// cast bar; the simulation remains authoritative for windup and combat
// resolution.
public sealed record HostAttackTimingCommand(
    int Tick,
    int EntityId,
    int WindupTicks,
    int RecoveryTicks,
    int CooldownTicks,
    int CommandId = 0) : IOrderedCommand
{
    /// <summary>
    /// Issued by the host rather than an entity, so the source id is fixed at 0.
    /// </summary>
    public int SourceEntityId => 0;
}
