/*
 * Carries a crafting request as four Int32 values (entity, NPC, recipe, quantity) and moves them
 * into and out of a byte buffer through DeterministicSerializer. Serialize and Deserialize share
 * the caller's offset and advance it past each field, so several commands can be packed one after
 * another in the same buffer.
 */
using CombatCore.Determinism;
using System;

namespace BrileTec.Shared.Commands
{
    public struct CraftRecipeCommand : IGameCommand, IDeterministicSerializable
    {
        public int EntityId { get; private set; }
        public int NpcId { get; private set; }
        public int RecipeId { get; private set; }
        /// <summary>
        /// Any int is stored as given, including zero or a negative count; this struct checks no
        /// range.
        /// </summary>
        public int Quantity { get; private set; }

        public CraftRecipeCommand(int entityId, int npcId, int recipeId, int quantity)
        {
            EntityId = entityId;
            NpcId = npcId;
            RecipeId = recipeId;
            Quantity = quantity;
        }

        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, NpcId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, RecipeId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, Quantity);
        }

        /// <summary>
        /// Fields are read back in the order Serialize wrote them. Because this assigns the
        /// struct's own fields, call it on a variable and not on a temporary copy.
        /// </summary>
        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            NpcId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            RecipeId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            Quantity = DeterministicSerializer.ReadInt32(buffer, ref offset);
        }

        public int GetSerializedSize()
        {
            // Four Int32 fields of 4 bytes each give 16 bytes; change this whenever a field is
            // added or removed.
            return 16;
        }
    }
}
