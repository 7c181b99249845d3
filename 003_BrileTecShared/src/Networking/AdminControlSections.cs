/*
 * Packs two admin status sections into byte arrays and reads them back: a roster of role pack ids
 * with per-bot rows, and the agent model's provider, limits and call diagnostics. Each section's
 * static Serialize first sizes the buffer from the same fields it will write, then writes them
 * through DeterministicSerializer in one fixed order. Parse reads that same order from offset zero
 * into the readonly structs. Nothing on the wire tags a field, so the writer and reader of a
 * section must change together.
 */
using System;
using System.Collections.Generic;
using CombatCore.Determinism;

namespace BrileTec.Shared.Networking;

/// <summary>
/// One bot's line in the roster; a null role pack id passed to the constructor is stored as an
/// empty string.
/// </summary>
public readonly struct AdminBotRow
{
    public AdminBotRow(int entityId, bool alive, byte aiState, string rolePackId)
    {
        EntityId = entityId;
        Alive = alive;
        AiState = aiState;
        RolePackId = rolePackId ?? string.Empty;
    }

    public int EntityId { get; }
    public bool Alive { get; }
    public byte AiState { get; }
    public string RolePackId { get; }
}

public readonly struct AdminBotRoster
{
    public AdminBotRoster(IReadOnlyList<string> availableRolePackIds, IReadOnlyList<AdminBotRow> bots)
    {
        AvailableRolePackIds = availableRolePackIds;
        Bots = bots;
    }

    public IReadOnlyList<string> AvailableRolePackIds { get; }
    public IReadOnlyList<AdminBotRow> Bots { get; }
}

public static class AdminBotRosterSection
{
    public static byte[] Serialize(
        IReadOnlyList<string> availableRolePackIds,
        IReadOnlyList<AdminBotRow> bots)
    {
        // This sizing pass mirrors the write pass below: a 4-byte count, each id's string size, a
        // second 4-byte count, then per bot 4 bytes of entity id, 1 alive byte, 1 state byte and
        // its role pack string. With two ids and one bot the buffer is 4 + both id sizes + 4 + 6 +
        // that bot's string size.
        var size = 4;
        for (var index = 0; index < availableRolePackIds.Count; index++)
        {
            size += DeterministicSerializer.GetStringSize(availableRolePackIds[index]);
        }

        size += 4;
        for (var index = 0; index < bots.Count; index++)
        {
            size += 4 + 1 + 1 + DeterministicSerializer.GetStringSize(bots[index].RolePackId);
        }

        var buffer = new byte[size];
        var offset = 0;
        DeterministicSerializer.WriteInt32(buffer, ref offset, availableRolePackIds.Count);
        for (var index = 0; index < availableRolePackIds.Count; index++)
        {
            // A null entry in the id list is written as an empty string.
            DeterministicSerializer.WriteString(buffer, ref offset, availableRolePackIds[index] ?? string.Empty);
        }

        DeterministicSerializer.WriteInt32(buffer, ref offset, bots.Count);
        for (var index = 0; index < bots.Count; index++)
        {
            var row = bots[index];
            DeterministicSerializer.WriteInt32(buffer, ref offset, row.EntityId);
            // Alive goes out as 1 or 0, while Parse treats any non-zero byte as alive.
            DeterministicSerializer.WriteByte(buffer, ref offset, (byte)(row.Alive ? 1 : 0));
            DeterministicSerializer.WriteByte(buffer, ref offset, row.AiState);
            DeterministicSerializer.WriteString(buffer, ref offset, row.RolePackId);
        }

        return buffer;
    }

    public static AdminBotRoster Parse(ReadOnlySpan<byte> payload)
    {
        var offset = 0;
        var availableCount = DeterministicSerializer.ReadInt32(payload, ref offset);
        // A negative count from the wire gives zero capacity, since a negative capacity would
        // throw, and the loop below then never runs, so the list stays empty.
        var available = new List<string>(availableCount < 0 ? 0 : availableCount);
        for (var index = 0; index < availableCount; index++)
        {
            available.Add(DeterministicSerializer.ReadString(payload, ref offset) ?? string.Empty);
        }

        var rowCount = DeterministicSerializer.ReadInt32(payload, ref offset);
        var rows = new List<AdminBotRow>(rowCount < 0 ? 0 : rowCount);
        for (var index = 0; index < rowCount; index++)
        {
            var entityId = DeterministicSerializer.ReadInt32(payload, ref offset);
            var alive = DeterministicSerializer.ReadByte(payload, ref offset) != 0;
            var aiState = DeterministicSerializer.ReadByte(payload, ref offset);
            var rolePackId = DeterministicSerializer.ReadString(payload, ref offset) ?? string.Empty;
            rows.Add(new AdminBotRow(entityId, alive, aiState, rolePackId));
        }

        // Bytes left after the last row are not checked and play no part in the result.
        return new AdminBotRoster(available, rows);
    }
}

