/*
 * Defines two player commands, one for a squad and one for a set of selected units. Each checks
 * its fields in Validate and encodes them as a fixed little-sized binary record through
 * DeterministicSerializer. Validate runs in three places: at construction, before every Serialize
 * and at the end of every Deserialize, so an invalid command is neither built, written nor
 * accepted. Each constructor clones the unit array, so later changes to the caller's array do not
 * alter a built command. GetSerializedSize gives the exact byte count that Serialize writes.
 */
using System;
using System.Buffers.Binary;
using System.Text.Json.Serialization;
using CombatCore.Determinism;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;

namespace BrileTec.Shared.Commands;

/// <summary>
/// Squad order that carries one action with its slot or parameter, a target, a ground point, a
/// duration and up to 50 distinct unit ids. Its wire form starts with discriminator 2 and ends with
/// the commander epoch.
/// </summary>
public struct PlayerSquadCommand : IGameCommand, IDeterministicSerializable
{
    /// <summary>
    /// Setters stay private so only the constructor and Deserialize change fields; JsonInclude lets
    /// System.Text.Json still set them.
    /// </summary>
    [JsonInclude] public int PlayerId { get; private set; }
    [JsonInclude] public int Revision { get; private set; }
    [JsonInclude] public int BattleId { get; private set; }
    [JsonInclude] public AI.PlayerSquadAction Action { get; private set; }
    [JsonInclude] public byte Param { get; private set; }
    [JsonInclude] public int GroupId { get; private set; }
    [JsonInclude] public int TargetId { get; private set; }
    [JsonInclude] public float X { get; private set; }
    [JsonInclude] public float Z { get; private set; }
    [JsonInclude] public int DurationTicks { get; private set; }
    [JsonInclude] public int[] UnitIds { get; private set; }
    /// <summary>
    /// -1 is the value used when no epoch is given, and the value restored from a discriminator-1
    /// record.
    /// </summary>
    [JsonInclude] public int CommanderEpoch { get; private set; }
    public PlayerSquadCommand(int playerId, int revision, AI.PlayerSquadAction action,
        byte param, int groupId, int targetId, float x, float z, int durationTicks,
        int[] unitIds, int battleId = 0, int commanderEpoch = -1)
    {
        PlayerId = playerId; Revision = revision; BattleId = battleId; Action = action; Param = param;
        GroupId = groupId; TargetId = targetId; X = x; Z = z;
        DurationTicks = durationTicks; UnitIds = (int[])unitIds.Clone();
        CommanderEpoch = commanderEpoch;
        Validate();
    }

