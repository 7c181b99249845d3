/*
 * Result of one damage evaluation: damage before and after protection, the optional reflected base
 * damage, and the crit flag.
 */
namespace BrileTec.Simulation.Combat;

public readonly record struct DamageResolution(
    float DamageBeforeProtection,
    float Damage,
    float? ReflectedBaseDamage,
    bool WasCritical);
