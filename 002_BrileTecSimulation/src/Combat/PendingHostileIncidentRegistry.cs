/*
 * Keeps two kinds of hostility records between player sessions. Pending incidents are one per
 * accepted damage request, each held under a token until resolved. Recent hits store the latest
 * tick at which one player actually hurt another. A record counts only while both sessions are
 * still current for their player ids; an incident also needs its original target to be the same
 * living entity. Queries ignore direction, WriteState writes only live records in a fixed order,
 * and Forget drops everything involving a session.
 */
using System.Collections.Concurrent;
using BrileTec.Shared.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Diplomacy;

namespace BrileTec.Simulation.Combat;

internal sealed class PendingHostileIncidentRegistry
{
    private readonly Dictionary<long, Incident> _pending = [];
    private readonly Dictionary<(PlayerState Responsible, PlayerState Victim), int> _recentHits = [];
    private long _nextToken;

    /// <summary>
    /// Returns 0 without recording when: the damage is not positive; either session is missing;
    /// both sides are the same session; a session has been replaced; the target is dead; wave
    /// participation refuses the request; or the two sides are hard-friend combat owners. Tokens
    /// start at 1 and only grow, so 0 never names an incident.
    /// </summary>
    internal long Register(
        SimulationContext context,
        DamageRequest request,
        ICombatEntity? source,
        ICombatEntity target)
    {
        if (request.BaseDamage <= 0 || request.ResponsiblePlayerSession is not { } responsible
            || request.OriginalTargetOwnerSession is not { } targetOwner || target is null
            || !(!ReferenceEquals(responsible, targetOwner) && context.GetPlayerIfExists(responsible.PlayerId) == responsible
            && context.GetPlayerIfExists(targetOwner.PlayerId) == targetOwner && target.IsAlive
            && !target.Vitals.IsDead && context.WaveParticipation.Allows(context, request.SourceId, request.TargetId,
                request.SourceKind) && !BrileTec.Simulation.Social.HardFriendRules.AreCombatOwners(
                    context, source ?? responsible, target)))
        {
            return 0;
        }
        var token = ++_nextToken;
        var responsibleKey = request.ResponsiblePrincipalKey;
        // If the request has no principal key, each side falls back to its settler key when one
        // resolves; otherwise the key stays null.
        if (responsibleKey is null && context.Settlements.TryResolveSettlerKey(responsible.PlayerId, out var key))
        {
            responsibleKey = key;
        }
        var targetKey = request.OriginalTargetPrincipalKey;
        if (targetKey is null && context.Settlements.TryResolveSettlerKey(targetOwner.PlayerId, out var targetSettler))
        {
            targetKey = targetSettler;
        }
        _pending.Add(token, new Incident(token, responsible, targetOwner, target, responsibleKey, targetKey,
            request.SourceId, request.TargetId, context.CurrentTick));
        return token;
    }
    internal bool HasBetween(SimulationContext context, PlayerState first, PlayerState second)
    {
        foreach (var incident in _pending.Values)
        {
            if (IsActive(context, incident)
                && ((ReferenceEquals(incident.ResponsibleSession, first) && ReferenceEquals(incident.TargetOwnerSession, second))
                    || (ReferenceEquals(incident.ResponsibleSession, second) && ReferenceEquals(incident.TargetOwnerSession, first))))
            {
                return true;
            }
        }
        return false;
    }
    internal void RecordActual(SimulationContext context, PlayerState responsible, PlayerState victim)
    {
        if (ReferenceEquals(responsible, victim) || context.GetPlayerIfExists(responsible.PlayerId) != responsible
            || context.GetPlayerIfExists(victim.PlayerId) != victim)
        {
            return;
        }
        // Expired or orphaned pairs are pruned whenever a hit is recorded, rather than on a timer.
        foreach (var stale in _recentHits.Keys.Where(pair => !IsRecentActive(context, pair, _recentHits[pair])).ToArray())
        { _recentHits.Remove(stale); }
        // Only the latest tick per ordered pair is kept; a repeat hit overwrites it.
        _recentHits[(responsible, victim)] = context.CurrentTick;
    }
    internal bool HasRecentBetween(SimulationContext context, PlayerState first, PlayerState second)
    {
        return _recentHits.TryGetValue((first, second), out var tick) && IsRecentActive(context, (first, second), tick)
            || _recentHits.TryGetValue((second, first), out var reverseTick) && IsRecentActive(context, (second, first), reverseTick);
    }
    internal void Resolve(long token)
    {
        // Token 0 is the rejection value from Register and is ignored.
        if (token > 0) { _pending.Remove(token); }
    }
    internal void Forget(PlayerState session)
    {
        foreach (var token in _pending.Values.Where(incident => ReferenceEquals(incident.ResponsibleSession, session)
            || ReferenceEquals(incident.TargetOwnerSession, session)).Select(incident => incident.Token).ToArray())
        {
            _pending.Remove(token);
        }
        foreach (var pair in _recentHits.Keys.Where(pair => ReferenceEquals(pair.Responsible, session)
            || ReferenceEquals(pair.Victim, session)).ToArray())
        { _recentHits.Remove(pair); }
    }
    internal void Clear()
    {
        _pending.Clear();
        _recentHits.Clear();
    }

