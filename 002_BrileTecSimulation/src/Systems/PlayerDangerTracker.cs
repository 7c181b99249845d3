/*
 * Builds, at most once per simulation tick, the sets of players who are targeted by, or locked
 * onto by the attack of, a live unit on another team in the same arena. Refresh first records live
 * spawned players by id, then marks threats from each agent's current target and attack lock and
 * from each player's attack lock. The query methods call Refresh themselves when the snapshot is
 * from an earlier tick, so callers can simply ask.
 */
using System;
using System.Collections.Generic;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;

namespace BrileTec.Simulation.Systems;

/// <summary>
/// Lazily computed per-tick danger snapshot. Systems that need many player danger checks should
/// build this once and reuse it instead of scanning every agent once per player.
/// </summary>
public sealed class PlayerDangerTracker
{
    private readonly SimulationContext _context;
    private readonly Dictionary<int, PlayerState> _playersById = new();
    private readonly HashSet<int> _dangerPlayerIds = new();
    private readonly HashSet<int> _incomingAttackPlayerIds = new();
    private bool _hasSnapshot;
    /// <summary>
    /// Together with _hasSnapshot, this makes the first query always build a snapshot.
    /// </summary>
    private int _lastRefreshTick = int.MinValue;

    public PlayerDangerTracker(SimulationContext context)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
    }

    public int LastRefreshTick => _lastRefreshTick;

    /// <summary>
    /// Passing force rebuilds even when the snapshot is already from the current tick.
    /// </summary>
    public void Refresh(bool force = false)
    {
        if (!force && _hasSnapshot && _lastRefreshTick == _context.CurrentTick)
        {
            return;
        }

        _playersById.Clear();
        _dangerPlayerIds.Clear();
        _incomingAttackPlayerIds.Clear();

        IReadOnlyList<PlayerState> players = _context.GetAllPlayers();
        for (int i = 0; i < players.Count; i++)
        {
            PlayerState player = players[i];
            if (player.IsAlive && player.IsSpawned)
            {
                _playersById[player.PlayerId] = player;
            }
        }

        // With no live players, no target could pass MarkThreat's lookup, so both scans are
        // skipped.
        if (_playersById.Count > 0)
        {
            MarkAgentThreats(_context.GetAllAgents());
            MarkPlayerAttackLocks(players);
        }

        _lastRefreshTick = _context.CurrentTick;
        _hasSnapshot = true;
    }

    public bool IsPlayerInDanger(int playerId)
    {
        if (!_hasSnapshot || _lastRefreshTick != _context.CurrentTick)
        {
            Refresh();
        }

        return _dangerPlayerIds.Contains(playerId);
    }

    public bool HasIncomingAttackWarning(int playerId)
    {
        if (!_hasSnapshot || _lastRefreshTick != _context.CurrentTick)
        {
            Refresh();
        }

        return _incomingAttackPlayerIds.Contains(playerId);
    }

    private void MarkAgentThreats(IReadOnlyList<AIAgentState> agents)
    {
        for (int i = 0; i < agents.Count; i++)
        {
            AIAgentState agent = agents[i];
            if (!agent.IsAlive || !agent.IsSpawned)
            {
                continue;
            }

            // An agent puts a player in danger just by having them as its target, even with no
            // attack under way.
            MarkThreat(agent.TeamId, agent.ArenaIndex, agent.State.TargetEntityId);
            MarkAttackLockThreat(agent.TeamId, agent.ArenaIndex, agent.AttackPhase);
        }
    }

    private void MarkPlayerAttackLocks(IReadOnlyList<PlayerState> players)
    {
        for (int i = 0; i < players.Count; i++)
        {
            PlayerState player = players[i];
            if (player.IsAlive && player.IsSpawned)
            {
                // Players pass their own id so a lock on themselves is ignored. Agents pass 0,
                // which never equals a nonzero lock.
                MarkAttackLockThreat(player.TeamId, player.ArenaIndex, player.AttackPhase, player.PlayerId);
            }
        }
    }

    private void MarkAttackLockThreat(
        int sourceTeamId,
        int sourceArenaIndex,
        BrileTec.Simulation.Combat.AttackStateComponent attackPhase,
        int sourceEntityId = 0)
    {
        // Only an attack outside the Steady phase that has a locked target counts as incoming.
        if (attackPhase.CurrentPhase == BrileTec.Simulation.Combat.AttackPhase.Steady || attackPhase.LockedTargetId == 0)
        {
            return;
        }

        if (attackPhase.LockedTargetId == sourceEntityId)
        {
            return;
        }

        MarkThreat(sourceTeamId, sourceArenaIndex, attackPhase.LockedTargetId, incomingAttack: true);
    }

    /// <summary>
    /// A player counts only if they are in this tick's live snapshot, in the source's arena and on
    /// a different team. An incoming attack also marks the player as in danger.
    /// </summary>
    private void MarkThreat(int sourceTeamId, int sourceArenaIndex, int targetPlayerId, bool incomingAttack = false)
    {
        if (targetPlayerId == 0)
        {
            return;
        }

        if (!_playersById.TryGetValue(targetPlayerId, out PlayerState? targetPlayer))
        {
            return;
        }

        if (targetPlayer.ArenaIndex != sourceArenaIndex)
        {
            return;
        }

        if (targetPlayer.TeamId == sourceTeamId)
        {
            return;
        }

        _dangerPlayerIds.Add(targetPlayerId);
        if (incomingAttack)
        {
            _incomingAttackPlayerIds.Add(targetPlayerId);
        }
    }
}
