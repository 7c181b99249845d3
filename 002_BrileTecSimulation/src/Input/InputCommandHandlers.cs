using System;
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Stride.Core.Mathematics;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Ecs;
using BrileTec.Simulation.Systems;
using BrileTec.Shared.Commands;
using BrileTec.Shared.Build;
using BrileTec.Shared.Events;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Interaction;
using BrileTec.Shared.Items;
using BrileTec.Shared.Gameplay;
using BrileTec.Shared.Networking;
using BrileTec.Shared.Settlement;
using BrileTec.Shared.Social;
using BrileTec.Shared.StatusEffects;
using BrileTec.Shared.World;
using BrileTec.Simulation.Engine;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Map;
using BrileTec.Simulation.Settlement;

namespace BrileTec.Simulation.Input;

// Settlement administration commands (identity binding, founding, roles, membership, gates, repair,
// treasury, leave, disband, pardon).
// These are administration / territory-control verbs, not combat verbs. They sit in the existing
// input pipeline (command -> SimulationEngine.EnqueueCommand -> handler) like any movement or
// combat command.
//
// Ownership is tracked under the player's stable settler key, bound to the connection-scoped slot
// via BindSettlerIdentityCommand, never the reconnect-volatile slot id alone: a
// disconnecting/reconnecting player must keep their structures across reconnects.

/// <summary>
/// Server-internal: binds a connection-scoped player slot id to the identity under which the
/// account's settlement ownership is tracked. Net gameplay commands carry a connection-scoped
/// PlayerId that must never be persisted.
/// </summary>
public sealed class BindSettlerIdentityCommand : IOrderedCommand
{
    /// <summary>
    /// PlayerId is a connection-scoped slot and must never be persisted; SettlerKey is the lasting
    /// identity.
    /// </summary>
    public int Tick { get; }
    public int PlayerId { get; }
    public string SettlerKey { get; }
    public string DisplayName { get; }
    public int CommandId { get; }
    public int SourceEntityId => PlayerId;

    /// <summary>
    /// Without a display name, this overload passes null for the name.
    /// </summary>
    public BindSettlerIdentityCommand(int tick, int playerId, string settlerKey, int commandId = 0)
        : this(tick, playerId, settlerKey, commandId, null) { }

    /// <summary>
    /// System.Text.Json builds the command through this constructor, so the parameter names must
    /// match the property names.
    /// </summary>
    [System.Text.Json.Serialization.JsonConstructor]
    public BindSettlerIdentityCommand(int tick, int playerId, string settlerKey, int commandId, string displayName)
    {
        Tick = tick;
        PlayerId = playerId;
        // A null key is stored as empty, which the bind handler treats as blank and ignores.
        SettlerKey = settlerKey ?? string.Empty;
        CommandId = commandId;
        DisplayName = displayName;
    }
}

/// <summary>
/// Server-internal: releases the account identity before a connection-scoped player slot can be
/// reused. Owned structures remain global and are reattributed to the account's offline owner slot.
/// </summary>
public sealed class UnbindSettlerIdentityCommand : IOrderedCommand
{
    public int Tick { get; }
    public string SettlerKey { get; }

    /// <summary>
    /// Optional connection-scoped caller. The binding is removed only while that connection is still
    /// the bound live holder, so an old async message cannot disconnect a newly admitted connection
    /// that reused the slot. Server/control paths may leave this at 0.
    /// </summary>
    public int PlayerId { get; }
    public int CommandId { get; }

    // NO_ENTITY: this is account/control plumbing, not acting player gameplay.
    public int SourceEntityId => 0;

    public UnbindSettlerIdentityCommand(int tick, string settlerKey, int playerId = 0, int commandId = 0)
    {
        Tick = tick;
        // A null key is stored as empty, and the unbind handler then ignores the command.
        SettlerKey = settlerKey ?? string.Empty;
        // 0 means no caller check; a positive id limits the unbind to the connection that is
        // currently bound.
        PlayerId = playerId;
        CommandId = commandId;
    }
}

