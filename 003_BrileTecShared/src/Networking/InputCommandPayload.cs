/*
 * Defines the binary form of a client input command. Every command starts with a type byte, a
 * little-endian int32 player id and two little-endian floats, which may be followed by
 * type-specific bytes. Factory methods build commands, and the constructor zeroes any field the
 * chosen type does not use. ToBytes picks the payload length from the type, while FromBytes
 * accepts any length of at least 13 bytes and defaults whatever a shorter payload lacks. After the
 * 13-byte header, move carries action flags, melee carries a style, flags and a ground target, and
 * the modifier command carries a modifier id.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace BrileTec.Shared.Networking;

/// <summary>Payload for InputCommand messages sent by clients.</summary>
public readonly struct InputCommandPayload
{
    /// <summary>Legacy 13-byte payload (type, playerId, x, y).</summary>
    public const int LegacySize = 13;

    /// <summary>Extended 14-byte move carrying action-flag bits.</summary>
    public const int ExtendedMoveSize = 14;

    /// <summary>Extended 14-byte melee with a trailing byte for the player-chosen style. Old 13-byte bytes parse to style 0 = Slash.</summary>
    public const int ExtendedMeleeSize = 14;

    /// <summary>14-byte melee-modifier payload.</summary>
    public const int ExtendedModifierSize = 14;

    /// <summary>Extended melee payload carrying resolved ground-aim coordinates.</summary>
    public const int ExtendedMeleeTargetSize = 23;

    // --- action flags ---

    public const byte MoveFlagRunHeld = 0b001;
    /// <summary>
    /// Move flags occupy the low three bits of byte 13 and can be combined; for example, run plus
    /// crouch gives 0b101.
    /// </summary>
    public const byte MoveFlagJumpPressed = 0b010;
    public const byte MoveFlagCrouchHeld = 0b100;

    /// <summary>
    /// Melee flags sit in byte 14 of the melee payload, apart from move flags, so this bit may
    /// share MoveFlagRunHeld's value; the accessors check Type before testing bits.
    /// </summary>
    public const byte MeleeFlagHasTarget = 0b1;

    public InputCommandType Type { get; }
    public int PlayerId { get; }
    public float X { get; }
    public float Y { get; }

    /// <summary>Action flags (move and melee payloads). 0 on legacy payloads.</summary>
    public byte Flags { get; }

    /// <summary>Melee style id (melee payloads; 0 = Slash).</summary>
    public byte StyleId { get; }

    /// <summary>Selected weapon modifier id (weapon-modifier payloads). 0 = no modifier.</summary>
    public byte ModifierId { get; }

    /// <summary>Absolute world XZ the client's ground-aim plane projected the cursor to.</summary>
    public float TargetX { get; }
    public float TargetZ { get; }

    // --- move flag accessors ---

    /// <summary>Run key held.</summary>
    public bool RunHeld => Type == InputCommandType.Move && (Flags & MoveFlagRunHeld) != 0;

    /// <summary>Jump key pressed.</summary>
    public bool JumpPressed => Type == InputCommandType.Move && (Flags & MoveFlagJumpPressed) != 0;

    /// <summary>Crouch key held.</summary>
    public bool CrouchHeld => Type == InputCommandType.Move && (Flags & MoveFlagCrouchHeld) != 0;

    // --- melee flag accessors ---

    /// <summary>True when the payload carries resolved ground-aim target coordinates.</summary>
    public bool HasMeleeTarget => Type == InputCommandType.MeleeAttack && (Flags & MeleeFlagHasTarget) != 0;

    /// <summary>
    /// Fields that do not belong to the given type are forced to zero. For example, a PlaceTower
    /// built with flags 5 stores flags 0 and serializes the same as one built without flags.
    /// </summary>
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
        Flags = type == InputCommandType.Move || type == InputCommandType.MeleeAttack ? flags : (byte)0;
        StyleId = type == InputCommandType.MeleeAttack ? styleId : (byte)0;
        ModifierId = type == InputCommandType.MeleeAttackModifier ? modifierId : (byte)0;
        TargetX = type == InputCommandType.MeleeAttack ? targetX : 0f;
        TargetZ = type == InputCommandType.MeleeAttack ? targetZ : 0f;
    }

    public byte[] ToBytes()
    {
        // Move and modifier commands use 14 bytes and melee always uses the full 23. Every other
        // type, including values outside the named ones, uses only the 13-byte header.
        var size = Type switch
        {
            InputCommandType.Move => ExtendedMoveSize,
            InputCommandType.MeleeAttack => ExtendedMeleeTargetSize,
            InputCommandType.MeleeAttackModifier => ExtendedModifierSize,
            _ => LegacySize
        };
        var payload = new byte[size];
        var span = payload.AsSpan();
        span[0] = (byte)Type;
        BinaryPrimitives.WriteInt32LittleEndian(span[1..5], PlayerId);
        BinaryPrimitives.WriteSingleLittleEndian(span[5..9], X);
        BinaryPrimitives.WriteSingleLittleEndian(span[9..13], Y);
        // Byte 13 holds the style for melee, the modifier id for the modifier command, and the
        // flags for move.
        if (size > LegacySize)
        {
            span[LegacySize] = Type switch
            {
                InputCommandType.MeleeAttack => StyleId,
                InputCommandType.MeleeAttackModifier => ModifierId,
                _ => Flags
            };
        }

        // Because melee always takes 23 bytes, this block writes its flags at byte 14 and the
        // target X and Z floats at bytes 15 to 22. The coordinates are written whatever the flag
        // bit says.
        if (Type == InputCommandType.MeleeAttack && size >= ExtendedMeleeTargetSize)
        {
            span[14] = Flags;
            BinaryPrimitives.WriteSingleLittleEndian(span[15..19], TargetX);
            BinaryPrimitives.WriteSingleLittleEndian(span[19..23], TargetZ);
        }

        return payload;
    }

    /// <summary>
    /// Shorter than 13 bytes throws. Otherwise any type byte is accepted, and bytes beyond what the
    /// type reads are ignored.
    /// </summary>
    public static InputCommandPayload FromBytes(ReadOnlySpan<byte> data)
    {
        if (data.Length < LegacySize)
        {
            throw new InvalidDataException("InputCommand payload too short.");
        }

        var type = (InputCommandType)data[0];
        var playerId = BinaryPrimitives.ReadInt32LittleEndian(data[1..5]);
        var x = BinaryPrimitives.ReadSingleLittleEndian(data[5..9]);
        var y = BinaryPrimitives.ReadSingleLittleEndian(data[9..13]);

        // Move: the extra byte is the action-flag bits. Melee: a pre-style client stops at 13
        // bytes, which parses to style 0 = Slash. Pre-flag / pre-target clients keep working:
        // they yield flags = 0 and targetless melee.
        var flags = type == InputCommandType.Move && data.Length >= ExtendedMoveSize ? data[LegacySize] : (byte)0;
        // A melee payload of 14 to 22 bytes gets its style but keeps flags 0 and no target, since
        // flags and target come only from the full 23-byte form.
        var styleId = type == InputCommandType.MeleeAttack && data.Length >= ExtendedMeleeSize ? data[LegacySize] : (byte)0;
        var modifierId = type == InputCommandType.MeleeAttackModifier && data.Length >= ExtendedModifierSize ? data[LegacySize] : (byte)0;
        var targetX = 0f;
        var targetZ = 0f;
        if (type == InputCommandType.MeleeAttack && data.Length >= ExtendedMeleeTargetSize)
        {
            // For melee this replaces the 0 left by the move-only flag read above.
            flags = data[14];
            targetX = BinaryPrimitives.ReadSingleLittleEndian(data[15..19]);
            targetZ = BinaryPrimitives.ReadSingleLittleEndian(data[19..23]);
        }

        return new InputCommandPayload(type, playerId, x, y, flags, styleId, modifierId, targetX, targetZ);
    }

    /// <summary>
    /// Each true argument sets its own bit; for example, run and jump give flags 0b011.
    /// </summary>
    public static InputCommandPayload CreateMove(
        int playerId,
        float deltaX,
        float deltaY,
        bool runHeld = false,
        bool jumpPressed = false,
        bool crouchHeld = false)
    {
        byte flags = 0;
        if (runHeld) flags |= MoveFlagRunHeld;
        if (jumpPressed) flags |= MoveFlagJumpPressed;
        if (crouchHeld) flags |= MoveFlagCrouchHeld;
        return new InputCommandPayload(InputCommandType.Move, playerId, deltaX, deltaY, flags);
    }

    /// <summary>
    /// The target is kept only when both coordinates are given and finite. A NaN, an infinity or a
    /// single coordinate drops both to 0 and clears the flag, giving a targetless melee. The
    /// direction travels in X and Y.
    /// </summary>
    public static InputCommandPayload CreateMeleeAttack(
        int playerId,
        float directionX,
        float directionZ,
        byte styleId = 0,
        float? targetX = null,
        float? targetZ = null)
    {
        var hasTarget = targetX is not null
            && targetZ is not null
            && float.IsFinite(targetX.Value)
            && float.IsFinite(targetZ.Value);
        return new InputCommandPayload(
            InputCommandType.MeleeAttack,
            playerId,
            directionX,
            directionZ,
            hasTarget ? MeleeFlagHasTarget : (byte)0,
            styleId,
            0,
            hasTarget ? targetX!.Value : 0f,
            hasTarget ? targetZ!.Value : 0f);
    }

    public static InputCommandPayload CreatePlaceTower(int playerId, float worldX, float worldZ)
    {
        // World X and Z travel in the payload's X and Y fields.
        return new InputCommandPayload(InputCommandType.PlaceTower, playerId, worldX, worldZ);
    }

    public static InputCommandPayload CreateStartWave(int playerId)
    {
        // Control commands like this carry only the player id; X and Y are zero and the 13-byte
        // form is used.
        return new InputCommandPayload(InputCommandType.StartWave, playerId, 0f, 0f);
    }

    public static InputCommandPayload CreateResetServer(int playerId)
    {
        return new InputCommandPayload(InputCommandType.ResetServer, playerId, 0f, 0f);
    }

    public static InputCommandPayload CreateRestartServer(int playerId)
    {
        return new InputCommandPayload(InputCommandType.RestartServer, playerId, 0f, 0f);
    }

    public static InputCommandPayload CreateTeleport(int playerId, int targetArenaIndex)
    {
        // The arena index travels in the X float. An int converts to float exactly only up to
        // 16,777,216 in magnitude; beyond that the index would round.
        return new InputCommandPayload(InputCommandType.Teleport, playerId, targetArenaIndex, 0f);
    }

    public static InputCommandPayload CreateResetArenaWave(int playerId)
    {
        return new InputCommandPayload(InputCommandType.ResetArenaWave, playerId, 0f, 0f);
    }

    public static InputCommandPayload CreateRespawn(int playerId)
    {
        return new InputCommandPayload(InputCommandType.Respawn, playerId, 0f, 0f);
    }

    public static InputCommandPayload CreateMeleeAttackModifier(int playerId, byte modifierId)
    {
        // Produces the 14-byte modifier form, with the id at byte 13 and a zero position.
        return new InputCommandPayload(InputCommandType.MeleeAttackModifier, playerId, 0f, 0f, modifierId: modifierId);
    }

    /// <summary>Ranged release carrying the client's aim direction.</summary>
    public static InputCommandPayload CreateRangedRelease(int playerId, float directionX, float directionZ)
    {
        // Ranged release adds no bytes, so it uses the 13-byte header with the aim direction in X
        // and Y.
        return new InputCommandPayload(InputCommandType.RangedAttackRelease, playerId, directionX, directionZ);
    }
}
