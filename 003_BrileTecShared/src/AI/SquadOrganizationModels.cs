/*
 * Immutable records hold a squad's state: its member keys, the leader and deputy with the previous
 * leader and succession reason, and per-member score histories, notes, memory operations and
 * strategy. Count, page and status fields sit beside these arrays and start at defaults such as
 * pending or not_requested until set.
 */
using GameAgent.Abstractions;
namespace BrileTec.Shared.AI;
public sealed record SquadMemberScore(string Key,bool[] Outcomes,int LastOrderRevision=0,float Damage=0,float Healing=0) {
    /// <summary>
    /// Fewer than five outcomes, including none, yields a neutral 0.5 and avoids dividing by zero;
    /// otherwise it is the share of true entries, so four true out of six gives about 0.667.
    /// </summary>
    public double Reliability=>Outcomes.Length>=5?Outcomes.Count(v=>v)/(double)Outcomes.Length:.5;
}
public sealed record SquadMemoryOperation(string Id,string Fingerprint);
public sealed record SquadOrganization {
    public string Key { get; init; } = "";
    public bool Permanent { get; init; }
    public bool Attached { get; init; } = true;
    public bool AiEnabled { get; init; }
    public string LeaderKey { get; init; } = "";
    public string DeputyKey { get; init; } = "";
    public string PreviousLeaderKey { get; init; } = "";
    public string SuccessionReason { get; init; } = "formed";
    public int Revision { get; init; }
    public int Casualties { get; init; }
    public int ScoreTick { get; init; }
    public string[] Members { get; init; } = [];
    public SquadMemberScore[] Scores { get; init; } = [];
    public AgentMemoryDocument Notes { get; init; } = new(0,0);
    public SquadMemoryOperation[] MemoryOperations { get; init; } = [];
    public CombatStrategy Strategy { get; init; } = new();
    public bool DetailsIncluded { get; init; } = true;
    public int MemoryPage { get; init; }
    public int NoteCount { get; init; }
    public int ScoreCount { get; init; }
    public int MemberCount { get; init; }
    public string PersistenceStatus { get; init; } = "pending";
    public string ModelStatus { get; init; } = "not_requested";
}
