using System;
using CombatCore.Determinism;
using BrileTec.Shared.AI;
using BrileTec.Shared.GameData;

namespace BrileTec.Simulation.AI;

/// <summary>
/// Component data for an AI-controlled entity.
/// Describes AI behavior type, detection/attack parameters, and team.
/// </summary>
public struct AIAgentComponent : IDeterministicSerializable
{
    // === Behavior type (Spec D.52/D.53) ===
    public AIBehaviorType BehaviorType;

    // === Detection/Attack parameters ===
    public float AggroRange;       // Spec from server config
    public float VisionRange;      // Visual recognition range (D.14)
    public float VisionAngleDegrees; // Field of view angle (D.14)
    public float AlertRange;       // Hearing/alert range (D.14: VisionRange * 1.5)
    public int SearchDurationTicks; // How long to search after losing target (D.14: 5*30=150)
    public float FleeHealthRatio;  // Flee when health drops below this ratio (D.14: 0.2)
    public float LeashRange;       // Max distance from spawn/home (D.14: 20.0)
    public AIGoal Goal;            // D.53 AI goal
    public float AttackRange;      // Spec from server config
    public float MoveSpeed;        // Movement speed (m/s)
    public int AttackCooldownTicks; // Ticks between attacks (Spec max 30 ticks)
    public float AttackDamage;     // Base attack damage (e.g., 15 for melee)

    // === Weapon ===
    public int WeaponTemplateId;   // Reference to Weapons table for weapon stats

    // === Team ===
    public int TeamId;

    // === Status ===
    public bool IsActive;         // AI logic can be disabled (bench, etc.)

    /// <summary>
    /// Create a wave enemy with specified parameters.
    /// </summary>
    public static AIAgentComponent CreateWaveEnemy(
        float attackRange = 1.35f,
        float attackDamage = 15f,
        float moveSpeed = 3.5f)
    {
        // D.53 Aggressive enemies: attack on sight (infinite aggro range)
        return new AIAgentComponent
        {
            BehaviorType = AIBehaviorType.Aggressive,
            AggroRange = float.MaxValue,  // Aggressive: attack on sight
            VisionRange = 0f,
            VisionAngleDegrees = 0f,
            AlertRange = 0f,
            SearchDurationTicks = 0,
            FleeHealthRatio = 0f,
            LeashRange = 0f,
            Goal = AIGoal.Kill,
            AttackRange = attackRange,
            MoveSpeed = moveSpeed * 2f,   // Fast-paced combat
            AttackCooldownTicks = 30,     // 1 attack per second
            AttackDamage = attackDamage,
            WeaponTemplateId = 1002,      // SimpleSword
            TeamId = 1,                   // Always different from player team (0)
            IsActive = true,
        };
    }

    /// <summary>
    /// Create a neutral AI agent (non-combat, peaceful).
    /// Used for patrol monsters, fixed spawns, and passive entities.
    /// </summary>
    public static AIAgentComponent CreateNeutral(
        float moveSpeed = 2f)
    {
        // MoveSpeed is doubled as for wave enemies, so the default 2 gives 4 m/s. All attack
        // fields stay zero, and TeamId 2 keeps it apart from teams 0 and 1 used by the other
        // factories.
        return new AIAgentComponent
        {
            BehaviorType = AIBehaviorType.Neutral,
            AggroRange = 0f,
            VisionRange = 0f,
            VisionAngleDegrees = 0f,
            AlertRange = 0f,
            SearchDurationTicks = 0,
            FleeHealthRatio = 0f,
            LeashRange = 0f,
            Goal = AIGoal.None,
            AttackRange = 0f,             // No attack (peaceful)
            MoveSpeed = moveSpeed * 2f,   // Scale into combat units
            AttackCooldownTicks = 0,       // No attack
            AttackDamage = 0f,             // No attack
            WeaponTemplateId = 0,          // No weapon
            TeamId = 2,                    // Neutral team
            IsActive = true,
        };
    }