    internal void WriteState(BinaryWriter writer, SimulationContext context)
    {
        // Ordering by token, then by player ids, keeps the output independent of dictionary order.
        // Each record starts with a tag string, and null principal keys are written as empty
        // strings.
        foreach (var incident in _pending.Values.OrderBy(incident => incident.Token))
        {
            if (!IsActive(context, incident))
            {
                continue;
            }
            writer.Write("pending-hostile-hit");
            writer.Write(incident.Token);
            writer.Write(incident.ResponsiblePrincipalKey ?? string.Empty);
            writer.Write(incident.TargetPrincipalKey ?? string.Empty);
            writer.Write(incident.ResponsibleSession.PlayerId);
            writer.Write(incident.TargetOwnerSession.PlayerId);
            writer.Write(incident.SourceEntityId);
            writer.Write(incident.TargetEntityId);
            writer.Write(incident.QueuedTick);
        }
        foreach (var ((first, second), tick) in _recentHits.OrderBy(entry => entry.Key.Responsible.PlayerId)
            .ThenBy(entry => entry.Key.Victim.PlayerId))
        {
            if (!IsRecentActive(context, (first, second), tick))
            {
                continue;
            }
            writer.Write("recent-hostile-hit");
            writer.Write(first.PlayerId);
            writer.Write(second.PlayerId);
            writer.Write(tick);
        }
    }

    /// <summary>
    /// Subtracting in long keeps the elapsed count from overflowing. A tick later than the current
    /// one never counts as recent.
    /// </summary>
    private static bool IsRecentActive(
        SimulationContext context,
        (PlayerState Responsible, PlayerState Victim) pair,
        int tick)
        => context.GetPlayerIfExists(pair.Responsible.PlayerId) == pair.Responsible
            && context.GetPlayerIfExists(pair.Victim.PlayerId) == pair.Victim
            && context.CurrentTick >= tick
            && context.CurrentTick - (long)tick <= DiplomacyTuning.ProvocationWindowTicks;

    /// <summary>
    /// Looks the target up again by id and requires the very same object, so an id reused by a new
    /// entity ends the incident.
    /// </summary>
    private static bool IsActive(SimulationContext context, Incident incident)
        => context.GetPlayerIfExists(incident.ResponsibleSession.PlayerId) == incident.ResponsibleSession &&
           context.GetPlayerIfExists(incident.TargetOwnerSession.PlayerId) == incident.TargetOwnerSession &&
           context.TryGetCombatEntity(incident.TargetEntityId, out var current) &&
           ReferenceEquals(current, incident.OriginalTarget) && current.IsAlive && !current.Vitals.IsDead;

    private sealed record Incident(long Token, PlayerState ResponsibleSession, PlayerState TargetOwnerSession,
        ICombatEntity OriginalTarget, string? ResponsiblePrincipalKey, string? TargetPrincipalKey, int SourceEntityId,
        int TargetEntityId, int QueuedTick);
}
