/*
 * Holds player-to-player trade state. TradeSession pairs a proposer with a target, gives each side
 * its own TradeOffer of gold and items plus a confirmation flag, and records the tick it was
 * created and last touched. TradeStore indexes sessions both by id and by player, so a player can
 * sit in at most one stored session at a time. Callers allocate an id from the store, build a
 * session with it, then add it. Removing a session by id frees both players for new trades.
 */
using System.Collections.Generic;
using System.Linq;

namespace BrileTec.Simulation.Trade;

public sealed class TradeOffer
{
	public int Gold;
	/// <summary>
	/// The readonly field only fixes the reference, so Clear empties this same list in place and
	/// anyone holding it sees the change.
	/// </summary>
	public readonly List<TradeOfferItem> Items = new(8);

	public void Clear()
	{
		Gold = 0;
		Items.Clear();
	}
}

public sealed class TradeSession
{
	public TradeSession(int sessionId, int proposerPlayerId, int targetPlayerId, int createdTick)
	{
		SessionId = sessionId;
		ProposerPlayerId = proposerPlayerId;
		TargetPlayerId = targetPlayerId;
		CreatedTick = createdTick;
		LastActivityTick = createdTick;
		State = TradeSessionState.Proposed;
	}

	public int SessionId { get; }
	public int ProposerPlayerId { get; }
	public int TargetPlayerId { get; }
	public TradeSessionState State { get; set; }
	public int CreatedTick { get; }
	public int LastActivityTick { get; set; }
	public bool ProposerConfirmed { get; set; }
	public bool TargetConfirmed { get; set; }
	public TradeOffer ProposerOffer { get; } = new();
	public TradeOffer TargetOffer { get; } = new();

	public bool Involves(int playerId) => playerId == ProposerPlayerId || playerId == TargetPlayerId;
	/// <summary>
	/// PartnerOf, OfferOf, ConfirmOf and SetConfirm treat every id other than the proposer's as the
	/// target, so check Involves first; otherwise an outsider's id reads and writes the target's
	/// side.
	/// </summary>
	public int PartnerOf(int playerId) => playerId == ProposerPlayerId ? TargetPlayerId : ProposerPlayerId;
	public TradeOffer OfferOf(int playerId) => playerId == ProposerPlayerId ? ProposerOffer : TargetOffer;
	public bool ConfirmOf(int playerId) => playerId == ProposerPlayerId ? ProposerConfirmed : TargetConfirmed;
	public void SetConfirm(int playerId, bool value)
	{
		if (playerId == ProposerPlayerId)
		{
			ProposerConfirmed = value;
			return;
		}

		TargetConfirmed = value;
	}

	public void ClearConfirmations()
	{
		ProposerConfirmed = false;
		TargetConfirmed = false;
	}
}

public sealed class TradeStore
{
	private readonly Dictionary<int, TradeSession> _sessions = new();
	/// <summary>
	/// Maps each player in a stored session to that session's id, and AddSession and RemoveSession
	/// keep it in step with _sessions.
	/// </summary>
	private readonly Dictionary<int, int> _sessionIdByPlayer = new();
	private int _nextSessionId = 1;

	public int Count => _sessions.Count;
	/// <summary>
	/// This is a post-increment, so the first call returns 1 and the next returns 2.
	/// ClearActiveSessions does not reset the counter, so ids keep rising after a clear.
	/// </summary>
	public int AllocateSessionId() => _nextSessionId++;
	public bool TryGetSession(int sessionId, out TradeSession session) =>
		_sessions.TryGetValue(sessionId, out session!);
	public bool TryGetSessionForPlayer(int playerId, out TradeSession session)
	{
		if (_sessionIdByPlayer.TryGetValue(playerId, out var sessionId))
		{
			return TryGetSession(sessionId, out session);
		}

		session = null!;
		return false;
	}
	/// <summary>
	/// Copies the sessions into an array sorted by id, so iteration order is stable and the store
	/// can change while callers walk the result.
	/// </summary>
	public IReadOnlyList<TradeSession> GetSessionsOrdered() => _sessions.Values.OrderBy(s => s.SessionId).ToArray();
	public bool AddSession(TradeSession session)
	{
		// Both player checks and the id check run before any write, so a rejected session leaves
		// both maps untouched.
		if (_sessionIdByPlayer.ContainsKey(session.ProposerPlayerId) ||
		    _sessionIdByPlayer.ContainsKey(session.TargetPlayerId))
		{
			return false;
		}

		if (!_sessions.TryAdd(session.SessionId, session))
		{
			return false;
		}

		_sessionIdByPlayer[session.ProposerPlayerId] = session.SessionId;
		_sessionIdByPlayer[session.TargetPlayerId] = session.SessionId;
		return true;
	}
	public bool RemoveSession(int sessionId)
	{
		if (!_sessions.Remove(sessionId, out var session))
		{
			return false;
		}

		_sessionIdByPlayer.Remove(session.ProposerPlayerId);
		_sessionIdByPlayer.Remove(session.TargetPlayerId);
		return true;
	}
	public void ClearActiveSessions()
	{
		_sessions.Clear();
		_sessionIdByPlayer.Clear();
	}
}
