/*
 * Three placement commands cover a tower, a single build piece and a straight line of pieces. Each
 * is written as a fixed block of ints through DeterministicSerializer, and the two single
 * placements also include one Vector3. Every command carries the issuing player and a TargetTick,
 * and the single placements send both a world Position and grid coordinates. GetSerializedSize
 * returns hard-coded constants, so a field that is added or moved must change Serialize,
 * Deserialize and that constant together.
 */
using System;
using CombatCore.Determinism;

namespace BrileTec.Shared.Commands
{
    /// <summary>
    /// Position and GridX/GridZ are stored independently. Nothing here checks that they describe
    /// the same cell.
    /// </summary>
    public struct PlaceTowerCommand : IGameCommand
    {
        public PlaceTowerCommand(int playerId, System.Numerics.Vector3 position, int gridX, int gridZ, int optionId, int targetTick)
        {
            PlayerId = playerId; Position = position; GridX = gridX; GridZ = gridZ; OptionId = optionId; TargetTick = targetTick;
        }
        public int PlayerId { get; private set; }
        public System.Numerics.Vector3 Position { get; private set; }
        public int GridX { get; private set; }
        public int GridZ { get; private set; }
        public int OptionId { get; private set; }
        public int TargetTick { get; private set; }

        /// <summary>
        /// The order is player, position, grid X, grid Z, option, tick. Deserialize reads in
        /// exactly this order, because fields are located only by position.
        /// </summary>
        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, PlayerId);
            DeterministicSerializer.WriteVector3(buffer, ref offset, Position);
            DeterministicSerializer.WriteInt32(buffer, ref offset, GridX);
            DeterministicSerializer.WriteInt32(buffer, ref offset, GridZ);
            DeterministicSerializer.WriteInt32(buffer, ref offset, OptionId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, TargetTick);
        }
        
        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            PlayerId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            Position = DeterministicSerializer.ReadVector3(buffer, ref offset);
            GridX = DeterministicSerializer.ReadInt32(buffer, ref offset);
            GridZ = DeterministicSerializer.ReadInt32(buffer, ref offset);
            OptionId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            TargetTick = DeterministicSerializer.ReadInt32(buffer, ref offset);
        }
        
        /// <summary>
        /// 32 = five 4-byte ints (player, grid X, grid Z, option, tick) plus 12 bytes for the three
        /// float components of the Vector3.
        /// </summary>
        public int GetSerializedSize() => 32;
    }

    /// <summary>
    /// The layout differs from the tower command: TemplateId sits between PlayerId and Position,
    /// and Rotation takes the place of OptionId.
    /// </summary>
    public struct PlaceBuildPieceCommand : IGameCommand
    {
        public PlaceBuildPieceCommand(int playerId, int templateId, System.Numerics.Vector3 position, int gridX, int gridZ, int rotation, int targetTick)
        {
            PlayerId = playerId; TemplateId = templateId; Position = position; GridX = gridX; GridZ = gridZ; Rotation = rotation; TargetTick = targetTick;
        }
        public int PlayerId { get; private set; }
        public int TemplateId { get; private set; }
        public System.Numerics.Vector3 Position { get; private set; }
        public int GridX { get; private set; }
        public int GridZ { get; private set; }
        /// <summary>
        /// Rotation is an int carried unchanged, and no range is enforced here.
        /// </summary>
        public int Rotation { get; private set; }
        public int TargetTick { get; private set; }

        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, PlayerId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, TemplateId);
            DeterministicSerializer.WriteVector3(buffer, ref offset, Position);
            DeterministicSerializer.WriteInt32(buffer, ref offset, GridX);
            DeterministicSerializer.WriteInt32(buffer, ref offset, GridZ);
            DeterministicSerializer.WriteInt32(buffer, ref offset, Rotation);
            DeterministicSerializer.WriteInt32(buffer, ref offset, TargetTick);
        }
        
        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            PlayerId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            TemplateId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            Position = DeterministicSerializer.ReadVector3(buffer, ref offset);
            GridX = DeterministicSerializer.ReadInt32(buffer, ref offset);
            GridZ = DeterministicSerializer.ReadInt32(buffer, ref offset);
            Rotation = DeterministicSerializer.ReadInt32(buffer, ref offset);
            TargetTick = DeterministicSerializer.ReadInt32(buffer, ref offset);
        }
        
        /// <summary>
        /// 36 = six 4-byte ints (24) plus 12 bytes for the Vector3.
        /// </summary>
        public int GetSerializedSize() => 36;
    }

    /// <summary>
    /// Describes a run of pieces only by its start and end grid cells and sends no world Position.
    /// </summary>
    public struct PlaceBuildLineCommand : IGameCommand
    {
        public PlaceBuildLineCommand(int playerId, int templateId, int startGridX, int startGridZ, int endGridX, int endGridZ, int rotation, int targetTick)
        {
            PlayerId = playerId;
            TemplateId = templateId;
            StartGridX = startGridX;
            StartGridZ = startGridZ;
            EndGridX = endGridX;
            EndGridZ = endGridZ;
            Rotation = rotation;
            TargetTick = targetTick;
        }

        public int PlayerId { get; private set; }
        public int TemplateId { get; private set; }
        public int StartGridX { get; private set; }
        public int StartGridZ { get; private set; }
        public int EndGridX { get; private set; }
        public int EndGridZ { get; private set; }
        public int Rotation { get; private set; }
        public int TargetTick { get; private set; }

        /// <summary>
        /// Eight ints in constructor order. Deserialize reads them back in the same sequence.
        /// </summary>
        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, PlayerId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, TemplateId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, StartGridX);
            DeterministicSerializer.WriteInt32(buffer, ref offset, StartGridZ);
            DeterministicSerializer.WriteInt32(buffer, ref offset, EndGridX);
            DeterministicSerializer.WriteInt32(buffer, ref offset, EndGridZ);
            DeterministicSerializer.WriteInt32(buffer, ref offset, Rotation);
            DeterministicSerializer.WriteInt32(buffer, ref offset, TargetTick);
        }

        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            PlayerId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            TemplateId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            StartGridX = DeterministicSerializer.ReadInt32(buffer, ref offset);
            StartGridZ = DeterministicSerializer.ReadInt32(buffer, ref offset);
            EndGridX = DeterministicSerializer.ReadInt32(buffer, ref offset);
            EndGridZ = DeterministicSerializer.ReadInt32(buffer, ref offset);
            Rotation = DeterministicSerializer.ReadInt32(buffer, ref offset);
            TargetTick = DeterministicSerializer.ReadInt32(buffer, ref offset);
        }

        /// <summary>
        /// 32 = eight 4-byte ints. It equals PlaceTowerCommand's size only by arithmetic, and the
        /// two layouts differ.
        /// </summary>
        public int GetSerializedSize() => 32;
    }
}
