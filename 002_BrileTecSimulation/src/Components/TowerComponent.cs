using CombatCore.Damage;
using CombatCore.Determinism;

namespace BrileTec.Simulation.Components;

/// <summary>
/// Tower component for stationary attack towers.
/// Usable by blockhouses, defense towers, or any structure that can attack waves.
/// </summary>
public struct TowerComponent : IDeterministicSerializable
{
    /// <summary>Attack range in world units.</summary>
    public float AttackRange;

    /// <summary>Ticks between attacks.</summary>
    public int AttackCooldownTicks;

    /// <summary>Damage per attack.</summary>
    public float AttackDamage;

    /// <summary>Damage type for projectiles.</summary>
    public DamageType DamageType;

    /// <summary>Projectile speed in world units per second.</summary>
    public float ProjectileSpeed;

    /// <summary>Active projectile cap owned by this tower.</summary>
    public int MaxProjectiles;

    /// <summary>Friendly team id (absolute immunity when shooting).</summary>
    public int TeamId;

    /// <summary>Whether this tower is currently active and can attack.</summary>
    public bool IsActive;

    /// <summary>Whether to prioritize enemies closest to the player.</summary>
    public bool PrioritizeClosestToPlayer;

    /// <summary>Whether to require line of sight for attacks.</summary>
    public bool RequireLineOfSight;

    /// <summary>Default tower configuration.</summary>
    public static TowerComponent Default => new()
    {
        AttackRange = 15f,
        AttackCooldownTicks = 30,
        AttackDamage = 25f,
        DamageType = DamageType.Ballistic,
        ProjectileSpeed = 30f,
        MaxProjectiles = 4,
        TeamId = 0,
        IsActive = true,
        PrioritizeClosestToPlayer = true,
        RequireLineOfSight = false
    };

    /// <summary>
    /// Field order here is the binary layout. Deserialize must read the same fields in the same
    /// order and GetSerializedSize must match, so change all three together.
    /// </summary>
    public void Serialize(Span<byte> buffer, ref int offset)
    {
        DeterministicSerializer.WriteSingle(buffer, ref offset, AttackRange);
        DeterministicSerializer.WriteInt32(buffer, ref offset, AttackCooldownTicks);
        DeterministicSerializer.WriteSingle(buffer, ref offset, AttackDamage);
        // The enum travels as its 32-bit integer value, so renumbering DamageType members changes
        // what stored bytes decode to.
        DeterministicSerializer.WriteInt32(buffer, ref offset, (int)DamageType);
        DeterministicSerializer.WriteSingle(buffer, ref offset, ProjectileSpeed);
        DeterministicSerializer.WriteInt32(buffer, ref offset, MaxProjectiles);
        DeterministicSerializer.WriteInt32(buffer, ref offset, TeamId);
        DeterministicSerializer.WriteBool(buffer, ref offset, IsActive);
        DeterministicSerializer.WriteBool(buffer, ref offset, PrioritizeClosestToPlayer);
        DeterministicSerializer.WriteBool(buffer, ref offset, RequireLineOfSight);
    }

    /// <summary>
    /// Every field is overwritten, so nothing from the struct's prior contents survives into the
    /// result.
    /// </summary>
    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        AttackRange = DeterministicSerializer.ReadSingle(buffer, ref offset);
        AttackCooldownTicks = DeterministicSerializer.ReadInt32(buffer, ref offset);
        AttackDamage = DeterministicSerializer.ReadSingle(buffer, ref offset);
        DamageType = (DamageType)DeterministicSerializer.ReadInt32(buffer, ref offset);
        ProjectileSpeed = DeterministicSerializer.ReadSingle(buffer, ref offset);
        MaxProjectiles = DeterministicSerializer.ReadInt32(buffer, ref offset);
        TeamId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        IsActive = DeterministicSerializer.ReadBool(buffer, ref offset);
        PrioritizeClosestToPlayer = DeterministicSerializer.ReadBool(buffer, ref offset);
        RequireLineOfSight = DeterministicSerializer.ReadBool(buffer, ref offset);
    }

    /// <summary>
    /// Seven 4-byte fields plus three bools at sizeof(bool) = 1 gives 31 bytes. This must equal how
    /// far Serialize advances offset.
    /// </summary>
    public int GetSerializedSize() => sizeof(float) + sizeof(int) + sizeof(float) + sizeof(int) 
                                    + sizeof(float) + sizeof(int) + sizeof(int) + sizeof(bool) 
                                    + sizeof(bool) + sizeof(bool);
}
