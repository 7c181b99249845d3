/*
 * Carries one NPC's id, shop, crafting station, interaction kind and name, written and read
 * through DeterministicSerializer in a fixed field order. Serialize and Deserialize work on a
 * caller's buffer at a running offset. ToBytes and FromBytes wrap them for a standalone byte array
 * sized by GetSerializedSize.
 */
using System;
using System.IO;
using CombatCore.Determinism;

namespace BrileTec.Shared.Networking;

/// <summary>
/// Pakiet z detalami NPC, z ktorym gracz chce wejsc w interakcje.
///
/// Layout (little-endian):
/// - [int]   NpcId
/// - [int]   ShopId         (0 = brak)
/// - [int]   CraftingStationId (0 = brak fizycznej stacji)
/// - [byte]  NpcInteractionKind
/// - [string] NpcName       (int32 length prefix + UTF-8)
/// </summary>
public struct NpcInteractionPayload : IDeterministicSerializable
{
    public NpcInteractionPayload(
        int npcId,
        string npcName,
        int shopId,
        int craftingStationId,
        NpcInteractionKind kind)
    {
        NpcId = npcId;
        // A null name is stored as empty, so serialization never sees null.
        NpcName = npcName ?? string.Empty;
        ShopId = shopId;
        CraftingStationId = craftingStationId;
        Kind = kind;
    }

    public int NpcId { get; }
    public string NpcName { get; }
    public int ShopId { get; }
    public int CraftingStationId { get; }
    public NpcInteractionKind Kind { get; }

    public void Serialize(Span<byte> buffer, ref int offset)
    {
        DeterministicSerializer.WriteInt32(buffer, ref offset, NpcId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, ShopId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, CraftingStationId);
        DeterministicSerializer.WriteByte(buffer, ref offset, (byte)Kind);
        DeterministicSerializer.WriteString(buffer, ref offset, NpcName);
    }

    /// <summary>
    /// Fields are read into locals in wire order, then the whole struct is replaced. This way the
    /// name passes through the constructor's null handling again.
    /// </summary>
    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        int npcId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        int shopId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        int craftingStationId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        NpcInteractionKind kind = (NpcInteractionKind)DeterministicSerializer.ReadByte(buffer, ref offset);
        string name = DeterministicSerializer.ReadString(buffer, ref offset) ?? string.Empty;
        this = new NpcInteractionPayload(npcId, name, shopId, craftingStationId, kind);
    }

    public int GetSerializedSize()
    {
        // 4 + 4 + 4 + 1 + rozmiar stringu (prefiks dlugosci + nazwa)
        return 13 + DeterministicSerializer.GetStringSize(NpcName);
    }

    public byte[] ToBytes()
    {
        // The buffer is sized from the same name that Serialize writes. Size and write order must
        // stay in step whenever fields are added.
        byte[] bytes = new byte[GetSerializedSize()];
        int offset = 0;
        Serialize(bytes, ref offset);
        return bytes;
    }

    public static NpcInteractionPayload FromBytes(ReadOnlySpan<byte> bytes)
    {
        NpcInteractionPayload payload = default;
        int offset = 0;
        payload.Deserialize(bytes, ref offset);
        // A payload that decodes successfully but has bytes left over is rejected rather than
        // ignored.
        if (offset != bytes.Length)
        {
            throw new InvalidDataException("NpcInteractionPayload has trailing bytes.");
        }

        return payload;
    }
}
