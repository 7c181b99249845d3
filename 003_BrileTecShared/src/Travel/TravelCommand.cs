using System.IO;
using System.IO.Compression;
using CombatCore.Determinism;
using BrileTec.Shared.Commands;
using BrileTec.Shared.World;

namespace BrileTec.Shared.Travel;

/// <summary>
/// One act of travel, sent as a game command: the host validates it and changes
/// the world, and the change has to be the same on every peer. Players are named
/// by peer id, and at most seven invitees are carried inline.
/// </summary>
public struct TravelCommand : IGameCommand, IDeterministicSerializable
{
    public TravelCommand(int entityId, TravelAction action, int targetArena,
        int subjectPlayerId = 0, bool flag = false, int[]? invitees = null)
    {
        EntityId = entityId;
        Action = action;
        TargetArena = targetArena;
        SubjectPlayerId = subjectPlayerId;
        Flag = flag;
        Invitees = invitees ?? Array.Empty<int>();
    }

    public int EntityId { get; private set; }

    public TravelAction Action { get; private set; }

    /// <summary>The destination arena index, carried in one byte on the wire.</summary>
    public int TargetArena { get; private set; }

    /// <summary>The player the command is about: a leader for Set Ready and Decline,
    /// 0 where the sender or nobody else is.</summary>
    public int SubjectPlayerId { get; private set; }

    /// <summary>Set Ready's meaning: ready or not ready toward a proposal.</summary>
    public bool Flag { get; private set; }

    /// <summary>The players a proposal asks.</summary>
    public int[] Invitees { get; private set; }

    public void Serialize(Span<byte> buffer, ref int offset)
    {
        DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
        DeterministicSerializer.WriteByte(buffer, ref offset, (byte)Action);
        // Only the low 8 bits go on the wire, so an arena of 256 is read back as 0; the rules
        // check the decoded value.
        DeterministicSerializer.WriteByte(buffer, ref offset, (byte)TargetArena);
        DeterministicSerializer.WriteInt32(buffer, ref offset, SubjectPlayerId);
        DeterministicSerializer.WriteByte(buffer, ref offset, (byte)(Flag ? 1 : 0));
        // A default struct has a null array, which is written as zero invitees.
        var invitees = Invitees ?? Array.Empty<int>();
        // The count is one byte, so lengths above 255 wrap here; the decoder and the rules still
        // reject anything above 7.
        DeterministicSerializer.WriteByte(buffer, ref offset, (byte)invitees.Length);
        foreach (int id in invitees)
            DeterministicSerializer.WriteInt32(buffer, ref offset, id);
    }

    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        Action = (TravelAction)DeterministicSerializer.ReadByte(buffer, ref offset);
        TargetArena = DeterministicSerializer.ReadByte(buffer, ref offset);
        SubjectPlayerId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        Flag = DeterministicSerializer.ReadByte(buffer, ref offset) != 0;
        int count = DeterministicSerializer.ReadByte(buffer, ref offset);
        // The cap is a security bound, not a formatting one: an unchecked count
        // would let a peer hang an allocation off every command it sends.
        if (count > GroupTravelLimits.MaxInvitees)
            throw new InvalidDataException($"Travel command carries {count} invitees (max 7).");
        var invitees = new int[count];
        for (int i = 0; i < count; i++)
            invitees[i] = DeterministicSerializer.ReadInt32(buffer, ref offset);
        Invitees = invitees;
    }

    /// <summary>
    /// 12 is the fixed part: 4 for the entity id, 1 for the action, 1 for the arena, 4 for the
    /// subject, 1 for the flag and 1 for the count; three invitees give 12 + 12 = 24.
    /// </summary>
    public int GetSerializedSize() => 12 + 4 * (Invitees?.Length ?? 0);
}

/// <summary>
/// What makes a travel command well formed. Decodability is not validity: a
/// decodable command may still be a request that must not be served.
/// </summary>
public static class TravelCommandRules
{
    public static bool IsWellFormed(in TravelCommand command, out string reason)
    {
        reason = string.Empty;
        int[] invitees = command.Invitees ?? Array.Empty<int>();
        // Every command validates the destination it carries - a decoder knows
        // shape (8 bits is 0..255) but never which numbers are real rooms.
        bool validDestination = WorldArenaIndices.IsValid(command.TargetArena);

        switch (command.Action)
        {
            case TravelAction.Solo:
                if (!validDestination) { reason = "invalid destination"; return false; }
                if (invitees.Length != 0 || command.SubjectPlayerId != 0)
                { reason = "solo travel names nobody else"; return false; }
                return true;
            case TravelAction.Propose:
                if (!validDestination) { reason = "invalid destination"; return false; }
                if (invitees.Length is < 1 or > GroupTravelLimits.MaxInvitees)
                { reason = "invite 1 to 7 players"; return false; }
                for (int i = 0; i < invitees.Length; i++)
                {
                    // The leader is never their own invitee, and the same player
                    // twice would collapse the "everyone ready" condition the
                    // whole feature resolves on.
                    if (invitees[i] <= 0 || invitees[i] == command.EntityId)
                    { reason = "invalid invitee"; return false; }
                    // The duplicate check compares against earlier entries only, which is enough
                    // for seven items.
                    for (int j = 0; j < i; j++)
                        if (invitees[j] == invitees[i])
                        { reason = "duplicate invitee"; return false; }
                }
                return command.SubjectPlayerId == 0 || Fail("a proposal names no subject", out reason);
            case TravelAction.SetReady:
            case TravelAction.Decline:
                // Set Ready and Decline must name a leader other than the sender.
                if (command.SubjectPlayerId <= 0 || command.SubjectPlayerId == command.EntityId)
                { reason = "name the leader"; return false; }
                return invitees.Length == 0 || Fail("no invitees here", out reason);
            case TravelAction.Cancel:
            // Cancel and Depart carry no destination check beyond the shared one, because the
            // destination is not consulted for them.
            case TravelAction.Depart:
                return (invitees.Length == 0 && command.SubjectPlayerId == 0)
                    || Fail("the leader acts on their own proposal", out reason);
            default:
                reason = "unknown travel action";
                return false;
        }
    }

    private static bool Fail(string message, out string reason) { reason = message; return false; }
}
