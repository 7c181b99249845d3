using System.Buffers.Binary;

namespace BrileTec.Shared.Networking;

/// <summary>
/// Command opcode ranges. Assignments inside these ranges must not collide with each other
/// and future opcode additions should stay inside the matching range.
/// </summary>
public static class GameCommandOpcodeRanges
{
    /// <summary>Highest Aldeto opcode currently assigned to a concrete command.</summary>
    public const byte MaxAssignedAldetoOpcode = 97;

    /// <summary>Exclusive upper bound of the Aldeto core band.</summary>
    public const byte AldetoReservedEndExclusive = 80;

    /// <summary>First opcode reserved for new Aldeto commands after the bridge RTS range.</summary>
    public const byte AldetoExtendedStart = 97;

    /// <summary>Bridge RTS command range (0x50..0x60).</summary>
    public const byte BridgeRtsStart = 0x50;
    public const byte BridgeRtsEnd = 0x60;

    /// <summary>Game private command range (0xE0..0xFF).</summary>
    public const byte GamePrivateStart = 0xE0;

    /// <summary>
    /// Opcodes 0x50 through 0x60 inclusive and every opcode from 0xE0 up are peer gated.
    /// </summary>
    public static bool IsPeerGated(byte opcode)
        => (opcode >= BridgeRtsStart && opcode <= BridgeRtsEnd)
           || opcode >= GamePrivateStart;

    /// <summary>
    /// Everything below 0x50 or in [97, 0xE0) counts as Aldeto; 0x60 is both peer gated and
    /// outside the extended band, since that band starts at 97 (0x61).
    /// </summary>
    public static bool IsAldetoOpcode(byte opcode)
        => opcode < BridgeRtsStart
           || (opcode >= AldetoExtendedStart && opcode < GamePrivateStart);
}

/// <summary>
/// V2 game command envelope carrying a command type, command id, issue tick and payload.
/// </summary>
public readonly struct GameCommandEnvelopeV2
{
    /// <summary>
    /// 13-byte header: type byte, command id, issue tick, payload length, all ints little-endian.
    /// </summary>
    private const int HeaderSize = sizeof(byte) + sizeof(int) + sizeof(int) + sizeof(int);

    public GameCommandEnvelopeV2(GameCommandTypeV2 commandType, int commandId, int issuedTick, byte[] payload)
    {
        CommandType = commandType;
        CommandId = commandId;
        IssuedTick = issuedTick;
        // A null payload becomes empty so ToBytes can read Payload.Length without a null check.
        Payload = payload ?? Array.Empty<byte>();
    }

    public GameCommandTypeV2 CommandType { get; }
    public int CommandId { get; }
    public int IssuedTick { get; }
    public byte[] Payload { get; }

    public ReadOnlySpan<byte> PayloadSpan => Payload;

    public byte[] ToBytes()
    {
        // The capacity is the exact encoded size, so the stream never grows.
        using var stream = new MemoryStream(HeaderSize + Payload.Length);
        Span<byte> scratch = stackalloc byte[sizeof(int)];

        stream.WriteByte((byte)CommandType);

        BinaryPrimitives.WriteInt32LittleEndian(scratch, CommandId);
        stream.Write(scratch);

        BinaryPrimitives.WriteInt32LittleEndian(scratch, IssuedTick);
        stream.Write(scratch);

        BinaryPrimitives.WriteInt32LittleEndian(scratch, Payload.Length);
        stream.Write(scratch);

        if (Payload.Length > 0)
        {
            stream.Write(Payload);
        }

        return stream.ToArray();
    }

    public static GameCommandEnvelopeV2 FromBytes(ReadOnlySpan<byte> data)
    {
        if (data.Length < HeaderSize)
        {
            throw new InvalidDataException("GameCommandEnvelopeV2 payload too short.");
        }

        var offset = 0;

        var commandType = (GameCommandTypeV2)data[offset++];
        var commandId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
        offset += sizeof(int);

        var issuedTick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
        offset += sizeof(int);

        var payloadLength = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
        offset += sizeof(int);

        // The length must match the remaining bytes exactly; both trailing bytes and a short body
        // are rejected.
        if (payloadLength < 0 || payloadLength != data.Length - offset)
        {
            throw new InvalidDataException("Invalid GameCommandEnvelopeV2 payload length.");
        }

        var payload = payloadLength == 0
            ? Array.Empty<byte>()
            : data.Slice(offset, payloadLength).ToArray();

        return new GameCommandEnvelopeV2(commandType, commandId, issuedTick, payload);
    }

    /// <summary>
    /// Any exception from payload parsing is turned into false plus its message instead of
    /// escaping.
    /// </summary>
    public bool TryGetInputPayload(out InputCommandPayload input, out string? errorMessage)
    {
        try
        {
            input = InputCommandPayload.FromBytes(PayloadSpan);

            // Several input types map to MeleeAttack, so a payload of any of them matches a
            // MeleeAttack envelope.
            var expected = FromInputType(input.Type);
            if (expected != CommandType)
            {
                errorMessage = $"Command type mismatch: envelope={CommandType}, payload={input.Type}.";
                return false;
            }

            errorMessage = null;
            return true;
        }
        catch (Exception ex)
        {
            input = default;
            errorMessage = ex.Message;
            return false;
        }
    }

    public static GameCommandEnvelopeV2 CreateFromInputPayload(InputCommandPayload input, int commandId, int issuedTick)
    {
        return new GameCommandEnvelopeV2(FromInputType(input.Type), commandId, issuedTick, input.ToBytes());
    }

    /// <summary>
    /// Unlisted input types map to Unknown rather than throwing.
    /// </summary>
    public static GameCommandTypeV2 FromInputType(InputCommandType type)
    {
        return type switch
        {
            InputCommandType.Move => GameCommandTypeV2.Move,
            InputCommandType.MeleeAttack => GameCommandTypeV2.MeleeAttack,
            InputCommandType.MeleeAttackModifier => GameCommandTypeV2.MeleeAttack,
            InputCommandType.RangedAttackRelease => GameCommandTypeV2.MeleeAttack,
            InputCommandType.PlaceTower => GameCommandTypeV2.PlaceTower,
            InputCommandType.StartWave => GameCommandTypeV2.StartWave,
            InputCommandType.ResetServer => GameCommandTypeV2.ResetServer,
            InputCommandType.RestartServer => GameCommandTypeV2.RestartServer,
            InputCommandType.Teleport => GameCommandTypeV2.Teleport,
            InputCommandType.ResetArenaWave => GameCommandTypeV2.ResetArenaWave,
            InputCommandType.Respawn => GameCommandTypeV2.Respawn,
            _ => GameCommandTypeV2.Unknown,
        };
    }
}
