using System;
using System.Buffers.Binary;
using System.Text.Json.Serialization;
using CombatCore.Determinism;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;

namespace BrileTec.Shared.Commands;

/// <summary>
/// A batch of build placements for one player at one tick. Each item is 44 bytes on the wire: an
/// 8-byte request id and nine 4-byte fields.
/// </summary>
public struct BuildBatchCommand : IGameCommand, IDeterministicSerializable
{
    public const int MaxItems = 32;

    /// <summary>
    /// Counts the grid cells a line item covers as 1 plus the Manhattan distance between its ends.
    /// For example, (0,0) to (3,2) gives 1 + 3 + 2 = 6. A single placement counts as 1.
    /// </summary>
    public static int PlacementCount(BuildBatchItem item)
    {
        if (!item.IsLine)
            return 1;
        // The difference is taken in long so that coordinates near int.MinValue or int.MaxValue
        // cannot overflow before Math.Abs.
        long run = 1L + Math.Abs((long)item.EndGridX - item.GridX) + Math.Abs((long)item.EndGridZ - item.GridZ);
        // Runs longer than the budget are clamped to MaxItems + 1. The result still fits in an int
        // and always pushes the running total past MaxItems.
        return run <= MaxItems ? (int)run : MaxItems + 1;
    }
    public int PlayerId { get; private set; }
    public int TargetTick { get; private set; }
    public BuildBatchItem[] Items { get; private set; }
    public BuildBatchCommand(int playerId, int targetTick, BuildBatchItem[] items)
    {
        PlayerId = playerId;
        TargetTick = targetTick;
        Items = items;
    }

    /// <summary>
    /// 12 header bytes (player, tick, count) plus 44 per item. This must match the field order in
    /// Serialize and the length check in Deserialize.
    /// </summary>
    public int GetSerializedSize() => 12 + Items.Length * 44;
    public void Serialize(Span<byte> buffer, ref int offset)
    {
        int count = Items.Length;
        // Mirrors the count rule in Deserialize, so a batch that could not be read back is never
        // written.
        if (count < 1 || count > MaxItems)
            throw new ArgumentException("Invalid build batch size.");
        DeterministicSerializer.WriteInt32(buffer, ref offset, PlayerId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, TargetTick);
        DeterministicSerializer.WriteInt32(buffer, ref offset, Items.Length);
        foreach (BuildBatchItem item in Items)
        {
            // The request id is written as a raw little-endian 64-bit value, and Deserialize reads
            // it back the same way.
            BinaryPrimitives.WriteInt64LittleEndian(buffer.Slice(offset, 8), item.RequestId);
            offset += 8;
            DeterministicSerializer.WriteInt32(buffer, ref offset, item.TemplateId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, item.IsLine ? 1 : 0);
            // Floats travel as their raw bit patterns, so every peer reads back the same value bit
            // for bit.
            DeterministicSerializer.WriteInt32(buffer, ref offset, BitConverter.SingleToInt32Bits(item.X));
            DeterministicSerializer.WriteInt32(buffer, ref offset, BitConverter.SingleToInt32Bits(item.Z));
            DeterministicSerializer.WriteInt32(buffer, ref offset, item.GridX);
            DeterministicSerializer.WriteInt32(buffer, ref offset, item.GridZ);
            DeterministicSerializer.WriteInt32(buffer, ref offset, item.EndGridX);
            DeterministicSerializer.WriteInt32(buffer, ref offset, item.EndGridZ);
            DeterministicSerializer.WriteInt32(buffer, ref offset, item.Rotation);
        }
    }
    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        PlayerId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        TargetTick = DeterministicSerializer.ReadInt32(buffer, ref offset);
        int count = DeterministicSerializer.ReadInt32(buffer, ref offset);
        // The rest of the buffer must be exactly count items long. Trailing or missing bytes
        // reject the packet before any item is read.
        if (count < 1 || count > MaxItems || buffer.Length - offset != count * 44)
            throw new ArgumentException("Invalid build batch payload.");
        Items = new BuildBatchItem[count];
        // Starting at 0 means the first id must be positive. The strict increase below also rules
        // out duplicate ids within a batch.
        long previousId = 0;
        int placements = 0;
        for (int i = 0; i < count; i++)
        {
            long id = BinaryPrimitives.ReadInt64LittleEndian(buffer.Slice(offset, 8));
            offset += 8;
            int templateId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            int line = DeterministicSerializer.ReadInt32(buffer, ref offset);
            float x = BitConverter.Int32BitsToSingle(DeterministicSerializer.ReadInt32(buffer, ref offset));
            float z = BitConverter.Int32BitsToSingle(DeterministicSerializer.ReadInt32(buffer, ref offset));
            int gridX = DeterministicSerializer.ReadInt32(buffer, ref offset);
            int gridZ = DeterministicSerializer.ReadInt32(buffer, ref offset);
            int endGridX = DeterministicSerializer.ReadInt32(buffer, ref offset);
            int endGridZ = DeterministicSerializer.ReadInt32(buffer, ref offset);
            int rotation = DeterministicSerializer.ReadInt32(buffer, ref offset);
            // Line is a strict 0/1 flag. NaN and infinite positions are rejected here, before the
            // item is built.
            if (id <= previousId || templateId <= 0 || line < 0 || line > 1 || !float.IsFinite(x) || !float.IsFinite(z))
                throw new ArgumentException("Invalid build batch item.");
            Items[i] = new BuildBatchItem(id, templateId, line == 1, x, z, gridX, gridZ, endGridX, endGridZ, rotation);
            // The budget counts grid cells, not items. Three line items of 11 cells each total 33
            // and exceed the 32-cell budget.
            placements += PlacementCount(Items[i]);
            // Every grid coordinate, including line ends, must lie within ±4096. Long casts keep
            // Math.Abs from throwing on int.MinValue.
            if (placements > MaxItems || Math.Abs((long)gridX) > 4096 || Math.Abs((long)gridZ) > 4096 || Math.Abs((long)endGridX) > 4096 || Math.Abs((long)endGridZ) > 4096)
                throw new ArgumentException("Build batch exceeds the placement budget.");
            previousId = id;
        }
    }
}

