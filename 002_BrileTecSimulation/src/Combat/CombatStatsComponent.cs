using System.Runtime.CompilerServices;
using BrileTec.Shared.Combat;
using CombatCore.Determinism;
using CombatCore.Damage;

namespace BrileTec.Simulation.Combat;

/// <summary>
/// Combat statistics component for RPG combat system.
/// Contains all combat-related stats that can be modified by equipment, skills, and status effects.
/// </summary>
public struct CombatStatsComponent : IDeterministicSerializable
{
    /// <summary>
    /// Base physical attack power.
    /// </summary>
    public float Attack;

    /// <summary>
    /// Base physical defense (mitigates Physical damage).
    /// </summary>
    public float Defense;

    /// <summary>
    /// Magical attack power (scales with Magic damage calculations).
    /// </summary>
    public float MagicPower;

    /// <summary>
    /// Magic resistance (mitigates Magic damage).
    /// </summary>
    public float MagicResistance;

    /// <summary>
    /// Fire damage resistance.
    /// </summary>
    public float FireResistance;

    /// <summary>
    /// Ice damage resistance.
    /// </summary>
    public float IceResistance;

    /// <summary>
    /// Lightning damage resistance.
    /// </summary>
    public float LightningResistance;

    /// <summary>
    /// Poison damage resistance.
    /// </summary>
    public float PoisonResistance;

    /// <summary>
    /// Holy damage resistance.
    /// </summary>
    public float HolyResistance;

    /// <summary>
    /// Shadow damage resistance.
    /// </summary>
    public float ShadowResistance;

    /// <summary>
    /// Critical hit chance (0-1, e.g., 0.05 = 5% chance).
    /// </summary>
    public float CriticalChance;

    /// <summary>
    /// Critical hit damage multiplier (e.g., 1.5 = 150% damage on crit).
    /// </summary>
    public float CriticalMultiplier;

    /// <summary>
    /// Attack speed multiplier (1.0 = normal, 1.5 = 50% faster attacks).
    /// </summary>
    public float AttackSpeed;

    /// <summary>
    /// Percentage of damage dealt converted to healing (0-1).
    /// </summary>
    public float LifeStealPercent;

    /// <summary>
    /// Flat armor penetration (ignores portion of enemy defense).
    /// </summary>
    public float ArmorPenetration;

    /// <summary>
    /// Flat spell penetration (ignores portion of enemy magic resistance).
    /// </summary>
    public float SpellPenetration;

    /// <summary>
    /// Multiplicative damage amplification (e.g., 0.25 = 25% more damage).
    /// </summary>
    public float DamageAmplification;

    /// <summary>
    /// Damage reduction percentage (e.g., 0.15 = 15% less damage taken).
    /// </summary>
    public float DamageReduction;

    /// <summary>
    /// Flat damage reflected back to attackers.
    /// </summary>
    public float Thorns;

    /// <summary>
    /// Create default combat stats.
    /// </summary>
    public static CombatStatsComponent Default => new()
    {
        Attack = 10.0f,
        Defense = 5.0f,
        MagicPower = 0.0f,
        MagicResistance = 0.0f,
        FireResistance = 0.0f,
        IceResistance = 0.0f,
        LightningResistance = 0.0f,
        PoisonResistance = 0.0f,
        HolyResistance = 0.0f,
        ShadowResistance = 0.0f,
        CriticalChance = 0.05f,
        CriticalMultiplier = 1.5f,
        AttackSpeed = 1.0f,
        LifeStealPercent = 0.0f,
        ArmorPenetration = 0.0f,
        SpellPenetration = 0.0f,
        DamageAmplification = 0.0f,
        DamageReduction = 0.0f,
        Thorns = 0.0f
    };

    /// <summary>
    /// Create neutral stats (all bonuses zero, no penalties).
    /// </summary>
    public static CombatStatsComponent Neutral => new()
    {
        Attack = 0.0f,
        Defense = 0.0f,
        MagicPower = 0.0f,
        MagicResistance = 0.0f,
        FireResistance = 0.0f,
        IceResistance = 0.0f,
        LightningResistance = 0.0f,
        PoisonResistance = 0.0f,
        HolyResistance = 0.0f,
        ShadowResistance = 0.0f,
        CriticalChance = 0.0f,
        CriticalMultiplier = 1.0f,
        AttackSpeed = 1.0f,
        LifeStealPercent = 0.0f,
        ArmorPenetration = 0.0f,
        SpellPenetration = 0.0f,
        DamageAmplification = 0.0f,
        DamageReduction = 0.0f,
        Thorns = 0.0f
    };

