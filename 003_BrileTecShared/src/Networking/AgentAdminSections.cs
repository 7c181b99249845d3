/*
 * Encodes and decodes two ServerDebug payload sections, the agent bot roster and the agent model
 * status, converting between byte arrays and read-only structs through DeterministicSerializer.
 * Each Serialize first adds up the exact byte size of every field and allocates one buffer of that
 * size. It then writes the fields in wire order, advancing one shared offset. Each Parse reads the
 * same fields in the same order, starting from offset zero. The roster has a fixed shape driven by
 * two counts. The status section grows at its tail: Parse checks how many bytes remain before
 * reading the optional metric and spend blocks, so shorter payloads still decode with default
 * values.
 */
using System;
using System.Collections.Generic;
using CombatCore.Determinism;

namespace BrileTec.Shared.Networking;

/// <summary>One controllable agent bot (roster snapshot row).</summary>
public readonly struct AdminBotRow
{
    /// <summary>
    /// A null role pack id becomes an empty string, so rows built through this constructor carry no
    /// null into serialization.
    /// </summary>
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

/// <summary>Decoded agent bot roster snapshot.</summary>
public readonly struct AdminBotRoster
{
    /// <summary>
    /// The lists are stored by reference without copying, so later changes to the caller's lists
    /// show through this struct.
    /// </summary>
    public AdminBotRoster(
        IReadOnlyList<string> availableRolePackIds,
        IReadOnlyList<AdminBotRow> bots)
    {
        AvailableRolePackIds = availableRolePackIds;
        Bots = bots;
    }

    public IReadOnlyList<string> AvailableRolePackIds { get; }
    public IReadOnlyList<AdminBotRow> Bots { get; }
}

/// <summary>
/// ServerDebug section (agent bot roster).
///
/// Layout: [int32 roleCount][string×roleCount][int32 botCount][per bot: int32 EntityId,
/// u8 Alive, u8 AiState, string RolePackId].
/// </summary>
public static class AdminBotRosterSection
{
    /// <summary>
    /// The size pass must count exactly the bytes the write pass emits, because the buffer is
    /// allocated once and filled to its end. Each bot adds 4 bytes of id, one alive byte, one
    /// AI-state byte and its role string. For example, with no roles and no bots the result is 8
    /// bytes: two zero counts.
    /// </summary>
    public static byte[] Serialize(
        IReadOnlyList<string> availableRolePackIds,
        IReadOnlyList<AdminBotRow> bots)
    {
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
        // Each count is written before its items so Parse knows how many strings or rows follow.
        DeterministicSerializer.WriteInt32(buffer, ref offset, availableRolePackIds.Count);
        for (var index = 0; index < availableRolePackIds.Count; index++)
        {
            DeterministicSerializer.WriteString(buffer, ref offset, availableRolePackIds[index] ?? string.Empty);
        }

        DeterministicSerializer.WriteInt32(buffer, ref offset, bots.Count);
        for (var index = 0; index < bots.Count; index++)
        {
            var row = bots[index];
            DeterministicSerializer.WriteInt32(buffer, ref offset, row.EntityId);
            // Alive goes out as 1 or 0, but Parse treats any nonzero byte as alive.
            DeterministicSerializer.WriteByte(buffer, ref offset, row.Alive ? (byte)1 : (byte)0);
            DeterministicSerializer.WriteByte(buffer, ref offset, row.AiState);
            DeterministicSerializer.WriteString(buffer, ref offset, row.RolePackId);
        }

        return buffer;
    }

    /// <summary>
    /// Reads fields in the exact order Serialize writes them, tracking position with a single
    /// offset. A negative count gives an empty list, because the capacity is clamped to zero and
    /// the loop never runs.
    /// </summary>
    public static AdminBotRoster Parse(ReadOnlySpan<byte> payload)
    {
        var offset = 0;
        var roleCount = DeterministicSerializer.ReadInt32(payload, ref offset);
        var roles = new List<string>(roleCount < 0 ? 0 : roleCount);
        for (var index = 0; index < roleCount; index++)
        {
            // Any null string returned by the reader is replaced with an empty string, matching
            // what the row constructor does.
            roles.Add(DeterministicSerializer.ReadString(payload, ref offset) ?? string.Empty);
        }

        var botCount = DeterministicSerializer.ReadInt32(payload, ref offset);
        var bots = new List<AdminBotRow>(botCount < 0 ? 0 : botCount);
        for (var index = 0; index < botCount; index++)
        {
            var entityId = DeterministicSerializer.ReadInt32(payload, ref offset);
            var alive = DeterministicSerializer.ReadByte(payload, ref offset) != 0;
            var aiState = DeterministicSerializer.ReadByte(payload, ref offset);
            var rolePackId = DeterministicSerializer.ReadString(payload, ref offset) ?? string.Empty;
            bots.Add(new AdminBotRow(entityId, alive, aiState, rolePackId));
        }

        return new AdminBotRoster(roles, bots);
    }
}

/// <summary>Decoded agent model/spend status.</summary>
public readonly struct AgentModelStatus
{
    /// <summary>
    /// The optional parameters default to the values Parse uses when a peer omits a block: zero
    /// counters, -1 for the success age and no spend.
    /// </summary>
    public AgentModelStatus(
        byte provider,
        string model,
        int minIntervalTicks,
        int maxCallsPerMinute,
        string lastError,
        int callsLastMinute = 0,
        int totalCalls = 0,
        int totalFailures = 0,
        int lastSuccessAgeSeconds = -1,
        AgentModelSpend? spend = null)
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
        Spend = spend;
    }

    /// <summary>
    /// Cost/circuit telemetry. Null when the sender attached none, so decoding stays lenient.
    /// </summary>
    public AgentModelSpend? Spend { get; }

    /// <summary>Model provider id; 1 = OpenAI.</summary>
    public byte Provider { get; }
    public string Model { get; }
    public int MinIntervalTicks { get; }
    public int MaxCallsPerMinute { get; }
    public string LastError { get; }

    /// <summary>0 = unknown; peers without this field decode as 0.</summary>
    public int CallsLastMinute { get; }
    public int TotalCalls { get; }
    public int TotalFailures { get; }

    /// <summary>Seconds since the last successful model response; -1 when never (or unknown).</summary>
    public int LastSuccessAgeSeconds { get; }

    /// <summary>
    /// Only provider id 1 counts as enabled; every other value, including 0, gives false.
    /// </summary>
    public bool OpenAiEnabled => Provider == 1;
    /// <summary>
    /// With the default age of -1 this is false.
    /// </summary>
    public bool HasEverSucceeded => LastSuccessAgeSeconds >= 0;
}

