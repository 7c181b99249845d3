/*
 * Carries one player's fully specified TacticalOrder for an explicit set of units and converts it
 * to and from a fixed version 1 layout. The constructor, Serialize and Deserialize each call
 * Validate, so an invalid order or selection throws ArgumentException. Unlike PlayerSquadCommand,
 * the selection may never be empty.
 */
using System;
using CombatCore.Determinism;
using BrileTec.Shared.AI;

namespace BrileTec.Shared.Commands {
    /// <summary>
    /// Exact tactical order for the selected unit set.
    /// </summary>
    public struct SelectedUnitOrderCommand : IGameCommand, IDeterministicSerializable {
        /// <summary>
        /// Written as the first byte; Deserialize accepts only this exact value.
        /// </summary>
        public const byte SchemaVersion = 1;
        /// <summary>
        /// Caps the selection so its count fits the one-byte count field.
        /// </summary>
        public const int MaximumUnits = 50;

        public int PlayerId { get; private set; }
        public TacticalOrder Order { get; private set; }
        public int[] UnitIds { get; private set; }

        public SelectedUnitOrderCommand(int playerId, TacticalOrder order, int[] unitIds) {
            PlayerId = playerId;
            Order = order;
            // Copied so the caller's array can change afterwards without affecting the command; a
            // null array throws here, before Validate.
            UnitIds = (int[])unitIds.Clone();
            Validate();
        }

        public void Validate() {
            // Order.IsValid applies the order's own rules; this method adds the player rules and
            // the selection rules.
            if (PlayerId <= 0 || !Order.IsValid ||
                UnitIds == null || UnitIds.Length == 0 || UnitIds.Length > MaximumUnits) {
                throw new ArgumentException("Invalid selected-unit order.");
            }
            for (int i = 0; i < UnitIds.Length; i++) {
                if (UnitIds[i] <= 0) throw new ArgumentException("Invalid unit identity.");
                for (int j = 0; j < i; j++) {
                    if (UnitIds[i] == UnitIds[j]) throw new ArgumentException("Duplicate selected unit.");
                }
            }
        }

        public int GetSerializedSize() {
            // The 22 bytes hold the order fields BattleId, Revision, Kind, Strategy, two
            // coordinates and TargetId. Example: three units give 1 + 4 + 22 + 1 + 12 = 40.
            return 1 + 4 + 22 + 1 + (UnitIds?.Length ?? 0) * 4;
        }

        public void Serialize(Span<byte> buffer, ref int offset) {
            Validate();
            DeterministicSerializer.WriteByte(buffer, ref offset, SchemaVersion);
            DeterministicSerializer.WriteInt32(buffer, ref offset, PlayerId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, Order.BattleId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, Order.Revision);
            DeterministicSerializer.WriteByte(buffer, ref offset, (byte)Order.Kind);
            DeterministicSerializer.WriteByte(buffer, ref offset, (byte)Order.Strategy);
            DeterministicSerializer.WriteSingle(buffer, ref offset, Order.Destination.X);
            // The second coordinate comes from Destination.Y and is read back into the local z.
            DeterministicSerializer.WriteSingle(buffer, ref offset, Order.Destination.Y);
            DeterministicSerializer.WriteInt32(buffer, ref offset, Order.TargetId);
            DeterministicSerializer.WriteByte(buffer, ref offset, (byte)UnitIds.Length);
            foreach (int unitId in UnitIds) DeterministicSerializer.WriteInt32(buffer, ref offset, unitId);
        }

        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset) {
            // The length test runs before the version byte is read, so a buffer under 28 bytes
            // throws without reading anything.
            if (buffer.Length - offset < 1 + 4 + 22 + 1 ||
                DeterministicSerializer.ReadByte(buffer, ref offset) != SchemaVersion) {
                throw new ArgumentException("Unsupported or truncated selected-unit order.");
            }
            PlayerId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            int battleId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            int revision = DeterministicSerializer.ReadInt32(buffer, ref offset);
            TacticalOrderKind kind = (TacticalOrderKind)DeterministicSerializer.ReadByte(buffer, ref offset);
            ArmyStrategy strategy = (ArmyStrategy)DeterministicSerializer.ReadByte(buffer, ref offset);
            float x = DeterministicSerializer.ReadSingle(buffer, ref offset);
            float z = DeterministicSerializer.ReadSingle(buffer, ref offset);
            int targetId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            // Order is replaced before the unit count is checked, so a later failure leaves the
            // new Order in place.
            Order = new TacticalOrder(battleId, revision, kind, x, z, targetId, strategy);
            int count = DeterministicSerializer.ReadByte(buffer, ref offset);
            // A count of zero is refused here as well as in Validate.
            if (count < 1 || count > MaximumUnits || buffer.Length - offset < count * 4) {
                throw new ArgumentException("Invalid selected-unit count.");
            }
            UnitIds = new int[count];
            for (int i = 0; i < count; i++) UnitIds[i] = DeterministicSerializer.ReadInt32(buffer, ref offset);
            Validate();
        }
    }
}
