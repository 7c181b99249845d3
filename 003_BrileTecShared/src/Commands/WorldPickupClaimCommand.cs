/*
 * Names the claiming entity and the pickup as two Int32 values, written and read in that order;
 * together they advance the caller's offset by 8 bytes.
 */
using CombatCore.Determinism;
using System;

namespace BrileTec.Shared.Commands
{
    ///<summary>
    ///Claim a world-spawned pickup.
    ///</summary>
    public struct WorldPickupClaimCommand : IGameCommand, IDeterministicSerializable
    {
        public int EntityId { get; private set; }
        public int PickupId { get; private set; }

        public WorldPickupClaimCommand(int entityId, int pickupId)
        {
            EntityId = entityId;
            PickupId = pickupId;
        }

        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, PickupId);
        }

        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            // PickupId follows EntityId, matching Serialize.
            PickupId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        }

        public int GetSerializedSize()
        {
            // Two Int32 fields give 8 bytes.
            return 8;
        }
    }
}
