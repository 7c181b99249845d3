using System.Buffers.Binary;
using System.IO;
using System.Text;
using BrileTec.Shared.Social;

namespace BrileTec.Shared.Networking;

/// <summary>
/// A viewer's social roster: an optional notice, the viewer's clan, friends,
/// clan members and inbound clan invites.
/// </summary>
public sealed record SocialRosterView(
    int ViewerId,
    SocialNotice? Notice,
    SocialClanSummary? Clan,
    IReadOnlyList<SocialContactRow> Friends,
    IReadOnlyList<SocialContactRow> ClanMembers,
    IReadOnlyList<SocialClanInviteRow> ClanInvites);

/// <summary>
/// Binary codec for <see cref="SocialRosterView"/>. Decoding is bounded and
/// rejects oversized lists, oversized names and trailing bytes.
/// 
/// Version 1, in order:
///   byte  version
///   i32   viewer id
///   byte  notice present          [ i32 sequence, byte code, str subject ]
///   byte  clan present            [ i32 id, str name, str tag, i32 leader ]
///   byte  friend count, then per row [
///         i32  handle, i32 player, byte flags,
///         sbyte arena (clamped to -1..127),
///         u16  last seen days (clamped),
///         str  name ]
///   byte  clan member count, then the same rows
///   byte  invite count, then per row [ i32 clan id, str name, str tag, str inviter ]
/// Each str is one byte of length then at most <see cref="MaxNameBytes"/> bytes
/// of UTF-8, cut back to a whole character when longer.
/// </summary>
public static class SocialRosterSectionSerializer
{
    public const byte Version = 1;
    /// <summary>
    /// Every str is capped at this many bytes on both sides, so the one-byte length prefix never
    /// exceeds 96 and always fits.
    /// </summary>
    public const int MaxNameBytes = 96;

    public static byte[] ToBytes(SocialRosterView view)
    {
        ArgumentNullException.ThrowIfNull(view);
        // These caps match the ones FromBytes enforces and keep every count under 256, so the byte
        // casts of the counts never wrap. Checking before writing anything means an oversized
        // roster produces no partial output.
        if (view.Friends.Count > 170 ||
            view.ClanMembers.Count > 100 ||
            view.ClanInvites.Count > 8)
        {
            throw new InvalidDataException("SocialRoster exceeds its caps.");
        }

        using MemoryStream stream = new(512);
        using BinaryWriter writer = new(stream);
        // BinaryWriter writes integers little-endian, which is what the BinaryPrimitives reads in
        // FromBytes expect.
        writer.Write(Version);
        writer.Write(view.ViewerId);
        // The presence byte is always written, and the fields follow only when it is 1, so the
        // reader must branch on the same byte.
        writer.Write((byte)(view.Notice is null ? 0 : 1));
        if (view.Notice is { } notice)
        {
            writer.Write(notice.Sequence);
            writer.Write((byte)notice.Code);
            WriteName(writer, notice.Subject);
        }

        writer.Write((byte)(view.Clan is null ? 0 : 1));
        if (view.Clan is { } clan)
        {
            writer.Write(clan.ClanId);
            WriteName(writer, clan.Name);
            WriteName(writer, clan.Tag);
            writer.Write(clan.LeaderHandle);
        }

        WriteContacts(writer, view.Friends);
        WriteContacts(writer, view.ClanMembers);
        // The write order must mirror FromBytes exactly; the format has no field tags to
        // resynchronise on.
        writer.Write((byte)view.ClanInvites.Count);
        foreach (SocialClanInviteRow invite in view.ClanInvites)
        {
            writer.Write(invite.ClanId);
            WriteName(writer, invite.ClanName);
            WriteName(writer, invite.Tag);
            WriteName(writer, invite.InviterName);
        }

        writer.Flush();
        return stream.ToArray();
    }

    public static SocialRosterView FromBytes(ReadOnlySpan<byte> data)
    {
        // offset only ever advances through the Read helpers, each of which checks the remaining
        // length before reading.
        int offset = 0;
        byte version = ReadByte(data, ref offset);
        if (version != Version)
        {
            throw new InvalidDataException(
                $"SocialRoster version {version} is not {Version}.");
        }

        int viewerId = ReadInt32(data, ref offset);
        SocialNotice? notice = null;
        // Any nonzero presence byte is taken as present, not just 1.
        if (ReadByte(data, ref offset) != 0)
        {
            int sequence = ReadInt32(data, ref offset);
            SocialResultCode code = (SocialResultCode)ReadByte(data, ref offset);
            notice = new SocialNotice(sequence, code, ReadName(data, ref offset));
        }

        SocialClanSummary? clan = null;
        if (ReadByte(data, ref offset) != 0)
        {
            int clanId = ReadInt32(data, ref offset);
            string name = ReadName(data, ref offset);
            string tag = ReadName(data, ref offset);
            clan = new SocialClanSummary(clanId, name, tag, ReadInt32(data, ref offset));
        }

        // Friends must be read before clan members; the two lists share one row layout and differ
        // only in cap.
        SocialContactRow[] friends = ReadContacts(data, ref offset, 170);
        SocialContactRow[] clanMembers =
            ReadContacts(data, ref offset, 100);
        byte inviteCount = ReadByte(data, ref offset);
        // The cap is checked before the array is allocated, so a hostile count cannot force a
        // large allocation.
        if (inviteCount > 8)
        {
            throw new InvalidDataException("SocialRoster carries too many clan invites.");
        }

        SocialClanInviteRow[] invites = new SocialClanInviteRow[inviteCount];
        for (int i = 0; i < invites.Length; i++)
        {
            int clanId = ReadInt32(data, ref offset);
            string name = ReadName(data, ref offset);
            string tag = ReadName(data, ref offset);
            invites[i] = new SocialClanInviteRow(clanId, name, tag, ReadName(data, ref offset));
        }

        // A payload that parses cleanly but has extra bytes is rejected, so a length or version
        // mismatch surfaces here.
        if (offset != data.Length)
        {
            throw new InvalidDataException("SocialRoster payload has trailing bytes.");
        }

        return new SocialRosterView(viewerId, notice, clan, friends, clanMembers, invites);
    }