/// <summary>
/// A named, revisioned build plan of up to 128 pieces. Items carry no request ids on the wire, so
/// each item takes 36 bytes of nine 4-byte fields.
/// </summary>
public struct BuildPlanCommand : IGameCommand, IDeterministicSerializable
{
    public const int MaxPlacements = 128;
    public int PlayerId { get; private set; }
    public Guid PlanId { get; private set; }
    public int Revision { get; private set; }
    public BuildBatchItem[] Items { get; private set; }
    public BuildPlanCommand(int playerId, Guid planId, int revision, BuildBatchItem[] items)
    {
        PlayerId = playerId; PlanId = planId; Revision = revision; Items = items;
    }
    /// <summary>
    /// 28 header bytes (player 4, plan id 16, revision 4, count 4) plus 36 per item. A null Items
    /// array is sized as empty.
    /// </summary>
    public int GetSerializedSize() => 28 + (Items?.Length ?? 0) * 36;
    public void Serialize(Span<byte> buffer, ref int offset)
    {
        // Validates before writing, so an invalid plan never reaches the buffer.
        Validate();
        DeterministicSerializer.WriteInt32(buffer, ref offset, PlayerId);
        // The Guid takes exactly 16 bytes and is read back with the Guid span constructor.
        PlanId.TryWriteBytes(buffer.Slice(offset, 16)); offset += 16;
        DeterministicSerializer.WriteInt32(buffer, ref offset, Revision);
        DeterministicSerializer.WriteInt32(buffer, ref offset, Items.Length);
        foreach (var item in Items)
        {
            // Field order here must match the read order in Deserialize.
            foreach (int value in new[] { item.TemplateId, item.IsLine ? 1 : 0, BitConverter.SingleToInt32Bits(item.X), BitConverter.SingleToInt32Bits(item.Z), item.GridX, item.GridZ, item.EndGridX, item.EndGridZ, item.Rotation })
                DeterministicSerializer.WriteInt32(buffer, ref offset, value);
        }
    }
    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        // 28 bytes is the fixed header. The count check below then requires the remainder to be
        // exactly count * 36.
        if (buffer.Length - offset < 28) throw new ArgumentException("Incomplete build plan.");
        PlayerId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        PlanId = new Guid(buffer.Slice(offset, 16)); offset += 16;
        Revision = DeterministicSerializer.ReadInt32(buffer, ref offset);
        int count = DeterministicSerializer.ReadInt32(buffer, ref offset);
        if (count < 1 || count > MaxPlacements || buffer.Length - offset != count * 36) throw new ArgumentException("Invalid build plan size.");
        Items = new BuildBatchItem[count];
        for (int i = 0; i < count; i++)
        {
            int template = DeterministicSerializer.ReadInt32(buffer, ref offset);
            int line = DeterministicSerializer.ReadInt32(buffer, ref offset);
            if (line < 0 || line > 1) throw new ArgumentException("Invalid build plan kind.");
            float x = BitConverter.Int32BitsToSingle(DeterministicSerializer.ReadInt32(buffer, ref offset));
            float z = BitConverter.Int32BitsToSingle(DeterministicSerializer.ReadInt32(buffer, ref offset));
            int gx = DeterministicSerializer.ReadInt32(buffer, ref offset);
            int gz = DeterministicSerializer.ReadInt32(buffer, ref offset);
            int ex = DeterministicSerializer.ReadInt32(buffer, ref offset);
            int ez = DeterministicSerializer.ReadInt32(buffer, ref offset);
            int rotation = DeterministicSerializer.ReadInt32(buffer, ref offset);
            // Request ids are not sent, so items are numbered 1..count in wire order.
            Items[i] = new BuildBatchItem(i + 1, template, line == 1, x, z, gx, gz, ex, ez, rotation);
        }
        // Item rules such as rotation, coordinate range and total cells are enforced only here,
        // after every item has been read.
        Validate();
    }
    public void Validate()
    {
        // An empty plan id, a revision below 1 or an item count outside 1..128 is rejected.
        if (PlanId == Guid.Empty || Revision < 1 || Items == null || Items.Length is < 1 or > MaxPlacements)
            throw new ArgumentException("Invalid build plan identity or count.");
        long charge = 0;
        foreach (var item in Items)
        {
            // Rotation must be a right angle, and every coordinate must lie within ±4096.
            if (item.TemplateId <= 0 || !float.IsFinite(item.X) || !float.IsFinite(item.Z)
                || Math.Abs((long)item.GridX) > 4096 || Math.Abs((long)item.GridZ) > 4096
                || Math.Abs((long)item.EndGridX) > 4096 || Math.Abs((long)item.EndGridZ) > 4096
                || item.Rotation is not (0 or 90 or 180 or 270))
                throw new ArgumentException("Invalid build plan placement.");
            // Cells are counted as in BuildBatchCommand.PlacementCount but without clamping, in
            // long, because the ±4096 bounds keep each line at most 16385 cells.
            charge += item.IsLine ? 1 + Math.Abs((long)item.EndGridX - item.GridX) + Math.Abs((long)item.EndGridZ - item.GridZ) : 1;
        }
        // The limit applies to total cells, so a single long line can use the whole budget.
        if (charge > MaxPlacements) throw new ArgumentException("Build plan exceeds 128 pieces.");
    }
}

