/*
 * Defines the byte-sized vocabulary for squad control: stances, non-combat anchor modes, order
 * kinds, command outcomes, reported activity and formation, commander activity, and player squad
 * actions. Every member has an explicit value, so the numbers stay fixed when members are
 * reordered or inserted. Each enum has a member numbered 0, which is what a zero-initialized field
 * reads as.
 */
using System;

namespace BrileTec.Shared.AI;

/// <summary>How a squad should treat proximate enemies during normal positioning.</summary>
public enum SquadStance : byte
{
    Aggressive = 0,
    Defensive = 1,
    Balanced = 2
}

/// <summary>The anchor the squad uses while it is not fighting.</summary>
public enum SquadPositionMode : byte
{
    Free = 0,
    FollowOwner = 1,
    Hold = 2,
    GuardHome = 3,
    ProtectAlly = 4
}

/// <summary>An authority-applied high-level squad intent.</summary>
public enum SquadOrderKind : byte
{
    SetStance = 0,
    SetPosition = 1,
    ComeHere = 2,
    TempStance = 3,
    FreeMode = 4,
    ClearTemporary = 5
}

public enum SquadCommandResult : byte
{
    /// <summary>
    /// Accepted is 0, so a default result reads as success and every failure is nonzero.
    /// </summary>
    Accepted = 0,
    Unavailable = 1,
    Stale = 2,
    InvalidSelection = 3,
    Ownership = 4,
    Destination = 5,
    Target = 6,
    Possessed = 7
}

public enum SquadActivity : byte
{
    Unknown = 0,
    Waiting = 1,
    Moving = 2,
    Forming = 3,
    Surrounding = 4,
    Attacking = 5,
    Defending = 6,
    Regrouping = 7,
    Retreating = 8,
    Yielding = 9,
    Blocked = 10
}

public enum SquadFormation : byte
{
    None = 0,
    Open = 1,
    March = 2,
    Column = 3,
    Surround = 4
}

public enum CommanderActivity : byte
{
    Patrol = 0,
    Defend = 1,
    Regroup = 2,
    Retreat = 3
}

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
    AssignDeputy = 15,
    Permanent = 16,
    EmpowerCommander = 17,
    AssignArmyCommander = 18,
    AttachToArmy = 19,
    EmpowerArmy = 20,
    Memory = 21,
    MemoryPage = 22,
    /// <summary>
    /// AssignArmyDeputy is 23 and comes after MemoryPage at 22, so a new action needs the next
    /// unused number, which is 24.
    /// </summary>
    AssignArmyDeputy = 23
}
