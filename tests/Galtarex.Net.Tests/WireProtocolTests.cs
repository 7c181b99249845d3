/*
 * Round-trips wire frames and binary payloads through WireProtocol and WirePayloads and checks the
 * limits they enforce. Decode rebuilds a Frame the way a reader would: the first byte is the frame
 * code, the next four hold the body length, and the body follows HeaderBytes. Object frames carry
 * hello messages, while envelopes carry an opcode plus a binary or JSON body. The typed payload
 * readers return false for bodies of the wrong size, non-finite values or out-of-range slots.
 */
using System.Numerics;
using Galtarex.Net;

namespace Galtarex.Net.Tests;

public class WireProtocolTests
{
    /// <summary>Splits an encoded frame back into a Frame, as the connection's reader does.</summary>
    private static Frame Decode(byte[] encoded)
    {
        // The length field must equal the bytes after the header; AsMemory gives the Frame a view
        // over the encoded array rather than a copy.
        Assert.Equal(encoded.Length - WireProtocol.HeaderBytes, BitConverter.ToInt32(encoded, 1));
        return new Frame((char)encoded[0], encoded.AsMemory(WireProtocol.HeaderBytes));
    }

    [Fact]
    public void HellosAndEnvelopesRoundTrip()
    {
        var hello = Decode(WireProtocol.EncodeClientHello(new ClientHello { WireVersion = 1 }));
        Assert.Equal(FrameType.Object, hello.Type);
        Assert.Equal(1, WireProtocol.ReadObjectFrame<ClientHello>(hello)!.WireVersion);
        // An object frame is not an envelope, so TryReadEnvelope refuses it.
        Assert.False(WireProtocol.TryReadEnvelope(hello, out _, out _));

        var reply = Decode(WireProtocol.EncodeServerHello(new ServerHello { Accepted = true, SimCoreToken = "abcdefgh", ServerKind = "match" }));
        // The server hello is an object frame with code h.
        Assert.Equal('h', reply.Code);
        Assert.Equal("abcdefgh", WireProtocol.ReadObjectFrame<ServerHello>(ref reply)!.SimCoreToken);

        var accepted = Decode(WireProtocol.EncodeJsonEnvelope(WireOpcode.JoinAccepted,
            new JoinAccepted { SeatId = 3, CreatorSlots = ["ambush", "spikes"], ArenaHalfExtentX = 12.5f }));
        Assert.True(WireProtocol.TryReadEnvelope(ref accepted, out var opcode, out var body));
        Assert.Equal(WireOpcode.JoinAccepted, opcode);
        var seat = WireProtocol.ReadJson<JoinAccepted>(body)!;
        Assert.Equal((3, 12.5f), (seat.SeatId, seat.ArenaHalfExtentX));
        Assert.Equal(["ambush", "spikes"], seat.CreatorSlots);

        var snapshot = Decode(WireProtocol.EncodeEnvelope(WireOpcode.SnapshotDelta, new byte[] { 9, 8, 7 }));
        Assert.True(WireProtocol.TryReadEnvelope(snapshot, out opcode, out body));
        Assert.Equal(WireOpcode.SnapshotDelta, opcode);
        Assert.Equal([9, 8, 7], body.ToArray());
        // Binary body bytes are not JSON, and ReadJson returns null instead of throwing.
        Assert.Null(WireProtocol.ReadJson<HudState>(body));
    }

    [Fact]
    public void BinaryPayloadsRoundTrip()
    {
        // A negative nonce survives the round trip.
        Assert.True(WirePayloads.TryReadPing(WirePayloads.WritePing(-42L), out var nonce));
        Assert.Equal(-42L, nonce);

        Assert.True(WirePayloads.TryReadChallengerInput(
            WirePayloads.WriteChallengerInput(1f, -1f, ChallengerInputFlags.Sprint | ChallengerInputFlags.AttackCommand, 0.6f, 0.8f),
            out var mx, out var mz, out var flags, out var ax, out var az));
        // Movement, combined flags and aim direction all come back unchanged.
        Assert.Equal((1f, -1f, ChallengerInputFlags.Sprint | ChallengerInputFlags.AttackCommand, 0.6f, 0.8f), (mx, mz, flags, ax, az));

        Assert.True(WirePayloads.TryReadCastSkill(WirePayloads.WriteCastSkill(3, 4.5f, -2f), out var slot, out var x, out var z));
        Assert.Equal(((byte)3, 4.5f, -2f), (slot, x, z));

        Assert.True(WirePayloads.TryReadFireTrigger(WirePayloads.WriteFireTrigger(7, 1f, 2f), out slot, out x, out z));
        Assert.Equal(((byte)7, 1f, 2f), (slot, x, z));

        Assert.True(WirePayloads.TryReadEntityId(WirePayloads.WriteEntityId(123456), out var id));
        Assert.Equal(123456, id);

        Assert.True(WirePayloads.TryReadSteer(WirePayloads.WriteSteer(new Vector2(0f, -1f), wantsToRun: true), out var heading, out var run));
        Assert.Equal((new Vector2(0f, -1f), true), (heading, run));
    }

    [Fact]
    public void ReadersRefuseWrongLengthNonFiniteAndOutOfRangeBodies()
    {
        // A 7-byte ping body and a 5-byte entity id body are both refused for their length.
        Assert.False(WirePayloads.TryReadPing(new byte[7], out _));
        Assert.False(WirePayloads.TryReadEntityId(new byte[5], out _));
        Assert.False(WirePayloads.TryReadChallengerInput(
            WirePayloads.WriteChallengerInput(float.NaN, 0f, ChallengerInputFlags.None, 0f, 0f), out _, out _, out _, out _, out _));
        // Slot SkillSlots itself is out of range, so valid slots lie below it.
        Assert.False(WirePayloads.TryReadCastSkill(WirePayloads.WriteCastSkill(WirePayloads.SkillSlots, 0f, 0f), out _, out _, out _));
        Assert.False(WirePayloads.TryReadFireTrigger(WirePayloads.WriteFireTrigger(0, float.PositiveInfinity, 0f), out _, out _, out _));
        Assert.False(WirePayloads.TryReadSteer(WirePayloads.WriteSteer(new Vector2(float.NaN, 0f), false), out _, out _));
    }

    [Fact]
    public void BodiesOverTheCapAreRefused()
    {
        // A body of exactly MaxBodyBytes is accepted; the frame is header, one opcode byte and
        // 65,536 body bytes, so MaxBodyBytes is 65,536.
        Assert.True(WireProtocol.TryEncodeEnvelope(WireOpcode.SnapshotDelta, new byte[WireProtocol.MaxBodyBytes], out var full));
        Assert.Equal(WireProtocol.HeaderBytes + 1 + 65_536, full.Length);

        // One byte more fails: the Try form returns false with an empty array, and EncodeEnvelope
        // throws ArgumentException.
        Assert.False(WireProtocol.TryEncodeEnvelope(WireOpcode.SnapshotDelta, new byte[65_537], out var refused));
        Assert.Empty(refused);
        Assert.Throws<ArgumentException>(() => WireProtocol.EncodeEnvelope(WireOpcode.SnapshotBaseline, new byte[65_537]));

        var huge = new ServerNotice { Code = "X", Message = new string('a', 70_000) };
        // The JSON form still reports the length it would have needed, here above 70,000 from the
        // message alone.
        Assert.False(WireProtocol.TryEncodeJsonEnvelope(WireOpcode.ServerNotice, huge, out _, out var length));
        Assert.True(length > 70_000);
    }
}