/// <summary>
/// Records one guide action on a catalog topic. The topic must exist and its revision must match
/// the lesson revision sent.
/// </summary>
public struct GuideProgressCommand : IGameCommand, IDeterministicSerializable
{
    [JsonInclude] public int PlayerId { get; private set; }
    [JsonInclude] public string TopicId { get; private set; }
    [JsonInclude] public int LessonRevision { get; private set; }
    [JsonInclude] public GuideProgressAction Action { get; private set; }
    [JsonInclude] public int Answer { get; private set; }

    public GuideProgressCommand(int playerId, string topicId, int lessonRevision,
        GuideProgressAction action, int answer = -1)
    {
        PlayerId = playerId;
        TopicId = topicId;
        LessonRevision = lessonRevision;
        Action = action;
        Answer = answer;
        Validate();
    }

    /// <summary>
    /// Progress is limited to catalog topics and one valid action.  The answer
    /// value is meaningful only for quiz answers; a signed invalid sentinel
    /// remains serializable so tampered packets reach [Validate] as protocol
    /// errors rather than disconnecting earlier with a generic parser error.
    /// </summary>
    public void Validate()
    {
        // For Answer, the topic must have a correct answer and the choice must be 0, 1 or 2. For
        // every other action, Answer must be the -1 sentinel.
        if (PlayerId <= 0 || !GameGuideCatalog.TryGet(TopicId, out var topic)
            || topic.Revision != LessonRevision || !Enum.IsDefined(Action)
            || (Action == GuideProgressAction.Answer
                ? topic.CorrectAnswer < 0 || Answer is < 0 or > 2
                : Answer != -1))
            throw new ArgumentException("Invalid guide interaction.");
    }
    /// <summary>
    /// 15 fixed bytes (version 1, player 4, revision 4, action 1, answer 4, topic length 1) plus
    /// the UTF-8 topic bytes.
    /// </summary>
    public int GetSerializedSize() => 15 + System.Text.Encoding.UTF8.GetByteCount(TopicId);
    public void Serialize(Span<byte> buffer, ref int offset)
    {
        Validate();
        // Format version byte, which Deserialize requires to be 1.
        DeterministicSerializer.WriteByte(buffer, ref offset, 1);
        DeterministicSerializer.WriteInt32(buffer, ref offset, PlayerId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, LessonRevision);
        DeterministicSerializer.WriteByte(buffer, ref offset, (byte)Action);
        DeterministicSerializer.WriteInt32(buffer, ref offset, Answer);
        var topicBytes = System.Text.Encoding.UTF8.GetBytes(TopicId);
        // The topic length is a single byte. Deserialize accepts only 1..48 bytes.
        DeterministicSerializer.WriteByte(buffer, ref offset, (byte)topicBytes.Length);
        topicBytes.CopyTo(buffer[offset..]);
        offset += topicBytes.Length;
    }
    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        // 16 bytes is the fixed part plus at least one topic byte.
        if (buffer.Length - offset < 16
            || DeterministicSerializer.ReadByte(buffer, ref offset) != 1)
            throw new ArgumentException("Unsupported guide interaction.");
        PlayerId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        LessonRevision = DeterministicSerializer.ReadInt32(buffer, ref offset);
        Action = (GuideProgressAction)DeterministicSerializer.ReadByte(buffer, ref offset);
        Answer = DeterministicSerializer.ReadInt32(buffer, ref offset);
        int topicLength = DeterministicSerializer.ReadByte(buffer, ref offset);
        // The topic must be the last thing in the buffer, with no trailing bytes.
        if (topicLength is < 1 or > 48 || buffer.Length - offset != topicLength)
            throw new ArgumentException("Invalid guide topic length.");
        // The shared strict UTF-8 decoder fails closed on malformed full
        // payloads, including a final byte truncated beneath the declared
        // length, instead of allowing replacement characters into the command.
        TopicId = ProtocolBinaryIO.StrictUtf8.GetString(buffer.Slice(offset, topicLength));
        offset += topicLength;
        // Checks the topic against the catalog, so unknown or outdated topics are rejected after
        // decoding.
        Validate();
    }
}

