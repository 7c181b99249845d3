/*
 * Round-trips the network wire formats and checks that each reader refuses bad input. The formats
 * are lockstep envelopes read from a stream, version 2 handshake requests and responses with their
 * validation, and command envelopes wrapping a serialized command. The rest are snapshot frames of
 * typed sections that can be trimmed to a byte budget, chunked object plans reassembled against a
 * receipt hash, and portable combat profiles checked against a digest. Each round trip is paired
 * with an input that must be refused: a truncated frame, a wrong length, a changed byte or a
 * mismatched digest.
 */
using System.Security.Cryptography;
using BrileTec.Shared.Commands;
using BrileTec.Shared.Contracts.Snapshot;
using BrileTec.Shared.Networking;
using BrileTec.Shared.Settlement;
using BrileTec.Shared.Transfers;
using BrileTec.Shared.UI;

namespace BrileTec.Shared.Tests;

public class NetworkingTests
{
    [Fact]
    public void EnvelopesReadBackInOrderAndATruncatedFrameIsRefused()
    {
        using var stream = new MemoryStream();
        // Two frames go into one stream back to back, a three-byte snapshot payload and an empty
        // heartbeat. Rewinding lets TryRead walk them in the order they were written.
        LockstepEnvelope.Write(stream, LockstepMessageType.SnapshotV2, 1, 100, new byte[] { 1, 2, 3 });
        LockstepEnvelope.Write(stream, LockstepMessageType.Heartbeat, 2, 101, ReadOnlySpan<byte>.Empty);
        stream.Position = 0;

        Assert.True(LockstepEnvelope.TryRead(stream, out var first));
        Assert.True(LockstepEnvelope.TryRead(stream, out var second));
        Assert.Equal((LockstepMessageType.SnapshotV2, (ushort)1, 100), (first.Type, first.Sequence, first.Tick));
        Assert.Equal(new byte[] { 1, 2, 3 }, first.PayloadSpan.ToArray());
        Assert.Equal((LockstepMessageType.Heartbeat, (ushort)2, 101, 0), (second.Type, second.Sequence, second.Tick, second.PayloadLength));
        // At the clean end of the stream, the overload with the closed flag returns false and sets
        // it, which tells an orderly end apart from a cut frame.
        Assert.False(LockstepEnvelope.TryRead(stream, out _, out var closed));
        Assert.True(closed);

        var whole = stream.ToArray();
        // The cut keeps the full header plus one payload byte of the first frame, whose header
        // promises three bytes. The read fails without reporting a clean close.
        using var cut = new MemoryStream(whole[..(LockstepEnvelope.HeaderSizeBytes + 1)]);
        Assert.False(LockstepEnvelope.TryRead(cut, out _, out var closedEarly));
        Assert.False(closedEarly);
    }

    [Fact]
    public void HandshakeV2RoundTripsAndValidateRefusesBadRequests()
    {
        // ContentSchemaVersion is never set here, yet it comes back as 7, so that value comes from
        // the request type itself rather than from the caller.
        var request = HandshakeRequestV2.FromBytes(new HandshakeRequestV2
        {
            UserName = "pell", AccessToken = "token", ClientBuild = "1.1.271", WorldHash = 0xABCDu,
            DeviceId = "device", Role = ClientRole.Observer, ContentHash = "hash",
        }.ToBytes());
        Assert.Equal(("pell", "token", 0xABCDu, ClientRole.Observer, 7), (request.UserName, request.AccessToken, request.WorldHash, request.Role, request.ContentSchemaVersion));
        Assert.True(request.Validate(out _));

        // Validate is tested one fault at a time. A blank user name fails with a message naming
        // the user name; once the name is restored, a protocol version of 19 fails on its own.
        request.UserName = " ";
        Assert.False(request.Validate(out var nameError));
        Assert.Contains("User name", nameError);
        request.UserName = "pell";
        request.ProtocolVersion = 19;
        Assert.False(request.Validate(out _));

        // The response round trip keeps the acceptance flag, assigned id, snapshot interval, world
        // hash, the region endpoint's host and the server identity record, which compares by
        // value.
        var response = HandshakeResponseV2.FromBytes(new HandshakeResponseV2
        {
            Accepted = true, AssignedClientId = 4, TickRate = 50, SnapshotIntervalTicks = 2, WorldHash = 9,
            RegionEndpoint = new RegionEndpoint(1, 2, "127.0.0.1", 7777), SessionToken = new SessionToken("s", 1, 2),
            Identity = new HandshakeServerIdentity("b2", "b1", "test", "file"),
        }.ToBytes());
        Assert.True(response.Validate(out _));
        Assert.Equal((true, 4, 2, 9u, "127.0.0.1"), (response.Accepted, response.AssignedClientId, response.SnapshotIntervalTicks, response.WorldHash, response.RegionEndpoint.Host));
        Assert.Equal(new HandshakeServerIdentity("b2", "b1", "test", "file"), response.Identity);
    }

