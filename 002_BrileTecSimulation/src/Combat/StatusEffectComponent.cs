using System.Runtime.CompilerServices;
using BrileTec.Shared.Combat;
using CombatCore.Damage;
using CombatCore.Determinism;
using CombatCore.Status;

namespace BrileTec.Simulation.Combat;

/// <summary>
/// Individual status effect instance.
/// </summary>
public struct StatusEffectInstance
{
    /// <summary>
    /// Type of status effect.
    /// </summary>
    public StatusEffectType Type;

    /// <summary>
    /// Entity ID that applied this effect.
    /// </summary>
    public int SourceEntityId;

    /// <summary>
    /// Remaining duration in ticks.
    /// </summary>
    public int RemainingTicks;

    /// <summary>
    /// Magnitude/strength of the effect (type-specific).
    /// </summary>
    public float Magnitude;

    /// <summary>
    /// Skill that applied the effect (0 for none), and how its periodic damage scales.
    /// </summary>
    public int SourceSkillId;
    public DamageScalingMode ScalingMode;

    /// <summary>
    /// The applier's output multiplier at application, carried into every pulse.
    /// </summary>
    public float SourceOutputMultiplier;

    /// <summary>
    /// Pulses still to come on the effect's own countdown; negative means it pulses on the shared
    /// damage-over-time cadence for as long as it lasts.
    /// </summary>
    public int PeriodicPulsesRemaining;
    public int PeriodicPulseCountdownTicks;

    /// <summary>
    /// Applications stacked into this instance (Stackable mode); periodic output scales with it.
    /// </summary>
    public int StackCount;

    /// <summary>
    /// Check if this effect is active.
    /// </summary>
    public bool IsActive => Type != StatusEffectType.None && RemainingTicks > 0;

    /// <summary>
    /// Create a new status effect instance.
    /// </summary>
    public static StatusEffectInstance Create(StatusEffectType type, int sourceId, int durationTicks, float magnitude)
    {
        return new StatusEffectInstance
        {
            Type = type,
            SourceEntityId = sourceId,
            RemainingTicks = durationTicks,
            Magnitude = magnitude,
            SourceOutputMultiplier = 1f,
            PeriodicPulsesRemaining = -1,
            StackCount = 1
        };
    }

    /// <summary>
    /// Create an effect that remembers its source skill and output, with its own pulse schedule.
    /// </summary>
    public static StatusEffectInstance Create(StatusEffectType type, int sourceId, int durationTicks, float magnitude,
        int sourceSkillId, DamageScalingMode scalingMode, float sourceOutputMultiplier,
        int periodicPulseCount, int periodicPulseCountdownTicks)
    {
        var effect = Create(type, sourceId, durationTicks, magnitude);
        effect.SourceSkillId = sourceSkillId;
        effect.ScalingMode = scalingMode;
        effect.SourceOutputMultiplier = sourceOutputMultiplier;
        effect.PeriodicPulsesRemaining = periodicPulseCount;
        effect.PeriodicPulseCountdownTicks = periodicPulseCountdownTicks;
        return effect;
    }

    /// <summary>
    /// Create an empty/invalid status effect.
    /// </summary>
    public static StatusEffectInstance Empty => new()
    {
        Type = StatusEffectType.None,
        SourceEntityId = 0,
        RemainingTicks = 0,
        Magnitude = 0
    };
}

/// <summary>
/// Component containing up to 8 active status effects on an entity.
/// Stride unmanaged rules forbid arrays/refs, so max slots are inlined.
/// </summary>
public struct StatusEffectComponent : IDeterministicSerializable
{
    public const int MaxEffects = 8;

    public StatusEffectInstance Effect0;
    public StatusEffectInstance Effect1;
    public StatusEffectInstance Effect2;
    public StatusEffectInstance Effect3;
    public StatusEffectInstance Effect4;
    public StatusEffectInstance Effect5;
    public StatusEffectInstance Effect6;
    public StatusEffectInstance Effect7;

    /// <summary>
    /// Number of currently active effects.
    /// </summary>
    public int ActiveCount;

    /// <summary>
    /// Tick when last mutation was performed (for change detection).
    /// </summary>
    public int LastMutatedTick;

