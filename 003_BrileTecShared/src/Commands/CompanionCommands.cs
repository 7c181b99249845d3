/*
 * Defines four commands for a player's companion: spawn, despawn, control and chat. Each struct
 * writes its fields through DeterministicSerializer in a fixed order, and Deserialize reads them
 * back in exactly that order because the bytes carry no field tags. GetSerializedSize must equal
 * what Serialize writes so a buffer can be sized first. Spawn and despawn carry only the entity
 * id; control adds a mode byte, a destination, a target and a duration; chat adds a channel byte
 * and a variable-length string.
 */
using CombatCore.Determinism;

namespace BrileTec.Shared.Commands;

// ═══════════════════════════════════════════════════════════════════
//  玩家召出/收回自己专属的采集同伴（当前只有小偷，扩展职业时解除注册）。
//  每条消息只发给拥有者本人（Notification.Priority.Player），不做视野广播。
// ═══════════════════════════════════════════════════════════════════

/// <summary>召出：若已有同伴，替换后再生成。</summary>
public struct CompanionSpawnCommand : IGameCommand
{
    public CompanionSpawnCommand(int entityId)
    {
        EntityId = entityId;
    }

    public int EntityId { get; private set; }

    public void Serialize(Span<byte> buffer, ref int offset)
    {
        DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
    }

    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
    }

    public int GetSerializedSize() => 4;
}

/// <summary>主动收回：要求 command 里的 EntityId 与该玩家当前同伴一致。</summary>
public struct CompanionDespawnCommand : IGameCommand
{
    public CompanionDespawnCommand(int entityId)
    {
        EntityId = entityId;
    }

    public int EntityId { get; private set; }

    public void Serialize(Span<byte> buffer, ref int offset)
    {
        DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
    }

    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
    }

    public int GetSerializedSize() => 4;
}

/// <summary>
/// Mode is a raw byte with no validation in this struct, and only X and Z of the destination are
/// sent, with no Y component.
/// </summary>
public struct CompanionControlCommand : IGameCommand
{
    public CompanionControlCommand(int entityId, byte mode, float destX, float destZ, int targetEntityId, int durationTicks)
    {
        EntityId = entityId;
        Mode = mode;
        DestX = destX;
        DestZ = destZ;
        TargetEntityId = targetEntityId;
        DurationTicks = durationTicks;
    }

    public int EntityId { get; private set; }
    public byte Mode { get; private set; }
    public float DestX { get; private set; }
    public float DestZ { get; private set; }
    public int TargetEntityId { get; private set; }
    public int DurationTicks { get; private set; }

    public void Serialize(Span<byte> buffer, ref int offset)
    {
        DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
        // The single mode byte sits between the Int32 id and the floats, so every later field
        // starts one byte off a four-byte boundary; readers must follow this exact order.
        DeterministicSerializer.WriteByte(buffer, ref offset, Mode);
        DeterministicSerializer.WriteSingle(buffer, ref offset, DestX);
        DeterministicSerializer.WriteSingle(buffer, ref offset, DestZ);
        DeterministicSerializer.WriteInt32(buffer, ref offset, TargetEntityId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, DurationTicks);
    }

    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        Mode = DeterministicSerializer.ReadByte(buffer, ref offset);
        DestX = DeterministicSerializer.ReadSingle(buffer, ref offset);
        DestZ = DeterministicSerializer.ReadSingle(buffer, ref offset);
        TargetEntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        DurationTicks = DeterministicSerializer.ReadInt32(buffer, ref offset);
    }

    /// <summary>
    /// 21 bytes: entity id 4, mode 1, DestX 4, DestZ 4, target 4, duration 4.
    /// </summary>
    public int GetSerializedSize() => 4 + 1 + 4 + 4 + 4 + 4;
}

/// <summary>
/// Unlike the other companion commands, its size depends on the message text.
/// </summary>
public struct CompanionChatCommand : IGameCommand
{
    public CompanionChatCommand(int entityId, byte channel, string message)
    {
        EntityId = entityId;
        Channel = channel;
        // Null becomes empty, so a constructed command never hands a null message to Serialize or
        // GetStringSize.
        Message = message ?? string.Empty;
    }

    public int EntityId { get; private set; }
    public byte Channel { get; private set; }
    public string Message { get; private set; }

    public void Serialize(Span<byte> buffer, ref int offset)
    {
        DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
        DeterministicSerializer.WriteByte(buffer, ref offset, Channel);
        DeterministicSerializer.WriteString(buffer, ref offset, Message);
    }

    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        Channel = DeterministicSerializer.ReadByte(buffer, ref offset);
        // A null from ReadString is also turned into empty, keeping Message non-null after a round
        // trip.
        Message = DeterministicSerializer.ReadString(buffer, ref offset) ?? string.Empty;
    }

    /// <summary>
    /// Five fixed bytes for id and channel plus whatever GetStringSize reports for Message; the
    /// total must match the bytes Serialize writes, or a buffer sized from it will be wrong.
    /// </summary>
    public int GetSerializedSize() => 4 + 1 + DeterministicSerializer.GetStringSize(Message);
}
