/*
 * Holds the social rules and wire formats for friends and clans. SocialLimits holds counts, length
 * bounds and lifetimes, and ClanIdentityPolicy checks and normalizes clan names and tags, giving a
 * short reason code when one fails. FriendCommand and ClanCommand are game commands that write
 * their fields in a fixed order through DeterministicSerializer and read them back in that same
 * order. SocialStrings cuts strings down on write, rejects over-long ones on read, and sizes them
 * as they would be written.
 */
namespace BrileTec.Shared.Social;

using System.IO;
using CombatCore.Determinism;
using BrileTec.Shared.Commands;
using BrileTec.Shared.Identity;

/// <summary>
/// Length bounds here are counts of UTF-16 characters, since every check in this file compares
/// string.Length.
/// </summary>
public static class SocialLimits
{
    public const int MaxFriends = 100;
    public const int MaxIncomingRequests = 50;
    public const int MaxOutgoingRequests = 20;
    public const int ClanNameMinLength = 3;
    public const int ClanNameMaxLength = 24;
    public const int ClanTagMinLength = 2;
    public const int ClanTagMaxLength = 5;
    public const int MaxClanMembers = 100;
    public const int MaxClanInvitesPerPlayer = 8;
    public const int RateLimitActions = 12;
    public static readonly TimeSpan FriendRequestLifetime = TimeSpan.FromDays(14);
    public static readonly TimeSpan ClanInviteLifetime = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan RateWindow = TimeSpan.FromSeconds(10);
}

public static class ClanIdentityPolicy
{
    /// <summary>
    /// On failure, name is left empty and reason is a short code; on success, reason is empty.
    /// </summary>
    public static bool TryNormalizeName(string? raw, out string name, out string reason)
    {
        name = string.Empty;
        var checkResult = CharacterNamePolicy.Normalize(raw);
        if (!checkResult.IsValid)
        {
            // If the name policy gives no reason, the code falls back to "charset".
            reason = checkResult.Reason ?? "charset";
            return false;
        }

        var length = checkResult.Value.Length;
        // The length is checked on the normalized value, so whatever Normalize strips or changes
        // counts before the 3 to 24 bounds apply.
        if (length is < SocialLimits.ClanNameMinLength or > SocialLimits.ClanNameMaxLength)
        {
            reason = "length";
            return false;
        }

        name = checkResult.Value;
        reason = string.Empty;
        return true;
    }

    public static bool TryNormalizeTag(string? raw, out string tag, out string reason)
    {
        // The tag is trimmed and upper-cased before any check, and this normalized form stays in
        // tag even when the method returns false.
        tag = (raw ?? string.Empty).Trim().ToUpperInvariant();
        if (tag.Length is < SocialLimits.ClanTagMinLength or > SocialLimits.ClanTagMaxLength)
        {
            reason = "length";
            return false;
        }

        foreach (var character in tag)
        {
            // Only ASCII A to Z and 0 to 9 are allowed, so " ab-1 " becomes "AB-1", passes the
            // length check, then fails on '-' with "charset".
            if (character is not ((>= 'A' and <= 'Z') or (>= '0' and <= '9')))
            {
                reason = "charset";
                return false;
            }
        }

        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Trims and upper-cases without the full name policy, so "  Wolves" and "WOLVES" give the same
    /// key.
    /// </summary>
    public static string NameKey(string name) => name.Trim().ToUpperInvariant();
}

/// <summary>
/// Writing truncates and reading rejects, so any string this helper writes will pass Read with the
/// same maximum.
/// </summary>
internal static class SocialStrings
{
    /// <summary>
    /// A null becomes an empty string, so default-constructed commands whose strings are null still
    /// serialize.
    /// </summary>
    public static void Write(Span<byte> buffer, ref int offset, string? value, int maxLength)
    {
        var text = value ?? string.Empty;
        if (text.Length > maxLength)
        {
            text = text[..maxLength];
        }

        DeterministicSerializer.WriteString(buffer, ref offset, text);
    }

