/*
 * Defines immutable settlement commands. Each carries the tick it applies on, the issuing player
 * id and a command id that defaults to 0, and each reports the issuing player as its source
 * entity. String arguments that arrive as null are stored as empty strings, so handlers can test
 * them with IsNullOrWhiteSpace without a null check. The handlers validate every other field, such
 * as amounts, ids and roles, when the command is applied, so these constructors accept any value.
 */
namespace BrileTec.Simulation.Input;

using BrileTec.Shared.Commands;
using BrileTec.Shared.Settlement;

/// <summary>Found a settlement with the given name.</summary>
public sealed class SettlementFoundInputCommand : IOrderedCommand, ICommand
{
    public SettlementFoundInputCommand(int tick, int playerId, string name, int commandId = 0)
    {
        Tick = tick;
        PlayerId = playerId;
        // A null name becomes empty, so it is never null.
        Name = name ?? string.Empty;
        CommandId = commandId;
    }

    public int Tick { get; }
    public int PlayerId { get; }
    public string Name { get; }
    public int CommandId { get; }
    /// <summary>
    /// The source entity is the issuing player, as in every command here.
    /// </summary>
    public int SourceEntityId => PlayerId;
}

/// <summary>Set a member's charter role.</summary>
public sealed class SettlementSetRoleInputCommand : IOrderedCommand, ICommand
{
    public SettlementSetRoleInputCommand(
        int tick,
        int playerId,
        int settlementId,
        string targetSettlerKey,
        byte role,
        int commandId = 0)
    {
        Tick = tick;
        PlayerId = playerId;
        SettlementId = settlementId;
        // A null target key becomes empty. Settlement roles are looked up by settler key, not by
        // player id.
        TargetSettlerKey = targetSettlerKey ?? string.Empty;
        // The role travels as a raw byte and is not range-checked here.
        Role = role;
        CommandId = commandId;
    }

    public int Tick { get; }
    public int PlayerId { get; }
    public int SettlementId { get; }
    public string TargetSettlerKey { get; }
    public byte Role { get; }
    public int CommandId { get; }
    public int SourceEntityId => PlayerId;
}

/// <summary>A membership action on a settlement, aimed at a target player.</summary>
public sealed class SettlementMembershipInputCommand : IOrderedCommand, ICommand
{
    /// <summary>
    /// Unlike the role command, this targets a live player id and carries a typed entry role.
    /// </summary>
    public SettlementMembershipInputCommand(
        int tick,
        int playerId,
        SettlementMembershipAction action,
        int settlementId,
        int targetPlayerId,
        SettlementRole entryRole,
        int commandId = 0)
    {
        Tick = tick;
        PlayerId = playerId;
        Action = action;
        SettlementId = settlementId;
        TargetPlayerId = targetPlayerId;
        EntryRole = entryRole;
        CommandId = commandId;
    }

    public int Tick { get; }
    public int PlayerId { get; }
    public SettlementMembershipAction Action { get; }
    public int SettlementId { get; }
    public int TargetPlayerId { get; }
    public SettlementRole EntryRole { get; }
    public int CommandId { get; }
    public int SourceEntityId => PlayerId;
}

/// <summary>Open or close a settlement gate.</summary>
public sealed class SettlementGateSetOpenInputCommand : IOrderedCommand, ICommand
{
    public SettlementGateSetOpenInputCommand(
        int tick,
        int playerId,
        long structureId,
        bool open,
        int commandId = 0)
    {
        Tick = tick;
        PlayerId = playerId;
        // Structures are named here by a long structure id, not by a tower id.
        StructureId = structureId;
        Open = open;
        CommandId = commandId;
    }

    public int Tick { get; }
    public int PlayerId { get; }
    public long StructureId { get; }
    public bool Open { get; }
    public int CommandId { get; }
    public int SourceEntityId => PlayerId;
}

/// <summary>
/// Repair of a structure the caller's settlement owns (or a lone structure the
/// caller owns), paid for in materials scaled to the missing fraction.
/// </summary>
public sealed class SettlementRepairInputCommand : IOrderedCommand, ICommand
{
    /// <summary>
    /// The repair handler looks up the target by TowerId, and its authority depends on whether that
    /// tower carries a settlement stamp.
    /// </summary>
    public SettlementRepairInputCommand(int tick, int playerId, int towerId, int commandId = 0)
    {
        Tick = tick;
        PlayerId = playerId;
        TowerId = towerId;
        CommandId = commandId;
    }

    public int Tick { get; }
    public int PlayerId { get; }
    public int TowerId { get; }
    public int CommandId { get; }
    public int SourceEntityId => PlayerId;
}

/// <summary>Deposit the caller's money into the settlement treasury.</summary>
public sealed class SettlementDepositInputCommand : IOrderedCommand, ICommand
{
    public SettlementDepositInputCommand(
        int tick,
        int playerId,
        int settlementId,
        int amount,
        int commandId = 0)
    {
        Tick = tick;
        PlayerId = playerId;
        SettlementId = settlementId;
        // Any int is accepted here. The deposit handler rejects zero or negative amounts.
        Amount = amount;
        CommandId = commandId;
    }

    public int Tick { get; }
    public int PlayerId { get; }
    public int SettlementId { get; }
    public int Amount { get; }
    public int CommandId { get; }
    public int SourceEntityId => PlayerId;
}

/// <summary>Leave the settlement (a member; the founder uses disband).</summary>
public sealed class SettlementLeaveInputCommand : IOrderedCommand, ICommand
{
    public SettlementLeaveInputCommand(int tick, int playerId, int settlementId, int commandId = 0)
    {
        Tick = tick;
        PlayerId = playerId;
        SettlementId = settlementId;
        CommandId = commandId;
    }

    public int Tick { get; }
    public int PlayerId { get; }
    public int SettlementId { get; }
    public int CommandId { get; }
    public int SourceEntityId => PlayerId;
}

/// <summary>Disband (owner only): the treasury refunds to the owner and the settlement's towers are released.</summary>
public sealed class SettlementDisbandInputCommand : IOrderedCommand, ICommand
{
    /// <summary>
    /// Disband also forfeits any treasury gold the founder's purse cannot hold.
    /// </summary>
    public SettlementDisbandInputCommand(int tick, int playerId, int settlementId, int commandId = 0)
    {
        Tick = tick;
        PlayerId = playerId;
        SettlementId = settlementId;
        CommandId = commandId;
    }

    public int Tick { get; }
    public int PlayerId { get; }
    public int SettlementId { get; }
    public int CommandId { get; }
    public int SourceEntityId => PlayerId;
}

/// <summary>
/// Dismiss an aggressor's active incident inside a settlement (requires the
/// pardon grant).
/// </summary>
public sealed class SettlementPardonInputCommand : IOrderedCommand, ICommand
{
    public SettlementPardonInputCommand(
        int tick, int playerId, int settlementId, string aggressorKey, int commandId = 0)
    {
        Tick = tick;
        PlayerId = playerId;
        SettlementId = settlementId;
        // A null key becomes empty, which the pardon handler rejects before looking up the
        // incident.
        AggressorKey = aggressorKey ?? string.Empty;
        CommandId = commandId;
    }

    public int Tick { get; }
    public int PlayerId { get; }
    public int SettlementId { get; }
    public string AggressorKey { get; }
    public int CommandId { get; }
    public int SourceEntityId => PlayerId;
}
