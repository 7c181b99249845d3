/*
 * Runs a per-arena vote on wave configurations, with all state for an arena kept in one dictionary
 * entry that is created on first use. Eligible players create proposals, each starting with its
 * creator's vote, and vote on them; once any proposal holds two votes, a fixed evaluation window
 * starts. When Update finds the window has ended, the top proposal is applied if it meets a
 * threshold set by the last hard-shift vote count; otherwise the window is cancelled. An approval,
 * whether voted or applied by staff, clears the proposals, locks the arena and raises Approved.
 */
using BrileTec.Shared.Wave;

namespace BrileTec.Simulation.Spawning;

internal sealed class ArenaConfigApprovalCoordinator
{
    private const float EvaluationSeconds = 10f;
    private const float LockSeconds = 300f;
    private const int MinimumVotes = 2;
    /// <summary>
    /// A shared default state for BuildSnapshot, so reading an arena with no entry returns default
    /// values without adding one to the dictionary.
    /// </summary>
    private static readonly ArenaConfigArenaState UnseededState = new();

    private readonly Dictionary<int, ArenaConfigArenaState> _states = new();
    private readonly int _evaluationTicks;
    private readonly int _lockTicks;

    /// <summary>
    /// Converts seconds to ticks, treating a rate below 1 as 1. At 50 ticks per second the window
    /// is 500 ticks and the lock is 15000 ticks; each is at least 1 tick.
    /// </summary>
    public ArenaConfigApprovalCoordinator(int ticksPerSecond)
    {
        var tps = Math.Max(1, ticksPerSecond);
        _evaluationTicks = Math.Max(1, (int)MathF.Round(EvaluationSeconds * tps));
        _lockTicks = Math.Max(1, (int)MathF.Round(LockSeconds * tps));
    }

    public event Action<ArenaConfigApprovalEvent>? Approved;

    public ArenaApprovedWaveConfig GetActiveConfig(int arenaIndex) => GetState(arenaIndex).ActiveConfig;

    /// <summary>
    /// Fails for an ineligible creator or a locked arena. The lock is refreshed first, so an
    /// expired lock does not block a new proposal.
    /// </summary>
    public bool TryCreateProposal(
        int arenaIndex,
        int playerId,
        int currentTick,
        ArenaWaveConfig config,
        IReadOnlySet<int> eligiblePlayerIds,
        out int proposalId)
    {
        proposalId = 0;
        if (!eligiblePlayerIds.Contains(playerId))
        {
            return false;
        }

        var state = GetState(arenaIndex);
        RefreshLock(state, currentTick);
        if (state.IsLocked)
        {
            return false;
        }

        // Trims first so that votes from players who are no longer eligible do not count toward
        // starting the timer.
        TrimVotes(state, eligiblePlayerIds);
        // IDs start at 1 and rise per arena. ClearArenaTransientState does not reset the counter,
        // so an old ID cannot match a new proposal until ClearTransientState drops the entry.
        proposalId = state.NextProposalId++;
        var proposal = new ArenaConfigProposal(proposalId, playerId, currentTick, ArenaWaveConfig.Clamp(config));
        // The creator's vote alone never starts the timer, because MinimumVotes is 2.
        proposal.Votes.Add(playerId);
        state.Proposals.Add(proposal);
        TryStartEvaluationTimer(state, currentTick);
        return true;
    }

    public bool TryVote(int arenaIndex, int playerId, int proposalId, int currentTick, IReadOnlySet<int> eligiblePlayerIds)
    {
        if (!eligiblePlayerIds.Contains(playerId))
        {
            return false;
        }

        var state = GetState(arenaIndex);
        RefreshLock(state, currentTick);
        if (state.IsLocked)
        {
            return false;
        }

        TrimVotes(state, eligiblePlayerIds);
        var proposal = state.FindProposal(proposalId);
        if (proposal is null)
        {
            return false;
        }

        // Votes is a set, so a repeat vote is a no-op that still returns true. One player may back
        // several proposals at once.
        proposal.Votes.Add(playerId);
        // A vote cast while the window is already running does not extend it.
        TryStartEvaluationTimer(state, currentTick);
        return true;
    }

    /// <summary>
    /// Clears any lock at once, creating the state if it is absent. Proposals and the evaluation
    /// timer are left as they are.
    /// </summary>
    public bool TryResetLock(int arenaIndex, int currentTick)
    {
        _ = currentTick;
        var state = GetState(arenaIndex);
        state.LockUntilTick = 0;
        state.ReleaseLockOnWaveCompletion = false;
        return true;
    }

