/*
 * Encodes a player's squad view as a versioned binary body, then wraps that body in a 9-byte
 * header and Deflate compression. The view covers groups, optional commander automation, army and
 * organization JSON, units and command receipts. ToBytes always emits version 4. FromBytes
 * decompresses bodies whose first byte is 3 or 4 and passes any other leading byte straight to
 * ReadDecoded as an uncompressed body, and ReadDecoded only admits versions 1 to 4. ReadDecoded
 * reads fields in exactly the order ToBytes writes them and reads newer fields only when the
 * body's version includes them, so any layout change must be made on both sides.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.IO.Compression;
using System.Text.Json;

namespace BrileTec.Shared.Networking;

public static class PlayerSquadSectionSerializer
{
    /// <summary>
    /// Writes a JSON value as an int32 byte length followed by its UTF-8 bytes, refusing anything
    /// over 131072 bytes (128 KiB) so ReadJson's matching cap accepts all it writes.
    /// </summary>
    private static void WriteJson<T>(BinaryWriter writer, T value)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(value);
        if (payload.Length > 131072) throw new InvalidDataException("Organization record too large.");
        writer.Write(payload.Length);
        writer.Write(payload);
    }
    private static T? ReadJson<T>(BinaryReader reader)
    {
        var length = reader.ReadInt32();
        // The length must also fit in the bytes left in the stream, so a corrupt prefix fails here
        // instead of ReadBytes returning fewer bytes than claimed.
        if (length < 0 || length > 131072 || length > reader.BaseStream.Length - reader.BaseStream.Position)
            throw new InvalidDataException("Invalid organization length.");
        // A JSON literal null deserializes to null, which is why the result is nullable; malformed
        // JSON is rethrown as InvalidDataException to match the other errors.
        try { return JsonSerializer.Deserialize<T>(reader.ReadBytes(length)); }
        catch (JsonException exception) { throw new InvalidDataException("Invalid organization JSON.", exception); }
    }
    public static byte[] ToBytes(AI.PlayerSquadView view)
    {
        using var raw = new MemoryStream();
        using (var writer = new BinaryWriter(raw))
        {
            // This is the version byte of the raw body, and FromBytes requires it to equal the
            // outer header's version byte.
            writer.Write((byte)4);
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
                // This is a presence flag: the eleven automation fields follow only when it is
                // true, matching the version 2 and later reader.
                writer.Write(group.Automation != null);
                if (group.Automation is { } a)
                {
                    writer.Write(a.CommanderId); writer.Write(a.Epoch); writer.Write(a.Automatic);
                    writer.Write(a.PauseUntilTick); writer.Write(a.ArenaIndex);
                    writer.Write(a.CenterX); writer.Write(a.CenterZ); writer.Write(a.CenterPinned);
                    writer.Write(a.PlayerOrderPending); writer.Write((byte)a.Activity); writer.Write(a.LastDecisionTick);
                }
            }
            // The JSON blocks come after all fixed group records: first the army, then an
            // organization and decisions pair for each group in group order, which ReadDecoded
            // relies on.
            WriteJson(writer, view.Army);
            foreach (var group in view.Groups) { WriteJson(writer, group.Organization); WriteJson(writer, group.Decisions); }
            writer.Write(view.Units.Count);
            foreach (var u in view.Units)
            {
                writer.Write(u.Id); writer.Write(u.GroupId); writer.Write(u.BattleId);
                writer.Write((byte)u.Family); writer.Write((byte)u.Role);
                writer.Write(u.X); writer.Write(u.Z); writer.Write(u.Radius);
                writer.Write(u.Health); writer.Write(u.MaxHealth);
                writer.Write((byte)u.Stance);
                writer.Write((byte)u.Position);
                writer.Write((byte)u.TemporaryStance);
                writer.Write(u.StanceExpiryTick);
                writer.Write(u.RegroupExpiryTick);
                writer.Write(u.Revision);
                writer.Write(u.ProtectTargetId);
                // 255 marks a unit with no order and the reader maps it back to null, so no order
                // kind may use that byte value.
                writer.Write(u.Order.HasValue ? (byte)u.Order.Value : (byte)255);
                writer.Write((byte)u.Status);
                writer.Write(u.HomeX);
                writer.Write(u.HomeZ);
                writer.Write((byte)u.Activity);
                writer.Write((byte)u.Formation);
            }
            writer.Write(view.Receipts.Count);
            foreach (var r in view.Receipts) { writer.Write(r.Revision); writer.Write((byte)r.Result); writer.Write(r.Count); }
            // This is the same 4 MiB ceiling that FromBytes and ReadDecoded enforce when decoding.
            if (raw.Length > 4 * 1024 * 1024) throw new InvalidDataException("Squad section too large.");
        }

        var input = raw.ToArray();
        using var output = new MemoryStream();
        using (var prefix = new BinaryWriter(output))
        {
            // Header layout: byte 0 is the version, bytes 1-4 hold the uncompressed length, and
            // bytes 5-8 hold the compressed length, written as 0 and patched once compression
            // finishes.
            prefix.Write((byte)4);
            prefix.Write(input.Length);
            prefix.Write(0);
            // leaveOpen keeps output usable after the DeflateStream is disposed, and disposing it
            // here flushes the final compressed block so output.Length is complete before the
            // patch.
            using (var deflate = new DeflateStream(output, CompressionLevel.Fastest, true)) deflate.Write(input);
            // GetBuffer exposes the backing array so the placeholder is overwritten in place; for
            // example, 500 bytes of output record 491 as the compressed length.
            BinaryPrimitives.WriteInt32LittleEndian(output.GetBuffer().AsSpan(5, 4), checked((int)output.Length - 9));
            return output.ToArray();
        }
    }

    public static AI.PlayerSquadView FromBytes(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length == 0 || bytes.Length > 4 * 1024 * 1024) throw new InvalidDataException("Invalid squad section size.");
        // Any first byte other than 3 or 4 is passed on uncompressed, and ReadDecoded then rejects
        // it unless it is 1 or 2.
        if (bytes[0] != 3 && bytes[0] != 4) return ReadDecoded(bytes);
        if (bytes.Length < 9) throw new InvalidDataException("Missing squad expansion length.");
        var expanded = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(1));
        if (expanded < 1 || expanded > 4 * 1024 * 1024) throw new InvalidDataException("Invalid squad expansion length.");
        var encoded = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(5));
        // The declared compressed size must match the remaining bytes exactly, so extra or missing
        // tail bytes are rejected before decompression starts.
        if (encoded != bytes.Length - 9) throw new InvalidDataException("Invalid compressed squad length or trailing bytes.");
        using var source = new MemoryStream(bytes.Slice(9).ToArray(), false);
        using var deflate = new DeflateStream(source, CompressionMode.Decompress);
        // The buffer is allocated from the validated expanded length, so it is at most 4 MiB
        // whatever the compressed data contains.
        var decoded = new byte[expanded];
        try { deflate.ReadExactly(decoded); }
        catch (EndOfStreamException ex) { throw new InvalidDataException("Truncated squad expansion.", ex); }
        // Reading one more byte detects a stream that decompresses to more than the declared
        // length.
        if (deflate.ReadByte() != -1) throw new InvalidDataException("Expanded squad section exceeds its declared length.");
        // expanded is at least 1, so decoded[0] always exists.
        if (decoded[0] != bytes[0]) throw new InvalidDataException("Invalid expanded squad version.");
        return ReadDecoded(decoded);
    }

    private static AI.PlayerSquadView ReadDecoded(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length > 4 * 1024 * 1024) throw new InvalidDataException("Squad section too large.");
        using var stream = new MemoryStream(bytes.ToArray(), false);
        // A body that ends before its fields are all read makes BinaryReader throw
        // EndOfStreamException rather than InvalidDataException.
        using var reader = new BinaryReader(stream);
        // Reads an int32 count and rejects negative values or values above max before the count
        // sizes an array.
        int ReadCount(int max)
        { int c = reader.ReadInt32(); if (c < 0 || c > max) throw new InvalidDataException("Invalid squad count."); return c; }
        var version = reader.ReadByte();
        if (version is not (1 or 2 or 3 or 4)) throw new InvalidDataException("Unsupported squad section.");
        var owner = reader.ReadInt32();
        var tick = reader.ReadInt32();
        var revision = reader.ReadInt32();
        var groups = new AI.SquadGroupView[ReadCount(4096)];
        for (int i = 0; i < groups.Length; i++)
        {
            groups[i] = new AI.SquadGroupView(reader.ReadInt32(), reader.ReadBoolean(), (GameData.CreatureClass)reader.ReadByte(), (AI.SquadCombatRole)reader.ReadByte());
            // Version 1 bodies have no automation flag; from version 2 onward, a false flag leaves
            // Automation unset.
            if (version >= 2 && reader.ReadBoolean())
            {
                var automation = new AI.SquadAutomationView(
                    reader.ReadInt32(), reader.ReadInt32(), reader.ReadBoolean(), reader.ReadInt32(), reader.ReadInt32(),
                    reader.ReadSingle(), reader.ReadSingle(), reader.ReadBoolean(), reader.ReadBoolean(), (AI.CommanderActivity)reader.ReadByte(), reader.ReadInt32());
                // Only the ids, epoch, arena index, center coordinates and activity are checked,
                // and NaN or infinite centers are refused.
                if (automation.CommanderId < 0 || automation.Epoch < 0 || automation.ArenaIndex < 0 || !float.IsFinite(automation.CenterX) || !float.IsFinite(automation.CenterZ) || !Enum.IsDefined(automation.Activity)) throw new InvalidDataException("Invalid commander state.");
                // The with expression copies the group with the automation attached and keeps the
                // fields read above.
                groups[i] = groups[i] with { Automation = automation };
            }
        }
        AI.ArmyCommandView? army = null;
        if (version >= 3)
        {
            army = ReadJson<AI.ArmyCommandView>(reader);
            // A null army is allowed, but a non-null one must have non-negative ids and epoch and
            // a status of exactly active or inactive.
            if (army != null && (army.CommanderId < 0 || army.CommanderGroupId < 0 || army.Epoch < 0 || army.Status is not ("active" or "inactive")))
                throw new InvalidDataException("Invalid army state.");
            for (int i = 0; i < groups.Length; i++)
            {
                var organization = ReadJson<AI.SquadOrganization>(reader);
                // A missing decisions array becomes empty; otherwise it holds at most 32 entries,
                // each with a non-null id of up to 128 characters, a reason of up to 200 and one
                // of the listed statuses.
                var decisions = ReadJson<AI.CommanderDecisionReceipt[]>(reader) ?? Array.Empty<AI.CommanderDecisionReceipt>();
                if ((organization != null && !AI.ArmyOrganizationValidation.Valid(organization)) ||
                    decisions.Length > 32 || decisions.Any(d => d == null || d.Id is null or { Length: > 128 } || d.Reason is { Length: > 200 } || d.Status is not ("queued" or "applied" or "rejected" or "expired" or "recorded" or "durably_recorded")))
                    throw new InvalidDataException("Invalid organization section.");
                groups[i] = groups[i] with { Organization = organization, Decisions = decisions };
            }
        }
        // Units are capped at 4096, like groups.
        var units = new AI.SquadUnitView[ReadCount(4096)];
        for (int i = 0; i < units.Length; i++)
        {
            var id = reader.ReadInt32(); var group = reader.ReadInt32(); var battle = reader.ReadInt32();
            var family = (GameData.CreatureClass)reader.ReadByte(); var role = (AI.SquadCombatRole)reader.ReadByte();
            var x = reader.ReadSingle(); var z = reader.ReadSingle(); var radius = reader.ReadSingle();
            var health = reader.ReadSingle(); var max = reader.ReadSingle();
            // Position, radius and health must all be finite, so a NaN or infinity in any unit
            // rejects the whole section.
            if (!float.IsFinite(x) || !float.IsFinite(z) || !float.IsFinite(radius) || !float.IsFinite(health) || !float.IsFinite(max))
                throw new InvalidDataException("Invalid squad coordinates.");
            var stance = (AI.SquadStance)reader.ReadByte();
            var position = (AI.SquadPositionMode)reader.ReadByte();
            var temporary = (AI.SquadStance)reader.ReadByte();
            var stanceExpires = reader.ReadInt32();
            var regroupExpires = reader.ReadInt32();
            var rev = reader.ReadInt32();
            var protect = reader.ReadInt32();
            var order = reader.ReadByte();
            // The status byte and the two home coordinates are read inside this constructor call,
            // in argument order, after the order byte.
            units[i] = new AI.SquadUnitView(id, group, battle, family, role, x, z, radius, health, max, stance, position, temporary, stanceExpires, regroupExpires, rev, protect, order == 255 ? null : (AI.TacticalOrderKind)order, (AI.TacticalOrderStatus)reader.ReadByte(), reader.ReadSingle(), reader.ReadSingle());
            if (!float.IsFinite(units[i].HomeX) || !float.IsFinite(units[i].HomeZ)) throw new InvalidDataException("Invalid squad home.");
            // Bodies older than version 4 carry no activity or formation bytes, so those fields
            // keep whatever the view's constructor set.
            if (version >= 4)
            {
                var activity = (AI.SquadActivity)reader.ReadByte();
                var formation = (AI.SquadFormation)reader.ReadByte();
                if (!Enum.IsDefined(activity) || !Enum.IsDefined(formation)) throw new InvalidDataException("Invalid movement state.");
                units[i] = units[i] with { Activity = activity, Formation = formation };
            }
        }
        // Receipts are capped at 128, far below the group and unit limits.
        var receipts = new AI.SquadCommandReceipt[ReadCount(128)];
        for (int i = 0; i < receipts.Length; i++) receipts[i] = new AI.SquadCommandReceipt(reader.ReadInt32(), (AI.SquadCommandResult)reader.ReadByte(), reader.ReadInt32());
        // The body must be consumed exactly, because leftover bytes mean the layout does not match
        // the version.
        if (stream.Position != stream.Length) throw new InvalidDataException("Trailing squad section bytes.");
        // The arrays are wrapped as read-only lists, and Army stays null for bodies older than
        // version 3.
        return new AI.PlayerSquadView(owner, tick, revision, Array.AsReadOnly(groups), Array.AsReadOnly(units), Array.AsReadOnly(receipts)) { Army = army };
    }
}