    static void WriteContacts(BinaryWriter writer, IReadOnlyList<SocialContactRow> rows)
    {
        // The count is written as one byte; ToBytes has already capped it at 170 or 100.
        writer.Write((byte)rows.Count);
        foreach (SocialContactRow row in rows)
        {
            writer.Write(row.Handle);
            writer.Write(row.PlayerId);
            writer.Write((byte)row.Flags);
            // Arena is clamped to the sbyte range used on the wire, so for example 300 is sent as
            // 127 and -5 as -1.
            writer.Write((sbyte)Math.Clamp(row.Arena, -1, 127));
            // A value above 65535 days is sent as 65535, and a negative one as 0.
            writer.Write((ushort)Math.Clamp(row.LastSeenDays, 0, ushort.MaxValue));
            WriteName(writer, row.Name);
        }
    }

    static SocialContactRow[] ReadContacts(
        ReadOnlySpan<byte> data,
        ref int offset,
        int cap)
    {
        byte count = ReadByte(data, ref offset);
        if (count > cap)
        {
            throw new InvalidDataException("SocialRoster carries too many contacts.");
        }

        SocialContactRow[] rows = new SocialContactRow[count];
        for (int i = 0; i < rows.Length; i++)
        {
            int handle = ReadInt32(data, ref offset);
            int playerId = ReadInt32(data, ref offset);
            SocialContactFlags flags = (SocialContactFlags)ReadByte(data, ref offset);
            // The byte is reinterpreted as signed, so 0xFF decodes back to -1.
            int arena = (sbyte)ReadByte(data, ref offset);
            ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(ushort), "last seen");
            // This is read as unsigned, so lastSeen always lies in 0..65535.
            int lastSeen = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(offset, 2));
            offset += 2;
            rows[i] = new SocialContactRow(
                handle, playerId, flags, arena, lastSeen, ReadName(data, ref offset));
        }

        return rows;
    }

    static void WriteName(BinaryWriter writer, string value)
    {
        // A null name is written as an empty string, so the reader never sees null.
        string safe = value ?? string.Empty;
        byte[] bytes = Encoding.UTF8.GetBytes(safe);
        if (bytes.Length > MaxNameBytes)
        {
            // Back off to a whole character: a byte cut through 4-byte emoji
            // splits a surrogate pair, and Encoding.UTF8 substitutes U+FFFD
            // silently.
            int length = safe.Length;
            // The string is shrunk one char at a time until its UTF-8 form fits. For example, 100
            // ASCII chars become 96, and 40 three-byte chars (120 bytes) become 32 (96 bytes).
            while (length > 0 &&
                   Encoding.UTF8.GetByteCount(safe.AsSpan(0, length)) > MaxNameBytes)
            {
                length--;
            }

            // A high surrogate left at the end would have lost its low half, so it is dropped too.
            if (length > 0 && char.IsHighSurrogate(safe[length - 1]))
            {
                length--;
            }

            bytes = Encoding.UTF8.GetBytes(safe[..length]);
        }

        // The cut above guarantees that bytes.Length is at most 96, so this cast never truncates.
        writer.Write((byte)bytes.Length);
        writer.Write(bytes);
    }

    static string ReadName(ReadOnlySpan<byte> data, ref int offset)
    {
        int length = ReadByte(data, ref offset);
        // Names longer than the writer could produce are rejected, even though one byte could
        // express up to 255.
        if (length > MaxNameBytes)
        {
            throw new InvalidDataException("SocialRoster name exceeds its cap.");
        }

        // The bounds check comes before slicing, so a short buffer raises the protocol error
        // rather than an out-of-range exception.
        ProtocolBinaryIO.EnsureRemaining(data, offset, length, "name");
        string value = Encoding.UTF8.GetString(data.Slice(offset, length));
        offset += length;
        return value;
    }

    static byte ReadByte(ReadOnlySpan<byte> data, ref int offset)
    {
        ProtocolBinaryIO.EnsureRemaining(data, offset, 1, "social byte");
        return data[offset++];
    }

    static int ReadInt32(ReadOnlySpan<byte> data, ref int offset)
    {
        ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int), "social int");
        int value = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        return value;
    }
}