    /// <summary>
    /// Create an Aggressive behavior melee enemy for MVP validation.
    /// Attacks on sight.
    /// </summary>
    public static AIAgentComponent CreateMelee(
        float aggroRange,
        float attackRange,
        float attackDamage)
    {
        // MoveSpeed is fixed at 7, the same as a wave enemy with its default 3.5 doubled, and does
        // not depend on the arguments.
        return new AIAgentComponent
        {
            BehaviorType = AIBehaviorType.Aggressive,
            AggroRange = float.MaxValue,  // Aggressive: attack on sight
            VisionRange = 0f,
            VisionAngleDegrees = 0f,
            AlertRange = 0f,
            SearchDurationTicks = 0,
            FleeHealthRatio = 0f,
            LeashRange = 0f,
            Goal = AIGoal.Kill,
            AttackRange = attackRange,
            MoveSpeed = 7f,
            AttackCooldownTicks = 25,     // ~0.83s between swings
            AttackDamage = attackDamage,
            WeaponTemplateId = 1002,       // SimpleSword
            TeamId = 1,                    // Always different from player team (0)
            IsActive = true,
        };
    }

    /// <summary>
    /// Create a player-controlled entity (uses same systems as AI for consistency).
    /// </summary>
    public static AIAgentComponent CreatePlayer(int teamId = 0)
    {
        // IsActive false keeps AI logic off this entity. The team is the only value the caller
        // sets, so a player entity carries no AI range, speed or damage here.
        return new AIAgentComponent
        {
            BehaviorType = AIBehaviorType.None,
            AggroRange = 0f,
            VisionRange = 0f,
            VisionAngleDegrees = 0f,
            AlertRange = 0f,
            SearchDurationTicks = 0,
            FleeHealthRatio = 0f,
            LeashRange = 0f,
            Goal = AIGoal.None,
            AttackRange = 0f,
            MoveSpeed = 0f,
            AttackCooldownTicks = 0,
            AttackDamage = 0f,
            WeaponTemplateId = 0,  // Player weapon uses WeaponComponent
            TeamId = teamId,
            IsActive = false,    // AI logic disabled — player has direct control
        };
    }

    /// <summary>
    /// Writes 55 bytes in a fixed order, and that order is the byte format. Deserialize must read
    /// the same fields in the same order, and GetSerializedSize must count the same widths.
    /// Otherwise every later field of this and any following record shifts, so a new field has to
    /// go into all three at the same position.
    /// </summary>
    public void Serialize(Span<byte> buffer, ref int offset)
    {
        // Enums go out as one byte, so AIBehaviorType values must stay within 0 to 255. A larger
        // value would be cut to its low byte and come back as a different member.
        DeterministicSerializer.WriteByte(buffer, ref offset, (byte)BehaviorType);
        DeterministicSerializer.WriteSingle(buffer, ref offset, AggroRange);
        DeterministicSerializer.WriteSingle(buffer, ref offset, VisionRange);
        DeterministicSerializer.WriteSingle(buffer, ref offset, VisionAngleDegrees);
        DeterministicSerializer.WriteSingle(buffer, ref offset, AlertRange);
        DeterministicSerializer.WriteInt32(buffer, ref offset, SearchDurationTicks);
        DeterministicSerializer.WriteSingle(buffer, ref offset, FleeHealthRatio);
        DeterministicSerializer.WriteSingle(buffer, ref offset, LeashRange);
        // The same one-byte limit applies to AIGoal.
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
    /// Overwrites every field from the buffer and advances offset by the same 55 bytes Serialize
    /// wrote. Data written with a different field order decodes into wrong values.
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
    /// The two enums and the bool take 1 byte each, the 9 floats take 4 each (36) and the 4 ints
    /// take 4 each (16), for 55 in total. This must match how far Serialize advances offset.
    /// </summary>
    public int GetSerializedSize() =>
          sizeof(byte)    // BehaviorType
        + sizeof(float)   // AggroRange
        + sizeof(float)   // VisionRange
        + sizeof(float)   // VisionAngleDegrees
        + sizeof(float)   // AlertRange
        + sizeof(int)     // SearchDurationTicks
        + sizeof(float)   // FleeHealthRatio
        + sizeof(float)   // LeashRange
        + sizeof(byte)    // Goal
        + sizeof(float)   // AttackRange
        + sizeof(float)   // MoveSpeed
        + sizeof(int)     // AttackCooldownTicks
        + sizeof(float)   // AttackDamage
        + sizeof(int)     // WeaponTemplateId
        + sizeof(int)     // TeamId
        + sizeof(bool);   // IsActive
}
