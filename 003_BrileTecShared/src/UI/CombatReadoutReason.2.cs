/*
 * Reasons a combat readout can report, as bytes numbered implicitly from Unavailable = 0 to
 * ObserveOnly = 20. Inserting a member mid-list renumbers every later one.
 */
namespace BrileTec.Shared.UI;

public enum CombatReadoutReason : byte
{
    Unavailable,
    NotReady,
    Stunned,
    Channeling,
    WeaponSwap,
    SlowToWalk,
    Attacking,
    Airborne,
    TargetRequired,
    NoSkill,
    PassiveSkill,
    Casting,
    Rooted,
    AlreadyArmed,
    NotLearned,
    Cooldown,
    BowRequired,
    MeleeRequired,
    ResourceLocked,
    InsufficientResource,
    ObserveOnly
}
