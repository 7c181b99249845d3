/*
 * Encodes a player's input command as a little-endian byte record and decodes it back. Every
 * command starts with the same 13 bytes: the type byte, the player id, and two floats whose
 * meaning depends on the type. Move and MeleeAttackModifier add one byte, and MeleeAttack adds a
 * style byte, a flag byte and a target point, for 23 bytes in all. The constructor zeroes fields
 * that do not belong to the type, and the factory methods set the right flags. FromBytes accepts
 * shorter extended forms and leaves the missing fields at zero.
 */
using System;
using System.Buffers.Binary;

namespace BrileTec.Shared.Networking;

public readonly struct InputCommandPayload
{
    /// <summary>
    /// Byte layout: 0 is the type, 1 to 4 the player id, 5 to 8 X, 9 to 12 Y. Extended forms put
    /// their extra byte at 13, and the melee target form adds flags at 14 and target X and Z at 15
    /// and 19.
    /// </summary>
    public const int LegacySize = 13;
    public const int ExtendedMoveSize = 14;
    public const int ExtendedMeleeSize = 14;
    public const int ExtendedModifierSize = 14;
    public const int ExtendedMeleeTargetSize = 23;
    /// <summary>
    /// Bit 0 serves both run held and has target. The derived properties below also check Type, so
    /// the same bit means different things for different commands.
    /// </summary>
    public const byte MoveFlagRunHeld = 1 << 0;
    public const byte MoveFlagJumpPressed = 1 << 1;
    public const byte MoveFlagCrouchHeld = 1 << 2;
    public const byte MeleeFlagHasTarget = 1 << 0;

    public InputCommandType Type { get; }
    public int PlayerId { get; }
    public float X { get; }
    public float Y { get; }
    public byte Flags { get; }
    public byte StyleId { get; }
    public byte ModifierId { get; }
    public float TargetX { get; }
    public float TargetZ { get; }
    public bool RunHeld => Type == InputCommandType.Move && (Flags & MoveFlagRunHeld) != 0;
    /// <summary>One-frame jump impulse from the client (same flag bit as <see cref="MoveFlagJumpPressed"/>).</summary>
    public bool JumpPressed => Type == InputCommandType.Move && (Flags & MoveFlagJumpPressed) != 0;
    public bool CrouchHeld => Type == InputCommandType.Move && (Flags & MoveFlagCrouchHeld) != 0;
    public bool HasMeleeTarget => Type == InputCommandType.MeleeAttack && (Flags & MeleeFlagHasTarget) != 0;

    public InputCommandPayload(
        InputCommandType type,
        int playerId,
        float x,
        float y,
        byte flags = 0,
        byte styleId = 0,
        byte modifierId = 0,
        float targetX = 0f,
        float targetZ = 0f)
    {
        Type = type;
        PlayerId = playerId;
        X = x;
        Y = y;
        // Only Move and MeleeAttack keep flags, only MeleeAttack keeps style and target, and only
        // MeleeAttackModifier keeps the modifier id. For example, a PlaceTower built with flags 3
        // stores flags 0.
        Flags = type == InputCommandType.Move || type == InputCommandType.MeleeAttack
            ? flags
            : (byte)0;
        StyleId = type == InputCommandType.MeleeAttack ? styleId : (byte)0;
        ModifierId = type == InputCommandType.MeleeAttackModifier ? modifierId : (byte)0;
        TargetX = type == InputCommandType.MeleeAttack ? targetX : 0f;
        TargetZ = type == InputCommandType.MeleeAttack ? targetZ : 0f;
    }

    public byte[] ToBytes()
    {
        // Commands outside the three extended types are written at 13 bytes, so nothing beyond
        // type, player and the two floats is sent for them.
        var size = Type switch
        {
            InputCommandType.Move => ExtendedMoveSize,
            InputCommandType.MeleeAttack => ExtendedMeleeTargetSize,
            InputCommandType.MeleeAttackModifier => ExtendedModifierSize,
            _ => LegacySize
        };

        var data = new byte[size];
        var span = data.AsSpan();
        span[0] = (byte)Type;
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(1, 4), PlayerId);
        BinaryPrimitives.WriteSingleLittleEndian(span.Slice(5, 4), X);
        BinaryPrimitives.WriteSingleLittleEndian(span.Slice(9, 4), Y);
        if (size > LegacySize)
        {
            // Byte 13 holds the style for melee, the modifier id for modifiers, and the move flags
            // for Move.
            var extension = Type switch
            {
                InputCommandType.MeleeAttack => StyleId,
                InputCommandType.MeleeAttackModifier => ModifierId,
                _ => Flags
            };
            span[LegacySize] = extension;
        }
        // For MeleeAttack the size chosen above is always 23, so flags and target always follow
        // the style byte.
        if (Type == InputCommandType.MeleeAttack && size >= ExtendedMeleeTargetSize)
        {
            span[14] = Flags;
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(15, 4), TargetX);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(19, 4), TargetZ);
        }
        return data;
    }

    public static InputCommandPayload FromBytes(ReadOnlySpan<byte> data)
    {
        if (data.Length < LegacySize)
        {
            throw new System.IO.InvalidDataException("InputCommand payload too short.");
        }

        var type = (InputCommandType)data[0];
        var playerId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(1, 4));
        var x = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(5, 4));
        var y = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(9, 4));
        // A 13-byte Move parses with no flags, and a 13-byte MeleeAttack parses with no style. A
        // 14-byte MeleeAttack gets its style but no flags or target, because those are taken only
        // when all 23 bytes are present. Bytes past the longest known form for a type are not
        // read.
        var flags = type == InputCommandType.Move && data.Length >= ExtendedMoveSize
            ? data[LegacySize]
            : (byte)0;
        var styleId = type == InputCommandType.MeleeAttack && data.Length >= ExtendedMeleeSize
            ? data[LegacySize]
            : (byte)0;
        var modifierId = type == InputCommandType.MeleeAttackModifier && data.Length >= ExtendedModifierSize
            ? data[LegacySize]
            : (byte)0;
        var targetX = 0f;
        var targetZ = 0f;
        if (type == InputCommandType.MeleeAttack && data.Length >= ExtendedMeleeTargetSize)
        {
            flags = data[14];
            targetX = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(15, 4));
            targetZ = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(19, 4));
        }
        return new InputCommandPayload(type, playerId, x, y, flags, styleId, modifierId, targetX, targetZ);
    }

    public static InputCommandPayload CreateMove(
        int playerId,
        float deltaX,
        float deltaY,
        bool runHeld = false,
        bool jumpPressed = false,
        bool crouchHeld = false)
    {
        // Run, jump and crouch set bits 0, 1 and 2, so run plus crouch gives flags 1 | 4 = 5.
        byte flags = 0;
        if (runHeld)
        {
            flags |= MoveFlagRunHeld;
        }
        if (jumpPressed)
        {
            flags |= MoveFlagJumpPressed;
        }
        if (crouchHeld)
        {
            flags |= MoveFlagCrouchHeld;
        }

        return new InputCommandPayload(InputCommandType.Move, playerId, deltaX, deltaY, flags);
    }

    public static InputCommandPayload CreateMeleeAttack(
        int playerId,
        float directionX,
        float directionZ,
        byte styleId = 0,
        float? targetX = null,
        float? targetZ = null)
    {
        // A target counts only when both coordinates are given and finite. For example, targetX 3
        // with targetZ null, or a NaN coordinate, sends no target flag and zero target
        // coordinates.
        var hasTarget = targetX.HasValue && targetZ.HasValue
            && float.IsFinite(targetX.Value) && float.IsFinite(targetZ.Value);
        return new InputCommandPayload(
            InputCommandType.MeleeAttack,
            playerId,
            directionX,
            directionZ,
            hasTarget ? MeleeFlagHasTarget : (byte)0,
            styleId,
            targetX: hasTarget ? targetX!.Value : 0f,
            targetZ: hasTarget ? targetZ!.Value : 0f);
    }

    public static InputCommandPayload CreatePlaceTower(int playerId, float worldX, float worldZ) =>
        new(InputCommandType.PlaceTower, playerId, worldX, worldZ);

    public static InputCommandPayload CreateStartWave(int playerId) =>
        new(InputCommandType.StartWave, playerId, 0f, 0f);

    public static InputCommandPayload CreateResetServer(int playerId) =>
        new(InputCommandType.ResetServer, playerId, 0f, 0f);

    public static InputCommandPayload CreateRestartServer(int playerId) =>
        new(InputCommandType.RestartServer, playerId, 0f, 0f);

    /// <summary>
    /// The arena index is carried in X as a float; whole numbers up to 16,777,216 in magnitude
    /// convert exactly.
    /// </summary>
    public static InputCommandPayload CreateTeleport(int playerId, int targetArenaIndex) =>
        new(InputCommandType.Teleport, playerId, targetArenaIndex, 0f);

    public static InputCommandPayload CreateResetArenaWave(int playerId) =>
        new(InputCommandType.ResetArenaWave, playerId, 0f, 0f);

    public static InputCommandPayload CreateRespawn(int playerId) =>
        new(InputCommandType.Respawn, playerId, 0f, 0f);

    /// <summary>Player activated a melee attack modifier.</summary>
    public static InputCommandPayload CreateMeleeAttackModifier(int playerId, byte modifierId) =>
        new(InputCommandType.MeleeAttackModifier, playerId, 0f, 0f, 0, 0, modifierId, 0f, 0f);

    /// <summary>Player released a ranged attack toward a world-space direction.</summary>
    public static InputCommandPayload CreateRangedRelease(int playerId, float directionX, float directionZ) =>
        new(InputCommandType.RangedAttackRelease, playerId, directionX, directionZ);
}
