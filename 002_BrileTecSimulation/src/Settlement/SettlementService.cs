/*
 * Keeps every settlement charter in a map sorted by settlement id, so any loop over charters runs
 * in ascending id order and "first" means lowest id. Two inverse maps bind settler keys to live
 * player ids; BindLiveAndGetDisplacedKey and UnbindLive are the only writers and keep each key on
 * at most one id and each id on at most one key. Invitations sit in a list in send order and
 * expire by tick: expired ones are skipped by every reader and pruned by the mutating calls.
 * Invitation creation and acceptance each re-run an ordered chain of checks, and the first failing
 * check decides the result. Treasury debits and credits change the charter's balance directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using BrileTec.Shared.Networking;
using BrileTec.Shared.Settlement;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Systems;

namespace BrileTec.Simulation.Settlement;

/// <summary>
/// The canonical settlement registry of one world (<c>SimulationContext.Settlements</c>): charters,
/// the binding of durable settler keys to live player ids, membership invitations, the world-age
/// clock and the structure/settlement id counters. It is also the account resolver that holds
/// settlement treasuries for the wallet.
/// </summary>
public sealed class SettlementService : IEconomyAccountResolver
{
    /// <summary>An unanswered invitation lapses after five minutes at the 50 Hz simulation rate.</summary>
    public const int InvitationLifetimeTicks = 15_000;

    /// <summary>
    /// Sorted by id, so GetChartersOrdered and the "first" Home or Guest charter in
    /// ResolveViewerMembership both follow ascending settlement id.
    /// </summary>
    private readonly SortedDictionary<int, SettlementCharter> _charters = new();
    /// <summary>
    /// Settler key to live player id. It is the inverse of _keyByPlayer, and both must change
    /// together.
    /// </summary>
    private readonly Dictionary<string, int> _liveByKey = new(StringComparer.Ordinal);
    private readonly Dictionary<int, string> _keyByPlayer = new();
    private readonly Dictionary<string, int> _offlineSlots = new(StringComparer.Ordinal);
    /// <summary>
    /// Kept in send order. Expired entries can linger here until DropExpiredInvitations runs, so
    /// every reader also compares ExpiresTick with the current tick.
    /// </summary>
    private readonly List<Invitation> _invitations = new();
    /// <summary>
    /// Both counters start at 1, so 0 is never issued and can serve as the failure value of the out
    /// parameters.
    /// </summary>
    private long _nextStructureId = 1;
    private int _nextSettlementId = 1;
    private long _worldAgeBaseTicks;
    /// <summary>
    /// Counts down: the first key gets -1, the next -2, and so on.
    /// </summary>
    private int _nextOfflineSlot = -1;

    public bool HasCharters => _charters.Count != 0;

    /// <summary>
    /// Monotonic world age: the persisted base plus the running tick. Without a tick it is the
    /// base alone, the epoch the world-environment view extrapolates from.
    /// </summary>
    public long WorldAgeTicks(int currentTick = 0) => _worldAgeBaseTicks + currentTick;

    // ---- identity counters ----

    /// <summary>Restores persisted counters; they only move forward, so ids already issued stay unique.</summary>
    public void SeedIdentity(long nextStructureId, int nextSettlementId, long worldAgeBaseTicks)
    {
        // Math.Max keeps a stale seed from moving either id counter backwards. The world-age base
        // is replaced outright and only clamped at zero, so a seed of -5 stores 0.
        _nextStructureId = Math.Max(_nextStructureId, nextStructureId);
        _nextSettlementId = Math.Max(_nextSettlementId, nextSettlementId);
        _worldAgeBaseTicks = Math.Max(0L, worldAgeBaseTicks);
    }

    /// <summary>(next structure id, next settlement id, world-age base).</summary>
    public (long NextStructureId, int NextSettlementId, long WorldAgeBaseTicks) CaptureCounters()
        => (_nextStructureId, _nextSettlementId, _worldAgeBaseTicks);

    public long AllocateStructureId()
    {
        // A block of one. Running out surfaces here as an exception rather than as a false return.
        if (!TryReserveStructureIds(1, out long structureId))
            throw new InvalidOperationException("World structure identity space is exhausted.");
        return structureId;
    }

    /// <summary>Reserves <paramref name="count"/> consecutive structure ids starting at the returned one.</summary>
    public bool TryReserveStructureIds(int count, out long firstStructureId)
    {
        firstStructureId = 0;
        // Written as a subtraction so the check itself cannot overflow. With next = long.MaxValue
        // - 2 and count 3, next is greater than MaxValue - 3 and the call is refused. A count of
        // zero or less is refused too.
        if (count <= 0 || _nextStructureId > long.MaxValue - count)
            return false;
        // With next 10 and count 3 the caller gets 10 and owns 10, 11 and 12, and the counter
        // moves to 13.
        firstStructureId = _nextStructureId;
        _nextStructureId += count;
        return true;
    }

    public bool TryAllocateSettlementId(out int settlementId)
    {
        settlementId = 0;
        // Stops before int.MaxValue, so the post-increment below can never wrap to a negative id.
        if (_nextSettlementId <= 0 || _nextSettlementId == int.MaxValue)
            return false;
        settlementId = _nextSettlementId++;
        return true;
    }

    // ---- settler identity ----

    public bool TryResolveSettlerKey(int playerId, [NotNullWhen(true)] out string? settlerKey)
        => _keyByPlayer.TryGetValue(playerId, out settlerKey);

    public bool TryResolveLivePlayer(string? settlerKey, out int playerId)
    {
        playerId = 0;
        // A null key fails without a lookup and leaves playerId at 0.
        return settlerKey is not null && _liveByKey.TryGetValue(settlerKey, out playerId);
    }

    /// <summary>
    /// Binds the key to the player id. The key a different settler held on this id is returned
    /// (and goes offline); a live binding of the same key on another id moves here. The display
    /// name is refreshed in every charter the key belongs to.
    /// </summary>
    public string? BindLiveAndGetDisplacedKey(string settlerKey, int playerId, string? displayName)
    {
        // Throws on a null, empty or whitespace key.
        ArgumentException.ThrowIfNullOrWhiteSpace(settlerKey);
        string? displaced = null;
        // The player id currently carries a different key. That key loses its live entry, so it no
        // longer resolves to any player and is returned to the caller.
        if (_keyByPlayer.TryGetValue(playerId, out string? previous) && !string.Equals(previous, settlerKey, StringComparison.Ordinal))
        {
            displaced = previous;
            _liveByKey.Remove(previous);
        }

        // The same key was live on another id, for example key K on id 5 being bound to id 7. Id 5
        // loses its reverse entry so it stops resolving to K.
        if (_liveByKey.TryGetValue(settlerKey, out int priorPlayerId) && priorPlayerId != playerId)
            _keyByPlayer.Remove(priorPlayerId);

        // Both directions are written only after the cleanups above, which keeps the two maps
        // exact inverses.
        _liveByKey[settlerKey] = playerId;
        _keyByPlayer[playerId] = settlerKey;
        // Every charter is scanned. SetMember is called with the role the key already holds, so
        // only the display name changes.
        foreach (SettlementCharter charter in _charters.Values)
        {
            if (charter.Members.TryGetValue(settlerKey, out SettlementRole role))
                charter.SetMember(settlerKey, role, displayName);
        }
        return displaced;
    }

    public void UnbindLive(string settlerKey)
    {
        // The id taken from the forward removal is used to clear the reverse entry. A null or
        // unbound key does nothing.
        if (settlerKey is not null && _liveByKey.Remove(settlerKey, out int playerId))
            _keyByPlayer.Remove(playerId);
    }

    /// <summary>
    /// The owner id that stands for a settler while no player carries the key. Slots are negative,
    /// so they never collide with a live player id and read as "not a live owner"; each key keeps
    /// its slot for the life of the world.
    /// </summary>
    public int ResolveOfflineOwnerSlot(string settlerKey)
    {
        // The first request for a key allocates its slot, and later requests return the same
        // value.
        if (!_offlineSlots.TryGetValue(settlerKey, out int slot))
        {
            // Post-decrement: this key takes the current value and the counter moves one lower.
            slot = _nextOfflineSlot--;
            _offlineSlots[settlerKey] = slot;
        }
        return slot;
    }

    // ---- charters ----

    public bool TryGetCharter(int settlementId, [NotNullWhen(true)] out SettlementCharter? charter)
        => _charters.TryGetValue(settlementId, out charter);

    /// <summary>Charters in ascending settlement id order.</summary>
    public IReadOnlyList<SettlementCharter> GetChartersOrdered() => _charters.Values.ToArray();

    /// <summary>Refused when the id is taken; the id counter is advanced past a restored id.</summary>
    public bool AddCharter(SettlementCharter charter)
    {
        ArgumentNullException.ThrowIfNull(charter);
        // Ids of zero or less are refused. TryAdd refuses a duplicate id without replacing the
        // charter already stored.
        if (charter.SettlementId <= 0 || !_charters.TryAdd(charter.SettlementId, charter))
            return false;
        // Restoring charter 12 while the counter is at 5 moves the counter to 13, so a newly
        // allocated id cannot collide with it. A restored int.MaxValue leaves the counter alone.
        if (charter.SettlementId >= _nextSettlementId && charter.SettlementId < int.MaxValue)
            _nextSettlementId = charter.SettlementId + 1;
        return true;
    }

    public bool RemoveCharter(int settlementId)
    {
        if (!_charters.Remove(settlementId))
            return false;
        // The settlement's pending invitations go with it, so they no longer appear in snapshots
        // or count toward the invitation limits.
        _invitations.RemoveAll(i => i.SettlementId == settlementId);
        return true;
    }

    /// <summary>A settlement is a Home for a member of Resident rank or above; a Guest is only visiting.</summary>
    internal SettlementHomeResolution ResolveHomeMembership(string? settlerKey, out SettlementCharter? home)
        => ResolveViewerMembership(settlerKey, out home, out _);

    /// <summary>
    /// The Home membership of a viewer, plus the first settlement the viewer is a Guest of.
    /// More than one Home is ambiguous, and then no home is returned.
    /// </summary>
    internal SettlementHomeResolution ResolveViewerMembership(string? settlerKey, out SettlementCharter? home, out SettlementCharter? foreign)
    {
        home = null;
        foreign = null;
        // A null key has no memberships. Both out values stay null.
        if (settlerKey is null)
            return SettlementHomeResolution.None;

        int homes = 0;
        foreach (SettlementCharter charter in _charters.Values)
        {
            SettlementRole role = charter.ResolveRole(settlerKey);
            // Relies on the enum order of SettlementRole: Resident and every role above it count
            // as a Home.
            if (role >= SettlementRole.Resident)
            {
                homes++;
                // ??= keeps the lowest-id Home while counting the rest.
                home ??= charter;
            }
            else if (role == SettlementRole.Guest)
            {
                // Likewise keeps only the lowest-id charter where the key is a Guest.
                foreign ??= charter;
            }
        }

        if (homes > 1)
        {
            // Ambiguity clears the Home, so callers cannot act on an arbitrary one. The foreign
            // charter is still reported.
            home = null;
            return SettlementHomeResolution.Ambiguous;
        }
        return homes == 1 ? SettlementHomeResolution.Sole : SettlementHomeResolution.None;
    }

    public bool TryGetHomeSettlement(string? settlerKey, [NotNullWhen(true)] out SettlementCharter? home)
        => ResolveHomeMembership(settlerKey, out home) == SettlementHomeResolution.Sole && home is not null;

    /// <summary>
    /// One founded charter per settler, and a settler with a Home cannot found another.
    /// <paramref name="prohibitingCharter"/> names the charter that stands in the way.
    /// </summary>
    internal SettlementFoundingEligibility ResolveFoundingEligibility(string settlerKey, out SettlementCharter? prohibitingCharter)
    {
        // Checked before Home membership, so a founder gets ExistingFounderCharter even when that
        // charter is also their Home.
        foreach (SettlementCharter charter in _charters.Values)
        {
            if (string.Equals(charter.FounderKey, settlerKey, StringComparison.Ordinal))
            {
                prohibitingCharter = charter;
                return SettlementFoundingEligibility.ExistingFounderCharter;
            }
        }

        switch (ResolveHomeMembership(settlerKey, out SettlementCharter? home))
        {
            case SettlementHomeResolution.Ambiguous:
                prohibitingCharter = null;
                return SettlementFoundingEligibility.AmbiguousMembership;
            case SettlementHomeResolution.Sole:
                prohibitingCharter = home;
                return SettlementFoundingEligibility.AlreadyHasHome;
            default:
                prohibitingCharter = null;
                return SettlementFoundingEligibility.Available;
        }
    }

    // ---- hostility ----

    /// <summary>
    /// Records a hostile hit by an outsider on a settlement structure. Returns false for an
    /// unknown settlement; <paramref name="firstAttacker"/> is true when the hit opens a new
    /// incident (the aggressor had no active one).
    /// </summary>
    public bool RecordHostileHit(int settlementId, string aggressorKey, long worldAge, int currentTick, out bool firstAttacker, string? aggressorDisplayName)
    {
        firstAttacker = false;
        // An unknown settlement or a blank aggressor key records nothing, and firstAttacker stays
        // false.
        if (!_charters.TryGetValue(settlementId, out SettlementCharter? charter) || string.IsNullOrWhiteSpace(aggressorKey))
            return false;

        string? displayName = SettlementDisplayNamePolicy.Normalize(aggressorDisplayName);
        // Only an Active incident is extended. A record in any other status is replaced by a fresh
        // incident below.
        if (charter.Incidents.TryGetValue(aggressorKey, out SettlementIncident? incident) && incident.Status == SettlementIncidentStatus.Active)
        {
            // The incident record is replaced through with: the last hostile tick moves and the
            // hit count grows by one. A null new name keeps the stored name.
            charter.SetIncident(incident with
            {
                LastHostileWorldTick = worldAge,
                HostileHits = incident.HostileHits + 1,
                AggressorDisplayName = displayName ?? incident.AggressorDisplayName,
            });
            return true;
        }

        firstAttacker = true;
        // The new incident starts with its first and last hostile ticks both at worldAge and a hit
        // count of 1.
        charter.SetIncident(new SettlementIncident(aggressorKey, worldAge, worldAge, 1, SettlementIncidentStatus.Active, 0L, SettlementIncidentResolution.None)
        {
            AggressorDisplayName = displayName,
        });
        // Only an incident's opening hit is audited. Later hits update the incident silently.
        RaiseAudit(new SettlementAuditEvent(settlementId, worldAge, aggressorKey, SettlementAuditAction.Attacked, charter.FounderKey, $"first hostile hit at tick {currentTick}"));
        return true;
    }

    /// <summary>
    /// Settlement defenses shoot only at settlers with an active incident against that settlement
    /// who are not its members. Without a charter the plain team rule applies.
    /// </summary>
    public bool CanPropertyDefenseTargetPlayer(int settlementId, int playerId, int towerTeamId, int playerTeamId)
    {
        // With no charter, any player on a different team is a valid target.
        if (!_charters.TryGetValue(settlementId, out SettlementCharter? charter))
            return playerTeamId != towerTeamId;

        // All three conditions must hold. A player with no bound settler key is never targeted by
        // a chartered settlement's defenses, whatever their team.
        return TryResolveSettlerKey(playerId, out string? key)
            && charter.ResolveRole(key) == SettlementRole.None
            && charter.Incidents.TryGetValue(key, out SettlementIncident? incident)
            && incident.Status == SettlementIncidentStatus.Active;
    }

    /// <summary>Audit entries go to the simulation log.</summary>
    public void RaiseAudit(in SettlementAuditEvent audit)
    {
        SimLogger.Event($"Settlement {audit.SettlementId} audit @{audit.WorldTick}: {audit.Action} by {audit.ActorKey} on {audit.TargetKey ?? "-"} ({audit.Detail})");
    }

    // ---- invitations ----

    public SettlementInvitationCreationState ResolveInvitationCreationState(
        int settlementId,
        string? inviterKey,
        int inviterPlayerId,
        string? targetKey,
        int targetPlayerId,
        SettlementRole entryRole,
        int currentTick)
    {
        // The checks run in a fixed order, and the first failure is the reported state. A target
        // could fail several checks, but only one state is returned.
        if (!_charters.TryGetValue(settlementId, out SettlementCharter? charter))
            return SettlementInvitationCreationState.SettlementUnavailable;
        if (inviterKey is null || !charter.ResolveRole(inviterKey).Grants(SettlementPermissions.ManageRoles))
            return SettlementInvitationCreationState.InviterPermissionLost;
        if (charter.OperationsLocked)
            return SettlementInvitationCreationState.OperationsLocked;
        // Only Resident and Guest can be offered by invitation.
        if (entryRole is not (SettlementRole.Resident or SettlementRole.Guest))
            return SettlementInvitationCreationState.InvalidRole;
        // Self-invitation is caught by either a matching player id or a matching key.
        if (targetPlayerId == inviterPlayerId || string.Equals(targetKey, inviterKey, StringComparison.Ordinal))
            return SettlementInvitationCreationState.SelfInvitation;
        // The key must be live on exactly the player id given, which rejects an id that now
        // carries someone else's key.
        if (targetKey is null || !TryResolveLivePlayer(targetKey, out int live) || live != targetPlayerId)
            return SettlementInvitationCreationState.TargetOffline;

        SettlementRole current = charter.ResolveRole(targetKey);
        // Uses the enum order: a Resident offered Guest gets AlreadyMember, while a Guest offered
        // Resident passes.
        if (current >= entryRole)
            return SettlementInvitationCreationState.AlreadyMember;
        // Only a newcomer adds a member, so a Guest being promoted is not blocked by a full
        // settlement.
        if (current == SettlementRole.None && charter.Members.Count >= SettlementTuning.MaxMembers)
            return SettlementInvitationCreationState.CapacityReached;

        int outgoing = 0, incoming = 0;
        foreach (Invitation invitation in _invitations)
        {
            // Expired entries are skipped here, since this method can run without
            // DropExpiredInvitations having pruned the list first.
            if (invitation.ExpiresTick <= currentTick)
                continue;
            bool toTarget = string.Equals(invitation.InviteeKey, targetKey, StringComparison.Ordinal);
            if (invitation.SettlementId == settlementId)
            {
                if (toTarget)
                    return SettlementInvitationCreationState.AlreadyPending;
                // Outgoing counts this settlement's open offers to other settlers. Incoming counts
                // the target's open offers from other settlements.
                outgoing++;
            }
            else if (toTarget)
            {
                // Two open offers of a Home would leave the settler's Home ambiguous.
                if (entryRole == SettlementRole.Resident && invitation.EntryRole == SettlementRole.Resident)
                    return SettlementInvitationCreationState.ConflictingInvitation;
                incoming++;
            }
        }

        // The comparison uses >= because the new invitation would push the count past the limit.
        if (outgoing >= SettlementTuning.MaxPendingInvitationsPerView)
            return SettlementInvitationCreationState.OutgoingLimitReached;
        if (incoming >= SettlementTuning.MaxPendingInvitationsPerView)
            return SettlementInvitationCreationState.IncomingLimitReached;
        return SettlementInvitationCreationState.Available;
    }

    public bool TryInviteMember(
        int settlementId,
        string inviterKey,
        int inviterPlayerId,
        string targetKey,
        int targetPlayerId,
        SettlementRole entryRole,
        int currentTick,
        out string? message)
    {
        // The state check already ignores expired entries, so pruning first only keeps the list
        // from growing.
        DropExpiredInvitations(currentTick);
        SettlementInvitationCreationState state = ResolveInvitationCreationState(
            settlementId, inviterKey, inviterPlayerId, targetKey, targetPlayerId, entryRole, currentTick);
        if (state != SettlementInvitationCreationState.Available)
        {
            message = state switch
            {
                SettlementInvitationCreationState.SettlementUnavailable => "No such settlement.",
                SettlementInvitationCreationState.InviterPermissionLost => "Your charter role cannot invite members.",
                SettlementInvitationCreationState.OperationsLocked => "The settlement is abandoned — settle its upkeep before inviting members.",
                SettlementInvitationCreationState.InvalidRole => "That role cannot be offered by invitation.",
                SettlementInvitationCreationState.SelfInvitation => "You cannot invite yourself.",
                SettlementInvitationCreationState.TargetOffline => "That settler is not online and ready.",
                SettlementInvitationCreationState.AlreadyMember => "That settler already holds this membership.",
                SettlementInvitationCreationState.CapacityReached => "The settlement is full.",
                SettlementInvitationCreationState.AlreadyPending => "An invitation to that settler is already pending.",
                SettlementInvitationCreationState.ConflictingInvitation => "That settler already has a pending Home invitation.",
                SettlementInvitationCreationState.OutgoingLimitReached => "Too many invitations are pending for this settlement.",
                SettlementInvitationCreationState.IncomingLimitReached => "That settler has too many pending invitations.",
                _ => "Settlement invitation failed.",
            };
            return false;
        }

        // Sent at tick 1000, the invitation expires at 16000. From that tick on, the <= checks
        // treat it as gone.
        _invitations.Add(new Invitation(settlementId, inviterKey, inviterPlayerId, targetKey, targetPlayerId, entryRole, currentTick + InvitationLifetimeTicks));
        message = null;
        return true;
    }

    /// <summary>
    /// Why the invitee could or could not accept now; false when no such invitation is pending.
    /// </summary>
    public bool TryResolveInvitationAcceptanceState(
        int settlementId,
        string inviteeKey,
        int inviteePlayerId,
        int currentTick,
        out SettlementInvitationAcceptanceState state)
    {
        // The out state is Available even when the method returns false, so callers must test the
        // return value first.
        state = SettlementInvitationAcceptanceState.Available;
        Invitation? invitation = FindInvitation(settlementId, inviteeKey, currentTick);
        // Fails when there is no unexpired invitation from this settlement to the key, or when the
        // charter has been removed.
        if (invitation is null || !_charters.TryGetValue(settlementId, out SettlementCharter? charter))
            return false;

        state = ResolveAcceptance(charter, invitation, inviteeKey);
        return true;
    }

    public bool TryAcceptInvitation(
        int settlementId,
        string settlerKey,
        int playerId,
        int currentTick,
        out string? persistentSettlerKey,
        out SettlementRole acceptedRole,
        out string? message,
        string? displayName = null)
    {
        persistentSettlerKey = null;
        acceptedRole = SettlementRole.None;
        DropExpiredInvitations(currentTick);
        Invitation? invitation = FindInvitation(settlementId, settlerKey, currentTick);
        if (invitation is null || !_charters.TryGetValue(settlementId, out SettlementCharter? charter))
        {
            message = "Invitation not found or expired.";
            return false;
        }

        // Acceptance repeats its own checks, because the inviter's role, the lock, incidents and
        // capacity may have changed since sending.
        SettlementInvitationAcceptanceState state = ResolveAcceptance(charter, invitation, settlerKey);
        if (state != SettlementInvitationAcceptanceState.Available)
        {
            message = state switch
            {
                SettlementInvitationAcceptanceState.InviterPermissionLost => "The inviter can no longer invite members.",
                SettlementInvitationAcceptanceState.OperationsLocked => "The settlement is abandoned and cannot take members.",
                SettlementInvitationAcceptanceState.ActiveIncident => "You have an open hostility record with this settlement.",
                SettlementInvitationAcceptanceState.ExistingHome => "You already have a Home settlement.",
                SettlementInvitationAcceptanceState.AmbiguousHome => "Your Home membership is ambiguous and must be repaired first.",
                SettlementInvitationAcceptanceState.CapacityReached => "The settlement is full.",
                _ => "This invitation no longer applies.",
            };
            return false;
        }

        // A Guest accepting a Resident offer has the role replaced, not added, so the member count
        // does not grow.
        charter.SetMember(settlerKey, invitation.EntryRole, displayName);
        // Every offer from this settlement to the key is cleared, including duplicates.
        _invitations.RemoveAll(i => i.SettlementId == settlementId && string.Equals(i.InviteeKey, settlerKey, StringComparison.Ordinal));
        // A Home taken here answers every other open Home offer.
        if (invitation.EntryRole == SettlementRole.Resident)
            _invitations.RemoveAll(i => i.EntryRole == SettlementRole.Resident && string.Equals(i.InviteeKey, settlerKey, StringComparison.Ordinal));
        persistentSettlerKey = invitation.InviterKey;
        acceptedRole = invitation.EntryRole;
        message = null;
        return true;
    }

    public bool TryDeclineInvitation(int settlementId, string settlerKey, int playerId, int currentTick)
    {
        // Pruning first means that declining an expired invitation returns false. True means at
        // least one entry was removed.
        DropExpiredInvitations(currentTick);
        return _invitations.RemoveAll(i => i.SettlementId == settlementId && string.Equals(i.InviteeKey, settlerKey, StringComparison.Ordinal)) > 0;
    }

    /// <summary>Open invitations in the order they were sent, with the invitee's current player id.</summary>
    public IReadOnlyList<PendingSettlementInvitation> SnapshotPendingInvitations(int currentTick)
    {
        var result = new List<PendingSettlementInvitation>(_invitations.Count);
        foreach (Invitation invitation in _invitations)
        {
            if (invitation.ExpiresTick <= currentTick)
                continue;
            // Shows the id the invitee is live on now, falling back to the id recorded at send
            // time when the key is offline.
            int invitee = TryResolveLivePlayer(invitation.InviteeKey, out int live) ? live : invitation.InviteePlayerId;
            result.Add(new PendingSettlementInvitation(invitation.SettlementId, invitation.InviterPlayerId, invitee, invitation.EntryRole, invitation.ExpiresTick));
        }
        return result;
    }

    /// <summary>Invitations are session state; an arena reset withdraws them.</summary>
    public void ClearSessionInvitations() => _invitations.Clear();

    private SettlementInvitationAcceptanceState ResolveAcceptance(SettlementCharter charter, Invitation invitation, string inviteeKey)
    {
        // The inviter's permission is judged as it stands now. Losing ManageRoles after sending
        // voids the offer.
        if (!charter.ResolveRole(invitation.InviterKey).Grants(SettlementPermissions.ManageRoles))
            return SettlementInvitationAcceptanceState.InviterPermissionLost;
        if (charter.OperationsLocked)
            return SettlementInvitationAcceptanceState.OperationsLocked;
        if (charter.Incidents.TryGetValue(inviteeKey, out SettlementIncident? incident) && incident.Status == SettlementIncidentStatus.Active)
            return SettlementInvitationAcceptanceState.ActiveIncident;

        SettlementRole current = charter.ResolveRole(inviteeKey);
        // The invitee already holds the offered role or a higher one.
        if (current >= invitation.EntryRole)
            return SettlementInvitationAcceptanceState.RoleNoLongerEligible;
        // Home conflicts matter only for Resident offers. A Guest offer can be accepted alongside
        // an existing Home.
        if (invitation.EntryRole == SettlementRole.Resident)
        {
            SettlementHomeResolution homes = ResolveHomeMembership(inviteeKey, out SettlementCharter? home);
            if (homes == SettlementHomeResolution.Ambiguous)
                return SettlementInvitationAcceptanceState.AmbiguousHome;
            if (homes == SettlementHomeResolution.Sole && home!.SettlementId != charter.SettlementId)
                return SettlementInvitationAcceptanceState.ExistingHome;
        }
        // As at creation, capacity limits only newcomers.
        if (current == SettlementRole.None && charter.Members.Count >= SettlementTuning.MaxMembers)
            return SettlementInvitationAcceptanceState.CapacityReached;
        return SettlementInvitationAcceptanceState.Available;
    }

    private Invitation? FindInvitation(int settlementId, string inviteeKey, int currentTick)
        => _invitations.Find(i => i.SettlementId == settlementId
                                  && i.ExpiresTick > currentTick
                                  && string.Equals(i.InviteeKey, inviteeKey, StringComparison.Ordinal));

    private void DropExpiredInvitations(int currentTick)
        => _invitations.RemoveAll(i => i.ExpiresTick <= currentTick);

    // ---- treasuries (IEconomyAccountResolver) ----

    public bool AccountExists(EconomyAccountRef account)
        => account.Kind == EconomyAccountKind.SettlementTreasury && _charters.ContainsKey(account.Id);

    public bool TryDebit(EconomyAccountRef account, int amount)
    {
        // A negative amount or a balance below the amount is refused. A zero debit succeeds and
        // changes nothing.
        if (amount < 0 || account.Kind != EconomyAccountKind.SettlementTreasury ||
            !_charters.TryGetValue(account.Id, out SettlementCharter? charter) || charter.TreasuryBalance < amount)
        {
            return false;
        }

        charter.TreasuryBalance -= amount;
        return true;
    }

    public bool TryCredit(EconomyAccountRef account, int amount)
    {
        // The cap is tested as balance > Max - amount so the test cannot overflow. With a cap of
        // 1000, a balance of 900 and an amount of 150, 900 is greater than 850 and the credit is
        // refused.
        if (amount < 0 || account.Kind != EconomyAccountKind.SettlementTreasury ||
            !_charters.TryGetValue(account.Id, out SettlementCharter? charter) ||
            charter.TreasuryBalance > SettlementTuning.MaxTreasuryBalance - amount)
        {
            return false;
        }

        charter.TreasuryBalance += amount;
        return true;
    }

    /// <summary>
    /// Player ids are recorded as they were at send time. The keys are what matching and acceptance
    /// go by.
    /// </summary>
    private sealed record Invitation(
        int SettlementId,
        string InviterKey,
        int InviterPlayerId,
        string InviteeKey,
        int InviteePlayerId,
        SettlementRole EntryRole,
        int ExpiresTick);
}