    [Fact]
    public void CommandEnvelopeCarriesACommandAndRefusesAWrongLength()
    {
        var command = new SettlementFoundCommand(7, "Maren");
        // The command's own serializer produces the payload, which the envelope carries along with
        // a command type, command id 12 and issued tick 340.
        var payload = new byte[command.GetSerializedSize()];
        int written = 0;
        command.Serialize(payload, ref written);

        var bytes = new GameCommandEnvelopeV2(GameCommandTypeV2.SettlementFound, 12, 340, payload).ToBytes();
        var envelope = GameCommandEnvelopeV2.FromBytes(bytes);
        var copy = default(SettlementFoundCommand);
        int read = 0;
        // PayloadSpan is handed straight to the command's Deserialize, just as a receiver would
        // do.
        copy.Deserialize(envelope.PayloadSpan, ref read);

        Assert.Equal((GameCommandTypeV2.SettlementFound, 12, 340), (envelope.CommandType, envelope.CommandId, envelope.IssuedTick));
        Assert.Equal((7, "Maren"), (copy.EntityId, copy.Name));
        // Dropping the final byte makes FromBytes throw, so the envelope checks the bytes given
        // against its declared length.
        Assert.Throws<InvalidDataException>(() => GameCommandEnvelopeV2.FromBytes(bytes.AsSpan(0, bytes.Length - 1)));
    }

    [Fact]
    public void SnapshotFrameCarriesSectionsAndDropsTheLowestPriorityToFit()
    {
        // Three sections of different types are built: a shop with two items, one status entry
        // with one effect, and a settlement with one member and one gate. Each is serialized by
        // its own section serializer.
        var shop = new ShopStateSnapshot(true, 990001, 3, "Pell's stall", [new ShopItemSnapshot(10, 5, 20, 8), new ShopItemSnapshot(11, 1, 90, 30)]);
        var status = new StatusEffectStateSnapshot([new StatusEffectEntrySnapshot(42, 1, [new ActiveEffectSummary(3, 120, 150, 2)])]);
        var settlement = new SettlementStateView(5, 8, "Maren", (byte)SettlementRole.Owner, 250, (byte)SettlementUpkeepState.Funded, 0,
            [new SettlementMemberEntry("p5", (byte)SettlementRole.Owner, true)], [new SettlementGateEntry(77, true)], []);
        var frame = new SnapshotFrameV2(900,
        [
            new SnapshotSectionV2(SnapshotSectionType.ShopState, ShopStateSectionSerializer.ToBytes(shop)),
            new SnapshotSectionV2(SnapshotSectionType.StatusEffectState, StatusEffectStateSectionSerializer.ToBytes(status)),
            new SnapshotSectionV2(SnapshotSectionType.SettlementState, SettlementStateSectionSerializer.ToBytes(settlement)),
        ]);

        // After a full round trip, each section is looked up by type and decoded by its matching
        // serializer.
        var copy = SnapshotFrameV2.FromBytes(frame.ToBytes());
        Assert.Equal(900, copy.Tick);
        Assert.True(copy.TryGetSection(SnapshotSectionType.ShopState, out var shopBytes));
        var shopCopy = ShopStateSectionSerializer.FromBytes(shopBytes);
        Assert.Equal(("Pell's stall", 2, 90), (shopCopy.ShopName, shopCopy.Items.Count, shopCopy.Items[1].BuyPrice));
        Assert.True(copy.TryGetSection(SnapshotSectionType.StatusEffectState, out var statusBytes));
        var effect = StatusEffectStateSectionSerializer.FromBytes(statusBytes).Entries[0].Effects[0];
        Assert.Equal(((byte)3, (ushort)120, (byte)2), (effect.Type, effect.RemainingTicks, effect.StackCount));
        Assert.True(copy.TryGetSection(SnapshotSectionType.SettlementState, out var settlementBytes));
        var settlementCopy = SettlementStateSectionSerializer.FromBytes(settlementBytes)!;
        Assert.Equal(("Maren", 250L, "p5", 77L), (settlementCopy.Name, settlementCopy.TreasuryBalance, settlementCopy.Members[0].MemberKey, settlementCopy.Gates[0].StructureId));

        // The budget is the full frame size minus the shop payload and five more bytes. Removing
        // the shop section frees its payload plus its per-section overhead, and the passing call
        // shows that overhead is at least five bytes.
        int budget = frame.ComputeSerializedSize() - frame.Sections[0].PayloadLength - 5;
        // The list names the sections that may be dropped, in order. The shop goes first, and the
        // status section survives, so trimming stops as soon as the frame fits the budget.
        Assert.True(frame.TryReduceToSerializedSize(budget, [SnapshotSectionType.ShopState, SnapshotSectionType.StatusEffectState], out var reduced, out var omitted));
        Assert.Equal(new[] { SnapshotSectionType.ShopState }, omitted);
        Assert.Equal(new[] { SnapshotSectionType.StatusEffectState, SnapshotSectionType.SettlementState }, reduced.Sections.Select(s => s.SectionType));
        // When the only droppable section is MarketState, which the frame does not hold, nothing
        // can be removed and the reduction fails.
        Assert.False(frame.TryReduceToSerializedSize(budget, [SnapshotSectionType.MarketState], out _, out _));
        // Cutting one byte off the serialized frame makes FromBytes throw.
        Assert.Throws<InvalidDataException>(() => SnapshotFrameV2.FromBytes(frame.ToBytes()[..^1]));
    }

