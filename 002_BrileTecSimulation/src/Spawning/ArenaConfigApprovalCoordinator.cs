/*
 * Runs a per-arena vote on the wave configuration. A player's proposal opens a timed ballot and
 * fixes its electorate, and each player backs at most one proposal. Update must be fed the current
 * eligible players: it withdraws votes of electorate members who left, and once the deadline tick
 * passes it approves the leading proposal if that proposal has a strict majority of the
 * electorate, or else discards the ballot. An approval, by vote or by staff final vote, installs
 * the clamped config, may apply bonus multipliers, starts a lock that blocks new proposals and
 * raises Approved.
 */
using BrileTec.Shared.Wave;

namespace BrileTec.Simulation.Spawning;

internal sealed partial class ArenaConfigApprovalCoordinator
{
    private const float EvaluationSeconds = 10f;
    private const float LockSeconds = 300f;
    /// <summary>
    /// Shared empty state that BuildSnapshot reads for unknown arenas, so a read never adds a
    /// dictionary entry; it is never written.
    /// </summary>
    private static readonly ArenaConfigArenaState UnseededState = new();
    private readonly int _evaluationTicks;
    private readonly int _lockTicks;
    private readonly Dictionary<int, ArenaConfigArenaState> _states = new();

    public ArenaConfigApprovalCoordinator(int ticksPerSecond)
    {
        // A non-positive rate becomes 1. At 50 ticks per second the ballot lasts 500 ticks and the
        // lock 15000 ticks.
        var rate = Math.Max(1, ticksPerSecond);
        _evaluationTicks = Math.Max(1, (int)MathF.Round(EvaluationSeconds * rate));
        _lockTicks = Math.Max(1, (int)MathF.Round(LockSeconds * rate));
    }

    /// <summary>
    /// Raised synchronously at the end of ApplyApproval, after the ballot is cleared and the lock
    /// is set.
    /// </summary>
    public event Action<ArenaConfigApprovalEvent>? Approved;

    /// <summary>
    /// Creates state for an unseen arena, which then reports the default config.
    /// </summary>
    public ArenaApprovedWaveConfig GetActiveConfig(int arenaIndex) => GetState(arenaIndex).ActiveConfig;

    public bool TryCreateProposal(int arenaIndex, int playerId, int currentTick,
        ArenaWaveConfig config, IReadOnlySet<int> eligiblePlayerIds, out int proposalId)
    {
        proposalId = 0;
        if (!eligiblePlayerIds.Contains(playerId))
            return false;

        // Resolving first lets a ballot whose deadline has passed close before this proposal could
        // be attached to it.
        Update(arenaIndex, currentTick, eligiblePlayerIds);
        var state = GetState(arenaIndex);
        if (state.IsLocked)
            return false;
        // While a ballot is open, only electorate members who have not departed may add proposals.
        if (state.EvaluationEndsTick.HasValue && !CanParticipate(state, playerId))
            return false;

        if (!state.EvaluationEndsTick.HasValue)
        {
            // The electorate is fixed when the ballot opens, keeping only positive ids, so later
            // arrivals cannot take part in this ballot.
            state.Electorate = new HashSet<int>(eligiblePlayerIds.Where(id => id > 0));
            if (!state.Electorate.Contains(playerId))
                return false;
            state.DepartedVoters.Clear();
            // The deadline is set only when a ballot opens; later proposals do not extend it.
            state.EvaluationEndsTick = currentTick + _evaluationTicks;
        }

        // Ids start at 1 per arena and keep rising across ballots, because ClearBallot leaves the
        // counter alone.
        proposalId = state.NextProposalId++;
        var proposal = new ArenaConfigProposal(proposalId, playerId, currentTick, ArenaWaveConfig.Clamp(config));
        state.Proposals.Add(proposal);
        // The proposer's vote moves to the new proposal and is withdrawn from any other.
        SetVote(state, proposal, playerId);
        return true;
    }

    public bool TryVote(int arenaIndex, int playerId, int proposalId, int currentTick,
        IReadOnlySet<int> eligiblePlayerIds)
    {
        if (!eligiblePlayerIds.Contains(playerId))
            return false;

        Update(arenaIndex, currentTick, eligiblePlayerIds);
        var state = GetState(arenaIndex);
        // Voting needs an open ballot and an electorate member who has not departed.
        if (state.IsLocked || !state.EvaluationEndsTick.HasValue || !CanParticipate(state, playerId))
            return false;

        var proposal = state.FindProposal(proposalId);
        if (proposal is null)
            return false;

        SetVote(state, proposal, playerId);
        return true;
    }

