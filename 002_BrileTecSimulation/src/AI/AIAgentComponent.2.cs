/*
 * Holds an agent's tuning (behaviour, perception ranges, attack and movement numbers, team) as a
 * flat value type. Static factories fill every field for four fixed roles. Serialize, Deserialize
 * and GetSerializedSize must agree on field order and widths, because each reads or advances one
 * shared offset through a byte span. A reader that skips or reorders a field shifts every later
 * field in the stream.
 */
using System;
using CombatCore.Determinism;
using BrileTec.Shared.AI;
using BrileTec.Shared.GameData;

namespace BrileTec.Simulation.AI;

/// <summary>
/// Being a struct, a copy taken from a property or collection is independent, so changing a field
/// on that copy does not change the stored value until the copy is written back.
/// </summary>
public struct AIAgentComponent : IDeterministicSerializable
{
    public AIBehaviorType BehaviorType;
    public float AggroRange;
    public float VisionRange;
    public float VisionAngleDegrees;
    public float AlertRange;
    public int SearchDurationTicks;
    public float FleeHealthRatio;
    public float LeashRange;
    public AIGoal Goal;
    public float AttackRange;
    public float MoveSpeed;
    public int AttackCooldownTicks;
    public float AttackDamage;
    public int WeaponTemplateId;
    public int TeamId;
    public bool IsActive;

    /// <summary>
    /// Aggressive melee wave enemy on team 1. AggroRange is float.MaxValue, which is larger than
    /// any finite distance, and every perception range is zero. MoveSpeed is stored as twice the
    /// argument, so the default 3.5 becomes 7, the same value CreateMelee hard-codes.
    /// </summary>
    public static AIAgentComponent CreateWaveEnemy(float attackRange = 1.35f, float attackDamage = 15f, float moveSpeed = 3.5f) => new()
    {
        BehaviorType = AIBehaviorType.Aggressive,
        AggroRange = float.MaxValue, VisionRange = 0f, VisionAngleDegrees = 0f, AlertRange = 0f,
        SearchDurationTicks = 0, FleeHealthRatio = 0f, LeashRange = 0f,
        Goal = AIGoal.Combat,
        AttackRange = attackRange, MoveSpeed = moveSpeed * 2f, AttackCooldownTicks = 30, AttackDamage = attackDamage,
        WeaponTemplateId = 1002, TeamId = 1, IsActive = true
    };

    /// <summary>
    /// Passive idle agent on team 2 with no attack and no weapon template. MoveSpeed doubles the
    /// argument, so the default 2 becomes 4.
    /// </summary>
    public static AIAgentComponent CreateNeutral(float moveSpeed = 2f) => new()
    {
        BehaviorType = AIBehaviorType.Passive,
        AggroRange = 0f, VisionRange = 0f, VisionAngleDegrees = 0f, AlertRange = 0f,
        SearchDurationTicks = 0, FleeHealthRatio = 0f, LeashRange = 0f,
        Goal = AIGoal.Idle,
        AttackRange = 0f, MoveSpeed = moveSpeed * 2f, AttackCooldownTicks = 0, AttackDamage = 0f,
        WeaponTemplateId = 0, TeamId = 2, IsActive = true
    };

    /// <summary>
    /// Same role, team and weapon template as CreateWaveEnemy, but with a fixed MoveSpeed of 7 and
    /// a cooldown of 25 ticks instead of 30. AggroRange is always float.MaxValue here, whatever
    /// aggroRange is passed.
    /// </summary>
    public static AIAgentComponent CreateMelee(float aggroRange, float attackRange, float attackDamage) => new()
    {
        BehaviorType = AIBehaviorType.Aggressive,
        AggroRange = float.MaxValue, VisionRange = 0f, VisionAngleDegrees = 0f, AlertRange = 0f,
        SearchDurationTicks = 0, FleeHealthRatio = 0f, LeashRange = 0f,
        Goal = AIGoal.Combat,
        AttackRange = attackRange, MoveSpeed = 7f, AttackCooldownTicks = 25, AttackDamage = attackDamage,
        WeaponTemplateId = 1002, TeamId = 1, IsActive = true
    };

    /// <summary>
    /// Player-controlled entry. Movement and attack values are zero and IsActive is false. Only the
    /// team varies, defaulting to 0.
    /// </summary>
    public static AIAgentComponent CreatePlayer(int teamId = 0) => new()
    {
        BehaviorType = AIBehaviorType.Player,
        AggroRange = 0f, VisionRange = 0f, VisionAngleDegrees = 0f, AlertRange = 0f,
        SearchDurationTicks = 0, FleeHealthRatio = 0f, LeashRange = 0f,
        Goal = AIGoal.Idle,
        AttackRange = 0f, MoveSpeed = 0f, AttackCooldownTicks = 0, AttackDamage = 0f,
        WeaponTemplateId = 0, TeamId = teamId, IsActive = false
    };