/// <summary>
/// Cost/circuit telemetry attached to <see cref="AgentModelStatus"/>.
/// </summary>
/// <param name="SpentTenThousandthsUsd">UTC-day spend, in USD ten-thousandths (integer-canonical).</param>
/// <param name="BudgetTenThousandthsUsd">Daily budget in the same fixed-point units.</param>
/// <param name="InputTokensToday">Prompt tokens metered today; 0 = unknown/unmetered.</param>
/// <param name="OutputTokensToday">Completion tokens metered today; 0 = unknown/unmetered.</param>
/// <param name="BreakerRetryInSeconds">Remaining circuit-open cooldown in whole seconds; 0 = closed.</param>
public readonly record struct AgentModelSpend(
    int SpentTenThousandthsUsd,
    int BudgetTenThousandthsUsd,
    int InputTokensToday,
    int OutputTokensToday,
    int BreakerRetryInSeconds)
{
    /// <summary>
    /// Converts the fixed-point integer to dollars by decimal division, so 12345 becomes exactly
    /// 1.2345. The same holds for BudgetUsd below. With a budget of 0, BudgetExhausted is already
    /// true at zero spend.
    /// </summary>
    public decimal SpentUsd => SpentTenThousandthsUsd / 10_000m;

    public decimal BudgetUsd => BudgetTenThousandthsUsd / 10_000m;

    /// <summary>True once the spend has reached the daily budget.</summary>
    public bool BudgetExhausted => SpentTenThousandthsUsd >= BudgetTenThousandthsUsd;

    /// <summary>True while the failure circuit is holding cloud calls off.</summary>
    public bool BreakerOpen => BreakerRetryInSeconds > 0;
}

