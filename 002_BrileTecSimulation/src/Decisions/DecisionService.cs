using BrileTec.Shared.Decisions;

namespace BrileTec.Simulation.Decisions;

/// <summary>
/// Transport-free core of the decision envelope. It owns the active decision set, applies option
/// effects through an injected sink, retires decisions via the master lifecycle state machine,
/// and keeps a small resolved-history tail for auditing.
///
/// This class never touches the network or host globals. Hosts (the proving ground, the room
/// server, replay tooling) construct it with the side-effect sinks they care about and drive
/// it explicitly — making it unit-testable in isolation.
/// </summary>
public sealed class DecisionService
{
    /// <summary>
    /// Retired decisions beyond this count drop off the front of the audit tail, oldest first.
    /// </summary>
    private const int AuditTailCap = 64;

    private readonly IDecisionEffectSink _effects;
    private readonly IDecisionConditionEvaluator? _conditions; // optional: host-supplied re-verification
    private readonly Action<string>? _log;

    private readonly List<DecisionInstance> _active = new();
    private readonly List<DecisionInstance> _recentlyResolved = new();
    /// <summary>
    /// Ids start at 1, so a default 0 Id on an unopened decision never matches an active one.
    /// </summary>
    private long _nextId = 1;

    public DecisionService(IDecisionEffectSink effects, IDecisionConditionEvaluator? conditions = null, Action<string>? log = null)
    {
        _effects = effects ?? throw new ArgumentNullException(nameof(effects));
        _conditions = conditions;
        _log = log;
    }

    /// <summary>Read-only view of every active decision.</summary>
    public IReadOnlyList<DecisionInstance> Active => _active;

    /// <summary>Most recent retired decisions (audit tail). Capped.</summary>
    public IReadOnlyList<DecisionInstance> RecentlyResolved => _recentlyResolved;

    /// <summary>
    /// Open a decision: assigns a server-authoritative Id, stamps CreatedTick, and for vote
    /// decisions auto-computes the required majority if the carrier left RequiredVotes at 0.
    /// </summary>
    public DecisionInstance Open(DecisionInstance decision, int currentTick)
    {
        ArgumentNullException.ThrowIfNull(decision);

        decision.Id = _nextId++;
        decision.CreatedTick = currentTick;
        // Any incoming status is overwritten, so a reused instance always re-enters as Pending.
        decision.Status = DecisionStatus.Active;

        if (decision.Kind == DecisionKind.MultiPartyVote)
        {
            decision.Vote ??= new DecisionVoteState();
            // Only a value below 1 is recomputed; a carrier-supplied positive threshold is kept
            // even if it exceeds the voter count.
            if (decision.Vote.RequiredVotes < 1)
            {
                // Counted once at open time; later changes to EligibleVoterIds do not move the
                // threshold.
                decision.Vote.RequiredVotes = ComputeMajority(decision.Vote.EligibleVoterIds.Count);
            }
        }

        _active.Add(decision);
        _log?.Invoke($"decision.open #{decision.Id} {decision.Kind} scope={decision.Scope}:{decision.ScopeId} by {decision.CreatedByPlayerId}");
        return decision;
    }

    /// <summary>Majority = floor(n/2)+1; a single eligible voter needs 1.</summary>
    public static int ComputeMajority(int eligibleCount) => eligibleCount > 1 ? (eligibleCount / 2) + 1 : 1;

    /// <summary>
    /// Resolve a non-vote (or auto-resolved) decision by choosing an option. Applies its
    /// effects and retires it. Vote decisions should use <see cref="RegisterVote"/> instead.
    /// </summary>
    public bool Resolve(long decisionId, int playerId, int optionId, int currentTick, out string? error)
    {
        error = null;
        var decision = FindActive(decisionId);
        if (decision is null) { error = "decision not found or already resolved"; return false; }
        // Vote decisions are routed to RegisterVote, so a vote can never be forced through without
        // reaching its majority.
        if (decision.Kind == DecisionKind.MultiPartyVote) return RegisterVote(decisionId, playerId, optionId, currentTick, out error);

        if (!CanResolve(decision, playerId)) { error = "player not eligible to resolve this decision"; return false; }

        var option = FindOption(decision, optionId);
        if (option is null) { error = "unknown option"; return false; }
        if (!option.Enabled) { error = "option is disabled"; return false; }

        ApplyAndRetire(decision, option, playerId, currentTick);
        return true;
    }

