/*
 * Encodes a viewer-scoped travel board into a versioned little-endian byte array and decodes it
 * back. The board holds destination rows, an optional outgoing group proposal, up to four incoming
 * proposals and an optional last departure. ToBytes writes through a BinaryWriter. FromBytes walks
 * a span with one offset passed by ref through small read helpers, so fields must be read in
 * exactly the order they were written. Both sides enforce the same caps: 32 destinations, 4
 * incoming proposals, 8 members per proposal and 48 UTF-8 bytes per name. Decoding throws
 * InvalidDataException on a wrong version, an over-cap count or leftover bytes.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;
using BrileTec.Shared.Travel;

namespace BrileTec.Shared.Networking;

/// <summary>Versioned binary codec for <see cref="TravelBoardView"/>.
///   u8 version, i32 viewer, u8 viewerFlags, i32 terminal, then:
///   u8 destinationCount; n x { u8 arena, u8 flags, u8 deny, u8 wave,
///   u16 waveNumber, u8 players, u8 capacity }            (8)
///   u8 hasOutgoing; if 1 { u8 destination, i32 expiry, u8 memberCount,
///       memberCount x { i32 actor, u8 state, u8 drop, u8 nameLen, name } }
///   u8 incomingCount; incomingCount x { i32 leader, u8 nameLen, name,
///       u8 destination, i32 expiry, u8 state, u8 memberCount, members }
///   u8 hasLast; if 1 { u8 destination, i32 tick }</summary>
public static class TravelBoardSectionSerializer
{
  /// <summary>
  /// FromBytes requires an exact match with this value and rejects any other version byte instead
  /// of trying to parse it.
  /// </summary>
  public const byte Version = 1;
  /// <summary>Per-viewer destination cap.</summary>
  public const int MaxDestinations = 32;
  /// <summary>
  /// Cap on members in one proposal, checked by both WriteMembers and ReadMembers; the member count
  /// travels in one byte.
  /// </summary>
  public const int MaxMembers = 8;

  /// <summary>Encodes a viewer-scoped projection. Names are truncated at
  /// character boundaries; counts above their caps are rejected.</summary>
  public static byte[] ToBytes(TravelBoardView view)
  {
    ArgumentNullException.ThrowIfNull(view);
    // Both list caps are checked before any byte is written. The incoming limit of 4 is written
    // inline here and again in FromBytes.
    if (view.Destinations.Count > MaxDestinations ||
      view.Incoming.Count > 4)
      throw new InvalidDataException("TravelBoard exceeds its caps.");

    using var stream = new MemoryStream(256);
    using var writer = new BinaryWriter(stream);
    writer.Write(Version);
    writer.Write(view.ViewerId);
    writer.Write((byte)view.ViewerFlags);
    writer.Write(view.TerminalId);

    // The cast cannot truncate, because the count was limited to 32 just above.
    writer.Write((byte)view.Destinations.Count);
    foreach (var destination in view.Destinations)
    {
      // If the arena value does not fit in a byte, checked throws OverflowException instead of
      // wrapping it to another arena number; the flag and deny casts below are unchecked.
      writer.Write(checked((byte)destination.Arena));
      writer.Write((byte)destination.Flags);
      writer.Write((byte)destination.Deny);
      writer.Write(destination.WaveState);
      // Counters are saturated rather than rejected. A wave number of 70000 goes out as 65535, 300
      // players go out as 255, and negative values become 0.
      writer.Write((ushort)Math.Clamp(destination.WaveNumber, 0, ushort.MaxValue));
      writer.Write((byte)Math.Clamp(destination.Players, 0, byte.MaxValue));
      writer.Write((byte)Math.Clamp(destination.MaxPartySize, 0, byte.MaxValue));
    }

    // A presence byte of 0 or 1 comes before the optional block so the reader knows whether to
    // expect it; LastDeparture uses the same pattern.
    writer.Write((byte)(view.Outgoing is null ? 0 : 1));
    if (view.Outgoing is { } outgoing)
    {
      writer.Write(checked((byte)outgoing.Destination));
      writer.Write(outgoing.ExpiresTick);
      WriteMembers(writer, outgoing.Members);
    }

    writer.Write((byte)view.Incoming.Count);
    foreach (var incoming in view.Incoming)
    {
      writer.Write(incoming.LeaderId);
      WriteName(writer, incoming.LeaderName);
      writer.Write(checked((byte)incoming.Destination));
      writer.Write(incoming.ExpiresTick);
      writer.Write((byte)incoming.MyState);
      WriteMembers(writer, incoming.Members);
    }

    writer.Write((byte)(view.LastDeparture is null ? 0 : 1));
    if (view.LastDeparture is { } last)
    {
      writer.Write(checked((byte)last.Destination));
      writer.Write(last.DepartedTick);
    }
    // Flush moves any buffered writer output into the stream before ToArray copies the stream's
    // contents.
    writer.Flush();
    return stream.ToArray();
  }

  public static TravelBoardView FromBytes(ReadOnlySpan<byte> data)
  {
    var offset = 0;
    var version = ReadByte(data, ref offset, "version");
    if (version != Version)
      throw new InvalidDataException($"TravelBoard version {version} is not {Version}.");
    var viewerId = ReadInt32(data, ref offset, "viewer");
    var viewerFlags = (TravelViewerFlags)ReadByte(data, ref offset, "viewer flags");
    var terminalId = ReadInt32(data, ref offset, "terminal");

    var destinationCount = ReadByte(data, ref offset, "destination count");
    if (destinationCount > MaxDestinations)
      throw new InvalidDataException("TravelBoard carries too many destinations.");
    var destinations = new TravelDestinationRow[destinationCount];
    for (var i = 0; i < destinationCount; i++)
    {
      // A single bounds check covers the whole fixed 8-byte row, so the fields below index the
      // span directly without further checks.
      ProtocolBinaryIO.EnsureRemaining(data, offset, 1 + 1 + 1 + 1 + 2 + 1 + 1, $"destination[{i}]");
      var arena = data[offset++];
      var flags = (TravelDestinationFlags)data[offset++];
      var deny = (TravelDenyReason)data[offset++];
      var state = data[offset++];
      var waveNumber = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(offset, 2));
      offset += 2;
      var players = data[offset++];
      var capacity = data[offset++];
      destinations[i] = new TravelDestinationRow(arena, flags, deny, state, waveNumber, players, capacity);
    }

    GroupTravelOutgoing? outgoing = null;
    // Any nonzero marker is treated as present, although ToBytes only ever writes 1.
    if (ReadByte(data, ref offset, "outgoing marker") != 0)
    {
      var outgoingDestination = ReadByte(data, ref offset, "outgoing destination");
      var outgoingExpiry = ReadInt32(data, ref offset, "outgoing expiry");
      outgoing = new GroupTravelOutgoing(outgoingDestination, outgoingExpiry, ReadMembers(data, ref offset));
    }

    var incomingCount = ReadByte(data, ref offset, "incoming count");
    // Mirrors the inline limit of 4 in ToBytes, so an oversized count fails before the array is
    // allocated.
    if (incomingCount > 4)
      throw new InvalidDataException("TravelBoard carries too many incoming proposals.");
    var incoming = new GroupTravelIncoming[incomingCount];
    for (var i = 0; i < incomingCount; i++)
    {
      var leaderId = ReadInt32(data, ref offset, $"incoming[{i}] leader");
      var leaderName = ReadName(data, ref offset);
      var incomingDestination = ReadByte(data, ref offset, $"incoming[{i}] destination");
      var incomingExpiry = ReadInt32(data, ref offset, $"incoming[{i}] expiry");
      var myState = (GroupTravelMemberState)ReadByte(data, ref offset, $"incoming[{i}] state");
      incoming[i] = new GroupTravelIncoming(leaderId, leaderName, incomingDestination, incomingExpiry, myState,
        ReadMembers(data, ref offset));
    }

    TravelLastDeparture? last = null;
    if (ReadByte(data, ref offset, "last marker") != 0)
    {
      var lastDestination = ReadByte(data, ref offset, "last destination");
      last = new TravelLastDeparture(lastDestination, ReadInt32(data, ref offset, "last tick"));
    }

    // Every byte must be consumed. A payload with even one extra byte after the last field fails
    // here instead of decoding.
    if (offset != data.Length)
      throw new InvalidDataException("TravelBoard payload has trailing bytes.");
    return new TravelBoardView(viewerId, viewerFlags, terminalId, destinations, outgoing, incoming, last);
  }

  private static void WriteMembers(BinaryWriter writer, IReadOnlyList<GroupTravelMemberRow> members)
  {
    // Throws while the writer is partway through the payload; ToBytes then returns nothing, so no
    // partial array escapes.
    if (members.Count > MaxMembers)
      throw new InvalidDataException($"TravelBoard proposal carries too many members.");
    writer.Write((byte)members.Count);
    foreach (var member in members)
    {
      writer.Write(member.PlayerId);
      writer.Write((byte)member.State);
      writer.Write((byte)member.DropReason);
      WriteName(writer, member.Name);
    }
  }

  private static GroupTravelMemberRow[] ReadMembers(ReadOnlySpan<byte> data, ref int offset)
  {
    // Shared by the outgoing proposal and each incoming proposal, and reads the layout that
    // WriteMembers produces: a count byte, then per member an Int32 id, state, drop reason and
    // name.
    var count = ReadByte(data, ref offset, "member count");
    if (count > MaxMembers)
      throw new InvalidDataException("TravelBoard proposal carries too many members.");
    var members = new GroupTravelMemberRow[count];
    for (var i = 0; i < count; i++)
    {
      var playerId = ReadInt32(data, ref offset, $"member[{i}]");
      var state = (GroupTravelMemberState)ReadByte(data, ref offset, $"member[{i}] state");
      var drop = (TravelDenyReason)ReadByte(data, ref offset, $"member[{i}] drop");
      members[i] = new GroupTravelMemberRow(playerId, state, drop, ReadName(data, ref offset));
    }
    return members;
  }

  /// <summary>Character-boundary truncation to 48 UTF-8 bytes;
  /// truncation only ever shortens display text.</summary>
  private static void WriteName(BinaryWriter writer, string name)
  {
    // A null name is written as an empty string, which is a single zero length byte.
    var text = name ?? string.Empty;
    var bytes = Encoding.UTF8.GetBytes(text);
    // Truncation removes one char at a time until the UTF-8 size fits. For example, 30 two-byte
    // characters make 60 bytes, and the loop stops at 24 characters, which is 48 bytes.
    if (bytes.Length > 48)
    {
      var length = text.Length;
      while (length > 0 && Encoding.UTF8.GetByteCount(text.AsSpan(0, length)) > 48)
        length--;
      // If the cut falls inside a surrogate pair, the leftover high surrogate is dropped too, so
      // the encoded text never ends in half a pair.
      if (length > 0 && char.IsHighSurrogate(text[length - 1]))
        length--;
      bytes = Encoding.UTF8.GetBytes(text[..length]);
    }
    // One-byte length prefix, at most 48 after the truncation above.
    writer.Write((byte)bytes.Length);
    writer.Write(bytes);
  }

  private static string ReadName(ReadOnlySpan<byte> data, ref int offset)
  {
    var length = ReadByte(data, ref offset, "name length");
    // Enforces the same 48-byte cap that WriteName applies, before any bytes are sliced.
    if (length > 48)
      throw new InvalidDataException("TravelBoard name exceeds its cap.");
    ProtocolBinaryIO.EnsureRemaining(data, offset, length, "name");
    var value = Encoding.UTF8.GetString(data.Slice(offset, length));
    offset += length;
    return value;
  }

  private static byte ReadByte(ReadOnlySpan<byte> data, ref int offset, string what)
  {
    // Each scalar read checks the remaining length first, so a short payload throws through
    // EnsureRemaining with the given label instead of indexing out of range.
    ProtocolBinaryIO.EnsureRemaining(data, offset, 1, what);
    return data[offset++];
  }

  private static int ReadInt32(ReadOnlySpan<byte> data, ref int offset, string what)
  {
    ProtocolBinaryIO.EnsureRemaining(data, offset, 4, what);
    var value = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
    offset += 4;
    return value;
  }
}
