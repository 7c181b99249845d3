/*
 * Writes and reads an optional snapshot section that carries each agent's running flag, carried
 * weapon template id and loot-bag flag. The writer emits a magic value and record count, then one
 * fixed-size record for each agent that passes HasActorPresentation. The reader applies those
 * records to agents that were already decoded, matching them by entity id. The FromBytes overloads
 * forward to longer overloads and discard the extra outputs.
 */
using System;
using System.Buffers.Binary;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.AI;

namespace BrileTec.Simulation.Snapshot;

public static partial class WorldStateSnapshotSerializer
{
    private static int ActorPresentationSize(WorldStateSnapshot snapshot)
    {
        var count = 0;
        foreach (var agent in snapshot.Agents)
        {
            if (HasActorPresentation(agent))
            {
                count++;
            }
        }

        // For example, three qualifying agents need 8 + 3 × ActorPresentationRecordSize bytes.
        // With no qualifying agents the result is 0, so the section, header included, is left out
        // entirely.
        return count == 0 ? 0 : 8 + (count * ActorPresentationRecordSize);
    }

    private static void WriteActorPresentation(Span<byte> data, ref int offset, WorldStateSnapshot snapshot)
    {
        var size = ActorPresentationSize(snapshot);
        if (size == 0)
        {
            return;
        }

        BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset, 4), ActorPresentationMagic);
        // The record count is derived back from the size, so the agents are not counted a second
        // time.
        BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset + 4, 4), (size - 8) / ActorPresentationRecordSize);
        offset += 8;
        foreach (var agent in snapshot.Agents)
        {
            if (!HasActorPresentation(agent))
            {
                continue;
            }

            BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset, 4), agent.EntityId);
            offset += 4;
            data[offset++] = (byte)(agent.IsRunning ? 1 : 0);
            BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset, 4), agent.CarriedWeaponTemplateId);
            offset += 4;
            data[offset++] = (byte)(agent.HasLootBag ? 1 : 0);
        }
    }

    private static void ReadActorPresentation(ReadOnlySpan<byte> data, ref int offset, AIAgentSnapshot[] agents)
    {
        // A short buffer or a different magic means the section is absent, not corrupt. The offset
        // is left unchanged for any following data.
        if (data.Length - offset < 8 ||
            BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)) != ActorPresentationMagic)
        {
            return;
        }

        var count = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset + 4, 4));
        offset += 8;
        // Rejects negative counts, more records than agents, and counts whose records would run
        // past the end of the buffer.
        if (count < 0 || count > agents.Length || count > (data.Length - offset) / ActorPresentationRecordSize)
        {
            throw new ArgumentException("Invalid actor presentation section.");
        }

        for (var i = 0; i < count; i++)
        {
            var entityId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            var running = data[offset++] != 0;
            var templateId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            var hasLootBag = data[offset++] != 0;
            // Records whose id matches no agent are ignored. If an id repeats across records, the
            // later record wins.
            for (var j = 0; j < agents.Length; j++)
            {
                if (agents[j].EntityId == entityId)
                {
                    // Uses a with-expression to build a replacement value, which is then stored
                    // back into the array slot.
                    agents[j] = agents[j] with
                    {
                        IsRunning = running,
                        CarriedWeaponTemplateId = templateId,
                        HasLootBag = hasLootBag,
                    };
                    break;
                }
            }
        }
    }

    public static WorldStateSnapshot FromBytes(ReadOnlySpan<byte> data) =>
        FromBytes(data, out _);

    public static WorldStateSnapshot FromBytes(
        ReadOnlySpan<byte> data,
        out ObjectPlanReceipt? receipt) =>
        FromBytes(data, out receipt, out _);

    public static WorldStateSnapshot FromBytes(
        ReadOnlySpan<byte> data,
        out ObjectPlanReceipt? receipt,
        out ObjectPlanStateReference? stateReference) =>
        FromBytes(data, out receipt, out stateReference, out _);
}
