namespace BrileTec.Simulation.AI;

/// <summary>
/// None is 0, the value of an unset field; members are numbered by position, so reordering shifts
/// the others.
/// </summary>
public enum SpecialAbilityId
{
    None,
    GroundSlam,
    Dash,
    Charge,
    CastGuarded,
    PokeCast,
    SpawnThenMove
}

/// <summary>
/// Mobile-creature personality vector, derived per agent at battle build.
/// The creature engagement stance reads courage and pack loyalty; the
/// abilities read the flags.
/// </summary>
public readonly record struct CreaturePersonality(
    float Courage,
    float PackLoyalty,
    bool MoveWhileAttacking,
    bool NeverFlee,
    SpecialAbilityId Ability);
