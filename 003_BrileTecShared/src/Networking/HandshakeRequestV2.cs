/*
 * Defines the client's handshake request and its binary form. The fields are fixed little-endian
 * header integers, a flags byte and a role byte, eight strings written through ProtocolBinaryIO,
 * and then a trailing schema version and content hash. ToBytes and FromBytes must keep the same
 * field order, and FromBytes accepts payloads that end before the trailing pair. Validate is a
 * separate step run on the decoded object; it enforces the expected protocol version, the required
 * fields and per-field character limits declared as constants.
 */
using System.Buffers.Binary;

namespace BrileTec.Shared.Networking;

public sealed class HandshakeRequestV2
{
    /// <summary>
    /// Limits are counted in string characters (Length, i.e. UTF-16 code units). They are applied
    /// by Validate, not by the decoder.
    /// </summary>
    internal const int MaxUserNameChars = 32;
    internal const int MaxClientBuildChars = 64;
    internal const int MaxClientPlatformChars = 64;
    internal const int MaxClientLanguageChars = 16;
    internal const int MaxDeviceIdChars = 128;
    internal const int MaxResumeSessionTokenChars = 256;
    internal const int MaxRequestedCharacterIdChars = 64;
    internal const int MaxAccessTokenChars = 4096;
    internal const int MaxContentHashChars = 128;

    /// <summary>
    /// This default matches the only version Validate accepts, so a freshly built request passes
    /// that check.
    /// </summary>
    public int ProtocolVersion { get; set; } = 20;
    public bool SupportsTransferResume { get; set; } = true;
    public string UserName { get; set; } = string.Empty;
    public string AccessToken { get; set; } = string.Empty;
    public uint WorldHash { get; set; }
    public string ClientBuild { get; set; } = string.Empty;
    public string ClientPlatform { get; set; } = string.Empty;
    public string ClientLanguage { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string ResumeSessionToken { get; set; } = string.Empty;
    public string RequestedCharacterId { get; set; } = string.Empty;
    public int PreferredRegionId { get; set; }
    public ClientRole Role { get; set; }
    /// <summary>
    /// Client's security content schema version.
    /// </summary>
    public int ContentSchemaVersion { get; set; } = 7;
    /// <summary>
    /// Hash of the client's security content. Empty for legacy clients.
    /// </summary>
    public string ContentHash { get; set; } = string.Empty;

    public byte[] ToBytes()
    {
        using var stream = new MemoryStream();
        // One 4-byte scratch buffer is reused for every integer field; each value is written into
        // it and copied to the stream before the next one overwrites it.
        Span<byte> scratch = stackalloc byte[sizeof(int)];

        BinaryPrimitives.WriteInt32LittleEndian(scratch, ProtocolVersion);
        stream.Write(scratch);

        BinaryPrimitives.WriteUInt32LittleEndian(scratch, WorldHash);
        stream.Write(scratch);

        BinaryPrimitives.WriteInt32LittleEndian(scratch, PreferredRegionId);
        stream.Write(scratch);

        // Bit 0 carries SupportsTransferResume; the other bits are written as zero and are ignored
        // on read.
        byte flags = 0;
        if (SupportsTransferResume)
        {
            flags |= 0x01;
        }

        stream.WriteByte(flags);
        // Role is cast to a single byte, so only its low 8 bits reach the wire.
        stream.WriteByte((byte)Role);
        // The eight strings follow in a fixed order that FromBytes reads back one for one;
        // reordering either side shifts every later field.
        ProtocolBinaryIO.WriteString(stream, UserName);
        ProtocolBinaryIO.WriteString(stream, AccessToken);
        ProtocolBinaryIO.WriteString(stream, ClientBuild);
        ProtocolBinaryIO.WriteString(stream, ClientPlatform);
        ProtocolBinaryIO.WriteString(stream, ClientLanguage);
        ProtocolBinaryIO.WriteString(stream, DeviceId);
        ProtocolBinaryIO.WriteString(stream, ResumeSessionToken);
        ProtocolBinaryIO.WriteString(stream, RequestedCharacterId);

        // Trailing security fields. Readers tolerate their absence for
        // backward compatibility. Order is fixed:
        // int32 LE contentSchemaVersion, then string contentHash.
        BinaryPrimitives.WriteInt32LittleEndian(scratch, ContentSchemaVersion);
        stream.Write(scratch);
        ProtocolBinaryIO.WriteString(stream, ContentHash);

        return stream.ToArray();
    }

    public static HandshakeRequestV2 FromBytes(ReadOnlySpan<byte> data)
    {
        var offset = 0;

        // Guards the 14-byte fixed header, made of three 4-byte integers plus the flags and role
        // bytes, before any field is read.
        ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int) + sizeof(uint) + sizeof(int) + sizeof(byte) + sizeof(byte), "handshake header");