public readonly struct AgentModelStatus
{
    public AgentModelStatus(
        byte provider,
        string model,
        int minIntervalTicks,
        int maxCallsPerMinute,
        string lastError,
        int callsLastMinute = 0,
        int totalCalls = 0,
        int totalFailures = 0,
        int lastSuccessAgeSeconds = -1)
    {
        Provider = provider;
        Model = model;
        MinIntervalTicks = minIntervalTicks;
        MaxCallsPerMinute = maxCallsPerMinute;
        LastError = lastError;
        CallsLastMinute = callsLastMinute;
        TotalCalls = totalCalls;
        TotalFailures = totalFailures;
        LastSuccessAgeSeconds = lastSuccessAgeSeconds;
    }

    public byte Provider { get; }
    public string Model { get; }
    public int MinIntervalTicks { get; }
    public int MaxCallsPerMinute { get; }
    public string LastError { get; }
    public int CallsLastMinute { get; }
    public int TotalCalls { get; }
    public int TotalFailures { get; }
    /// <summary>Seconds since last successfully processed OpenAI response; -1 when none yet.</summary>
    public int LastSuccessAgeSeconds { get; }
    /// <summary>
    /// A provider value of 1 is the only one read as OpenAI enabled.
    /// </summary>
    public bool OpenAiEnabled => Provider == 1;
    /// <summary>
    /// True once the age is zero or more; the -1 default means no success has been recorded yet.
    /// </summary>
    public bool HasEverSucceeded => LastSuccessAgeSeconds >= 0;
}

public static class AgentModelStatusSection
{
    public static byte[] Serialize(
        byte provider,
        string model,
        int minIntervalTicks,
        int maxCallsPerMinute,
        string lastError,
        int callsLastMinute = 0,
        int totalCalls = 0,
        int totalFailures = 0,
        int lastSuccessAgeSeconds = -1)
    {
        // Nulls are replaced first, so the same string values are both sized and written.
        model ??= string.Empty;
        lastError ??= string.Empty;
        // The fixed part is 1 provider byte, two 4-byte limits and 16 bytes for the four trailing
        // diagnostic ints; the two string sizes are added to it.
        var size = 1
            + DeterministicSerializer.GetStringSize(model)
            + 4 + 4
            + DeterministicSerializer.GetStringSize(lastError)
            + 16;
        var buffer = new byte[size];
        var offset = 0;
        DeterministicSerializer.WriteByte(buffer, ref offset, provider);
        DeterministicSerializer.WriteString(buffer, ref offset, model);
        DeterministicSerializer.WriteInt32(buffer, ref offset, minIntervalTicks);
        DeterministicSerializer.WriteInt32(buffer, ref offset, maxCallsPerMinute);
        DeterministicSerializer.WriteString(buffer, ref offset, lastError);
        // The diagnostic tail is written as calls last minute, last success age, total calls,
        // total failures, which is not the parameter order. Parse reads the tail in this same
        // order.
        DeterministicSerializer.WriteInt32(buffer, ref offset, callsLastMinute);
        DeterministicSerializer.WriteInt32(buffer, ref offset, lastSuccessAgeSeconds);
        DeterministicSerializer.WriteInt32(buffer, ref offset, totalCalls);
        DeterministicSerializer.WriteInt32(buffer, ref offset, totalFailures);
        return buffer;
    }

    public static AgentModelStatus Parse(ReadOnlySpan<byte> payload)
    {
        var offset = 0;
        var provider = DeterministicSerializer.ReadByte(payload, ref offset);
        var model = DeterministicSerializer.ReadString(payload, ref offset) ?? string.Empty;
        var minIntervalTicks = DeterministicSerializer.ReadInt32(payload, ref offset);
        var maxCallsPerMinute = DeterministicSerializer.ReadInt32(payload, ref offset);
        var lastError = DeterministicSerializer.ReadString(payload, ref offset) ?? string.Empty;
        // Defaulted fields are optional on the wire so servers without diagnostics (or older clients) still parse.
        var callsLastMinute = 0;
        var lastSuccessAgeSeconds = -1;
        var totalCalls = 0;
        var totalFailures = 0;
        // The tail is read only when a full 16 bytes remain. A payload that ends right after the
        // last error string yields 0 calls in the last minute, an age of -1 and totals of 0. Bytes
        // beyond the tail are not read.
        if (payload.Length - offset >= 16)
        {
            callsLastMinute = DeterministicSerializer.ReadInt32(payload, ref offset);
            lastSuccessAgeSeconds = DeterministicSerializer.ReadInt32(payload, ref offset);
            totalCalls = DeterministicSerializer.ReadInt32(payload, ref offset);
            totalFailures = DeterministicSerializer.ReadInt32(payload, ref offset);
        }

        return new AgentModelStatus(
            provider,
            model,
            minIntervalTicks,
            maxCallsPerMinute,
            lastError,
            callsLastMinute,
            totalCalls,
            totalFailures,
            lastSuccessAgeSeconds);
    }
}
