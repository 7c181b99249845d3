using BrileTec.Simulation.Combat;

namespace BrileTec.Simulation.AI.Behaviors;

/// <summary>
/// Per-style scaling that an AI bowman applies to the range, speed, lifetime, damage and cooldown
/// of its shots.
/// </summary>
internal readonly record struct AiBowMode(
    AttackStyleId Style,
    float RangeScale,
    float SpeedScale,
    float LifetimeScale,
    float DamageScale,
    float CooldownScale);
