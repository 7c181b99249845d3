/*
 * Holds a quest list snapshot (an open flag, an NPC id, and quests with their objective progress)
 * and converts it to and from bytes. ToBytes makes two passes over the same quests: the first adds
 * up the exact size, and the second writes into an array of that size, so the passes must agree
 * field by field. FromBytes reads a 9-byte header, then each quest as ids, a state byte, two
 * DeterministicSerializer strings, rewards and an objective list. It checks for room before each
 * group and rejects leftover bytes at the end.
 */
using System.Buffers.Binary;
using System.IO;
using BrileTec.Shared.GameData;
using CombatCore.Determinism;

namespace BrileTec.Shared.Networking;

/// <summary>
/// One objective's progress, written as a type byte and three ints, 13 bytes in all.
/// </summary>
public readonly struct QuestObjectiveProgressSnapshot
{
    public QuestObjectiveProgressSnapshot(QuestObjectiveType type, int targetId, int currentCount, int requiredCount)
    {
        Type = type;
        TargetId = targetId;
        CurrentCount = currentCount;
        RequiredCount = requiredCount;
    }

    public QuestObjectiveType Type { get; }
    public int TargetId { get; }
    public int CurrentCount { get; }
    public int RequiredCount { get; }
}

/// <summary>
/// The constructor turns a null title, description or objective list into an empty value. A default
/// instance skips the constructor, though, and can still hold nulls.
/// </summary>
public readonly struct QuestEntrySnapshot
{
    public QuestEntrySnapshot(
        int questId,
        int npcId,
        string title,
        string description,
        QuestLifecycleState state,
        IReadOnlyList<QuestObjectiveProgressSnapshot> objectives,
        int rewardExperience,
        int rewardMoney)
    {
        QuestId = questId;
        NpcId = npcId;
        Title = title ?? string.Empty;
        Description = description ?? string.Empty;
        State = state;
        Objectives = objectives ?? Array.Empty<QuestObjectiveProgressSnapshot>();
        RewardExperience = rewardExperience;
        RewardMoney = rewardMoney;
    }

    public int QuestId { get; }
    public int NpcId { get; }
    public string Title { get; }
    public string Description { get; }
    public QuestLifecycleState State { get; }
    public IReadOnlyList<QuestObjectiveProgressSnapshot> Objectives { get; }
    public int RewardExperience { get; }
    public int RewardMoney { get; }
}

public sealed class QuestStateSnapshot
{
    /// <summary>
    /// Used by ToBytes when it is given null: closed, NPC id 0, no quests.
    /// </summary>
    public static QuestStateSnapshot Empty { get; } = new(false, 0, Array.Empty<QuestEntrySnapshot>());

    public QuestStateSnapshot(bool isOpen, int npcId, IReadOnlyList<QuestEntrySnapshot> quests)
    {
        IsOpen = isOpen;
        NpcId = npcId;
        Quests = quests ?? Array.Empty<QuestEntrySnapshot>();
    }

    /// <summary>
    /// Builds a closed snapshot with NPC id 0 around the given quests.
    /// </summary>
    public QuestStateSnapshot(IReadOnlyList<QuestEntrySnapshot> quests)
        : this(false, 0, quests)
    {
    }

    public bool IsOpen { get; }
    public int NpcId { get; }
    public IReadOnlyList<QuestEntrySnapshot> Quests { get; }
}

