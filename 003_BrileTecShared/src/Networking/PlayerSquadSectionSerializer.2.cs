/*
 * Serializes a player's squad view into a BinaryWriter stream and reads it back with bounds and
 * finiteness checks. The stream holds a header, then groups with optional commander automation
 * state, then units, then command receipts. Each section is prefixed by an Int32 count. The format
 * carries no field tags, so writer and reader must visit fields in the same order and with the
 * same widths. The writer emits version 2, and the reader also accepts version 1, which lacks the
 * per-group automation block.
 */
using System.IO;
using GameData = BrileTec.Shared.GameData;
using BrileTec.Shared.AI;

namespace BrileTec.Shared.Networking;

public static class PlayerSquadSectionSerializer
{
    public static byte[] ToBytes(PlayerSquadView view)
    {
        using var memory = new MemoryStream();
        using var writer = new BinaryWriter(memory);
        // Version 2 adds a presence byte after each group and, when that byte is set, the
        // automation block.
        writer.Write((byte)2);
        writer.Write(view.OwnerId);
        writer.Write(view.Tick);
        writer.Write(view.Revision);
        writer.Write(view.Groups.Count);
        foreach (var group in view.Groups)
        {
            writer.Write(group.Id);
            writer.Write(group.Manual);
            writer.Write((byte)group.Family);
            writer.Write((byte)group.Role);
            // The automation fields follow only when this flag is true, matching the reader's
            // conditional read.
            writer.Write(group.Automation is not null);
            if (group.Automation is { } automation)
            {
                writer.Write(automation.CommanderId);
                writer.Write(automation.Epoch);
                writer.Write(automation.Automatic);
                writer.Write(automation.PauseUntilTick);
                writer.Write(automation.ArenaIndex);
                writer.Write(automation.CenterX);
                writer.Write(automation.CenterZ);
                writer.Write(automation.CenterPinned);
                writer.Write(automation.PlayerOrderPending);
                writer.Write((byte)automation.Activity);
                writer.Write(automation.LastDecisionTick);
            }
        }
        writer.Write(view.Units.Count);
        foreach (var unit in view.Units)
        {
            writer.Write(unit.Id);
            writer.Write(unit.GroupId);
            writer.Write(unit.BattleId);
            writer.Write((byte)unit.Family);
            writer.Write((byte)unit.Role);
            writer.Write(unit.X);
            writer.Write(unit.Z);
            writer.Write(unit.Radius);
            writer.Write(unit.Health);
            writer.Write(unit.MaxHealth);
            writer.Write((byte)unit.Stance);
            writer.Write((byte)unit.Position);
            writer.Write((byte)unit.TemporaryStance);
            writer.Write(unit.StanceExpiryTick);
            writer.Write(unit.RegroupExpiryTick);
            writer.Write(unit.Revision);
            writer.Write(unit.ProtectTargetId);
            // A missing order is encoded as 255, so an order kind whose value is 255 would decode
            // as absent.
            writer.Write(unit.Order.HasValue ? (byte)unit.Order.Value : byte.MaxValue);
            writer.Write((byte)unit.Status);
            writer.Write(unit.HomeX);
            writer.Write(unit.HomeZ);
        }
        writer.Write(view.Receipts.Count);
        foreach (var receipt in view.Receipts)
        {
            writer.Write(receipt.Revision);
            writer.Write((byte)receipt.Result);
            writer.Write(receipt.Count);
        }
        // ToArray copies only the bytes written, so the result carries no unused stream capacity.
        return memory.ToArray();
    }

