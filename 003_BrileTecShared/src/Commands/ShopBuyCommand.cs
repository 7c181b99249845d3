/*
 * Carries a shop purchase as four Int32 values (entity, NPC, item template, quantity), copied into
 * and out of the buffer in that order at the caller's offset.
 */
using CombatCore.Determinism;
using System;

namespace BrileTec.Shared.Commands
{
    ///<summary>
    ///Buy from an NPC shop. PlayerLevel is server-derived; client supplies TemplateId and Quantity.
    ///</summary>
    public struct ShopBuyCommand : IGameCommand, IDeterministicSerializable
    {
        public int EntityId { get; private set; }
        public int NpcId { get; private set; }
        public int TemplateId { get; private set; }
        /// <summary>
        /// Stored as given; zero or a negative quantity is not rejected by this type.
        /// </summary>
        public int Quantity { get; private set; }

        public ShopBuyCommand(int entityId, int npcId, int templateId, int quantity)
        {
            EntityId = entityId;
            NpcId = npcId;
            TemplateId = templateId;
            Quantity = quantity;
        }

        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, NpcId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, TemplateId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, Quantity);
        }

        /// <summary>
        /// Fields are read back in the order Serialize wrote them, and each read advances the
        /// offset by 4.
        /// </summary>
        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            NpcId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            TemplateId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            Quantity = DeterministicSerializer.ReadInt32(buffer, ref offset);
        }

        public int GetSerializedSize()
        {
            // Four Int32 fields give 16 bytes.
            return 16;
        }
    }
}
