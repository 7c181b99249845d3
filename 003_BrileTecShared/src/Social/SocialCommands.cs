/*
 * Defines the wire form of friend and clan commands: each struct writes its integer fields and a
 * one-byte action, then its strings through SocialStrings, which clips strings on write, refuses
 * oversize strings on read and sizes them the way they will be written. Deserialize reads the same
 * fields in the same order Serialize writes them, and GetSerializedSize adds up those same fields,
 * so adding or reordering a field means changing all three together. One offset, passed by ref,
 * advances across every field in turn.
 */
using System.IO;
using CombatCore.Determinism;
using BrileTec.Shared.Commands;

namespace BrileTec.Shared.Social;

/// <summary>One friends-list action from a connected player.</summary>
public struct FriendCommand : IGameCommand, IDeterministicSerializable
{
    public FriendCommand(
        int entityId,
        FriendAction action,
        int targetPlayerId = 0,
        int contactHandle = 0,
        string? name = null)
    {
        EntityId = entityId;
        Action = action;
        TargetPlayerId = targetPlayerId;
        ContactHandle = contactHandle;
        Name = name ?? string.Empty;
    }

    public int EntityId { get; private set; }
    public FriendAction Action { get; private set; }
    public int TargetPlayerId { get; private set; }
    public int ContactHandle { get; private set; }
    public string Name { get; private set; }

    /// <summary>
    /// Field order here is the wire layout, which Deserialize and GetSerializedSize follow one for
    /// one; the friend's name is held to the clan name limit of 24 characters.
    /// </summary>
    public void Serialize(Span<byte> buffer, ref int offset)
    {
        DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
        // Action goes out as a single byte, so its enum values have to fit in 0..255 to come back
        // unchanged.
        DeterministicSerializer.WriteByte(buffer, ref offset, (byte)Action);
        DeterministicSerializer.WriteInt32(buffer, ref offset, TargetPlayerId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, ContactHandle);
        SocialStrings.Write(buffer, ref offset, Name, SocialLimits.ClanNameMaxLength);
    }

    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        Action = (FriendAction)DeterministicSerializer.ReadByte(buffer, ref offset);
        TargetPlayerId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        ContactHandle = DeterministicSerializer.ReadInt32(buffer, ref offset);
        Name = SocialStrings.Read(buffer, ref offset, SocialLimits.ClanNameMaxLength, "name");
    }

    /// <summary>
    /// 4 + 1 + 4 + 4 = 13 bytes of fixed fields, plus the name's size after the same clipping
    /// Serialize applies.
    /// </summary>
    public int GetSerializedSize()
        => sizeof(int) + sizeof(byte) + sizeof(int) + sizeof(int)
         + SocialStrings.Size(Name, SocialLimits.ClanNameMaxLength);
}

/// <summary>One guild action.</summary>
public struct ClanCommand : IGameCommand, IDeterministicSerializable
{
    public ClanCommand(
        int entityId,
        ClanAction action,
        int targetPlayerId = 0,
        int contactHandle = 0,
        int clanId = 0,
        string? name = null,
        string? tag = null)
    {
        EntityId = entityId;
        Action = action;
        TargetPlayerId = targetPlayerId;
        ContactHandle = contactHandle;
        ClanId = clanId;
        Name = name ?? string.Empty;
        Tag = tag ?? string.Empty;
    }

    public int EntityId { get; private set; }
    public ClanAction Action { get; private set; }
    public int TargetPlayerId { get; private set; }
    public int ContactHandle { get; private set; }
    public int ClanId { get; private set; }
    public string Name { get; private set; }
    public string Tag { get; private set; }

    /// <summary>
    /// Same layout as FriendCommand with ClanId added after ContactHandle, then the clan name (at
    /// most 24 characters) and tag (at most 5).
    /// </summary>
    public void Serialize(Span<byte> buffer, ref int offset)
    {
        DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
        DeterministicSerializer.WriteByte(buffer, ref offset, (byte)Action);
        DeterministicSerializer.WriteInt32(buffer, ref offset, TargetPlayerId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, ContactHandle);
        DeterministicSerializer.WriteInt32(buffer, ref offset, ClanId);
        SocialStrings.Write(buffer, ref offset, Name, SocialLimits.ClanNameMaxLength);
        SocialStrings.Write(buffer, ref offset, Tag, SocialLimits.ClanTagMaxLength);
    }

    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        Action = (ClanAction)DeterministicSerializer.ReadByte(buffer, ref offset);
        TargetPlayerId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        ContactHandle = DeterministicSerializer.ReadInt32(buffer, ref offset);
        ClanId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        Name = SocialStrings.Read(buffer, ref offset, SocialLimits.ClanNameMaxLength, "clan name");
        // A tag the wire gives as longer than 5 characters throws here rather than being clipped.
        Tag = SocialStrings.Read(buffer, ref offset, SocialLimits.ClanTagMaxLength, "clan tag");
    }

    /// <summary>
    /// 4 + 1 + 3 × 4 = 17 fixed bytes, plus both strings sized as they will be written.
    /// </summary>
    public int GetSerializedSize()
        => sizeof(int) + sizeof(byte) + sizeof(int) * 3
         + SocialStrings.Size(Name, SocialLimits.ClanNameMaxLength)
         + SocialStrings.Size(Tag, SocialLimits.ClanTagMaxLength);
}

/// <summary>
/// Keeps writing, reading and sizing of strings consistent with each other.
/// </summary>
internal static class SocialStrings
{
    public static void Write(Span<byte> buffer, ref int offset, string value, int maxLength)
    {
        // Null counts as empty here and in Size, which covers a default struct whose Name and Tag
        // were never set.
        var clamped = value ?? string.Empty;
        // Clipping keeps the written text within the limit that Read enforces: a 30-character name
        // with limit 24 goes out as its first 24 characters, so the round trip yields those 24
        // instead of an exception.
        if (clamped.Length > maxLength)
        {
            clamped = clamped[..maxLength];
        }

        DeterministicSerializer.WriteString(buffer, ref offset, clamped);
    }

    public static string Read(ReadOnlySpan<byte> buffer, ref int offset, int maxLength, string what)
    {
        var value = DeterministicSerializer.ReadString(buffer, ref offset) ?? string.Empty;
        if (value.Length > maxLength)
        {
            // A string the wire claims is longer than any name could be is a
            // torn or hostile frame; naming it keeps the failure diagnosable.
            throw new InvalidDataException($"Social {what} exceeds {maxLength} characters.");
        }

        return value;
    }

    public static int Size(string value, int maxLength)
    {
        var clamped = value ?? string.Empty;
        // Clips exactly as Write does so the reported size matches the bytes written; measuring
        // the unclipped 30-character string would overstate it.
        return DeterministicSerializer.GetStringSize(clamped.Length > maxLength ? clamped[..maxLength] : clamped);
    }
}
