/*
 * Byte-backed enums for conversation outcomes and message kinds, plus a default memory retention
 * period in days.
 */
using System.Text.Json.Serialization;

namespace GameAgent.Abstractions;

public enum ConversationDisposition : byte
{
    None = 0,
    Queued = 1,
    Processed = 2,
    Declined = 3,
    Unavailable = 4,
    Applied = 5,
    Completed = 6,
    Acknowledged = 7,
    AcceptedAsPlan = 8,
    Refused = 9
}

public enum ConversationMessageKind : byte
{
    Speech = 0,
    Emote = 1,
    Receipt = 2,
    Directory = 3,
    Administration = 4,
    Notice = 5,
    CommanderOrder = 6,
    Response = 7,
    SystemCode = 8
}

public static class AgentMemoryRetention
{
    /// <summary>
    /// As a const, this value is compiled into any code that references it.
    /// </summary>
    public const int DefaultDays = 30;
}