    [Fact]
    public void ChunkedPlanReassemblesAgainstItsReceiptAndATamperedChunkFails()
    {
        // A fixed seed gives the same 70,000 random bytes on every run, and they split into three
        // chunks. The receipt carries the plan's lower-case hex SHA-256.
        var plan = new byte[70_000];
        new Random(3).NextBytes(plan);
        var receipt = new ObjectPlanReceipt(-1, 4, Convert.ToHexStringLower(SHA256.HashData(plan)));
        var chunks = Enumerable.Range(0, ObjectPlanChunkProtocol.GetChunkCount(plan.Length))
            .Select(index => ObjectPlanChunkProtocol.CreateChunk(plan, receipt, index)).ToArray();
        Assert.Equal(3, chunks.Length);

        // Chunks are accepted out of order. Accept returns false until the last missing chunk
        // arrives, then hands back a reassembled plan equal to the original.
        var assembler = new BoundedObjectChunkAssembler();
        assembler.Expect(receipt);
        Assert.False(assembler.Accept(chunks[2], out _));
        Assert.False(assembler.Accept(chunks[0], out _));
        Assert.True(assembler.Accept(chunks[1], out var completed));
        Assert.Equal(plan, completed);

        // The middle chunk, with its last byte flipped and delivered last, makes that final Accept
        // throw instead of completing.
        var tampered = (byte[])chunks[1].Clone();
        tampered[^1] ^= 0xFF;
        var fresh = new BoundedObjectChunkAssembler();
        fresh.Expect(receipt);
        fresh.Accept(chunks[0], out _);
        fresh.Accept(chunks[2], out _);
        Assert.Throws<InvalidDataException>(() => fresh.Accept(tampered, out _));
    }

    [Fact]
    public void PortableProfileDecodesOnlyAgainstItsDigest()
    {
        // A profile with one weapon row and one skill row is encoded. Decode takes the body plus
        // the digest from ComputeSha256 and rebuilds the fields, including the skill's active
        // slot.
        var profile = new PortableCombatProfile(1, "warrior", 3, 0,
            [new PortableEquipmentRow((int)EquipmentSlot.Weapon, 100, 1, 50)], [new PortableSkillRow(7, 12, 0, null)]);
        var body = PortableCombatProfileCodec.Encode(profile);

        var copy = PortableCombatProfileCodec.Decode(body, PortableCombatProfileCodec.ComputeSha256(body));
        Assert.Equal(("warrior", 3, 100, 0), (copy.ClassId, copy.Level, copy.Equipment[0].TemplateId, copy.Skills[0].ActiveSlot));
        // A digest that is not the body's own makes Decode throw.
        Assert.Throws<InvalidDataException>(() => PortableCombatProfileCodec.Decode(body, new string('0', 64)));
    }
}