    /// <summary>
    /// Writes the fields in declaration order and advances offset past each one. The caller must
    /// supply a buffer with at least GetSerializedSize bytes left after the starting offset.
    /// </summary>
    public void Serialize(Span<byte> buffer, ref int offset)
    {
        // The enums are stored as a single byte, so each enum value must fit in 0 to 255 for the
        // round trip to return the same value.
        DeterministicSerializer.WriteByte(buffer, ref offset, (byte)BehaviorType);
        DeterministicSerializer.WriteSingle(buffer, ref offset, AggroRange);
        DeterministicSerializer.WriteSingle(buffer, ref offset, VisionRange);
        DeterministicSerializer.WriteSingle(buffer, ref offset, VisionAngleDegrees);
        DeterministicSerializer.WriteSingle(buffer, ref offset, AlertRange);
        DeterministicSerializer.WriteInt32(buffer, ref offset, SearchDurationTicks);
        DeterministicSerializer.WriteSingle(buffer, ref offset, FleeHealthRatio);
        DeterministicSerializer.WriteSingle(buffer, ref offset, LeashRange);
        DeterministicSerializer.WriteByte(buffer, ref offset, (byte)Goal);
        DeterministicSerializer.WriteSingle(buffer, ref offset, AttackRange);
        DeterministicSerializer.WriteSingle(buffer, ref offset, MoveSpeed);
        DeterministicSerializer.WriteInt32(buffer, ref offset, AttackCooldownTicks);
        DeterministicSerializer.WriteSingle(buffer, ref offset, AttackDamage);
        DeterministicSerializer.WriteInt32(buffer, ref offset, WeaponTemplateId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, TeamId);
        DeterministicSerializer.WriteBool(buffer, ref offset, IsActive);
    }

    /// <summary>
    /// Reads the fields in exactly the order Serialize wrote them. The enum bytes are cast back
    /// without checking that they name a defined member.
    /// </summary>
    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        BehaviorType = (AIBehaviorType)DeterministicSerializer.ReadByte(buffer, ref offset);
        AggroRange = DeterministicSerializer.ReadSingle(buffer, ref offset);
        VisionRange = DeterministicSerializer.ReadSingle(buffer, ref offset);
        VisionAngleDegrees = DeterministicSerializer.ReadSingle(buffer, ref offset);
        AlertRange = DeterministicSerializer.ReadSingle(buffer, ref offset);
        SearchDurationTicks = DeterministicSerializer.ReadInt32(buffer, ref offset);
        FleeHealthRatio = DeterministicSerializer.ReadSingle(buffer, ref offset);
        LeashRange = DeterministicSerializer.ReadSingle(buffer, ref offset);
        Goal = (AIGoal)DeterministicSerializer.ReadByte(buffer, ref offset);
        AttackRange = DeterministicSerializer.ReadSingle(buffer, ref offset);
        MoveSpeed = DeterministicSerializer.ReadSingle(buffer, ref offset);
        AttackCooldownTicks = DeterministicSerializer.ReadInt32(buffer, ref offset);
        AttackDamage = DeterministicSerializer.ReadSingle(buffer, ref offset);
        WeaponTemplateId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        TeamId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        IsActive = DeterministicSerializer.ReadBool(buffer, ref offset);
    }

    /// <summary>
    /// Adds 1 byte for each enum, 4 bytes for each of the nine floats and four ints, and
    /// sizeof(bool), which is 1. The total is 2 + 36 + 16 + 1 = 55. Any field added to Serialize
    /// must be added here too.
    /// </summary>
    public int GetSerializedSize() =>
        sizeof(byte) + // BehaviorType
        sizeof(float) + // AggroRange
        sizeof(float) + // VisionRange
        sizeof(float) + // VisionAngleDegrees
        sizeof(float) + // AlertRange
        sizeof(int) + // SearchDurationTicks
        sizeof(float) + // FleeHealthRatio
        sizeof(float) + // LeashRange
        sizeof(byte) + // Goal
        sizeof(float) + // AttackRange
        sizeof(float) + // MoveSpeed
        sizeof(int) + // AttackCooldownTicks
        sizeof(float) + // AttackDamage
        sizeof(int) + // WeaponTemplateId
        sizeof(int) + // TeamId
        sizeof(bool); // IsActive
}