/// <summary>
/// Establishes the player's settlement at their current location.
/// </summary>
public sealed class SettlementFoundInputCommand : IOrderedCommand
{
    public int Tick { get; }
    public int PlayerId { get; }

    /// <summary>
    /// Optional registered name chosen at the claim UI. Null is stored as empty.
    /// </summary>
    public string Name { get; }
    public int CommandId { get; }

    public int SourceEntityId => PlayerId;

    public SettlementFoundInputCommand(int tick, int playerId, string name, int commandId = 0)
    {
        Tick = tick;
        PlayerId = playerId;
        Name = name ?? string.Empty;
        CommandId = commandId;
    }
}

/// <summary>
/// Sets another settler's charter role in a loaded settlement by stable account key (design §1.2 /
/// §1.7).
/// </summary>
public sealed class SettlementSetRoleInputCommand : IOrderedCommand
{
    public int Tick { get; }
    public int PlayerId { get; }
    public int SettlementId { get; }
    public string TargetSettlerKey { get; }

    /// <summary>
    /// Wire value of <see cref="BrileTec.Shared.Settlement.SettlementRole"/>.
    /// </summary>
    public byte Role { get; }
    public int CommandId { get; }

    public int SourceEntityId => PlayerId;

    public SettlementSetRoleInputCommand(int tick, int playerId, int settlementId, string targetSettlerKey, byte role, int commandId = 0)
    {
        Tick = tick;
        PlayerId = playerId;
        SettlementId = settlementId;
        TargetSettlerKey = targetSettlerKey ?? string.Empty;
        Role = role;
        CommandId = commandId;
    }
}

/// <summary>
/// Acts on another player's membership in a settlement (design §1.2 / §1.7). Role changes go
/// through <c>SettlementSetRoleInputCommand</c>.
/// </summary>
public sealed class SettlementMembershipInputCommand : IOrderedCommand
{
    public int Tick { get; }
    public int PlayerId { get; }
    public SettlementMembershipAction Action { get; }
    public int SettlementId { get; }
    /// <summary>
    /// The target is a connection-scoped slot id, unlike the role command, which uses a stable key.
    /// </summary>
    public int TargetPlayerId { get; }

    /// <summary>
    /// Role the target enters with.
    /// </summary>
    public SettlementRole EntryRole { get; }
    public int CommandId { get; }

    public int SourceEntityId => PlayerId;

    public SettlementMembershipInputCommand(int tick, int playerId, SettlementMembershipAction action, int settlementId, int targetPlayerId, SettlementRole entryRole, int commandId = 0)
    {
        Tick = tick;
        PlayerId = playerId;
        Action = action;
        SettlementId = settlementId;
        TargetPlayerId = targetPlayerId;
        EntryRole = entryRole;
        CommandId = commandId;
    }
}

/// <summary>
/// Opens or closes a settlement gate (design §1.2) identified by its structure id; <see cref="Open"/>
/// selects the state.
/// </summary>
public sealed class SettlementGateSetOpenInputCommand : IOrderedCommand
{
    public int Tick { get; }
    public int PlayerId { get; }
    /// <summary>
    /// The gate is identified by structure id, not tower id, and the id is a long.
    /// </summary>
    public long StructureId { get; }
    public bool Open { get; }
    public int CommandId { get; }

    public int SourceEntityId => PlayerId;

    public SettlementGateSetOpenInputCommand(int tick, int playerId, long structureId, bool open, int commandId = 0)
    {
        Tick = tick;
        PlayerId = playerId;
        StructureId = structureId;
        Open = open;
        CommandId = commandId;
    }
}