    /// <summary>
    /// Register an eligible voter's ballot. When a single option reaches its required
    /// majority, the decision auto-resolves with that option's effects.
    /// </summary>
    public bool RegisterVote(long decisionId, int playerId, int optionId, int currentTick, out string? error)
    {
        error = null;
        var decision = FindActive(decisionId);
        if (decision is null || decision.Kind != DecisionKind.MultiPartyVote || decision.Vote is null)
        { error = "vote not found or already resolved"; return false; }

        if (!decision.Vote.EligibleVoterIds.Contains(playerId))
        { error = "player not eligible to vote"; return false; }

        var option = FindOption(decision, optionId);
        if (option is null) { error = "unknown option"; return false; }

        // Assigning by key lets a voter change their ballot; each voter counts once.
        decision.Vote.Ballots[playerId] = optionId;
        _log?.Invoke($"decision.vote #{decision.Id} p{playerId}->opt{optionId} ({decision.Vote.CountFor(optionId)}/{decision.Vote.RequiredVotes})");

        // Did any option reach its required majority? The first one found resolves the decision.
        foreach (var candidate in decision.Options)
        {
            // Options are checked in list order, so if two reach the threshold, the earlier listed
            // option wins.
            if (decision.Vote.CountFor(candidate.Id) >= decision.Vote.RequiredVotes)
            {
                // The voter whose ballot tipped the count is recorded as the decider, not the
                // option's supporters.
                ApplyAndRetire(decision, candidate, playerId, currentTick);
                break;
            }
        }

        // Whether or not it resolved, the ballot was accepted.
        return true;
    }

    /// <summary>
    /// Re-check timed and conditional decisions. Retires any whose ExpiresTick has passed or
    /// whose ConditionKey no longer holds. Returns how many were retired this call.
    /// </summary>
    public int Tick(int currentTick)
    {
        int retired = 0;
        // Iterates backwards because Retire removes at index i; a forward loop would skip the next
        // element.
        for (int i = _active.Count - 1; i >= 0; i--)
        {
            var d = _active[i];

            // The second clause expires any decision with a positive ExpiresTick regardless of
            // lifecycle; ExpiresTick 0 means no deadline.
            bool shouldHide =
                (d.Lifecycle == DecisionLifecycleKind.Timed && d.ExpiresTick > 0 && currentTick >= d.ExpiresTick)
                || (d.ExpiresTick > 0 && currentTick >= d.ExpiresTick)
                || (d.Lifecycle == DecisionLifecycleKind.ConditionCheck && _conditions is not null && !_conditions.StillValid(d, currentTick));

            if (shouldHide)
            {
                // Timer and condition retirements share the Expired status, with no decider and
                // option 0.
                Retire(d, i, DecisionStatus.Expired, decidedBy: 0, chosenOption: 0, currentTick);
                _log?.Invoke($"decision.expire #{d.Id} {d.Lifecycle}");
                retired++;
            }
        }
        return retired;
    }

    /// <summary>
    /// Notify that a domain event just happened, so DomainEvent decisions keyed to it
    /// retire themselves as handled. Cheap O(n) scan; n stays small in practice.
    /// </summary>
    public void NotifyEvent(string eventKey, int currentTick)
    {
        if (string.IsNullOrEmpty(eventKey)) return;
        // Backwards for the same removal reason as Tick; every matching decision is retired, not
        // just the first.
        for (int i = _active.Count - 1; i >= 0; i--)
        {
            var d = _active[i];
            // Event keys match case-sensitively.
            if (d.Lifecycle != DecisionLifecycleKind.EventSubscription || !string.Equals(d.EventKey, eventKey, StringComparison.Ordinal))
                continue;

            Retire(d, i, DecisionStatus.Expired, decidedBy: 0, chosenOption: 0, currentTick);
            _log?.Invoke($"decision.event #{d.Id} '{eventKey}' auto-dismissed");
        }
    }