    /// <summary>
    /// Staff path: skips the eligibility and lock checks and always returns true.
    /// </summary>
    public bool TryApplyFinalVote(
        int arenaIndex,
        int staffPlayerId,
        int proposalId,
        ArenaWaveConfig fallbackConfig,
        int currentTick)
    {
        var state = GetState(arenaIndex);
        // An ID of zero or less, or an ID that matches no proposal, makes the fallback config
        // apply.
        var proposal = proposalId > 0 ? state.FindProposal(proposalId) : null;
        var config = proposal?.Config ?? ArenaWaveConfig.Clamp(fallbackConfig);
        var approvers = proposal?.Votes.OrderBy(static id => id).ToArray() ?? Array.Empty<int>();

        // A positive staff ID counts as at least one vote; with no proposal and staff ID 7, the
        // approvers are empty and the count is 1.
        var voteCount = Math.Max(approvers.Length, staffPlayerId > 0 ? 1 : 0);
        // Because staffOverride is true, PreviousApprovedVotes stays unchanged and the multipliers
        // stay at 1.
        ApplyApproval(state, arenaIndex, proposal?.ProposalId ?? proposalId, config, voteCount, approvers, currentTick, staffOverride: true);
        return true;
    }

    public void Update(int arenaIndex, int currentTick, IReadOnlySet<int> eligiblePlayerIds)
    {
        var state = GetState(arenaIndex);
        RefreshLock(state, currentTick);
        TrimVotes(state, eligiblePlayerIds);

        // Nothing is decided while no window is running or before its end tick.
        if (!state.EvaluationEndsTick.HasValue || currentTick < state.EvaluationEndsTick.Value)
        {
            return;
        }

        var winner = SelectWinningProposal(state);
        // For example, 5 previous approved votes give max(2, 3) = 3 required votes.
        var requiredVotes = ComputeRequiredVotes(state.PreviousApprovedVotes);
        // The winner is picked before the threshold check, so a top proposal that falls short
        // blocks every proposal behind it.
        if (winner is not null && winner.Votes.Count >= requiredVotes)
        {
            ApplyApproval(
                state,
                arenaIndex,
                winner.ProposalId,
                winner.Config,
                winner.Votes.Count,
                winner.Votes.OrderBy(static id => id).ToArray(),
                currentTick,
                staffOverride: false);
            return;
        }

        // Keeps the proposals but stops the window. It restarts only on a later TryCreateProposal
        // or TryVote while some proposal holds two votes.
        state.EvaluationEndsTick = null;
    }

    /// <summary>
    /// Ends an approval lock early. ApplyApproval sets the flag, so after an approval the lock
    /// lasts until the next completed wave or its timeout, whichever comes first.
    /// </summary>
    public void OnWaveCompleted(int arenaIndex, int currentTick)
    {
        var state = GetState(arenaIndex);
        RefreshLock(state, currentTick);
        if (!state.IsLocked || !state.ReleaseLockOnWaveCompletion)
        {
            return;
        }

        state.LockUntilTick = 0;
        state.ReleaseLockOnWaveCompletion = false;
    }

    /// <summary>
    /// Proposals left with no votes stay listed until the next TrimVotes; BuildSnapshot hides them
    /// in the meantime.
    /// </summary>
    public void RemovePlayerVotes(int playerId)
    {
        foreach (var state in _states.Values)
        {
            for (var index = 0; index < state.Proposals.Count; index++)
            {
                state.Proposals[index].Votes.Remove(playerId);
            }
        }
    }

    /// <summary>
    /// Drops every arena entry, including the active configs, the vote history and the proposal ID
    /// counters.
    /// </summary>
    public void ClearTransientState() => _states.Clear();

    /// <summary>
    /// Keeps ActiveConfig, PreviousApprovedVotes and NextProposalId; only the voting round and the
    /// lock are reset.
    /// </summary>
    public void ClearArenaTransientState(int arenaIndex)
    {
        var state = GetState(arenaIndex);
        state.Proposals.Clear();
        state.EvaluationEndsTick = null;
        state.LockUntilTick = 0;
        state.ReleaseLockOnWaveCompletion = false;
    }