public static class QuestStateSectionSerializer
{
    public static byte[] ToBytes(QuestStateSnapshot? snapshot)
    {
        QuestStateSnapshot source = snapshot ?? QuestStateSnapshot.Empty;
        IReadOnlyList<QuestEntrySnapshot> quests = source.Quests ?? Array.Empty<QuestEntrySnapshot>();
        // The header is the open flag byte, the NPC id and the quest count, 9 bytes in all.
        int size = sizeof(byte) + sizeof(int) + sizeof(int);
        for (int index = 0; index < quests.Count; index++)
        {
            QuestEntrySnapshot quest = quests[index];
            // Objectives is coalesced again because a default QuestEntrySnapshot never ran its
            // constructor and so has a null list.
            IReadOnlyList<QuestObjectiveProgressSnapshot> objectives = quest.Objectives ?? Array.Empty<QuestObjectiveProgressSnapshot>();
            int objectiveCount = objectives.Count;
            // Each quest adds two ids, a state byte, both strings at the sizes
            // DeterministicSerializer reports, two rewards, an objective count and 13 bytes per
            // objective. For example, two objectives add 4 + 4 + 1 + 4 + 4 + 4 + 26 = 47 bytes,
            // plus the strings.
            size += sizeof(int) + sizeof(int) + sizeof(byte);
            size += DeterministicSerializer.GetStringSize(quest.Title);
            size += DeterministicSerializer.GetStringSize(quest.Description);
            size += sizeof(int) + sizeof(int);
            size += sizeof(int);
            size += objectiveCount * (sizeof(byte) + sizeof(int) + sizeof(int) + sizeof(int));
        }

        byte[] data = new byte[size];
        Span<byte> span = data.AsSpan();
        int offset = 0;

        span[offset++] = source.IsOpen ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, sizeof(int)), source.NpcId);
        offset += sizeof(int);
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, sizeof(int)), quests.Count);
        offset += sizeof(int);

        for (int index = 0; index < quests.Count; index++)
        {
            QuestEntrySnapshot quest = quests[index];
            IReadOnlyList<QuestObjectiveProgressSnapshot> objectives = quest.Objectives ?? Array.Empty<QuestObjectiveProgressSnapshot>();
            int objectiveCount = objectives.Count;

            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, sizeof(int)), quest.QuestId);
            offset += sizeof(int);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, sizeof(int)), quest.NpcId);
            offset += sizeof(int);
            // The lifecycle state is stored in one byte, and FromBytes accepts only values that
            // are defined members.
            span[offset++] = (byte)quest.State;
            // These strings were counted with GetStringSize in the size pass, so the two calls
            // must agree on their length.
            DeterministicSerializer.WriteString(span, ref offset, quest.Title);
            DeterministicSerializer.WriteString(span, ref offset, quest.Description);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, sizeof(int)), quest.RewardExperience);
            offset += sizeof(int);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, sizeof(int)), quest.RewardMoney);
            offset += sizeof(int);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, sizeof(int)), objectiveCount);
            offset += sizeof(int);

            for (int objectiveIndex = 0; objectiveIndex < objectiveCount; objectiveIndex++)
            {
                QuestObjectiveProgressSnapshot objective = objectives[objectiveIndex];
                span[offset++] = (byte)objective.Type;
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, sizeof(int)), objective.TargetId);
                offset += sizeof(int);
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, sizeof(int)), objective.CurrentCount);
                offset += sizeof(int);
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, sizeof(int)), objective.RequiredCount);
                offset += sizeof(int);
            }
        }

        return data;
    }

    public static QuestStateSnapshot FromBytes(ReadOnlySpan<byte> data)
    {
        int offset = 0;
        // The 9-byte header must be present before any of its fields is read.
        ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(byte) + sizeof(int) + sizeof(int), "quest header");

        bool isOpen = data[offset++] != 0;
        int npcId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
        offset += sizeof(int);
        int questCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
        offset += sizeof(int);

        if (questCount < 0)
        {
            throw new InvalidDataException("QuestState payload has negative quest count.");
        }

        // The smallest a quest can be without its strings: two ids, the state byte, two rewards
        // and the objective count, 21 bytes.
        const int minimumQuestSize = sizeof(int) + sizeof(int) + sizeof(byte) + sizeof(int) + sizeof(int) + sizeof(int);
        // Bounds questCount by the remaining bytes before the array is allocated. For example, 100
        // bytes after the header allow at most 100 / 21 = 4 quests.
        if (questCount > (data.Length - offset) / minimumQuestSize)
        {
            throw new InvalidDataException("QuestState payload truncated.");
        }

        if (questCount == 0)
        {
            return new QuestStateSnapshot(isOpen, npcId, Array.Empty<QuestEntrySnapshot>());
        }

        QuestEntrySnapshot[] quests = new QuestEntrySnapshot[questCount];
        for (int questIndex = 0; questIndex < questCount; questIndex++)
        {
            // Each quest checks its own 9 leading bytes, because the strings of earlier quests
            // have used up a varying amount.
            ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int) + sizeof(int) + sizeof(byte), $"quest[{questIndex}]");
            int questId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
            offset += sizeof(int);
            int questNpcId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
            offset += sizeof(int);
            byte state = data[offset++];
            // The state byte must name a defined QuestLifecycleState, so an unknown value stops
            // decoding with the quest index in the message.
            if (!Enum.IsDefined((QuestLifecycleState)state))
            {
                throw new InvalidDataException($"QuestState contains invalid lifecycle state ({state}) at quest index {questIndex}.");
            }

            // DeterministicSerializer reads each string and advances offset, and a null result
            // becomes an empty string.
            string title = DeterministicSerializer.ReadString(data, ref offset) ?? string.Empty;
            string description = DeterministicSerializer.ReadString(data, ref offset) ?? string.Empty;

            // A single check covers both rewards and the objective count, 12 bytes.
            ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int) + sizeof(int) + sizeof(int), $"questRewards[{questIndex}]");
            int rewardExperience = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
            offset += sizeof(int);
            int rewardMoney = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
            offset += sizeof(int);
            int objectiveCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
            offset += sizeof(int);
            if (objectiveCount < 0)
            {
                throw new InvalidDataException($"QuestState contains negative objective count at quest index {questIndex}.");
            }

            const int objectiveSize = sizeof(byte) + sizeof(int) + sizeof(int) + sizeof(int);
            // This is the same division check as for quests, but with 13-byte objectives: 30
            // remaining bytes allow at most 2.
            if (objectiveCount > (data.Length - offset) / objectiveSize)
            {
                throw new InvalidDataException($"QuestState payload truncated at objectives of quest index {questIndex}.");
            }

            QuestObjectiveProgressSnapshot[] objectives = new QuestObjectiveProgressSnapshot[objectiveCount];
            for (int objectiveIndex = 0; objectiveIndex < objectiveCount; objectiveIndex++)
            {
                ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(byte) + sizeof(int) + sizeof(int) + sizeof(int), $"objective[{questIndex}:{objectiveIndex}]");
                QuestObjectiveType type = (QuestObjectiveType)data[offset++];
                int targetId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
                offset += sizeof(int);
                int currentCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
                offset += sizeof(int);
                int requiredCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
                offset += sizeof(int);
                objectives[objectiveIndex] = new QuestObjectiveProgressSnapshot(type, targetId, currentCount, requiredCount);
            }

            quests[questIndex] = new QuestEntrySnapshot(questId, questNpcId, title, description, (QuestLifecycleState)state, objectives, rewardExperience, rewardMoney);
        }

        // Every quest and objective has been consumed by this point, so any leftover byte means
        // the payload does not match the layout.
        if (offset != data.Length)
        {
            throw new InvalidDataException("QuestState payload has trailing bytes.");
        }

        return new QuestStateSnapshot(isOpen, npcId, quests);
    }
}
