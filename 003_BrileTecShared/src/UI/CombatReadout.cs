/*
 * Declares byte-backed enums for a held skill's input source, targeting shape, phase, confirmation
 * result and end reason, plus an action's readiness and the reason given for a combat readout.
 */
namespace BrileTec.Shared.UI;

public enum HeldSkillSource : byte { Key = 0, Wheel = 1 }

public enum HeldSkillShape : byte { Self = 0, Direction = 1, Area = 2, Channel = 3 }

public enum HeldSkillPhase : byte { None = 0, Selecting = 1, Committed = 2, Casting = 3, Ending = 4 }

public enum HeldSkillConfirm : byte { None = 0, Fire = 1, Wait = 2, Expired = 3 }

public enum HeldSkillEndReason : byte
{
    None = 0,
    Completed = 1,
    Discarded = 2,
    Rejected = 3,
    TimedOut = 4,
    Superseded = 5,
    Reset = 6
}

public enum ActionReadiness : byte
{
    Unknown = 0,
    Ready = 1,
    Blocked = 2,
    TargetRequired = 3
}

public enum CombatReadoutReason : byte
{
    /// <summary>
    /// Zero is Unavailable, so a default or never-set reason reads as Unavailable rather than as a
    /// specific cause.
    /// </summary>
    Unavailable = 0,
    NotReady = 1,
    Stunned = 2,
    Channeling = 3,
    WeaponSwap = 4,
    SlowToWalk = 5,
    Attacking = 6,
    Airborne = 7,
    TargetRequired = 8,
    NoSkill = 9,
    PassiveSkill = 10,
    Casting = 11,
    Rooted = 12,
    AlreadyArmed = 13,
    NotLearned = 14,
    Cooldown = 15,
    BowRequired = 16,
    MeleeRequired = 17,
    ResourceLocked = 18,
    InsufficientResource = 19,
    ObserveOnly = 20,
    NeedsLoom = 21,
    NeedsThread = 22
}