    /// <summary>
    /// A null from the serializer comes back as an empty string, and an over-long string throws
    /// instead of being truncated.
    /// </summary>
    public static string Read(ReadOnlySpan<byte> buffer, ref int offset, int maxLength, string what)
    {
        var text = DeterministicSerializer.ReadString(buffer, ref offset) ?? string.Empty;
        if (text.Length > maxLength)
        {
            throw new InvalidDataException($"Social {what} exceeds {maxLength} characters.");
        }

        return text;
    }

    /// <summary>
    /// Applies the same null-to-empty and truncation as Write, so the size matches the string Write
    /// actually emits.
    /// </summary>
    public static int Size(string? value, int maxLength)
    {
        var text = value ?? string.Empty;
        return DeterministicSerializer.GetStringSize(text.Length > maxLength ? text[..maxLength] : text);
    }
}

/// <summary>
/// Each field is written as Int32, byte, Int32, Int32 and then Name, so the fixed part takes 13
/// bytes.
/// </summary>
public struct FriendCommand : IGameCommand, IDeterministicSerializable
{
    public FriendCommand(int entityId, FriendAction action, int targetPlayerId = 0, int contactHandle = 0, string? name = null)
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

    public void Serialize(Span<byte> buffer, ref int offset)
    {
        DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
        DeterministicSerializer.WriteByte(buffer, ref offset, (byte)Action);
        DeterministicSerializer.WriteInt32(buffer, ref offset, TargetPlayerId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, ContactHandle);
        // Name is cut to the 24-character clan name limit, so a longer name loses its tail on the
        // wire.
        SocialStrings.Write(buffer, ref offset, Name, SocialLimits.ClanNameMaxLength);
    }

    /// <summary>
    /// Fields must be read in exactly the order Serialize writes them, or every later field shifts.
    /// </summary>
    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        Action = (FriendAction)DeterministicSerializer.ReadByte(buffer, ref offset);
        TargetPlayerId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        ContactHandle = DeterministicSerializer.ReadInt32(buffer, ref offset);
        Name = SocialStrings.Read(buffer, ref offset, SocialLimits.ClanNameMaxLength, "name");
    }

    /// <summary>
    /// The 13 fixed bytes plus the truncated Name size must match Serialize byte for byte.
    /// </summary>
    public int GetSerializedSize()
        => sizeof(int) + 1 + sizeof(int) + sizeof(int) + SocialStrings.Size(Name, SocialLimits.ClanNameMaxLength);
}

/// <summary>
/// The layout matches FriendCommand with an extra ClanId Int32, giving 17 fixed bytes, followed by
/// Name capped at 24 characters and Tag capped at 5.
/// </summary>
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

    /// <summary>
    /// Reading follows the write order exactly; a Name over 24 characters or a Tag over 5 throws
    /// InvalidDataException.
    /// </summary>
    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        Action = (ClanAction)DeterministicSerializer.ReadByte(buffer, ref offset);
        TargetPlayerId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        ContactHandle = DeterministicSerializer.ReadInt32(buffer, ref offset);
        ClanId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        Name = SocialStrings.Read(buffer, ref offset, SocialLimits.ClanNameMaxLength, "clan name");
        Tag = SocialStrings.Read(buffer, ref offset, SocialLimits.ClanTagMaxLength, "clan tag");
    }

    /// <summary>
    /// The 17 fixed bytes plus both truncated string sizes, so a Tag longer than 5 characters is
    /// counted as 5.
    /// </summary>
    public int GetSerializedSize()
        => sizeof(int) + 1 + sizeof(int) + sizeof(int) + sizeof(int)
           + SocialStrings.Size(Name, SocialLimits.ClanNameMaxLength)
           + SocialStrings.Size(Tag, SocialLimits.ClanTagMaxLength);
}
