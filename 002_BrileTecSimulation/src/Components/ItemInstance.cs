/*
 * Represents one item stack: template id, count, durability and owning entity id. It serializes as
 * four int32 values in field order, 16 bytes in total.
 */
using System;
using CombatCore.Determinism;

namespace BrileTec.Simulation.Components;

/// <summary>
/// Instance of an item (Template + State).
/// </summary>
public struct ItemInstance : IDeterministicSerializable
{
    public int TemplateId;
    public int Quantity;
    public int Durability;
    public int OwnerEntityId;

    /// <summary>
    /// A default instance is empty, and so is any instance with a non-positive template id or
    /// quantity, whatever its other fields hold.
    /// </summary>
    public bool IsEmpty => TemplateId <= 0 || Quantity <= 0;

    public void Clear()
    {
        TemplateId = 0;
        Quantity = 0;
        Durability = 0;
        OwnerEntityId = 0;
    }

    /// <summary>
    /// The field order here must match Deserialize, because records are read back by position
    /// alone.
    /// </summary>
    public void Serialize(Span<byte> buffer, ref int offset)
    {
        DeterministicSerializer.WriteInt32(buffer, ref offset, TemplateId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, Quantity);
        DeterministicSerializer.WriteInt32(buffer, ref offset, Durability);
        DeterministicSerializer.WriteInt32(buffer, ref offset, OwnerEntityId);
    }

    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        TemplateId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        Quantity = DeterministicSerializer.ReadInt32(buffer, ref offset);
        Durability = DeterministicSerializer.ReadInt32(buffer, ref offset);
        OwnerEntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
    }

    /// <summary>
    /// Must stay in step with the four int32 writes in Serialize.
    /// </summary>
    public int GetSerializedSize() => 16;
}