/// <summary>
/// An order for a squad of 1..50 distinct units. Version 2 of the wire form adds a trailing
/// commander epoch.
/// </summary>
public struct PlayerSquadCommand : IGameCommand, IDeterministicSerializable
{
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
    [JsonInclude] public int CommanderEpoch { get; private set; }
    public PlayerSquadCommand(int playerId, int revision, AI.PlayerSquadAction action,
        byte param, int groupId, int targetId, float x, float z, int durationTicks,
        int[] unitIds, int battleId = 0, int commanderEpoch = -1)
    {
        PlayerId = playerId; Revision = revision; BattleId = battleId; Action = action; Param = param;
        GroupId = groupId; TargetId = targetId; X = x; Z = z;
        // The unit array is cloned, so later changes to the caller's array do not affect the
        // command.
        DurationTicks = durationTicks; UnitIds = (int[])unitIds.Clone();
        CommanderEpoch = commanderEpoch;
        Validate();
    }

    public void Validate()
    {
        // Positions are limited to ±1,000,000 and durations to 0..6000 ticks.
        if (BattleId < 0 || PlayerId <= 0 || Revision <= 0
            || !Enum.IsDefined(Action) || GroupId < 0 || TargetId < 0
            || !float.IsFinite(X) || !float.IsFinite(Z)
            || MathF.Abs(X) > 1_000_000 || MathF.Abs(Z) > 1_000_000
            || DurationTicks is < 0 or > 6000
            || UnitIds is not { Length: > 0 and <= 50 })
            throw new ArgumentException("Invalid squad command.");
        // Register uses group slots 1..9 and only 0 or 1 as its parameter.
        if (Action == AI.PlayerSquadAction.Register && (GroupId is < 1 or > 9 || Param > 1))
            throw new ArgumentException("Invalid squad slot.");
        // A quadratic duplicate check, bounded by the 50-unit limit.
        for (int i = 0; i < UnitIds.Length; i++)
        {
            if (UnitIds[i] <= 0) throw new ArgumentException("Invalid unit.");
            for (int j = 0; j < i; j++)
                if (UnitIds[i] == UnitIds[j]) throw new ArgumentException("Duplicate unit.");
        }
    }
    /// <summary>
    /// 40 bytes is the version 2 fixed part: the 36-byte header, including the unit count byte,
    /// plus the 4-byte epoch. Each unit adds 4 bytes.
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
        DeterministicSerializer.WriteByte(buffer, ref offset, (byte)UnitIds.Length);
        foreach (int unitId in UnitIds) DeterministicSerializer.WriteInt32(buffer, ref offset, unitId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, CommanderEpoch);
    }
    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        // 36 bytes is the fixed part of a version 1 packet up to and including the unit count
        // byte.
        if (buffer.Length - offset < 36) throw new ArgumentException("Unsupported squad command.");
        byte continuity = DeterministicSerializer.ReadByte(buffer, ref offset);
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
        if (count is < 1 or > 50 || buffer.Length - offset < count * 4)
            throw new ArgumentException("Invalid squad selection.");
        UnitIds = new int[count];
        for (int i = 0; i < count; i++)
            UnitIds[i] = DeterministicSerializer.ReadInt32(buffer, ref offset);
        // Only version 2 carries an epoch. Version 1 packets decode with an epoch of -1, matching
        // the constructor default.
        if (continuity == 2 && buffer.Length - offset < 4)
            throw new ArgumentException("Missing commander epoch.");
        CommanderEpoch = continuity == 2
            ? DeterministicSerializer.ReadInt32(buffer, ref offset) : -1;
        // Unit ids are checked for positivity and duplicates only here, after all of them are
        // read.
        Validate();
    }
}