    public ArenaConfigApprovalSnapshot BuildSnapshot(
        int arenaIndex,
        int viewerPlayerId,
        bool canUseStaffActions,
        int currentTick,
        IReadOnlySet<int> eligiblePlayerIds)
    {
        var state = _states.TryGetValue(arenaIndex, out var found) ? found : UnseededState;
        var viewerEligible = viewerPlayerId > 0 && eligiblePlayerIds.Contains(viewerPlayerId);
        // Checks the lock without RefreshLock so the snapshot changes no state; an expired lock
        // reads as unlocked.
        var locked = state.LockUntilTick > 0 && currentTick < state.LockUntilTick;

        var proposals = new List<ArenaConfigProposalSnapshot>(state.Proposals.Count);
        for (var index = 0; index < state.Proposals.Count; index++)
        {
            var proposal = state.Proposals[index];
            // Counts only eligible voters, because votes may not have been trimmed since players
            // left.
            var voteCount = CountEligibleVotes(proposal.Votes, eligiblePlayerIds);
            if (voteCount == 0)
            {
                continue;
            }

            proposals.Add(new ArenaConfigProposalSnapshot(
                proposal.ProposalId,
                proposal.CreatorPlayerId,
                proposal.CreatedTick,
                proposal.Config,
                voteCount,
                viewerPlayerId > 0 && proposal.Votes.Contains(viewerPlayerId)));
        }

        // Uses the same order as SelectWinningProposal (most votes, then earliest created, then
        // lowest ID), but counts only eligible votes.
        proposals.Sort(static (left, right) =>
        {
            var byVotes = right.VoteCount.CompareTo(left.VoteCount);
            if (byVotes != 0)
            {
                return byVotes;
            }

            var byCreated = left.CreatedTick.CompareTo(right.CreatedTick);
            return byCreated != 0 ? byCreated : left.ProposalId.CompareTo(right.ProposalId);
        });

        var localVotedProposals = proposals
            .Where(static proposal => proposal.VotedByLocalPlayer)
            .Select(static proposal => proposal.ProposalId)
            .ToArray();
        var requiredVotes = ComputeRequiredVotes(state.PreviousApprovedVotes);
        var canPropose = viewerEligible && !locked;
        var canVote = viewerEligible && !locked;

        return new ArenaConfigApprovalSnapshot(
            arenaIndex,
            state.ActiveConfig.Config,
            state.ActiveConfig.DifficultyMultiplier,
            state.ActiveConfig.RewardMultiplier,
            locked,
            locked ? Math.Max(0, state.LockUntilTick - currentTick) : 0,
            state.EvaluationEndsTick.HasValue,
            state.EvaluationEndsTick.HasValue ? Math.Max(0, state.EvaluationEndsTick.Value - currentTick) : 0,
            requiredVotes,
            state.PreviousApprovedVotes,
            canPropose,
            canVote,
            canUseStaffActions,
            proposals,
            localVotedProposals);
    }

