/*
 * Bundles four read-only multipliers for enemy health, speed and damage and for tower range into
 * one immutable value.
 */
namespace BrileTec.Simulation.World;

public readonly struct ArenaModifiers
{
    public float EnemyHealthMultiplier { get; }
    public float EnemySpeedMultiplier { get; }
    public float TowerRangeMultiplier { get; }
    public float EnemyDamageMultiplier { get; }

    /// <summary>
    /// Stores each argument unchanged; zero or negative values are not rejected.
    /// </summary>
    public ArenaModifiers(float health, float speed, float towerRange, float damage)
    {
        EnemyHealthMultiplier = health;
        EnemySpeedMultiplier = speed;
        TowerRangeMultiplier = towerRange;
        EnemyDamageMultiplier = damage;
    }
}