    /// <summary>
    /// Writes the nineteen stats as consecutive floats in declaration order, advancing offset by 76
    /// bytes in total. The byte layout is this write order, so any new, removed or reordered field
    /// must change Serialize, Deserialize and GetSerializedSize together, or every later value on
    /// the reading side shifts.
    /// </summary>
    public void Serialize(Span<byte> buffer, ref int offset)
    {
        // Attack is always the first float; a reader that starts at the same offset sees it at
        // bytes 0 to 3 of this block.
        DeterministicSerializer.WriteSingle(buffer, ref offset, Attack);
        DeterministicSerializer.WriteSingle(buffer, ref offset, Defense);
        DeterministicSerializer.WriteSingle(buffer, ref offset, MagicPower);
        DeterministicSerializer.WriteSingle(buffer, ref offset, MagicResistance);
        DeterministicSerializer.WriteSingle(buffer, ref offset, FireResistance);
        DeterministicSerializer.WriteSingle(buffer, ref offset, IceResistance);
        DeterministicSerializer.WriteSingle(buffer, ref offset, LightningResistance);
        DeterministicSerializer.WriteSingle(buffer, ref offset, PoisonResistance);
        DeterministicSerializer.WriteSingle(buffer, ref offset, HolyResistance);
        DeterministicSerializer.WriteSingle(buffer, ref offset, ShadowResistance);
        DeterministicSerializer.WriteSingle(buffer, ref offset, CriticalChance);
        DeterministicSerializer.WriteSingle(buffer, ref offset, CriticalMultiplier);
        DeterministicSerializer.WriteSingle(buffer, ref offset, AttackSpeed);
        DeterministicSerializer.WriteSingle(buffer, ref offset, LifeStealPercent);
        DeterministicSerializer.WriteSingle(buffer, ref offset, ArmorPenetration);
        DeterministicSerializer.WriteSingle(buffer, ref offset, SpellPenetration);
        DeterministicSerializer.WriteSingle(buffer, ref offset, DamageAmplification);
        DeterministicSerializer.WriteSingle(buffer, ref offset, DamageReduction);
        DeterministicSerializer.WriteSingle(buffer, ref offset, Thorns);
    }

    /// <summary>
    /// Reads fields back in exactly the order Serialize wrote them. Every field is overwritten, so
    /// prior contents of the struct do not survive a read.
    /// </summary>
    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        Attack = DeterministicSerializer.ReadSingle(buffer, ref offset);
        Defense = DeterministicSerializer.ReadSingle(buffer, ref offset);
        MagicPower = DeterministicSerializer.ReadSingle(buffer, ref offset);
        MagicResistance = DeterministicSerializer.ReadSingle(buffer, ref offset);
        FireResistance = DeterministicSerializer.ReadSingle(buffer, ref offset);
        IceResistance = DeterministicSerializer.ReadSingle(buffer, ref offset);
        LightningResistance = DeterministicSerializer.ReadSingle(buffer, ref offset);
        PoisonResistance = DeterministicSerializer.ReadSingle(buffer, ref offset);
        HolyResistance = DeterministicSerializer.ReadSingle(buffer, ref offset);
        ShadowResistance = DeterministicSerializer.ReadSingle(buffer, ref offset);
        CriticalChance = DeterministicSerializer.ReadSingle(buffer, ref offset);
        CriticalMultiplier = DeterministicSerializer.ReadSingle(buffer, ref offset);
        AttackSpeed = DeterministicSerializer.ReadSingle(buffer, ref offset);
        LifeStealPercent = DeterministicSerializer.ReadSingle(buffer, ref offset);
        ArmorPenetration = DeterministicSerializer.ReadSingle(buffer, ref offset);
        SpellPenetration = DeterministicSerializer.ReadSingle(buffer, ref offset);
        DamageAmplification = DeterministicSerializer.ReadSingle(buffer, ref offset);
        DamageReduction = DeterministicSerializer.ReadSingle(buffer, ref offset);
        Thorns = DeterministicSerializer.ReadSingle(buffer, ref offset);
    }

    /// <summary>
    /// Must match the bytes Serialize actually writes, since callers can use it to size buffers or
    /// to skip this block.
    /// </summary>
    public readonly int GetSerializedSize()
    {
        // With 19 fields this is 76; adding one float makes it 20 * 4 = 80.
        return 19 * 4; // 19 floats, 4 bytes each = 76 bytes
    }

    /// <summary>
    /// Gets resistance value for a specific damage type.
    /// </summary>
    public readonly float GetResistance(DamageType type)
    {
        // Physical damage is mitigated by Defense and Magic by MagicResistance rather than by
        // separate fields. True damage and any unlisted type get 0, meaning no mitigation.
        return type switch
        {
            DamageType.Physical => Defense,
            DamageType.Magic => MagicResistance,
            DamageType.Fire => FireResistance,
            DamageType.Ice => IceResistance,
            DamageType.Lightning => LightningResistance,
            DamageType.Poison => PoisonResistance,
            DamageType.Holy => HolyResistance,
            DamageType.Shadow => ShadowResistance,
            DamageType.True => 0.0f,
            _ => 0.0f
        };
    }

    /// <summary>
    /// Sets resistance value for a specific damage type.
    /// </summary>
    public void SetResistance(DamageType type, float value)
    {
        // Only the six elemental resistances can be written here. Physical, Magic, True and
        // unlisted types are ignored silently, so changing Defense or MagicResistance has to go
        // through the fields directly.
        switch (type)
        {
            // Calling this with Physical has no effect, even though GetResistance reads Defense
            // for it.
            case DamageType.Physical:
                // Physical uses Defense, do not modify directly
                break;
            case DamageType.Magic:
                // Magic uses MagicResistance, do not modify directly
                break;
            case DamageType.Fire:
                FireResistance = value;
                break;
            case DamageType.Ice:
                IceResistance = value;
                break;
            case DamageType.Lightning:
                LightningResistance = value;
                break;
            case DamageType.Poison:
                PoisonResistance = value;
                break;
            case DamageType.Holy:
                HolyResistance = value;
                break;
            case DamageType.Shadow:
                ShadowResistance = value;
                break;
            case DamageType.True:
                // True damage ignores resistance
                break;
        }
    }
}