    public static PlayerSquadView FromBytes(ReadOnlySpan<byte> bytes)
    {
        // Rejects inputs over 512,000 bytes before the span is copied into a stream.
        if (bytes.Length > 512 * 1000) throw new InvalidDataException("Squad section too large.");
        using var memory = new MemoryStream(bytes.ToArray(), writable: false);
        using var reader = new BinaryReader(memory);
        // Reads an Int32 section count and rejects negatives or values above the given cap, so a
        // forged count cannot allocate a huge array.
        int ReadCount(int max)
        {
            int value = reader.ReadInt32();
            if (value is < 0 || value > max)
                throw new InvalidDataException("Invalid squad count.");
            return value;
        }
        byte version = reader.ReadByte();
        // Any other version byte throws, since versions 1 and 2 share the rest of the layout.
        if (version is not (1 or 2))
            throw new InvalidDataException("Unsupported squad section.");
        int ownerId = reader.ReadInt32();
        int tick = reader.ReadInt32();
        int revision = reader.ReadInt32();
        var groups = new SquadGroupView[ReadCount(4096)];
        for (int i = 0; i < groups.Length; i++)
        {
            groups[i] = new SquadGroupView(
                reader.ReadInt32(), reader.ReadBoolean(),
                (GameData.CreatureClass)reader.ReadByte(), (SquadCombatRole)reader.ReadByte());
            // Version 1 sections have no presence byte, so groups decoded from them never carry
            // automation.
            if (version >= 2 && reader.ReadBoolean())
            {
                var state = new SquadAutomationView(
                    reader.ReadInt32(), reader.ReadInt32(), reader.ReadBoolean(),
                    reader.ReadInt32(), reader.ReadInt32(), reader.ReadSingle(), reader.ReadSingle(),
                    reader.ReadBoolean(), reader.ReadBoolean(),
                    (CommanderActivity)reader.ReadByte(), reader.ReadInt32());
                // Rejects negative identifiers, epochs or arena indexes, non-finite centers and
                // undefined activity values.
                if (state.CommanderId < 0 || state.Epoch < 0 || state.ArenaIndex < 0
                    || !float.IsFinite(state.CenterX) || !float.IsFinite(state.CenterZ)
                    || !Enum.IsDefined(state.Activity))
                    throw new InvalidDataException("Invalid commander state.");
                // The group is replaced by a copy that carries the decoded automation state.
                groups[i] = groups[i] with { Automation = state };
            }
        }
        var units = new SquadUnitView[ReadCount(4096)];
        for (int i = 0; i < units.Length; i++)
        {
            int unitId = reader.ReadInt32();
            int groupId = reader.ReadInt32();
            int battleId = reader.ReadInt32();
            var family = (GameData.CreatureClass)reader.ReadByte();
            var role = (SquadCombatRole)reader.ReadByte();
            float x = reader.ReadSingle();
            float z = reader.ReadSingle();
            float radius = reader.ReadSingle();
            float health = reader.ReadSingle();
            float maxHealth = reader.ReadSingle();
            // NaN or infinite position, radius or health values are rejected before the view is
            // built.
            if (!float.IsFinite(x) || !float.IsFinite(z) || !float.IsFinite(radius)
                || !float.IsFinite(health) || !float.IsFinite(maxHealth))
                throw new InvalidDataException("Invalid squad coordinates.");
            var stance = (SquadStance)reader.ReadByte();
            var position = (SquadPositionMode)reader.ReadByte();
            var temporaryStance = (SquadStance)reader.ReadByte();
            int stanceExpiry = reader.ReadInt32();
            int regroupExpiry = reader.ReadInt32();
            int unitRevision = reader.ReadInt32();
            int protectTargetId = reader.ReadInt32();
            byte order = reader.ReadByte();
            // C# evaluates arguments left to right, so the status byte and home coordinates are
            // read here after the order byte, matching the write order.
            var result = new SquadUnitView(
                unitId, groupId, battleId, family, role, x, z, radius, health, maxHealth,
                stance, position, temporaryStance, stanceExpiry, regroupExpiry, unitRevision, protectTargetId,
                order == byte.MaxValue ? null : (TacticalOrderKind)order,
                (TacticalOrderStatus)reader.ReadByte(), reader.ReadSingle(), reader.ReadSingle());
            if (!float.IsFinite(result.HomeX) || !float.IsFinite(result.HomeZ))
                throw new InvalidDataException("Invalid squad home.");
            units[i] = result;
        }
        var receipts = new SquadCommandReceipt[ReadCount(128)];
        for (int i = 0; i < receipts.Length; i++)
            receipts[i] = new SquadCommandReceipt(reader.ReadInt32(), (SquadCommandResult)reader.ReadByte(), reader.ReadInt32());
        // Running out of data earlier throws EndOfStreamException from BinaryReader; this check
        // covers the opposite case of extra bytes.
        if (memory.Position != memory.Length)
            throw new InvalidDataException("Trailing squad section bytes.");
        // The arrays are wrapped read-only, so the returned view's lists cannot be changed through
        // it.
        return new PlayerSquadView(
            ownerId, tick, revision, Array.AsReadOnly(groups), Array.AsReadOnly(units), Array.AsReadOnly(receipts));
    }
}