    /// <summary>
    /// Returns every slot explicitly set to Empty, with both counters zero, so that each slot reads
    /// as inactive.
    /// </summary>
    public static StatusEffectComponent Create()
    {
        return new StatusEffectComponent
        {
            Effect0 = StatusEffectInstance.Empty,
            Effect1 = StatusEffectInstance.Empty,
            Effect2 = StatusEffectInstance.Empty,
            Effect3 = StatusEffectInstance.Empty,
            Effect4 = StatusEffectInstance.Empty,
            Effect5 = StatusEffectInstance.Empty,
            Effect6 = StatusEffectInstance.Empty,
            Effect7 = StatusEffectInstance.Empty,
            ActiveCount = 0,
            LastMutatedTick = 0
        };
    }

    /// <summary>
    /// Maps an index to one of the inlined fields, since the struct cannot hold an array. The value
    /// is returned as a copy, so changing it has no effect until SetEffect writes it back.
    /// </summary>
    public StatusEffectInstance GetEffect(int index)
    {
        return index switch
        {
            0 => Effect0,
            1 => Effect1,
            2 => Effect2,
            3 => Effect3,
            4 => Effect4,
            5 => Effect5,
            6 => Effect6,
            7 => Effect7,
            _ => throw new IndexOutOfRangeException($"Effect index {index} out of range [0-7]")
        };
    }

    /// <summary>
    /// Only indices 0 to 7 are valid; any other index throws instead of being ignored. ActiveCount
    /// and LastMutatedTick are not updated here.
    /// </summary>
    public void SetEffect(int index, StatusEffectInstance effect)
    {
        switch (index)
        {
            case 0: Effect0 = effect; break;
            case 1: Effect1 = effect; break;
            case 2: Effect2 = effect; break;
            case 3: Effect3 = effect; break;
            case 4: Effect4 = effect; break;
            case 5: Effect5 = effect; break;
            case 6: Effect6 = effect; break;
            case 7: Effect7 = effect; break;
            default: throw new IndexOutOfRangeException($"Effect index {index} out of range [0-7]");
        }
    }

    /// <summary>
    /// Check if any slot holds an active effect of the requested type.
    /// </summary>
    public bool HasEffect(StatusEffectType type)
    {
        // Scans all slots rather than the first ActiveCount, because active effects can sit in any
        // slot. Expired entries, meaning None or zero ticks, never match.
        for (int i = 0; i < MaxEffects; i++)
        {
            var effect = GetEffect(i);
            if (effect.IsActive && effect.Type == type)
                return true;
        }
        return false;
    }

    /// <summary>
    /// If several active slots hold the same type, the lowest index wins. Returns null when none is
    /// active.
    /// </summary>
    public StatusEffectInstance? GetEffectOfType(StatusEffectType type)
    {
        for (int i = 0; i < MaxEffects; i++)
        {
            var effect = GetEffect(i);
            if (effect.IsActive && effect.Type == type)
                return effect;
        }
        return null;
    }

    /// <summary>
    /// Check if any active effect prevents movement.
    /// </summary>
    public bool IsMovementBlocked()
    {
        for (int i = 0; i < MaxEffects; i++)
        {
            var effect = GetEffect(i);
            if (effect.IsActive && effect.Type.PreventsMovement())
                return true;
        }
        return false;
    }

    /// <summary>
    /// Check if any active effect prevents attacking.
    /// </summary>
    public bool IsAttackBlocked()
    {
        for (int i = 0; i < MaxEffects; i++)
        {
            var effect = GetEffect(i);
            if (effect.IsActive && effect.Type.PreventsAttacking())
                return true;
        }
        return false;
    }

    /// <summary>
    /// Gets the computed speed multiplier from Slow and attack speed buff effects.
    /// </summary>
    public float GetSpeedMultiplier()
    {
        // Multipliers stack multiplicatively. For example, Slow 0.5 with AttackSpeedBuff 0.2 gives
        // 0.5 * 1.2 = 0.6.
        float multiplier = 1.0f;

        for (int i = 0; i < MaxEffects; i++)
        {
            var effect = GetEffect(i);
            if (!effect.IsActive)
                continue;

            switch (effect.Type)
            {
                case StatusEffectType.Slow:
                    // Slow magnitude is taken as a direct factor, so 0.7 means 70% speed, while a
                    // buff's magnitude is added to 1.
                    multiplier *= effect.Magnitude;
                    break;
                case StatusEffectType.AttackSpeedBuff:
                    multiplier *= 1.0f + effect.Magnitude;
                    break;
            }
        }

        // The floor of 0.1 keeps stacked or zero-magnitude slows from freezing the entity
        // completely. For example, two 0.25 slows give 0.0625, which is raised to 0.1.
        return Math.Max(0.1f, multiplier);
    }

