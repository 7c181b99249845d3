/*
 * Holds the serializable state of a player workload run: the definition, per-actor progress
 * records, applied interventions, pending damage, resident recovery tracking, per-outcome counters
 * and a bounded event log. Record is the path that both counts an outcome and appends a sequenced
 * event, trimming the log to its newest 128 entries. WriteState emits a version tag followed by a
 * length-prefixed UTF-8 JSON snapshot of the whole object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using GameAgent.Abstractions;
using BrileTec.Shared.Testing;

namespace BrileTec.Simulation.Testing;

/// <summary>Serializable workflow facts. No authored routes or gameplay stats are stored here.</summary>
public sealed class PlayerWorkloadState
{
    public PlayerWorkloadDefinition Definition { get; set; } = new();
    public List<PlayerWorkloadActor> Actors { get; set; } = new();
    public List<PlayerWorkloadIntervention> Interventions { get; set; } = new();
    /// <summary>
    /// Sorted collections keep their keys in ascending order, so the JSON produced by WriteState
    /// lists entries in the same order whatever order they were added in.
    /// </summary>
    public SortedDictionary<int, PlayerWorkloadDamage> PendingDamage { get; set; } = new();
    public SortedSet<int> ExpectedResidentRecoveryIds { get; set; } = new();
    public SortedDictionary<int, PlayerWorkloadResidentRecovery> ResidentRecoveries { get; set; } = new();
    /// <summary>
    /// Counts per outcome string, compared ordinally; Record keeps incrementing these even after
    /// the matching event has been dropped from Events.
    /// </summary>
    public SortedDictionary<string, long> Transitions { get; set; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Sequence numbers start at 1 and are post-incremented, so the first recorded event gets 1 and
    /// this always holds the number the next event will receive.
    /// </summary>
    public long NextSequence { get; set; } = 1;
    public List<PlayerWorkloadEvent> Events { get; set; } = new();
    public bool ExternalDriver { get; set; }
    public int? ResidentInjuryScheduledTick { get; set; }
    /// <summary>
    /// Number of events trimmed from the front of Events; for example, 130 Record calls leave 128
    /// events and 2 omitted.
    /// </summary>
    public long OmittedEvents { get; set; }

    public void Record(int tick, int actorId, string outcome)
    {
        // checked makes a counter that would pass long.MaxValue throw OverflowException instead of
        // wrapping to a negative count.
        Transitions[outcome] = checked(Transitions.GetValueOrDefault(outcome) + 1);
        Events.Add(new PlayerWorkloadEvent(NextSequence++, tick, actorId, outcome));
        // Each call adds exactly one event, so removing the single oldest entry keeps the log at
        // no more than 128.
        if (Events.Count > 128)
        {
            Events.RemoveAt(0);
            OmittedEvents++;
        }
    }

    internal void WriteState(BinaryWriter writer)
    {
        // BinaryWriter writes the tag as a length-prefixed string; the JSON payload follows as a
        // 4-byte byte count and then the raw bytes.
        writer.Write("player-workload-v1");
        // Serializes the public properties of this object, including every actor and the retained
        // events.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(this);
        writer.Write(bytes.Length);
        writer.Write(bytes);
    }
}

public sealed class PlayerWorkloadActor
{
    public int Phase { get; set; }
    public PlayerWorkloadTarget Target { get; set; } = new();
    public int LastActionTick { get; set; }
    public int NextActionTick { get; set; }
    public int GoalStartedTick { get; set; }
    public int DeadlineTick { get; set; }
    public int LastProgressTick { get; set; }
    public string Goal { get; set; } = "Select an ordinary class";
    public string MissingPrerequisite { get; set; } = "class";
    public int Requested { get; set; }
    public int Admitted { get; set; }
    public int Observed { get; set; }
    public float ObservedDamage { get; set; }
    public int ActiveSinceTick { get; set; }
    public float ActiveOriginX { get; set; }
    public float ActiveOriginZ { get; set; }
    public int ActiveRequests { get; set; }
    public int LastActiveTick { get; set; }
    public float ActiveMovement { get; set; }
    public float ActiveDamage { get; set; }
    public float LastObservedX { get; set; }
    public float LastObservedZ { get; set; }
    public int Refused { get; set; }
    public string LastRefusal { get; set; } = "";
    public int BlockedTicks { get; set; }
    public int InitialMoney { get; set; }
    public int InitialItemCount { get; set; }
    public int InitialSupplyCount { get; set; }
    public int InitialInventoryQuantity { get; set; }
    public float InitialTargetHealth { get; set; }
    public float InitialX { get; set; }
    public float InitialZ { get; set; }
    public bool Moved { get; set; }
    public bool SawDeath { get; set; }
    public bool SawRespawn { get; set; }
    public int RecoveryStrikeTick { get; set; }
    public int DeathObservedTick { get; set; }
    public int RespawnObservedTick { get; set; }
    public bool Complete { get; set; }
    public bool RecoveryComplete { get; set; }
    public string Outcome { get; set; } = "not_exercised";
    public ResidentState Brain { get; set; } = new();
}

/// <summary>Canonical post-application record. Only mutated context provenance belongs here.</summary>
public sealed record PlayerWorkloadIntervention(int Tick, int Order, string Kind, int ActorId, double Amount);

/// <summary>Serializable deferred source-to-source damage owned by workload state.</summary>
public sealed record PlayerWorkloadDamage(int SourceId, int ExpectedTick, string Kind);

public sealed record PlayerWorkloadEvent(long Sequence, int Tick, int ActorId, string Outcome);

public sealed class PlayerWorkloadResidentRecovery
{
    public int ActorId { get; set; }
    public int QueuedTick { get; set; }
    public int ApplicationTick { get; set; }
    public int DeadlineTick { get; set; }
    public int SceneEpoch { get; set; }
    public float PreStrikeHealth { get; set; }
    public float PostStrikeHealth { get; set; }
    public float AttainableHealthTarget { get; set; }
    public float RecoveryTargetHealth { get; set; }
    public int HealingReceipts { get; set; }
    public float AppliedHealing { get; set; }
    public int FirstHealingTick { get; set; }
    public int LastHealingTick { get; set; }
    public float HealthAtLastReceipt { get; set; }
    public int TargetReachedTick { get; set; }
    public int? MissingBodyTick { get; set; }
    public int? InterruptedTick { get; set; }
    public float? LastObservedHealth { get; set; }
    public bool? LastObservedAlive { get; set; }
}
