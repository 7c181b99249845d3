/*
 * Carries a shop sale as four Int32 values (entity, NPC, inventory slot, quantity), written and
 * read in that order at the caller's offset.
 */
using CombatCore.Determinism;
using System;

namespace BrileTec.Shared.Commands
{
    ///<summary>
    ///Sell from an NPC shop. TemplateId/BasePrice/PlayerLevel are server-derived;
    ///client supplies the inventory slot index and quantity.
    ///</summary>
    public struct ShopSellCommand : IGameCommand, IDeterministicSerializable
    {
        public int EntityId { get; private set; }
        public int NpcId { get; private set; }
        /// <summary>
        /// Refers to a slot in the seller's inventory, not to an item template; any int is stored
        /// as sent.
        /// </summary>
        public int InventorySlot { get; private set; }
        public int Quantity { get; private set; }

        public ShopSellCommand(int entityId, int npcId, int inventorySlot, int quantity)
        {
            EntityId = entityId;
            NpcId = npcId;
            InventorySlot = inventorySlot;
            Quantity = quantity;
        }

        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, NpcId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, InventorySlot);
            DeterministicSerializer.WriteInt32(buffer, ref offset, Quantity);
        }

        /// <summary>
        /// The read order must match Serialize, because slot and quantity are both plain Int32
        /// values and a swap would go unnoticed.
        /// </summary>
        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            NpcId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            InventorySlot = DeterministicSerializer.ReadInt32(buffer, ref offset);
            Quantity = DeterministicSerializer.ReadInt32(buffer, ref offset);
        }

        public int GetSerializedSize()
        {
            // Four Int32 fields give 16 bytes.
            return 16;
        }
    }
}