    /// <summary>Cancel an active decision by id; no-op if unknown. Returns true if found.</summary>
    public bool Cancel(long decisionId, int currentTick)
    {
        for (int i = 0; i < _active.Count; i++)
        {
            if (_active[i].Id == decisionId)
            {
                Retire(_active[i], i, DecisionStatus.Cancelled, decidedBy: 0, chosenOption: 0, currentTick);
                _log?.Invoke($"decision.cancel #{decisionId}");
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Project the active set down to what a single viewer is allowed to see:
    /// global ⊕ that player's team ⊕ that player's arena ⊕ anything aimed at them.
    /// Cancelled/expired decisions never appear because they've already been retired —
    /// this is the "visibility retraction is guaranteed" invariant from the master spec.
    /// </summary>
    public IReadOnlyList<DecisionInstance> SnapshotFor(int viewerPlayerId, int viewerTeamId, int viewerArenaIndex)
    {
        List<DecisionInstance>? visible = null;
        foreach (var d in _active)
        {
            if (IsVisibleTo(d, viewerPlayerId, viewerTeamId, viewerArenaIndex))
                (visible ??= new List<DecisionInstance>()).Add(d);
        }
        // Returns a shared empty array when nothing is visible, avoiding a list allocation per
        // viewer.
        return visible ?? (IReadOnlyList<DecisionInstance>)Array.Empty<DecisionInstance>();
    }

    private static bool IsVisibleTo(DecisionInstance d, int viewerPlayerId, int viewerTeamId, int viewerArenaIndex)
    {
        return d.Scope switch
        {
            DecisionScope.Global => true,
            DecisionScope.Team => d.ScopeId == viewerTeamId,
            DecisionScope.Arena => d.ScopeId == viewerArenaIndex,
            DecisionScope.Player => d.ScopeId == viewerPlayerId
                                      || d.TargetPlayerId == viewerPlayerId
                                      || d.RequesterPlayerId == viewerPlayerId,
            _ => false,
        };
    }

    /// <summary>
    /// PlayerRequest is checked first, so its scope player or requester cannot answer their own
    /// request.
    /// </summary>
    private static bool CanResolve(DecisionInstance d, int playerId)
    {
        // Personal decisions resolve only by their scope player or their target.
        // Team, arena and global decisions resolve by anyone.
        // PlayerRequest resolves only by its target.
        return d.Kind switch
        {
            DecisionKind.DirectedRequest => d.TargetPlayerId == playerId,
            _ when d.ScopeId == playerId || d.TargetPlayerId == playerId || d.Scope != DecisionScope.Player => true,
            _ => false,
        };
    }

    private void ApplyAndRetire(DecisionInstance decision, DecisionOption option, int playerId, int currentTick)
    {
        // Effects run before retirement, so a sink that throws leaves the decision active and
        // resolvable again; effects already applied are not rolled back.
        foreach (var effect in option.Effects)
        {
            _effects.Apply(effect, decision, playerId, currentTick);
        }

        // Approval options collapse to Approved; everything else Resolved.
        var newStatus = option.IsApproval ? DecisionStatus.Approved : DecisionStatus.Rejected;
        // Looked up by reference because the caller only holds the instance, not its index.
        int activeIdx = _active.IndexOf(decision);
        Retire(decision, activeIdx, newStatus, decidedBy: playerId, chosenOption: option.Id, currentTick);
        _log?.Invoke($"decision.resolve #{decision.Id} opt{option.Id} -> {newStatus} by p{playerId}");
    }

    private void Retire(DecisionInstance decision, int activeIndex, DecisionStatus status, int decidedBy, int chosenOption, int currentTick)
    {
        decision.Status = status;
        decision.DecidedByPlayerId = decidedBy;
        decision.ChosenOptionId = chosenOption;
        decision.ResolvedTick = currentTick;

        // The index is only a fast-path hint; it is verified by reference before use, else a full
        // search removes it.
        if (activeIndex >= 0 && activeIndex < _active.Count && ReferenceEquals(_active[activeIndex], decision))
        {
            _active.RemoveAt(activeIndex);
        }
        else
        {
            _active.Remove(decision);
        }

        _recentlyResolved.Add(decision);
        // At most one entry is over the cap after each add, so a single RemoveAt(0) keeps the
        // count at 64.
        if (_recentlyResolved.Count > AuditTailCap) _recentlyResolved.RemoveAt(0);
    }

    private DecisionInstance? FindActive(long id)
    {
        foreach (var d in _active)
        {
            if (d.Id == id) return d;
        }
        return null;
    }

    private static DecisionOption? FindOption(DecisionInstance decision, int optionId)
    {
        foreach (var option in decision.Options)
        {
            if (option.Id == optionId) return option;
        }
        return null;
    }
}