    public bool TryResetLock(int arenaIndex, int currentTick)
    {
        var state = GetState(arenaIndex);
        // Clears any lock at once, including one that OnWaveCompleted would have released; the
        // ballot is left untouched.
        state.LockUntilTick = 0;
        state.ReleaseLockOnWaveCompletion = false;
        return true;
    }

    public bool TryApplyFinalVote(int arenaIndex, int staffPlayerId, int proposalId,
        ArenaWaveConfig fallbackConfig, int currentTick)
    {
        var state = GetState(arenaIndex);
        // An id of 0 or less, or an unknown id, falls back to the clamped fallbackConfig.
        var proposal = proposalId > 0 ? state.FindProposal(proposalId) : null;
        var config = proposal?.Config ?? ArenaWaveConfig.Clamp(fallbackConfig);
        var approverIds = proposal?.Votes is { Count: > 0 }
            ? proposal.Votes.OrderBy(id => id).ToArray()
            : Array.Empty<int>();
        // A proposal with 3 votes yields 3; with no votes and staff id 7 it yields 1; with no
        // proposal and staff id 0 it yields 0.
        var voteCount = Math.Max(approverIds.Length, staffPlayerId > 0 ? 1 : 0);
        // staffOverride true means this approval never raises the vote record and never earns the
        // bonus.
        ApplyApproval(state, arenaIndex, proposal?.ProposalId ?? proposalId,
            config, voteCount, approverIds, currentTick, staffOverride: true);
        return true;
    }

    public void Update(int arenaIndex, int currentTick, IReadOnlySet<int> eligiblePlayerIds)
    {
        var state = GetState(arenaIndex);
        // Order matters: expire the lock, drop departed votes, then judge the ballot against the
        // remaining votes.
        RefreshLock(state, currentTick);
        RemoveDepartedVotes(state, eligiblePlayerIds);
        if (!state.EvaluationEndsTick.HasValue || currentTick < state.EvaluationEndsTick.Value)
            return;

        var winner = SelectWinningProposal(state);
        // Departed members still count toward the majority: with an electorate of 5, 3 votes are
        // needed, so if 2 have left the other 3 must all back the winner.
        if (winner is not null && winner.Votes.Count >= ComputeRequiredVotes(state.Electorate.Count))
        {
            ApplyApproval(state, arenaIndex, winner.ProposalId, winner.Config,
                winner.Votes.Count, winner.Votes.OrderBy(id => id).ToArray(), currentTick, staffOverride: false);
        }
        else
        {
            ClearBallot(state);
        }
    }

    public void OnWaveCompleted(int arenaIndex, int currentTick)
    {
        var state = GetState(arenaIndex);
        RefreshLock(state, currentTick);
        // Only a lock set by an approval is released early; a lock already past its end tick was
        // cleared by RefreshLock.
        if (!state.IsLocked || !state.ReleaseLockOnWaveCompletion)
            return;

        state.LockUntilTick = 0;
        state.ReleaseLockOnWaveCompletion = false;
    }

    public void RemovePlayerVotes(int playerId)
    {
        foreach (var state in _states.Values)
        {
            // Marks the player departed only where they belong to the electorate, but removes
            // their votes in every arena.
            if (state.Electorate.Contains(playerId))
                state.DepartedVoters.Add(playerId);
            for (var i = 0; i < state.Proposals.Count; i++)
                state.Proposals[i].Votes.Remove(playerId);
        }
    }

    /// <summary>
    /// Also drops each arena's active config, vote record and proposal counter.
    /// </summary>
    public void ClearTransientState() => _states.Clear();

    /// <summary>
    /// Keeps the active config, the vote record and the proposal counter.
    /// </summary>
    public void ClearArenaTransientState(int arenaIndex)
    {
        var state = GetState(arenaIndex);
        ClearBallot(state);
        state.LockUntilTick = 0;
        state.ReleaseLockOnWaveCompletion = false;
    }

