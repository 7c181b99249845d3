/*
 * Encodes a party roster view (the viewer's party, its members and pending invites) into a
 * little-endian byte layout and decodes it back. ToBytes first totals the exact buffer size, then
 * writes a version byte followed by the header, members and invites in that order. FromBytes reads
 * the same fields in the same order and checks bounds before each read. A view with nothing to
 * show travels as a single zero byte and decodes to null. Decoding accepts versions 1 and 2, and
 * only version 2 carries a per-member arena index.
 */
using System.Buffers.Binary;
using CombatCore.Determinism;

namespace BrileTec.Shared.Networking;

public static class PartyRosterSectionSerializer
{
    public static byte[] ToBytes(PartyRosterView view)
    {
        // A null view and a view with no party and no invites share the one-byte form, so
        // FromBytes returns null for both rather than an empty view.
        if (view == null || !view.HasContent)
        {
            return new byte[] { 0 };
        }

        // The fixed header holds the version byte, viewer id, party id, leader id and member
        // count, 21 bytes in all. Each member adds 18 fixed bytes plus its encoded name, and each
        // invite adds 12 plus its name. With names of sizes a, b and c, two members and one invite
        // total 21 + (18 + a) + (18 + b) + 4 + (12 + c).
        var size = 1 + 4 + 8 + 4 + 4;
        foreach (var member in view.Members)
        {
            size += 4 + DeterministicSerializer.GetStringSize(member.Name) + 1 + 1 + sizeof(float) + sizeof(float) + sizeof(int);
        }

        size += 4;
        foreach (var invite in view.Invites)
        {
            size += 8 + DeterministicSerializer.GetStringSize(invite.InviterName) + 4;
        }

        // The sizing loops above must list exactly the fields written below. A field added to one
        // and not the other either makes a slice throw or leaves trailing bytes that FromBytes
        // rejects.
        var data = new byte[size];
        var span = data.AsSpan();
        var innerOffset = 0;
        // The writer always emits version 2, so every member carries an arena index.
        span[innerOffset++] = 2;
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(innerOffset, sizeof(int)), view.ViewerPlayerId);
        innerOffset += sizeof(int);
        BinaryPrimitives.WriteInt64LittleEndian(span.Slice(innerOffset, sizeof(long)), view.PartyId);
        innerOffset += sizeof(long);
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(innerOffset, sizeof(int)), view.LeaderPlayerId);
        innerOffset += sizeof(int);
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(innerOffset, sizeof(int)), view.Members.Count);
        innerOffset += sizeof(int);
        foreach (var member in view.Members)
        {
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(innerOffset, sizeof(int)), member.PlayerId);
            innerOffset += sizeof(int);
            DeterministicSerializer.WriteString(span, ref innerOffset, member.Name);
            // The leader flag is a single byte, and the reader treats any nonzero byte as true.
            span[innerOffset++] = (byte)(member.IsLeader ? 1 : 0);
            span[innerOffset++] = member.PartyColorSlot;
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(innerOffset, sizeof(float)), member.Health);
            innerOffset += sizeof(float);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(innerOffset, sizeof(float)), member.MaxHealth);
            innerOffset += sizeof(float);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(innerOffset, sizeof(int)), member.ArenaIndex);
            innerOffset += sizeof(int);
        }
        // Invites are written even when PartyId is 0, which is the case where HasContent is true
        // only because of them.
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(innerOffset, sizeof(int)), view.Invites.Count);
        innerOffset += sizeof(int);
        foreach (var invite in view.Invites)
        {
            BinaryPrimitives.WriteInt64LittleEndian(span.Slice(innerOffset, sizeof(long)), invite.PartyId);
            innerOffset += sizeof(long);
            DeterministicSerializer.WriteString(span, ref innerOffset, invite.InviterName);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(innerOffset, sizeof(int)), invite.ExpiresTick);
            innerOffset += sizeof(int);
        }

        return data;
    }

    public static PartyRosterView? FromBytes(ReadOnlySpan<byte> data)
    {
        var offset = 0;
        ProtocolBinaryIO.EnsureRemaining(data, offset, 1, "party roster marker");
        // Version 0 means no content, 1 and 2 carry a roster, and anything higher is refused.
        var version = data[offset++];
        if (version > 2)
        {
            throw new InvalidDataException("Unsupported party roster version.");
        }

        var hasContent = version != 0;
        if (!hasContent)
        {
            // The empty form must be exactly one byte long.
            if (offset != data.Length)
            {
                throw new InvalidDataException("PartyRoster empty payload has trailing bytes.");
            }

            return null;
        }

        // Viewer id, party id, leader id and member count, 20 bytes, are checked together before
        // any of them is read.
        ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int) + sizeof(long) + sizeof(int) + sizeof(int), "party roster header");
        var viewerPlayerId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
        offset += sizeof(int);
        var partyId = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(offset, sizeof(long)));
        offset += sizeof(long);
        var leaderPlayerId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
        offset += sizeof(int);
        var memberCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
        offset += sizeof(int);
        // Counts are capped at 64, so a corrupt count fails here instead of sizing the array.
        if (memberCount < 0 || memberCount > 64)
        {
            throw new InvalidDataException("PartyRoster payload has invalid member count.");
        }

        var members = new PartyRosterMemberEntry[memberCount];
        for (var i = 0; i < memberCount; i++)
        {
            ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int), $"party member[{i}]");
            var playerId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
            offset += sizeof(int);
            // A null name from ReadString is stored as an empty string.
            var name = DeterministicSerializer.ReadString(data, ref offset) ?? string.Empty;
            ProtocolBinaryIO.EnsureRemaining(data, offset, 1 + 1 + sizeof(float) + sizeof(float), $"party member[{i}] tail");
            var isLeader = data[offset++] != 0;
            var partyColorSlot = data[offset++];
            var health = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, sizeof(float)));
            offset += sizeof(float);
            var maxHealth = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, sizeof(float)));
            offset += sizeof(float);
            // Version 1 payloads have no arena field, so their members keep -1.
            var arenaIndex = -1;
            if (version >= 2)
            {
                ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int), "party member province");
                arenaIndex = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
                offset += sizeof(int);
            }
            members[i] = new PartyRosterMemberEntry(playerId, name, isLeader, partyColorSlot, health, maxHealth) { ArenaIndex = arenaIndex };
        }

        ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int), "party invite count");
        var inviteCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
        offset += sizeof(int);
        if (inviteCount < 0 || inviteCount > 64)
        {
            throw new InvalidDataException("PartyRoster payload has invalid invite count.");
        }

        var invites = new PartyRosterInviteEntry[inviteCount];
        for (var i = 0; i < inviteCount; i++)
        {
            ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(long), $"party invite[{i}]");
            var invitePartyId = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(offset, sizeof(long)));
            offset += sizeof(long);
            var inviterName = DeterministicSerializer.ReadString(data, ref offset) ?? string.Empty;
            ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int), $"party invite[{i}] expiry");
            var expiresTick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
            offset += sizeof(int);
            invites[i] = new PartyRosterInviteEntry(invitePartyId, inviterName, expiresTick);
        }

        // Every byte must be consumed, and leftover data means the layout does not match this
        // version.
        if (offset != data.Length)
        {
            throw new InvalidDataException("PartyRoster payload has trailing bytes.");
        }

        return new PartyRosterView(viewerPlayerId, partyId, leaderPlayerId, members, invites);
    }
}