    /// <summary>
    /// Walks the eligible set and counts the members that hold a vote.
    /// </summary>
    private static int CountEligibleVotes(HashSet<int> votes, IReadOnlySet<int> eligiblePlayerIds)
    {
        var count = 0;
        foreach (var playerId in eligiblePlayerIds)
        {
            if (votes.Contains(playerId))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// With no previous approval the threshold is max(2, 1) = 2; with 6 previous votes it is 4.
    /// </summary>
    private static int ComputeRequiredVotes(int previousApprovedVotes)
        => Math.Max(MinimumVotes, (previousApprovedVotes / 2) + 1);

    private ArenaConfigArenaState GetState(int arenaIndex)
    {
        if (!_states.TryGetValue(arenaIndex, out var state))
        {
            state = new ArenaConfigArenaState();
            _states[arenaIndex] = state;
        }

        return state;
    }

    /// <summary>
    /// Starts the timer once any proposal reaches two votes; does nothing while a window is
    /// running.
    /// </summary>
    private void TryStartEvaluationTimer(ArenaConfigArenaState state, int currentTick)
    {
        if (state.EvaluationEndsTick.HasValue)
        {
            return;
        }

        for (var index = 0; index < state.Proposals.Count; index++)
        {
            if (state.Proposals[index].Votes.Count >= MinimumVotes)
            {
                state.EvaluationEndsTick = currentTick + _evaluationTicks;
                return;
            }
        }
    }

    /// <summary>
    /// Returns null when there are no proposals.
    /// </summary>
    private static ArenaConfigProposal? SelectWinningProposal(ArenaConfigArenaState state)
        => state.Proposals
            .OrderByDescending(static proposal => proposal.Votes.Count)
            .ThenBy(static proposal => proposal.CreatedTick)
            .ThenBy(static proposal => proposal.ProposalId)
            .FirstOrDefault();

    private void ApplyApproval(
        ArenaConfigArenaState state,
        int arenaIndex,
        int proposalId,
        ArenaWaveConfig config,
        int voteCount,
        IReadOnlyList<int> approverIds,
        int currentTick,
        bool staffOverride)
    {
        var previousVotes = state.PreviousApprovedVotes;
        // A hard shift is a voted approval with more votes than the recorded count. For example,
        // previous 3 and now 4 gives a hard shift with 1 double-up and multipliers of 1.
        var hardShift = !staffOverride && voteCount > previousVotes;
        // Previous 3 and now 6 counts as boss corruption: 3 double-ups and multipliers of 1.5. A
        // first approval (previous 0) can never count as boss corruption.
        var bossCorruption = hardShift && previousVotes > 0 && voteCount >= (previousVotes * 2);
        var doubleUps = hardShift ? (bossCorruption ? 3 : 1) : 0;

        state.ActiveConfig = new ArenaApprovedWaveConfig(
            ArenaWaveConfig.Clamp(config),
            bossCorruption ? 1.5f : 1f,
            bossCorruption ? 1.5f : 1f,
            bossCorruption);

        // Only a hard shift writes the count, so PreviousApprovedVotes never decreases until
        // ClearTransientState.
        if (hardShift)
        {
            state.PreviousApprovedVotes = voteCount;
        }

        // Every approval ends the round and starts a lock that the next completed wave can
        // release.
        state.Proposals.Clear();
        state.EvaluationEndsTick = null;
        state.LockUntilTick = currentTick + _lockTicks;
        state.ReleaseLockOnWaveCompletion = true;

        // The event carries the count from before any update, so listeners can compare the old
        // vote count with the new one.
        Approved?.Invoke(new ArenaConfigApprovalEvent(
            arenaIndex,
            proposalId,
            currentTick,
            state.ActiveConfig.Config,
            voteCount,
            previousVotes,
            staffOverride,
            bossCorruption,
            doubleUps,
            approverIds));
    }

    /// <summary>
    /// Walks the list backwards so RemoveAt does not skip the next proposal.
    /// </summary>
    private static void TrimVotes(ArenaConfigArenaState state, IReadOnlySet<int> eligiblePlayerIds)
    {
        for (var index = state.Proposals.Count - 1; index >= 0; index--)
        {
            var proposal = state.Proposals[index];
            proposal.Votes.RemoveWhere(playerId => !eligiblePlayerIds.Contains(playerId));
            if (proposal.Votes.Count == 0)
            {
                state.Proposals.RemoveAt(index);
            }
        }
    }

    /// <summary>
    /// Clears a lock whose end tick has passed. IsLocked only tests for a positive value, so an
    /// expired lock stays set until this runs.
    /// </summary>
    private static void RefreshLock(ArenaConfigArenaState state, int currentTick)
    {
        if (!state.IsLocked)
        {
            return;
        }

        if (currentTick < state.LockUntilTick)
        {
            return;
        }

        state.LockUntilTick = 0;
        state.ReleaseLockOnWaveCompletion = false;
    }

    private sealed class ArenaConfigArenaState
    {
        public readonly List<ArenaConfigProposal> Proposals = [];
        public int NextProposalId = 1;
        public int PreviousApprovedVotes;
        public ArenaApprovedWaveConfig ActiveConfig = ArenaApprovedWaveConfig.Default;
        /// <summary>
        /// Null while no evaluation window is running.
        /// </summary>
        public int? EvaluationEndsTick;
        /// <summary>
        /// Zero means unlocked.
        /// </summary>
        public int LockUntilTick;
        public bool ReleaseLockOnWaveCompletion;

        public bool IsLocked => LockUntilTick > 0;

        public ArenaConfigProposal? FindProposal(int proposalId)
        {
            for (var index = 0; index < Proposals.Count; index++)
            {
                if (Proposals[index].ProposalId == proposalId)
                {
                    return Proposals[index];
                }
            }

            return null;
        }
    }

    private sealed class ArenaConfigProposal
    {
        public ArenaConfigProposal(int proposalId, int creatorPlayerId, int createdTick, ArenaWaveConfig config)
        {
            ProposalId = proposalId;
            CreatorPlayerId = creatorPlayerId;
            CreatedTick = createdTick;
            Config = ArenaWaveConfig.Clamp(config);
        }

        public HashSet<int> Votes { get; } = new();
        public int ProposalId { get; }
        public int CreatorPlayerId { get; }
        public int CreatedTick { get; }
        public ArenaWaveConfig Config { get; }
    }
}