    /// <summary>
    /// Coordinates are limited to plus or minus one million and must be finite, which rejects NaN
    /// and infinity. The duration is limited to 0..6000 ticks. Enum.IsDefined rejects action bytes
    /// that came from the wire but name no member. CommanderEpoch is not checked.
    /// </summary>
    public void Validate()
    {
        if (BattleId < 0 || PlayerId <= 0 || Revision <= 0
            || !Enum.IsDefined(Action) || GroupId < 0 || TargetId < 0
            || !float.IsFinite(X) || !float.IsFinite(Z)
            || MathF.Abs(X) > 1_000_000 || MathF.Abs(Z) > 1_000_000
            || DurationTicks is < 0 or > 6000
            || UnitIds is not { Length: > 0 and <= 50 })
            throw new ArgumentException("Invalid squad command.");
        // A Register action needs a slot in 1..9 and a Param of 0 or 1; other actions accept any
        // Param byte.
        if (Action == AI.PlayerSquadAction.Register && (GroupId is < 1 or > 9 || Param > 1))
            throw new ArgumentException("Invalid squad slot.");
        // Pairwise duplicate scan; with at most 50 ids this is at most 1225 comparisons.
        for (int i = 0; i < UnitIds.Length; i++)
        {
            if (UnitIds[i] <= 0) throw new ArgumentException("Invalid unit.");
            for (int j = 0; j < i; j++)
                if (UnitIds[i] == UnitIds[j]) throw new ArgumentException("Duplicate unit.");
        }
    }
    /// <summary>
    /// The fixed part is 40 bytes: 1 discriminator, 3 ints, 2 bytes, 2 ints, 2 floats, 1 int, 1
    /// count byte and the trailing epoch int. For example, 3 units give 40 + 12 = 52.
    /// </summary>
    public int GetSerializedSize() => 40 + (UnitIds?.Length ?? 0) * 4;
    public void Serialize(Span<byte> buffer, ref int offset)
    {
        Validate();
        // Discriminator 1 (without commander epoch) is still accepted when decoding.
        DeterministicSerializer.WriteByte(buffer, ref offset, 2);
        DeterministicSerializer.WriteInt32(buffer, ref offset, PlayerId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, Revision);
        DeterministicSerializer.WriteInt32(buffer, ref offset, BattleId);
        DeterministicSerializer.WriteByte(buffer, ref offset, (byte)Action);
        DeterministicSerializer.WriteByte(buffer, ref offset, Param);
        DeterministicSerializer.WriteInt32(buffer, ref offset, GroupId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, TargetId);
        DeterministicSerializer.WriteSingle(buffer, ref offset, X);
        DeterministicSerializer.WriteSingle(buffer, ref offset, Z);
        DeterministicSerializer.WriteInt32(buffer, ref offset, DurationTicks);
        // The count fits in one byte because Validate caps the list at 50.
        DeterministicSerializer.WriteByte(buffer, ref offset, (byte)UnitIds.Length);
        foreach (int unitId in UnitIds) DeterministicSerializer.WriteInt32(buffer, ref offset, unitId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, CommanderEpoch);
    }
    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        // 36 bytes cover everything up to and including the count byte. The trailing epoch is
        // checked separately once the version is known.
        if (buffer.Length - offset < 36) throw new ArgumentException("Unsupported squad command.");
        byte continuity = DeterministicSerializer.ReadByte(buffer, ref offset);
        // Version 1 records end after the unit ids; version 2 records add a four-byte epoch.
        if (continuity is not (1 or 2))
            throw new ArgumentException("Unsupported squad command.");
        PlayerId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        Revision = DeterministicSerializer.ReadInt32(buffer, ref offset);
        BattleId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        Action = (AI.PlayerSquadAction)DeterministicSerializer.ReadByte(buffer, ref offset);
        Param = DeterministicSerializer.ReadByte(buffer, ref offset);
        GroupId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        TargetId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        X = DeterministicSerializer.ReadSingle(buffer, ref offset);
        Z = DeterministicSerializer.ReadSingle(buffer, ref offset);
        DurationTicks = DeterministicSerializer.ReadInt32(buffer, ref offset);
        int count = DeterministicSerializer.ReadByte(buffer, ref offset);
        // The count is bounded before allocating, and the remaining length must hold every id, so
        // a short buffer fails here before any read goes past the end.
        if (count is < 1 or > 50 || buffer.Length - offset < count * 4)
            throw new ArgumentException("Invalid squad selection.");
        UnitIds = new int[count];
        for (int i = 0; i < count; i++)
            UnitIds[i] = DeterministicSerializer.ReadInt32(buffer, ref offset);
        if (continuity == 2 && buffer.Length - offset < 4)
            throw new ArgumentException("Missing commander epoch.");
        // A version 1 record sets the epoch to -1, the same value the constructor uses by default.
        CommanderEpoch = continuity == 2
            ? DeterministicSerializer.ReadInt32(buffer, ref offset) : -1;
        Validate();
    }
}

/// <summary>
/// Tactical order applied to up to MaximumUnits distinct selected units. Its fields are flattened
/// from the TacticalOrder value into one versioned record.
/// </summary>
public struct SelectedUnitOrderCommand : IGameCommand, IDeterministicSerializable
{
    /// <summary>
    /// Written as the first byte; Deserialize rejects any other value.
    /// </summary>
    public const byte SchemaVersion = 1;
    /// <summary>
    /// Also bounds the count byte when decoding, so it must stay at or below 255.
    /// </summary>
    public const int MaximumUnits = 50;

