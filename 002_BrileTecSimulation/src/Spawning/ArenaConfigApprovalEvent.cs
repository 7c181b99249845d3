using System.Collections.Generic;
using BrileTec.Shared.Wave;

namespace BrileTec.Simulation.Spawning;

/// <summary>
/// What an approval did to one arena: the proposal that was approved, the wave config it
/// publishes, the vote figures, and the players credited for it. Values only.
/// </summary>
public readonly record struct ArenaConfigApprovalEvent(
    int ArenaIndex,
    int ProposalId,
    int ApprovedTick,
    ArenaWaveConfig Config,
    int VoteCount,
    int PreviousApprovedVotes,
    bool StaffOverride,
    bool Surge,
    int ReputationAward,
    IReadOnlyList<int> ApproverPlayerIds);
