/*
 * Encodes the party view that one player sees, with its party header, member list and pending
 * invites, as a marker-prefixed little-endian section. It decodes that section back into a
 * PartyRosterView or null. ToBytes runs a sizing pass over members and invites, then writes the
 * same fields in the same order. FromBytes walks the bytes with ProtocolBinaryIO bounds checks and
 * reads names through DeterministicSerializer. An absent roster travels as a single zero byte and
 * decodes to null. In both directions every byte must be accounted for.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using CombatCore.Determinism;

namespace BrileTec.Shared.Networking;

/// <summary>
/// Serializer dla sekcji <see cref="NetworkMessageType.PartyRoster"/>. Layout:
/// - [byte] Marker: 0 = null roster (gracz bez partii), 1 = roster obecny.
/// Gdy marker = 1:
///   - [int]    viewer player id
///   - [long]   partyId
///   - [int]    leader player id
///   - [int]    members.Count
///   per-member (14 bytes + nazwa):
///     - [int]     PlayerId
///     - [string]  Name (int32 length + UTF-8)
///     - [bool]    IsLeader
///     - [byte]    PartyColorSlot
///     - [float]   Health
///     - [float]   MaxHealth
///   - [int]    invites.Count
///   per-invite:
///     - [long]   PartyId
///     - [string] InviterName
///     - [int]    ExpiresTick
/// </summary>
public static class PartyRosterSectionSerializer
{
    public static byte[] ToBytes(PartyRosterView view)
    {
        // A null view, or one without content, becomes the one-byte payload [0], which FromBytes
        // turns back into null.
        if (view == null || !view.HasContent)
        {
            return new byte[1];
        }

        // Fixed part: marker, viewer id, 8-byte party id, leader id and member count, giving 1 + 4
        // + 8 + 4 + 4 = 21 bytes.
        int size = 1 // marker
                 + sizeof(int)
                 + sizeof(long)
                 + sizeof(int)
                 + sizeof(int);

        foreach (PartyRosterMemberEntry member in view.Members)
        {
            // Each member adds 14 fixed bytes (id 4, leader flag 1, color slot 1, two floats 8)
            // plus its encoded name.
            size += sizeof(int)
                  + DeterministicSerializer.GetStringSize(member.Name)
                  + sizeof(byte)
                  + sizeof(byte)
                  + sizeof(float)
                  + sizeof(float);
        }

        // Adds the invite count, then 12 fixed bytes per invite (party id 8, expiry 4) plus the
        // inviter name.
        size += sizeof(int);
        foreach (PartyRosterInviteEntry invite in view.Invites)
        {
            size += sizeof(long)
                  + DeterministicSerializer.GetStringSize(invite.InviterName)
                  + sizeof(int);
        }

        // The size computed above is correct only if Members and Invites hold the same items
        // during the write passes below. Otherwise the slices will not line up with the buffer.
        byte[] bytes = new byte[size];
        Span<byte> data = bytes;
        int offset = 0;

        data[offset++] = 1;
        BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset, sizeof(int)), view.ViewerPlayerId);
        offset += sizeof(int);
        BinaryPrimitives.WriteInt64LittleEndian(data.Slice(offset, sizeof(long)), view.PartyId);
        offset += sizeof(long);
        BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset, sizeof(int)), view.LeaderPlayerId);
        offset += sizeof(int);
        // No count limit is applied on write, but FromBytes rejects more than 64 members or more
        // than 64 invites.
        BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset, sizeof(int)), view.Members.Count);
        offset += sizeof(int);

        foreach (PartyRosterMemberEntry member in view.Members)
        {
            BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset, sizeof(int)), member.PlayerId);
            offset += sizeof(int);
            DeterministicSerializer.WriteString(data, ref offset, member.Name);
            // IsLeader goes out as 1 or 0; the reader treats any nonzero byte as true.
            data[offset++] = member.IsLeader ? (byte)1 : (byte)0;
            data[offset++] = member.PartyColorSlot;
            BinaryPrimitives.WriteSingleLittleEndian(data.Slice(offset, sizeof(float)), member.Health);
            offset += sizeof(float);
            BinaryPrimitives.WriteSingleLittleEndian(data.Slice(offset, sizeof(float)), member.MaxHealth);
            offset += sizeof(float);
        }

        BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset, sizeof(int)), view.Invites.Count);
        offset += sizeof(int);
        foreach (PartyRosterInviteEntry invite in view.Invites)
        {
            BinaryPrimitives.WriteInt64LittleEndian(data.Slice(offset, sizeof(long)), invite.PartyId);
            offset += sizeof(long);
            DeterministicSerializer.WriteString(data, ref offset, invite.InviterName);
            BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset, sizeof(int)), invite.ExpiresTick);
            offset += sizeof(int);
        }

        return bytes;
    }

    public static PartyRosterView FromBytes(ReadOnlySpan<byte> data)
    {
        int offset = 0;
        ProtocolBinaryIO.EnsureRemaining(data, offset, 1, "party roster marker");
        // Any nonzero marker counts as present, not just 1.
        bool present = data[offset++] != 0;
        if (!present)
        {
            // An absent marker must be the whole payload: [0] decodes to null, while [0, anything]
            // throws.
            if (offset != data.Length)
            {
                throw new InvalidDataException("PartyRoster empty payload has trailing bytes.");
            }

            return null;
        }

        // All 20 header bytes after the marker are checked at once, before any of them is read.
        ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int) + sizeof(long) + sizeof(int) + sizeof(int), "party roster header");
        int viewerPlayerId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
        offset += sizeof(int);
        long partyId = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(offset, sizeof(long)));
        offset += sizeof(long);
        int leaderPlayerId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
        offset += sizeof(int);
        int memberCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
        offset += sizeof(int);
        // Counts are limited to 0..64 before the array is allocated, so a corrupt count cannot
        // request a huge array.
        if (memberCount < 0 || memberCount > 64)
        {
            throw new InvalidDataException("PartyRoster payload has invalid member count.");
        }

        PartyRosterMemberEntry[] members = new PartyRosterMemberEntry[memberCount];
        for (int i = 0; i < memberCount; i++)
        {
            // Bounds are checked in two steps because the name between the id and the 10-byte tail
            // has a variable length.
            ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int), $"party member[{i}]");
            int playerId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
            offset += sizeof(int);
            string name = DeterministicSerializer.ReadString(data, ref offset) ?? string.Empty;
            ProtocolBinaryIO.EnsureRemaining(data, offset, 2 + sizeof(float) + sizeof(float), $"party member[{i}] tail");
            bool isLeader = data[offset++] != 0;
            byte colorSlot = data[offset++];
            float health = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, sizeof(float)));
            offset += sizeof(float);
            float maxHealth = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, sizeof(float)));
            offset += sizeof(float);
            members[i] = new PartyRosterMemberEntry(playerId, name, isLeader, colorSlot, health, maxHealth);
        }

        ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int), "party invite count");
        int inviteCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
        offset += sizeof(int);
        if (inviteCount < 0 || inviteCount > 64)
        {
            throw new InvalidDataException("PartyRoster payload has invalid invite count.");
        }

        PartyRosterInviteEntry[] invites = new PartyRosterInviteEntry[inviteCount];
        for (int i = 0; i < inviteCount; i++)
        {
            ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(long), $"party invite[{i}]");
            long invitePartyId = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(offset, sizeof(long)));
            offset += sizeof(long);
            // A null inviter name is stored as empty.
            string inviterName = DeterministicSerializer.ReadString(data, ref offset) ?? string.Empty;
            ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int), $"party invite[{i}] expiry");
            int expiresTick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
            offset += sizeof(int);
            invites[i] = new PartyRosterInviteEntry(invitePartyId, inviterName, expiresTick);
        }

        // Leftover bytes after the last invite are rejected.
        if (offset != data.Length)
        {
            throw new InvalidDataException("PartyRoster payload has trailing bytes.");
        }

        return new PartyRosterView(viewerPlayerId, partyId, leaderPlayerId, members, invites);
    }
}
