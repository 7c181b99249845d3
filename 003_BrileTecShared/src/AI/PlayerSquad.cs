/*
 * Byte-backed enums for player squad control: army strategy, commander activity, the squad actions
 * a player can send, tactical order kinds and their live status, combat roles, and the result of a
 * squad command.
 */
using System.Numerics;

namespace BrileTec.Shared.AI;

public enum ArmyStrategy : byte
{
    Balanced = 0,
    Defensive = 1,
    Aggressive = 2,
}

public enum CommanderActivity : byte
{
    Patrol = 0,
    Defend = 1,
    Regroup = 2,
    Retreat = 3,
}

/// <summary>
/// Each action carries an explicit number, so reordering members does not change their values, but
/// reusing a number would.
/// </summary>
public enum PlayerSquadAction : byte
{
    Register = 0,
    ReleaseGroup = 1,
    Stance = 2,
    Position = 3,
    TemporaryStance = 4,
    Regroup = 5,
    Extend = 6,
    CancelTemporary = 7,
    Tactical = 8,
    AssignCommander = 9,
    RemoveCommander = 10,
    Automatic = 11,
    PauseCommander = 12,
    ResumeCommander = 13,
    CommanderCenter = 14,
}

public enum TacticalOrderKind : byte
{
    Move = 0,
    AttackMove = 1,
    Focus = 2,
    Hold = 3,
    Protect = 4,
    Retreat = 5,
    Stop = 6,
}

public enum TacticalOrderStatus : byte
{
    Moving = 0,
    Holding = 1,
    Protecting = 2,
    Engaging = 3,
    Evading = 4,
    Blocked = 5,
}

public enum SquadCombatRole : byte
{
    Melee = 0,
    Ranged = 1,
    Support = 2,
}

/// <summary>
/// Accepted is 0, and the other values name why a command was not accepted.
/// </summary>
public enum SquadCommandResult : byte
{
    Accepted = 0,
    Unavailable = 1,
    Stale = 2,
    InvalidSelection = 3,
    Ownership = 4,
    Destination = 5,
    Target = 6,
    Possessed = 7,
}
