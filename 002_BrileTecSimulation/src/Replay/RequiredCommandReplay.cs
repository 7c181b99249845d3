/*
 * Replays a recorded command log against a fresh headless core and throws InvalidDataException at
 * the first divergence. The constructor checks the world against the log header and identity, then
 * hooks the core's dequeue and hash events. Callers run ApplyIngressBeforeNextTick before each
 * tick, Complete after the last, and Dispose to unhook. Four cursors walk the join, accepted,
 * dispatched and hash rows strictly in order.
 */
using BrileTec.Simulation.Headless;
using BrileTec.Simulation.Input;

namespace BrileTec.Simulation.Replay;

public sealed record CommandLogTerminal(int FinalTick, ulong FinalHash, int RecordCount, int AcceptedCommands, int DispatchedCommands, int Hashes);

/// Feeds an empty fresh world with recorded ingress and strictly proves every
/// derived input, ordering boundary and periodic hash.
public sealed class RequiredCommandReplay : IDisposable
{
	readonly HeadlessSimulationCore _core;
	readonly CommandLogDocument _log;
	/// <summary>
	/// Keyed by instance, so two commands with equal values keep separate sequences; adding one
	/// instance twice throws.
	/// </summary>
	readonly Dictionary<ICommand, long> _sequences = new(ReferenceEqualityComparer.Instance);
	/// <summary>
	/// Cursors into the log lists; each only moves forward.
	/// </summary>
	int _accepted, _joins, _applied, _hashes;
	/// <summary>
	/// Set before throwing so Complete still fails even if an exception raised inside an event
	/// handler was swallowed.
	/// </summary>
	bool _failed;

	public RequiredCommandReplay(HeadlessSimulationCore core, CommandLogDocument log, CommandLogIdentity identity, int finalTick)
	{
		log.ValidateRequired(identity, finalTick);
		if (core.CurrentTick != 0 || core.Context.GetAllPlayers().Count() != 0 || core.TickRate != log.Header.TickRate || core.Context.RegionContext.Seed != log.Header.Seed || core.RuntimeProfile.Id != identity.ProfileId)
			throw new InvalidDataException("Required replay needs the declared fresh world.");
		_core = core; _log = log;
		foreach (var row in log.AcceptedCommands) _sequences.Add(row.Command, row.Sequence);
		core.StateHashIntervalTicks = identity.HashIntervalTicks;
		core.Context.InputRouter.CommandsDequeued += VerifyDispatched;
		core.StateHashGenerated += VerifyHash;
	}

	/// Applies recorded host ingress immediately before the tick it advances.
	public void ApplyIngressBeforeNextTick()
	{
		// Rows from past ticks are consumed too and then fail, so a skipped tick is caught: a join
		// at tick 3 reached at tick 5 fails.
		while (_joins < _log.PlayerJoins.Count && _log.PlayerJoins[_joins].Tick <= _core.CurrentTick)
		{
			var join = _log.PlayerJoins[_joins++];
			if (join.Tick != _core.CurrentTick || !_core.EnsurePlayer(join.PlayerId, join.Name)) Fail("Player join boundary differs.");
		}
		while (_accepted < _log.AcceptedCommands.Count && _log.AcceptedCommands[_accepted].AcceptedTick <= _core.CurrentTick)
		{
			var row = _log.AcceptedCommands[_accepted++];
			if (row.AcceptedTick != _core.CurrentTick) Fail("Accepted command boundary differs.");
			_core.EnqueueInput(row.Command);
		}
	}

	void VerifyDispatched(int tick, IReadOnlyList<ICommand> commands)
	{
		foreach (var command in commands)
		{
			// Membership is checked first so the sequence lookup below cannot miss.
			if (_applied >= _log.DispatchedCommands.Count || !_sequences.ContainsKey(command)) Fail("Unrecorded command reached the replay input drain.");
			var row = _log.DispatchedCommands[_applied++];
			if (row.DispatchTick != tick || row.Sequence != _sequences[command]) Fail("Applied command order differs.");
		}
	}

	void VerifyHash(int tick, ulong hash)
	{
		// Hash rows must match both tick and value, one by one in recorded order.
		if (!(_hashes < _log.StateHashes.Count && _log.StateHashes[_hashes].Item1 == tick && _log.StateHashes[_hashes].Item2 == hash)) Fail($"Required replay hash differs at tick {tick}.");
		_hashes++;
	}

	/// Enforces a complete terminal, not merely a comparison of whatever rows happened to arrive.
	public void Complete()
	{
		// Every cursor must reach its list's end, so unconsumed rows also fail.
		if (_failed || _core.CurrentTick != _log.Terminal.FinalTick || _core.LastStateHash != _log.Terminal.FinalHash || _accepted != _log.AcceptedCommands.Count || _joins != _log.PlayerJoins.Count || _applied != _log.DispatchedCommands.Count || _hashes != _log.StateHashes.Count)
			Fail("Required replay did not completely reach its recorded terminal.");
	}

	void Fail(string message)
	{
		_failed = true;
		throw new InvalidDataException(message);
	}

	public void Dispose()
	{
		_core.Context.InputRouter.CommandsDequeued -= VerifyDispatched;
		_core.StateHashGenerated -= VerifyHash;
	}
}