    public ArenaConfigApprovalSnapshot BuildSnapshot(int arenaIndex, int viewerPlayerId,
        bool canUseStaffActions, int currentTick, IReadOnlySet<int> eligiblePlayerIds)
    {
        var state = _states.TryGetValue(arenaIndex, out var known) ? known : UnseededState;
        var hasBallot = state.EvaluationEndsTick.HasValue;
        // True when there is no ballot, so a viewer can still be offered a new proposal.
        var evaluating = !hasBallot || currentTick < state.EvaluationEndsTick.Value;
        var viewerEligible = viewerPlayerId > 0 && eligiblePlayerIds.Contains(viewerPlayerId)
            && (!hasBallot || CanParticipate(state, viewerPlayerId));
        // Computed from the tick because RefreshLock has not run here, so a lock past its end
        // already shows as unlocked.
        var locked = state.LockUntilTick > 0 && currentTick < state.LockUntilTick;

        var snapshots = new List<ArenaConfigProposalSnapshot>(state.Proposals.Count);
        for (var i = 0; i < state.Proposals.Count; i++)
        {
            var proposal = state.Proposals[i];
            // Shown counts include only votes from currently eligible players, so they can be
            // lower than the counts Update compares.
            var voteCount = CountEligibleVotes(proposal.Votes, eligiblePlayerIds);
            snapshots.Add(new ArenaConfigProposalSnapshot(
                proposal.ProposalId,
                proposal.CreatorPlayerId,
                proposal.CreatedTick,
                proposal.Config,
                voteCount,
                viewerEligible && proposal.Votes.Contains(viewerPlayerId)));
        }

        // Same order as SelectWinningProposal: most votes, then earliest creation, then lowest id.
        snapshots.Sort((left, right) =>
        {
            var byCount = right.VoteCount.CompareTo(left.VoteCount);
            if (byCount != 0)
                return byCount;
            var byTime = left.CreatedTick.CompareTo(right.CreatedTick);
            return byTime != 0 ? byTime : left.ProposalId.CompareTo(right.ProposalId);
        });

        var localVotes = snapshots
            .Where(p => p.VotedByLocalPlayer)
            .Select(p => p.ProposalId)
            .ToArray();

        // Required votes use the electorate while a ballot is open, otherwise the current eligible
        // count: 4 eligible gives 3. The two viewer flags differ only in that the second also
        // needs an open ballot.
        return new ArenaConfigApprovalSnapshot(
            arenaIndex,
            state.ActiveConfig.Config,
            state.ActiveConfig.DifficultyMultiplier,
            state.ActiveConfig.RewardMultiplier,
            locked,
            locked ? Math.Max(0, state.LockUntilTick - currentTick) : 0,
            state.EvaluationEndsTick.HasValue,
            state.EvaluationEndsTick.HasValue ? Math.Max(0, state.EvaluationEndsTick.Value - currentTick) : 0,
            ComputeRequiredVotes(hasBallot ? state.Electorate.Count : eligiblePlayerIds.Count),
            state.PreviousApprovedVotes,
            viewerEligible && !locked && evaluating,
            viewerEligible && !locked && evaluating && hasBallot,
            canUseStaffActions,
            snapshots,
            localVotes);
    }

    private static int CountEligibleVotes(HashSet<int> votes, IReadOnlySet<int> eligiblePlayerIds)
    {
        var count = 0;
        foreach (var playerId in eligiblePlayerIds)
        {
            if (votes.Contains(playerId))
                count++;
        }
        return count;
    }

    private static int ComputeRequiredVotes(int electorateCount)
    {
        if (electorateCount <= 0)
            return 0;

        // Strict majority: 1 gives 1, 2 gives 2, 3 gives 2, 4 gives 3.
        return (electorateCount / 2) + 1;
    }

    private ArenaConfigArenaState GetState(int arenaIndex)
    {
        if (!_states.TryGetValue(arenaIndex, out var state))
        {
            state = new ArenaConfigArenaState();
            _states[arenaIndex] = state;
        }
        return state;
    }

    private static bool CanParticipate(ArenaConfigArenaState state, int playerId) =>
        state.Electorate.Contains(playerId) && !state.DepartedVoters.Contains(playerId);

    /// <summary>
    /// Electorate members who are no longer eligible (they left the arena) are marked departed:
    /// their votes are withdrawn and they cannot vote again in this ballot, though they still
    /// count toward the majority.
    /// </summary>
    private static void RemoveDepartedVotes(ArenaConfigArenaState state, IReadOnlySet<int> eligiblePlayerIds)
    {
        foreach (var playerId in state.Electorate)
        {
            if (!eligiblePlayerIds.Contains(playerId))
                state.DepartedVoters.Add(playerId);
        }

        if (state.DepartedVoters.Count == 0)
            return;
        // Departed voters stay in the set for the rest of the ballot, so this removal repeats on
        // each call with no further effect.
        for (var i = 0; i < state.Proposals.Count; i++)
            state.Proposals[i].Votes.ExceptWith(state.DepartedVoters);
    }

    private static void SetVote(ArenaConfigArenaState state, ArenaConfigProposal proposal, int playerId)
    {
        // Leaves each player at most one vote per ballot; voting again for the same proposal keeps
        // that vote.
        for (var i = 0; i < state.Proposals.Count; i++)
            state.Proposals[i].Votes.Remove(playerId);
        proposal.Votes.Add(playerId);
    }