/// <summary>
/// Restores missing health on a structure by paying its authored repair bill
/// (<see cref="BuildPieceMaterialDefinition"/> → item-template + quantity) scaled by the damaged
/// fraction. Authorization and eligibility (damaged but alive, not under construction, not
/// combat-locked, able to pay in full) are decided by the server-side handler, never by the UI.
/// </summary>
public sealed class SettlementRepairInputCommand : IOrderedCommand
{
    public int Tick { get; }
    public int PlayerId { get; }
    /// <summary>
    /// TowerId is resolved by the handler, which rejects missing, dead or unspawned towers.
    /// </summary>
    public int TowerId { get; }
    public int CommandId { get; }

    public int SourceEntityId => PlayerId;

    public SettlementRepairInputCommand(int tick, int playerId, int towerId, int commandId = 0)
    {
        Tick = tick;
        PlayerId = playerId;
        TowerId = towerId;
        CommandId = commandId;
    }
}

/// <summary>
/// The caller moves their own money into the settlement's treasury (design §1.2) through the
/// wallet ledger. A non-positive amount or a charter the caller is not a member of is refused with
/// a reason.
/// </summary>
public sealed class SettlementDepositInputCommand : IOrderedCommand
{
    public int Tick { get; }
    public int PlayerId { get; }
    public int SettlementId { get; }
    /// <summary>
    /// Amount may arrive as zero or negative; the handler refuses it.
    /// </summary>
    public int Amount { get; }
    public int CommandId { get; }

    public int SourceEntityId => PlayerId;

    public SettlementDepositInputCommand(int tick, int playerId, int settlementId, int amount, int commandId = 0)
    {
        Tick = tick;
        PlayerId = playerId;
        SettlementId = settlementId;
        Amount = amount;
        CommandId = commandId;
    }
}

/// <summary>
/// The caller leaves the settlement (design §1.7). The charter drops the caller from its roster.
/// Refused when the caller is not a member; the owner cannot leave (they must disband).
/// </summary>
public sealed class SettlementLeaveInputCommand : IOrderedCommand
{
    public int Tick { get; }
    public int PlayerId { get; }
    public int SettlementId { get; }
    public int CommandId { get; }

    public int SourceEntityId => PlayerId;

    public SettlementLeaveInputCommand(int tick, int playerId, int settlementId, int commandId = 0)
    {
        Tick = tick;
        PlayerId = playerId;
        SettlementId = settlementId;
        CommandId = commandId;
    }
}

/// <summary>
/// The owner disbands the settlement (design §1.11 / §1.7): the treasury is refunded to the owner's
/// wallet as far as it can hold it and the rest forfeited, then the charter is removed and its
/// structures detached. Refused for anyone but the owner, and when the treasury cannot be drained.
/// </summary>
public sealed class SettlementDisbandInputCommand : IOrderedCommand
{
    public int Tick { get; }
    public int PlayerId { get; }
    public int SettlementId { get; }
    public int CommandId { get; }

    public int SourceEntityId => PlayerId;

    public SettlementDisbandInputCommand(int tick, int playerId, int settlementId, int commandId = 0)
    {
        Tick = tick;
        PlayerId = playerId;
        SettlementId = settlementId;
        CommandId = commandId;
    }
}

/// <summary>
/// Mercy / pardon (design §1.8): a charter role granted
/// <see cref="SettlementPermissions.PunishAggressor"/> clears an open wanted incident against the
/// named aggressor.
/// </summary>
public sealed class SettlementPardonInputCommand : IOrderedCommand
{
    public int Tick { get; }
    public int PlayerId { get; }
    public int SettlementId { get; }

    /// <summary>Stable account key of the aggressor being pardoned.</summary>
    public string AggressorKey { get; }
    public int CommandId { get; }

    public int SourceEntityId => PlayerId;

    public SettlementPardonInputCommand(int tick, int playerId, int settlementId, string aggressorKey, int commandId = 0)
    {
        Tick = tick;
        PlayerId = playerId;
        SettlementId = settlementId;
        // A null key becomes empty, and the pardon handler refuses a blank key.
        AggressorKey = aggressorKey ?? string.Empty;
        CommandId = commandId;
    }
}