/// <summary>
/// ServerDebug section (agent model status).
///
/// Layout: u8 provider, string model, i32 minIntervalTicks, i32 maxCallsPerMinute,
/// string lastError, i32 callsLastMinute, i32 lastSuccessAgeSeconds, i32 totalCalls,
/// i32 totalFailures, then an OPTIONAL trailing spend block of five i32s (see
/// <see cref="AgentModelSpend"/>). Cognition metrics are additive: peers on the old wire omit
/// them and keep decoding (0 / -1 / null meaning "unknown").
/// </summary>
public static class AgentModelStatusSection
{
    /// <summary>
    /// Parameter order differs from wire order. lastSuccessAgeSeconds is written second among the
    /// four metrics, right after callsLastMinute, while here and in the AgentModelStatus
    /// constructor it comes last. Null model or error text is written as an empty string.
    /// </summary>
    public static byte[] Serialize(
        byte provider,
        string model,
        int minIntervalTicks,
        int maxCallsPerMinute,
        string lastError,
        int callsLastMinute = 0,
        int totalCalls = 0,
        int totalFailures = 0,
        int lastSuccessAgeSeconds = -1,
        AgentModelSpend? spend = null)
    {
        model ??= string.Empty;
        lastError ??= string.Empty;
        // One provider byte, the two strings, six 4-byte integers, and 20 more bytes only when a
        // spend block is attached.
        var size = 1 + DeterministicSerializer.GetStringSize(model) + 4 + 4 + DeterministicSerializer.GetStringSize(lastError) + 4 + 4 + 4 + 4
            + (spend is null ? 0 : 5 * 4);
        var buffer = new byte[size];
        var offset = 0;
        DeterministicSerializer.WriteByte(buffer, ref offset, provider);
        DeterministicSerializer.WriteString(buffer, ref offset, model);
        DeterministicSerializer.WriteInt32(buffer, ref offset, minIntervalTicks);
        DeterministicSerializer.WriteInt32(buffer, ref offset, maxCallsPerMinute);
        DeterministicSerializer.WriteString(buffer, ref offset, lastError);
        DeterministicSerializer.WriteInt32(buffer, ref offset, callsLastMinute);
        // Written before totalCalls, so Parse must read the metrics in this same order.
        DeterministicSerializer.WriteInt32(buffer, ref offset, lastSuccessAgeSeconds);
        DeterministicSerializer.WriteInt32(buffer, ref offset, totalCalls);
        DeterministicSerializer.WriteInt32(buffer, ref offset, totalFailures);
        // The spend block is written only when present and only after all four metrics, so a
        // reader that stops after the metrics ignores it.
        if (spend is { } s)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, s.SpentTenThousandthsUsd);
            DeterministicSerializer.WriteInt32(buffer, ref offset, s.BudgetTenThousandthsUsd);
            DeterministicSerializer.WriteInt32(buffer, ref offset, s.InputTokensToday);
            DeterministicSerializer.WriteInt32(buffer, ref offset, s.OutputTokensToday);
            DeterministicSerializer.WriteInt32(buffer, ref offset, s.BreakerRetryInSeconds);
        }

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
        var callsLastMinute = 0;
        var lastSuccessAgeSeconds = -1;
        var totalCalls = 0;
        var totalFailures = 0;
        // The four metric ints are read only if at least 16 bytes remain after lastError;
        // otherwise they keep the defaults 0, -1, 0 and 0.
        if (payload.Length - offset >= 16)
        {
            callsLastMinute = DeterministicSerializer.ReadInt32(payload, ref offset);
            lastSuccessAgeSeconds = DeterministicSerializer.ReadInt32(payload, ref offset);
            totalCalls = DeterministicSerializer.ReadInt32(payload, ref offset);
            totalFailures = DeterministicSerializer.ReadInt32(payload, ref offset);
        }

        AgentModelSpend? spend = null;
        // Spend is checked only after the metrics have been consumed. For example, 36 bytes left
        // after lastError yield both metrics and spend; 16 yield metrics only, with spend null;
        // fewer than 16 yield neither.
        if (payload.Length - offset >= 5 * 4)
        {
            // C# evaluates arguments left to right, so the five reads fill spent, budget, input
            // tokens, output tokens and breaker seconds in wire order.
            spend = new AgentModelSpend(
                DeterministicSerializer.ReadInt32(payload, ref offset),
                DeterministicSerializer.ReadInt32(payload, ref offset),
                DeterministicSerializer.ReadInt32(payload, ref offset),
                DeterministicSerializer.ReadInt32(payload, ref offset),
                DeterministicSerializer.ReadInt32(payload, ref offset));
        }

        // lastSuccessAgeSeconds goes into its constructor slot after the totals, even though it
        // was read before them.
        return new AgentModelStatus(
            provider,
            model,
            minIntervalTicks,
            maxCallsPerMinute,
            lastError,
            callsLastMinute,
            totalCalls,
            totalFailures,
            lastSuccessAgeSeconds,
            spend);
    }
}