public sealed record PartyRosterView(
    int ViewerPlayerId,
    long PartyId,
    int LeaderPlayerId,
    IReadOnlyList<PartyRosterMemberEntry> Members,
    IReadOnlyList<PartyRosterInviteEntry> Invites)
{
    /// <summary>
    /// A view has content when the viewer is in a party (nonzero PartyId) or holds at least one
    /// invite. Members alone do not count.
    /// </summary>
    public bool HasContent => PartyId != 0 || Invites.Count > 0;

    public static PartyRosterView Empty(int viewerPlayerId)
    {
        // With party id 0 and no invites, this view serializes to the single zero byte.
        return new PartyRosterView(viewerPlayerId, 0, 0, Array.Empty<PartyRosterMemberEntry>(), Array.Empty<PartyRosterInviteEntry>());
    }
}

/// <summary>
/// ArenaIndex sits outside the positional parameters, so callers set it with an initializer, as
/// FromBytes does.
/// </summary>
public sealed record PartyRosterMemberEntry(
    int PlayerId,
    string Name,
    bool IsLeader,
    byte PartyColorSlot,
    float Health,
    float MaxHealth)
{
    /// <summary>Logical arena/province slot owning this member; -1 when unknown.</summary>
    public int ArenaIndex { get; init; } = -1;
}

public sealed record PartyRosterInviteEntry(
    long PartyId,
    string InviterName,
    int ExpiresTick);