/// <summary>
/// A tactical order applied to 1..50 selected units.
/// </summary>
public struct SelectedUnitOrderCommand : IGameCommand, IDeterministicSerializable
{
    public const byte SchemaVersion = 1;
    public const int MaximumUnits = 50;

    public int PlayerId { get; private set; }
    public AI.TacticalOrder Order { get; private set; }
    public int[] UnitIds { get; private set; }

    public SelectedUnitOrderCommand(int playerId, AI.TacticalOrder order, int[] unitIds)
    {
        PlayerId = playerId;
        Order = order;
        // The array is cloned, so the caller cannot change the units after validation.
        UnitIds = (int[])unitIds.Clone();
        Validate();
    }

    public void Validate()
    {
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
    /// 28 fixed bytes: version 1, player 4, battle 4, revision 4, kind 1, strategy 1, x 4, y 4,
    /// target 4 and count 1. Each unit adds 4 bytes.
    /// </summary>
    public int GetSerializedSize() => 28 + (UnitIds?.Length ?? 0) * 4;

    public void Serialize(Span<byte> buffer, ref int offset)
    {
        Validate();
        DeterministicSerializer.WriteByte(buffer, ref offset, SchemaVersion);
        DeterministicSerializer.WriteInt32(buffer, ref offset, PlayerId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, Order.BattleId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, Order.Revision);
        // Kind and strategy are written as single bytes. Order.IsValid in Validate decides which
        // values are accepted.
        DeterministicSerializer.WriteByte(buffer, ref offset, (byte)Order.Kind);
        DeterministicSerializer.WriteByte(buffer, ref offset, (byte)Order.Strategy);
        DeterministicSerializer.WriteSingle(buffer, ref offset, Order.Destination.X);
        DeterministicSerializer.WriteSingle(buffer, ref offset, Order.Destination.Y);
        DeterministicSerializer.WriteInt32(buffer, ref offset, Order.TargetId);
        DeterministicSerializer.WriteByte(buffer, ref offset, (byte)UnitIds.Length);
        foreach (int unitId in UnitIds)
            DeterministicSerializer.WriteInt32(buffer, ref offset, unitId);
    }

    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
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
        // The order is rebuilt from raw fields. Validate at the end checks it through
        // Order.IsValid.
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

/// <summary>
/// Joins or leaves a wave encounter. Continue applies to no specific encounter and carries an id of
/// 0.
/// </summary>
public struct WaveParticipationCommand : IGameCommand, IDeterministicSerializable
{
    public int PlayerId { get; private set; }
    public int EncounterId { get; private set; }
    public WaveParticipationAction Action { get; private set; }

    public WaveParticipationCommand(int playerId, int encounterId, WaveParticipationAction action)
    {
        PlayerId = playerId;
        EncounterId = encounterId;
        Action = action;
        Validate();
    }

    private void Validate()
    {
        // Action is compared as a byte, so only values 0..2 pass. Continue needs EncounterId 0,
        // and every other action needs a positive id.
        if (PlayerId <= 0 || (byte)Action > 2
            || (Action == WaveParticipationAction.Continue ? EncounterId != 0 : EncounterId <= 0))
            throw new ArgumentException("Invalid wave participation request.");
    }

    /// <summary>
    /// Version 1 byte, action 1 byte, player 4 bytes and encounter 4 bytes.
    /// </summary>
    public int GetSerializedSize() => 10;

    public void Serialize(Span<byte> buffer, ref int offset)
    {
        Validate();
        DeterministicSerializer.WriteByte(buffer, ref offset, 1);
        DeterministicSerializer.WriteByte(buffer, ref offset, (byte)Action);
        DeterministicSerializer.WriteInt32(buffer, ref offset, PlayerId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, EncounterId);
    }

    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        // The payload must be exactly 10 bytes. Short or padded packets are rejected.
        if (buffer.Length - offset != 10
            || DeterministicSerializer.ReadByte(buffer, ref offset) != 1)
            throw new ArgumentException("Unsupported wave participation payload.");
        Action = (WaveParticipationAction)DeterministicSerializer.ReadByte(buffer, ref offset);
        PlayerId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        EncounterId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        Validate();
    }
}
