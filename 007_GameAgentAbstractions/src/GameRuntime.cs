/*
 * Declares action preconditions as bit flags and an enum of skill purposes.
 */
using System.Linq.Expressions;
using System.Text.Json.Serialization;

namespace GameAgent.Abstractions;

/// <summary>
/// Each precondition has its own bit, so several can be combined with bitwise OR. None is zero and
/// means no requirement.
/// </summary>
[Flags]
public enum ActionPrecondition
{
    None = 0,
    EnemyInRange = 1 << 0,
    AttackableStructure = 1 << 1,
    SkillReady = 1 << 2,
    NearbyNpc = 1 << 3,
    NearbyPickup = 1 << 4,
    InventoryItem = 1 << 5,
    InParty = 1 << 6,
    PartyInvitePending = 1 << 7,
    OpenDialog = 1 << 8,
    ClassSelectionPending = 1 << 9,
    Dead = 1 << 10,
    SkillPointAvailable = 1 << 11
}

public enum SkillPurpose
{
    Unknown,
    Damage,
    Heal,
    Evade,
    Control,
    Buff,
    WeaponSwap
}