    public int PlayerId { get; private set; }
    public AI.TacticalOrder Order { get; private set; }
    public int[] UnitIds { get; private set; }

    public SelectedUnitOrderCommand(int playerId, AI.TacticalOrder order, int[] unitIds)
    {
        PlayerId = playerId;
        Order = order;
        UnitIds = (int[])unitIds.Clone();
        Validate();
    }

    public void Validate()
    {
        // Checks on the order itself are left to Order.IsValid; here the player id must be
        // positive and the selection must have 1..MaximumUnits entries.
        if (PlayerId <= 0 || !Order.IsValid
            || UnitIds is not { Length: > 0 and <= MaximumUnits })
            throw new ArgumentException("Invalid selected-unit order.");
        for (int i = 0; i < UnitIds.Length; i++)
        {
            if (UnitIds[i] <= 0)
                throw new ArgumentException("Invalid unit identity.");
            for (int j = 0; j < i; j++)
                if (UnitIds[i] == UnitIds[j])
                    throw new ArgumentException("Duplicate selected unit.");
        }
    }

    /// <summary>
    /// The fixed part is 28 bytes: 1 version byte, 3 ints, 2 bytes, 2 floats, 1 int and 1 count
    /// byte. For example, 2 units give 36.
    /// </summary>
    public int GetSerializedSize() => 28 + (UnitIds?.Length ?? 0) * 4;

    public void Serialize(Span<byte> buffer, ref int offset)
    {
        Validate();
        DeterministicSerializer.WriteByte(buffer, ref offset, SchemaVersion);
        DeterministicSerializer.WriteInt32(buffer, ref offset, PlayerId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, Order.BattleId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, Order.Revision);
        DeterministicSerializer.WriteByte(buffer, ref offset, (byte)Order.Kind);
        DeterministicSerializer.WriteByte(buffer, ref offset, (byte)Order.Strategy);
        // The order's Destination Y is written in the second float slot, and Deserialize passes it
        // back as y.
        DeterministicSerializer.WriteSingle(buffer, ref offset, Order.Destination.X);
        DeterministicSerializer.WriteSingle(buffer, ref offset, Order.Destination.Y);
        DeterministicSerializer.WriteInt32(buffer, ref offset, Order.TargetId);
        DeterministicSerializer.WriteByte(buffer, ref offset, (byte)UnitIds.Length);
        foreach (int unitId in UnitIds)
            DeterministicSerializer.WriteInt32(buffer, ref offset, unitId);
    }

    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        // 28 bytes cover every fixed field through the count byte. The length check runs first, so
        // the version byte is read only when it is present.
        if (buffer.Length - offset < 28
            || DeterministicSerializer.ReadByte(buffer, ref offset) != SchemaVersion)
            throw new ArgumentException("Unsupported or truncated selected-unit order.");
        PlayerId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        int battleId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        int revision = DeterministicSerializer.ReadInt32(buffer, ref offset);
        var orderKind = (AI.TacticalOrderKind)DeterministicSerializer.ReadByte(buffer, ref offset);
        var strategy = (AI.ArmyStrategy)DeterministicSerializer.ReadByte(buffer, ref offset);
        float x = DeterministicSerializer.ReadSingle(buffer, ref offset);
        float y = DeterministicSerializer.ReadSingle(buffer, ref offset);
        int target = DeterministicSerializer.ReadInt32(buffer, ref offset);
        // Kind and strategy are cast from raw bytes without a range check here; the Validate call
        // at the end passes them through Order.IsValid.
        Order = new AI.TacticalOrder(battleId, revision, orderKind, x, y, target, strategy);
        int count = DeterministicSerializer.ReadByte(buffer, ref offset);
        if (count is < 1 or > MaximumUnits || buffer.Length - offset < count * 4)
            throw new ArgumentException("Invalid selected-unit count.");
        UnitIds = new int[count];
        for (int i = 0; i < count; i++)
            UnitIds[i] = DeterministicSerializer.ReadInt32(buffer, ref offset);
        Validate();
    }
}