    /// <summary>
    /// Factor on damage dealt: a damage boost adds its magnitude, an attack-down effect takes its
    /// magnitude away. Factors multiply and never fall below 0.
    /// </summary>
    public float GetDamageDealtMultiplier()
    {
        float multiplier = 1.0f;
        for (int i = 0; i < MaxEffects; i++)
        {
            var effect = GetEffect(i);
            if (!effect.IsActive)
                continue;
            switch (effect.Type)
            {
                case StatusEffectType.DamageBoost:
                    multiplier *= 1.0f + effect.Magnitude;
                    break;
                case StatusEffectType.EnemyAttackDown:
                    multiplier *= 1.0f - effect.Magnitude;
                    break;
            }
        }
        return Math.Max(0f, multiplier);
    }

    /// <summary>
    /// Factor on damage taken: vulnerability and defense-down add their magnitude, damage
    /// reduction takes its magnitude away. Factors multiply and never fall below 0.
    /// </summary>
    public float GetDamageTakenMultiplier()
    {
        float multiplier = 1.0f;
        for (int i = 0; i < MaxEffects; i++)
        {
            var effect = GetEffect(i);
            if (!effect.IsActive)
                continue;
            switch (effect.Type)
            {
                case StatusEffectType.Vulnerable:
                case StatusEffectType.EnemyDefenseDown:
                    multiplier *= 1.0f + effect.Magnitude;
                    break;
                case StatusEffectType.DamageReduction:
                    multiplier *= 1.0f - effect.Magnitude;
                    break;
            }
        }
        return Math.Max(0f, multiplier);
    }

    /// <summary>
    /// Writes each slot in index order, including empty slots, so the size is always 112 bytes
    /// whatever ActiveCount holds.
    /// </summary>
    public void Serialize(Span<byte> buffer, ref int offset)
    {
        for (int i = 0; i < MaxEffects; i++)
        {
            var effect = GetEffect(i);
            // Type is truncated to a single byte, so enum values above 255 would not survive the
            // round trip.
            DeterministicSerializer.WriteByte(buffer, ref offset, (byte)effect.Type);
            DeterministicSerializer.WriteInt32(buffer, ref offset, effect.SourceEntityId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, effect.RemainingTicks);
            DeterministicSerializer.WriteSingle(buffer, ref offset, effect.Magnitude);
        }

        DeterministicSerializer.WriteInt32(buffer, ref offset, ActiveCount);
        DeterministicSerializer.WriteInt32(buffer, ref offset, LastMutatedTick);
    }

    /// <summary>
    /// Field order must mirror Serialize: type byte, source, ticks, magnitude, then the two
    /// counters.
    /// </summary>
    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        for (int i = 0; i < MaxEffects; i++)
        {
            var effect = new StatusEffectInstance
            {
                Type = (StatusEffectType)DeterministicSerializer.ReadByte(buffer, ref offset),
                SourceEntityId = DeterministicSerializer.ReadInt32(buffer, ref offset),
                RemainingTicks = DeterministicSerializer.ReadInt32(buffer, ref offset),
                Magnitude = DeterministicSerializer.ReadSingle(buffer, ref offset)
            };
            SetEffect(i, effect);
        }

        ActiveCount = DeterministicSerializer.ReadInt32(buffer, ref offset);
        LastMutatedTick = DeterministicSerializer.ReadInt32(buffer, ref offset);
    }

    /// <summary>
    /// Must stay in step with Serialize, because the 13 bytes per slot are packed with no padding.
    /// </summary>
    public int GetSerializedSize()
    {
        // Each instance: 1 (type) + 4 (entityId) + 4 (ticks) + 4 (magnitude) = 13 bytes.
        // Total: 8 * 13 + 2 * 4 (counters) = 112 bytes.
        return MaxEffects * 13 + 4 + 4;
    }
}