        var request = new HandshakeRequestV2
        {
            ProtocolVersion = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int))),
        };
        offset += sizeof(int);

        request.WorldHash = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset, sizeof(uint)));
        offset += sizeof(uint);

        request.PreferredRegionId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
        offset += sizeof(int);

        var flags = data[offset++];
        request.SupportsTransferResume = (flags & 0x01) != 0;
        var role = data[offset++];
        // A role byte that is not a defined ClientRole falls back to Player instead of failing the
        // decode.
        request.Role = Enum.IsDefined(typeof(ClientRole), (ClientRole)role)
            ? (ClientRole)role
            : ClientRole.Player;

        // Each ReadString call advances offset past the string it consumed, so these reads must
        // stay in the same order as the writes in ToBytes.
        request.UserName = ProtocolBinaryIO.ReadString(data, ref offset, "UserName");
        request.AccessToken = ProtocolBinaryIO.ReadString(data, ref offset, "AccessToken");
        request.ClientBuild = ProtocolBinaryIO.ReadString(data, ref offset, "ClientBuild");
        request.ClientPlatform = ProtocolBinaryIO.ReadString(data, ref offset, "ClientPlatform");
        request.ClientLanguage = ProtocolBinaryIO.ReadString(data, ref offset, "ClientLanguage");
        request.DeviceId = ProtocolBinaryIO.ReadString(data, ref offset, "DeviceId");
        request.ResumeSessionToken = ProtocolBinaryIO.ReadString(data, ref offset, "ResumeSessionToken");
        request.RequestedCharacterId = ProtocolBinaryIO.ReadString(data, ref offset, "RequestedCharacterId");

        // Any byte left after the eight strings means the sender appended the trailing fields. In
        // that case the full 4-byte schema version must be present, and the hash string is read
        // after it.
        if (offset < data.Length)
        {
            ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int), "ContentSchemaVersion");
            request.ContentSchemaVersion = BinaryPrimitives.ReadInt32LittleEndian(
                data.Slice(offset, sizeof(int)));
            offset += sizeof(int);
            request.ContentHash = ProtocolBinaryIO.ReadString(data, ref offset, "ContentHash");
        }
        // else: legacy client without security fields. Defaults preserved.

        return request;
    }

    public bool Validate(out string errorMessage)
    {
        errorMessage = string.Empty;

        // Only version 20 is accepted; any other value, higher or lower, fails before any field
        // checks run.
        if (ProtocolVersion != 20)
        {
            errorMessage =
                $"Unsupported protocol version {ProtocolVersion}. Expected {20}.";
            return false;
        }

        // Required fields are checked in this order, so a request missing both the build and the
        // user name reports the build first. Whitespace-only values count as missing.
        if (string.IsNullOrWhiteSpace(ClientBuild))
        {
            errorMessage = "Client build is required.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(UserName))
        {
            errorMessage = "User name is required.";
            return false;
        }

        // The remaining checks only cap lengths, so empty optional strings pass. The first field
        // over its limit decides the message; for example, a 33-character user name fails against
        // the limit of 32.
        if (UserName.Length > MaxUserNameChars)
        {
            errorMessage = $"User name exceeds maximum length of {MaxUserNameChars} characters.";
            return false;
        }

        if (ClientBuild.Length > MaxClientBuildChars)
        {
            errorMessage = $"Client build exceeds maximum length of {MaxClientBuildChars} characters.";
            return false;
        }

        if (ClientPlatform.Length > MaxClientPlatformChars)
        {
            errorMessage = $"Client platform exceeds maximum length of {MaxClientPlatformChars} characters.";
            return false;
        }

        if (ClientLanguage.Length > MaxClientLanguageChars)
        {
            errorMessage = $"Client language exceeds maximum length of {MaxClientLanguageChars} characters.";
            return false;
        }

        if (DeviceId.Length > MaxDeviceIdChars)
        {
            errorMessage = $"Device id exceeds maximum length of {MaxDeviceIdChars} characters.";
            return false;
        }

        if (ResumeSessionToken.Length > MaxResumeSessionTokenChars)
        {
            errorMessage = $"Resume session token exceeds maximum length of {MaxResumeSessionTokenChars} characters.";
            return false;
        }

        if (RequestedCharacterId.Length > MaxRequestedCharacterIdChars)
        {
            errorMessage = $"Requested character id exceeds maximum length of {MaxRequestedCharacterIdChars} characters.";
            return false;
        }

        if (AccessToken.Length > MaxAccessTokenChars)
        {
            errorMessage = $"Access token exceeds maximum length of {MaxAccessTokenChars} characters.";
            return false;
        }

        if (ContentHash.Length > MaxContentHashChars)
        {
            errorMessage = $"Content hash exceeds maximum length of {MaxContentHashChars} characters.";
            return false;
        }

        return true;
    }
}