    private static void ClearBallot(ArenaConfigArenaState state)
    {
        state.Proposals.Clear();
        // The lock, active config, vote record and proposal counter are left untouched.
        state.EvaluationEndsTick = null;
        state.Electorate = new HashSet<int>();
        state.DepartedVoters.Clear();
    }

    /// <summary>
    /// With no proposals the result is null; a proposal with zero votes can still win the ordering.
    /// </summary>
    private static ArenaConfigProposal? SelectWinningProposal(ArenaConfigArenaState state) =>
        state.Proposals
            .OrderByDescending(p => p.Votes.Count)
            .ThenBy(p => p.CreatedTick)
            .ThenBy(p => p.ProposalId)
            .FirstOrDefault();

    /// <summary>
    /// A bonus needs a player vote that strictly beats the previous record and is at least double a
    /// nonzero record. From 2, 4 votes give multipliers of 1.5 and reputation award 3, while 3 votes
    /// give reputation award 1 and no bonus. The first approval only sets the record.
    /// </summary>
    private void ApplyApproval(ArenaConfigArenaState state, int arenaIndex, int proposalId,
        ArenaWaveConfig config, int voteCount, IReadOnlyList<int> approverIds,
        int currentTick, bool staffOverride)
    {
        var previousVotes = state.PreviousApprovedVotes;
        // A staff override never counts as an increase, however many votes it carries.
        var votesIncreased = !staffOverride && voteCount > previousVotes;
        var overBalanceApproved = votesIncreased
            && previousVotes > 0
            && voteCount >= previousVotes * 2;
        var reputationAward = votesIncreased ? (overBalanceApproved ? 3 : 1) : 0;
        state.ActiveConfig = new ArenaApprovedWaveConfig(
            ArenaWaveConfig.Clamp(config),
            overBalanceApproved ? 1.5f : 1f,
            overBalanceApproved ? 1.5f : 1f,
            overBalanceApproved);

        // The record only rises, and only through player approvals.
        if (votesIncreased)
            state.PreviousApprovedVotes = voteCount;

        ClearBallot(state);
        state.LockUntilTick = currentTick + _lockTicks;
        // Lets the next OnWaveCompleted end this lock before its end tick.
        state.ReleaseLockOnWaveCompletion = true;

        Approved?.Invoke(new ArenaConfigApprovalEvent(
            arenaIndex,
            proposalId,
            currentTick,
            state.ActiveConfig.Config,
            voteCount,
            previousVotes,
            staffOverride,
            overBalanceApproved,
            reputationAward,
            approverIds));
    }

    private static void RefreshLock(ArenaConfigArenaState state, int currentTick)
    {
        // IsLocked only checks that an end tick is set; expiry is decided here against the current
        // tick.
        if (!state.IsLocked)
            return;
        if (currentTick < state.LockUntilTick)
            return;

        state.LockUntilTick = 0;
        state.ReleaseLockOnWaveCompletion = false;
    }

    /// <summary>
    /// Holds one arena's ballot, lock and approved config, created on demand by GetState.
    /// </summary>
    private sealed class ArenaConfigArenaState
    {
        public readonly List<ArenaConfigProposal> Proposals = [];
        public readonly HashSet<int> DepartedVoters = [];

        public int PreviousApprovedVotes;
        public int NextProposalId = 1;
        public int? EvaluationEndsTick;
        public int LockUntilTick;
        public bool ReleaseLockOnWaveCompletion;
        public ArenaApprovedWaveConfig ActiveConfig = ArenaApprovedWaveConfig.Default;
        public HashSet<int> Electorate = [];

        public bool IsLocked => LockUntilTick > 0;

        public ArenaConfigProposal? FindProposal(int proposalId)
        {
            for (var i = 0; i < Proposals.Count; i++)
            {
                if (Proposals[i].ProposalId == proposalId)
                    return Proposals[i];
            }

            return null;
        }
    }

    private sealed class ArenaConfigProposal(int proposalId, int creatorPlayerId, int createdTick, ArenaWaveConfig config)
    {
        public int ProposalId { get; } = proposalId;
        public int CreatorPlayerId { get; } = creatorPlayerId;
        public int CreatedTick { get; } = createdTick;
        /// <summary>
        /// The config is clamped again here, even when the caller has already clamped it.
        /// </summary>
        public ArenaWaveConfig Config { get; } = ArenaWaveConfig.Clamp(config);
        public HashSet<int> Votes { get; } = [];
    }
}
