/*
 * Replaces NaN or infinite floats and vector components in snapshot values with a fallback. Every
 * replacement is counted, but a warning is logged only the first time a given stage and entity
 * pair is seen. A separate interner type holds a fixed 512-entry table of strings paired with
 * their UTF-8 bytes and FNV-1a hash.
 */
using BrileTec.Simulation.Logging;
using System.Numerics;

namespace BrileTec.Simulation.Snapshot;

/// <summary>Last-line defense against non-finite floats in snapshot values.</summary>
public static class SnapshotValueSanitizer
{
    public const string PlayerStage = "player";
    public const string TowerStage = "tower";
    public const string AgentStage = "agent";

    private static readonly HashSet<long> LoggedKeys = [];
    private static readonly object LogGate = new();
    private static long _sanitizedValueCount;

    public static long SanitizedValueCount => Interlocked.Read(ref _sanitizedValueCount);

    public static float Finite(float value, string stage, int entityId, float fallback = 0f)
    {
        if (float.IsFinite(value))
            return value;

        Interlocked.Increment(ref _sanitizedValueCount);
        // The high 32 bits carry the stage's first character and the low 32 bits the entity id, so
        // "tower" with entity 7 gives (116 << 32) ^ 7, and stages sharing a first letter share a
        // key.
        var key = ((long)StageCode(stage) << 32) ^ (uint)entityId;
        bool firstTime;
        // HashSet is not thread-safe, so adds are serialized here while the counter uses
        // Interlocked.
        lock (LogGate)
        {
            firstTime = LoggedKeys.Add(key);
        }

        if (firstTime)
            SimLogger.Warn($"[snapshot-sanitize] non-finite {stage} value for entity {entityId} replaced with {fallback}.");

        return fallback;
    }

    public static Vector3 Finite(in Vector3 value, string stage, int entityId)
    {
        if (float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z))
            return value;

        // Each component goes through the scalar overload, so only the non-finite ones are counted
        // and replaced with 0.
        return new Vector3(
            Finite(value.X, stage, entityId),
            Finite(value.Y, stage, entityId),
            Finite(value.Z, stage, entityId));
    }

    private static int StageCode(string stage) => stage.Length == 0 ? 0 : stage[0];
}

/// <summary>
/// Interner mapping strings to cached UTF-8 bytes in a 512-slot table.
/// </summary>
internal sealed class Utf8StringInterner
{
    private const int Capacity = 512;
    private readonly Entry[] _entries = new Entry[Capacity];

    /// <summary>FNV-1a 32-bit hash over UTF-8 bytes.</summary>
    internal static int ComputeFnv1a(ReadOnlySpan<byte> bytes)
    {
        var hash = unchecked((int)2166136261u);
        for (var i = 0; i < bytes.Length; i++)
            hash = (hash ^ bytes[i]) * 16777619;
        return hash;
    }

    private sealed class Entry
    {
        public required int Hash;
        public required byte[] Bytes;
        public required string Value;
    }
}
