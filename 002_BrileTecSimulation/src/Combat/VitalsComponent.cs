using Stride.Core;
using System.Runtime.CompilerServices;
using CombatCore.Determinism;
using Stride.Engine;

namespace BrileTec.Simulation.Combat;

/// <summary>
/// Vitals component for tracking entity health.
/// Core combat component that determines if an entity is alive or dead.
/// </summary>
public struct VitalsComponent : IDeterministicSerializable
{
    /// <summary>
    /// Maximum health points. Determines total health capacity.
    /// </summary>
    public float MaxHealth;

    /// <summary>
    /// Current health points. Clamped to [0, MaxHealth].
    /// When Health reaches 0, the entity is considered dead.
    /// </summary>
    public float Health;

    /// <summary>
    /// Create a new VitalsComponent with specified values.
    /// </summary>
    public VitalsComponent(float maxHealth, float health)
    {
        MaxHealth = maxHealth;
        Health = health;
    }

    /// <summary>
    /// Get health percentage (0.0 - 1.0).
    /// </summary>
    public readonly float HealthPercent => MaxHealth <= 0 ? 0 : Health / MaxHealth;

    /// <summary>
    /// Check if entity is dead (Health <= 0).
    /// </summary>
    public readonly bool IsDead => Health <= 0;

    /// <summary>
    /// Apply damage to the entity. Returns new VitalsComponent with reduced health.
    /// Health is clamped to [0, MaxHealth].
    /// </summary>
    public VitalsComponent ApplyDamage(float amount)
    {
        // Negative damage counts as zero, so it cannot heal. For example, 30 health hit for 50
        // gives 0.
        float newHealth = MathF.Max(0, Health - MathF.Max(0, amount));
        return new VitalsComponent(MaxHealth, newHealth);
    }

    /// <summary>
    /// Heal the entity. Returns new VitalsComponent with increased health.
    /// Health is clamped to [0, MaxHealth].
    /// </summary>
    public VitalsComponent Heal(float amount)
    {
        // Negative healing counts as zero. For example, 90 of 100 healed by 25 gives 100.
        float newHealth = MathF.Min(MaxHealth, Health + MathF.Max(0, amount));
        return new VitalsComponent(MaxHealth, newHealth);
    }

    /// <summary>
    /// Create a new VitalsComponent with default health (alive, full health).
    /// </summary>
    public static VitalsComponent Create(float maxHealth)
    {
        // A negative maxHealth leaves MaxHealth negative but starts Health at 0, so the entity is
        // dead on creation.
        return new VitalsComponent(maxHealth, MathF.Max(0, maxHealth));
    }

    /// <summary>
    /// Written as MaxHealth then Health, 8 bytes in total, and must match Deserialize.
    /// </summary>
    public void Serialize(Span<byte> buffer, ref int offset)
    {
        DeterministicSerializer.WriteSingle(buffer, ref offset, MaxHealth);
        DeterministicSerializer.WriteSingle(buffer, ref offset, Health);
    }

    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        MaxHealth = DeterministicSerializer.ReadSingle(buffer, ref offset);
        Health = DeterministicSerializer.ReadSingle(buffer, ref offset);
    }

    public readonly int GetSerializedSize() => 8; // 2 floats = 8 bytes
}
