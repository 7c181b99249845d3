/*
 * Round-trips game commands through their byte serializers and checks the limits each command
 * keeps. An overlong settlement name comes back cut to the maximum length and is refused when read
 * raw from the wire. Squad commands need selected members except for group-wide actions, and wave
 * commands need an encounter only when joining.
 */
using BrileTec.Shared.AI;
using BrileTec.Shared.Commands;
using CombatCore.Determinism;

namespace BrileTec.Shared.Tests;

public class CommandsTests
{
    /// <summary>
    /// Serializes into a buffer sized by GetSerializedSize and asserts the write filled it exactly.
    /// It then deserializes into a default value and asserts the read used the same byte count, so
    /// any mismatch between size, write and read fails here.
    /// </summary>
    private static T RoundTrip<T>(T command) where T : struct, IGameCommand
    {
        var buffer = new byte[command.GetSerializedSize()];
        int written = 0;
        command.Serialize(buffer, ref written);
        Assert.Equal(buffer.Length, written);
        var copy = default(T);
        int read = 0;
        copy.Deserialize(buffer, ref read);
        Assert.Equal(written, read);
        return copy;
    }

    [Fact]
    public void SettlementFoundCommandRoundTripsWithItsNameCapped()
    {
        // A 30-character name goes in, and only MaxNameLength characters of it come back.
        var copy = RoundTrip(new SettlementFoundCommand(7, new string('a', 30)));

        Assert.Equal(7, copy.EntityId);
        Assert.Equal(new string('a', SettlementCommandLimits.MaxNameLength), copy.Name);
    }

    [Fact]
    public void OverlongNameOnTheWireIsRefused()
    {
        // The wire form is built by hand, an Int32 entity id and then a string, so the overlong
        // name reaches Deserialize without passing through the command's own limits.
        var buffer = new byte[64];
        int offset = 0;
        DeterministicSerializer.WriteInt32(buffer, ref offset, 7);
        DeterministicSerializer.WriteString(buffer, ref offset, new string('a', 30));
        var command = default(SettlementFoundCommand);
        int read = 0;

        Assert.Throws<InvalidDataException>(() => command.Deserialize(buffer, ref read));
    }

    [Fact]
    public void SquadCommandTakesAnEmptySelectionOnlyForGroupWideActions()
    {
        // An empty member array is accepted for the group-wide Permanent action, and group id 3
        // survives the round trip.
        var standing = RoundTrip(new PlayerSquadCommand(1, 1, PlayerSquadAction.Permanent, 1, 3, 0, 0f, 0f, 0, []));

        Assert.Equal(PlayerSquadAction.Permanent, standing.Action);
        Assert.Equal(3, standing.GroupId);
        // Stance with the same empty selection throws in the constructor, before any
        // serialization.
        Assert.Throws<ArgumentException>(() => new PlayerSquadCommand(1, 1, PlayerSquadAction.Stance, 0, 3, 0, 0f, 0f, 0, []));
    }

    [Fact]
    public void WaveStartCarriesNoEncounterWhileJoinNeedsOne()
    {
        // Encounter 0 is accepted for Start, but the same value makes Join throw when it is
        // constructed.
        var start = RoundTrip(new WaveParticipationCommand(4, 0, WaveParticipationAction.Start));

        Assert.Equal(WaveParticipationAction.Start, start.Action);
        Assert.Throws<ArgumentException>(() => new WaveParticipationCommand(4, 0, WaveParticipationAction.Join));
    }
}
