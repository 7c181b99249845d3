/*
 * Runs a two-arrow link skill for each casting player. The first arrow marks a hostile target. A
 * recast within a window fires a second arrow, and if that arrow hits a second hostile, the two
 * targets are linked and pulses of damage and stun are sent along the line between them. State
 * lives in one dictionary keyed by caster player id. Projectile-resolution and death events
 * subscribed in the constructor advance or end that state, and Update checks expiry and emits due
 * pulses each tick. For the second shot, ClassifyCast/TryCommitRecast must run before
 * TryBeginArrow, because TryBeginArrow only accepts an existing chain in the committed phase.
 */
using System.Numerics;
using CombatCore.Damage;
using CombatCore.Status;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Diplomacy;
using BrileTec.Simulation.Skills.Effects;

namespace BrileTec.Simulation.Skills;

internal sealed class StormLinkSystem
{
	/// <summary>
	/// Phases run forward in the order listed. Each failure (miss, expiry, invalid target, break
	/// distance) removes the whole caster state instead of stepping back a phase.
	/// </summary>
	private enum LinkPhase : byte
	{
		FirstArrowInFlight,
		Marked,
		SecondArrowCommitted,
		SecondArrowInFlight,
		Linked
	}

	/// <summary>
	/// One chain for one caster. The required values are fixed when the first arrow starts, and the
	/// second arrow reuses the stored Tuning. Endpoint ids stay 0 until set. ExpiryTick means the
	/// arrow flight deadline, the recast window end or the link end, depending on Phase.
	/// </summary>
	private sealed class CasterState
	{
		public required int InstanceId { get; init; }
		public required int CasterEntityId { get; init; }
		public required int SkillId { get; init; }
		public required ResolvedSkillCastTuning Tuning { get; init; }
		public required DamageType DamageType { get; init; }
		public required int RecastWindowTicks { get; init; }
		public required int PulseIntervalTicks { get; init; }
		public required int LinkDurationTicks { get; init; }
		public required int PulseCount { get; init; }
		public required int StunTicks { get; init; }
		public required int MaxRelays { get; init; }
		public required float BreakDistance { get; init; }
		public LinkPhase Phase { get; set; }
		public int EndpointAEntityId { get; set; }
		public int EndpointBEntityId { get; set; }
		public int ExpiryTick { get; set; }
		public int NextPulseTick { get; set; }
		public int LastPulseTick { get; set; }
		public int PulsesEmitted { get; set; }
		public int[] RelayEntityIds { get; set; } = Array.Empty<int>();
	}

	private readonly SimulationContext _context;
	private readonly DamageSystem _damageSystem;
	private readonly StatusEffectSystem _statusEffectSystem;
	private readonly int _ticksPerSecond;
	/// <summary>
	/// Holds at most one chain per caster, because TryBeginArrow refuses to start a new chain while
	/// any state exists for that caster.
	/// </summary>
	private readonly Dictionary<int, CasterState> _statesByCaster = new();
	/// <summary>
	/// Removals are collected here and applied after enumeration, since the dictionary cannot be
	/// modified while it is being iterated. Update and HandleEntityDied both use it.
	/// </summary>
	private readonly List<int> _removalBuffer = new();
	/// <summary>
	/// Scratch collections reused by BuildRelayPath and EmitPulse on every pulse.
	/// </summary>
	private readonly List<AIAgentState> _agentBuffer = new();
	private readonly List<PlayerState> _playerBuffer = new();
	private readonly List<RelayCandidate> _relayCandidates = new();
	private readonly HashSet<int> _pulseTargets = new();
	private int _nextInstanceId = 1;

	public StormLinkSystem(SimulationContext context, DamageSystem damageSystem, StatusEffectSystem statusEffectSystem, ProjectileSystem projectileSystem, int ticksPerSecond)
	{
		_context = context ?? throw new ArgumentNullException(nameof(context));
		_damageSystem = damageSystem ?? throw new ArgumentNullException(nameof(damageSystem));
		_statusEffectSystem = statusEffectSystem ?? throw new ArgumentNullException(nameof(statusEffectSystem));
		ArgumentNullException.ThrowIfNull(projectileSystem);
		// Clamped to at least 1 before any seconds-to-ticks conversion uses it.
		_ticksPerSecond = Math.Max(1, ticksPerSecond);
		projectileSystem.SkillProjectileResolved += HandleProjectileResolution;
		damageSystem.EntityDied += HandleEntityDied;
	}

	/// <summary>
	/// Besides classifying, this discards a stale Marked chain (window over or endpoint A no longer
	/// hostile), so that cast counts as a fresh first arrow rather than being blocked.
	/// </summary>
	public StormLinkCastMode ClassifyCast(PlayerState caster, SkillDefinition skill, int currentTick)
	{
		ArgumentNullException.ThrowIfNull(caster);
		ArgumentNullException.ThrowIfNull(skill);

		if (!_statesByCaster.TryGetValue(caster.PlayerId, out CasterState? state))
		{
			return StormLinkCastMode.FirstArrow;
		}

		if (state.SkillId != skill.Id)
		{
			return StormLinkCastMode.Blocked;
		}

		if (state.Phase != LinkPhase.Marked)
		{
			return StormLinkCastMode.Blocked;
		}

		if (currentTick >= state.ExpiryTick || !TryGetHostilePosition(caster, state.EndpointAEntityId, out _))
		{
			_statesByCaster.Remove(caster.PlayerId);
			return StormLinkCastMode.FirstArrow;
		}

		return StormLinkCastMode.Recast;
	}

	/// <summary>
	/// Calls ClassifyCast again, which may drop stale state, then moves a Marked chain to
	/// SecondArrowCommitted. It returns the first arrow's tuning so the second shot uses identical
	/// values. In the committed phase Update only checks that endpoint A is still hostile, not a
	/// deadline.
	/// </summary>
	public bool TryCommitRecast(PlayerState caster, SkillDefinition skill, int currentTick, out ResolvedSkillCastTuning frozenTuning)
	{
		frozenTuning = default;
		if (ClassifyCast(caster, skill, currentTick) != StormLinkCastMode.Recast ||
			!_statesByCaster.TryGetValue(caster.PlayerId, out CasterState? state))
		{
			return false;
		}

		state.Phase = LinkPhase.SecondArrowCommitted;
		frozenTuning = state.Tuning;
		return true;
	}

	public bool TryBeginArrow(
		PlayerState caster,
		SkillDefinition skill,
		ResolvedSkillCastTuning tuning,
		int currentTick,
		int maxFlightTicks,
		out StormLinkArrowToken token)
	{
		token = default;
		// Flight deadline for the arrow about to fire, always at least one tick ahead: at tick 100
		// with maxFlightTicks 0 it is 101.
		int tokenExpiry = currentTick + Math.Max(1, maxFlightTicks);
		if (_statesByCaster.TryGetValue(caster.PlayerId, out CasterState? existing))
		{
			// A caster with any other live chain state can start neither a second arrow nor a new
			// first arrow.
			if (existing.SkillId != skill.Id || existing.Phase != LinkPhase.SecondArrowCommitted)
			{
				return false;
			}

			existing.Phase = LinkPhase.SecondArrowInFlight;
			existing.ExpiryTick = tokenExpiry;
			token = new StormLinkArrowToken(existing.InstanceId, 2);
			return true;
		}

		// A skill without a StormLink spec falls back to a default-constructed one.
		StormLinkSpec storm = skill.StormLink ?? new StormLinkSpec();
		int pulseInterval = Math.Max(1, SecondsToTicks(storm.PulseIntervalSeconds));
		int linkDuration = Math.Max(1, SecondsToTicks(tuning.DurationSeconds));
		// If the duration converts to 60 ticks and the interval to 10, PulseCount is 60/10 = 6. If
		// the interval converts to 80, integer division gives 0 and Max raises it to 1. MaxRelays
		// is clamped to 0..4, and a non-finite or negative BreakDistance becomes 0.
		var state = new CasterState
		{
			InstanceId = AllocateInstanceId(),
			CasterEntityId = caster.PlayerId,
			SkillId = skill.Id,
			Tuning = tuning,
			DamageType = skill.DamageType,
			RecastWindowTicks = SecondsToTicks(storm.RecastWindowSeconds),
			PulseIntervalTicks = pulseInterval,
			LinkDurationTicks = linkDuration,
			PulseCount = Math.Max(1, linkDuration / pulseInterval),
			StunTicks = Math.Max(1, SecondsToTicks(storm.StunSeconds)),
			MaxRelays = Math.Clamp(storm.MaxRelays, 0, 4),
			BreakDistance = float.IsFinite(storm.BreakDistance) ? MathF.Max(0f, storm.BreakDistance) : 0f,
			Phase = LinkPhase.FirstArrowInFlight,
			ExpiryTick = tokenExpiry
		};

		_statesByCaster.Add(caster.PlayerId, state);
		token = new StormLinkArrowToken(state.InstanceId, 1);
		return true;
	}

	/// <summary>
	/// Drops chains whose caster is missing, dead or not spawned, or whose phase-specific deadline
	/// or validity check fails. For a linked chain it emits at most one pulse per call. Once all
	/// pulses are spent, the chain stays until ExpiryTick.
	/// </summary>
	public void Update(int currentTick)
	{
		if (_statesByCaster.Count == 0)
		{
			return;
		}

		_removalBuffer.Clear();
		foreach ((int casterId, CasterState state) in _statesByCaster)
		{
			PlayerState? caster = _context.GetPlayerIfExists(casterId);
			if (caster == null || !caster.IsAlive || !caster.IsSpawned)
			{
				_removalBuffer.Add(casterId);
				continue;
			}

			switch (state.Phase)
			{
				case LinkPhase.FirstArrowInFlight:
				case LinkPhase.SecondArrowInFlight:
					if (currentTick >= state.ExpiryTick)
					{
						_removalBuffer.Add(casterId);
					}
					break;
				case LinkPhase.Marked:
					if (currentTick >= state.ExpiryTick || !TryGetHostilePosition(caster, state.EndpointAEntityId, out _))
					{
						_removalBuffer.Add(casterId);
					}
					break;
				case LinkPhase.SecondArrowCommitted:
					if (!TryGetHostilePosition(caster, state.EndpointAEntityId, out _))
					{
						_removalBuffer.Add(casterId);
					}
					break;
				case LinkPhase.Linked:
					if (currentTick >= state.ExpiryTick || !TryResolveLinkedEndpoints(caster, state, out _, out _))
					{
						_removalBuffer.Add(casterId);
						break;
					}

					// The pulse is stamped with its scheduled tick, not currentTick, so the
					// schedule does not drift. If a pulse is due at 110 and Update runs at 113, it
					// is emitted as tick 110 and the next is due at 120.
					bool emissionDue = state.PulsesEmitted < state.PulseCount && currentTick >= state.NextPulseTick;
					if (emissionDue && !EmitPulse(caster, state, state.NextPulseTick))
					{
						_removalBuffer.Add(casterId);
					}
					break;
			}
		}

		for (int i = 0; i < _removalBuffer.Count; i++)
		{
			_statesByCaster.Remove(_removalBuffer[i]);
		}
	}

	/// <summary>
	/// Skips chains with no endpoint A yet (first arrow still in flight). Sorting by caster id then
	/// instance id makes the output order independent of dictionary enumeration order.
	/// </summary>
	public StormLinkStateSnapshot BuildSnapshot()
	{
		if (_statesByCaster.Count == 0)
		{
			return StormLinkStateSnapshot.Empty;
		}

		var snapshots = new List<StormLinkStateEntrySnapshot>(_statesByCaster.Count);
		foreach (CasterState state in _statesByCaster.Values)
		{
			if (state.EndpointAEntityId <= 0)
			{
				continue;
			}

			snapshots.Add(new StormLinkStateEntrySnapshot(
				state.InstanceId,
				state.CasterEntityId,
				state.Tuning.EffectiveRank,
				state.EndpointAEntityId,
				state.EndpointBEntityId,
				state.RelayEntityIds,
				state.LastPulseTick,
				state.ExpiryTick,
				state.Tuning.Radius));
		}

		snapshots.Sort((left, right) =>
		{
			int caster = left.CasterEntityId.CompareTo(right.CasterEntityId);
			return caster != 0 ? caster : left.InstanceId.CompareTo(right.InstanceId);
		});
		// Can still be Empty when every entry was skipped above.
		return snapshots.Count == 0
			? StormLinkStateSnapshot.Empty
			: new StormLinkStateSnapshot(snapshots);
	}

	public void Clear() => _statesByCaster.Clear();

	internal void Clear(int casterEntityId) => _statesByCaster.Remove(casterEntityId);

	/// <summary>
	/// Ignores resolutions whose instance or skill id does not match the caster's current chain,
	/// such as a late arrow from an earlier chain. A non-impact result, or an impact on a
	/// non-hostile target, ends the chain.
	/// </summary>
	internal void HandleProjectileResolution(SkillProjectileResolution resolution)
	{
		if (!_statesByCaster.TryGetValue(resolution.SourceEntityId, out CasterState? state) ||
			state.InstanceId != resolution.StormLinkInstanceId ||
			state.SkillId != resolution.SourceSkillId)
		{
			return;
		}

		if (resolution.Kind != SkillProjectileResolutionKind.Impact)
		{
			_statesByCaster.Remove(resolution.SourceEntityId);
			return;
		}

		PlayerState? caster = _context.GetPlayerIfExists(resolution.SourceEntityId);
		if (caster == null || !caster.IsAlive ||
			!TryGetHostilePosition(caster, resolution.TargetEntityId, out _))
		{
			_statesByCaster.Remove(resolution.SourceEntityId);
			return;
		}

		if (resolution.StormLinkShotIndex == 1 && state.Phase == LinkPhase.FirstArrowInFlight)
		{
			state.EndpointAEntityId = resolution.TargetEntityId;
			state.Phase = LinkPhase.Marked;
			// The recast window counts from the impact tick and lasts at least one tick.
			state.ExpiryTick = resolution.Tick + Math.Max(1, state.RecastWindowTicks);
			return;
		}

		// A shot index that does not match the current phase is ignored and the chain is kept.
		if (resolution.StormLinkShotIndex != 2 || state.Phase != LinkPhase.SecondArrowInFlight)
		{
			return;
		}

		// The second arrow must hit a different target than endpoint A. Both must still be hostile
		// and no farther apart than BreakDistance, or the chain ends.
		if (resolution.TargetEntityId == state.EndpointAEntityId ||
			!TryGetHostilePosition(caster, state.EndpointAEntityId, out Vector2 endpointA) ||
			!TryGetHostilePosition(caster, resolution.TargetEntityId, out Vector2 endpointB) ||
			Vector2.DistanceSquared(endpointA, endpointB) > state.BreakDistance * state.BreakDistance)
		{
			_statesByCaster.Remove(resolution.SourceEntityId);
			return;
		}

		state.EndpointBEntityId = resolution.TargetEntityId;
		state.Phase = LinkPhase.Linked;
		// The first pulse fires at the impact tick. With impact at 200, a duration of 60 ticks and
		// an interval of 10, pulses land at 200, 210, 220, 230, 240 and 250, and Update removes
		// the chain at 260.
		state.ExpiryTick = resolution.Tick + state.LinkDurationTicks;
		state.NextPulseTick = resolution.Tick;
		state.PulsesEmitted = 0;
		state.LastPulseTick = 0;
		state.RelayEntityIds = Array.Empty<int>();
		if (!EmitPulse(caster, state, resolution.Tick))
		{
			_statesByCaster.Remove(resolution.SourceEntityId);
		}
	}

	/// <summary>
	/// Returns false without side effects if the link is invalid. Otherwise it rebuilds the relays
	/// from current positions and hits endpoint A, then the relays in order along the line, then
	/// endpoint B. _pulseTargets makes sure each entity is hit at most once per pulse.
	/// </summary>
	private bool EmitPulse(PlayerState caster, CasterState state, int pulseTick)
	{
		if (!TryResolveLinkedEndpoints(caster, state, out Vector2 endpointA, out Vector2 endpointB))
		{
			return false;
		}

		BuildRelayPath(caster, state, endpointA, endpointB);
		_pulseTargets.Clear();
		ApplyPulseTarget(caster, state, state.EndpointAEntityId, pulseTick);
		for (int index = 0; index < state.RelayEntityIds.Length; index++)
		{
			ApplyPulseTarget(caster, state, state.RelayEntityIds[index], pulseTick);
		}
		ApplyPulseTarget(caster, state, state.EndpointBEntityId, pulseTick);
		state.PulsesEmitted++;
		state.LastPulseTick = pulseTick;
		state.NextPulseTick = pulseTick + state.PulseIntervalTicks;
		return true;
	}

	/// <summary>
	/// Candidates are live hostile agents and players in the caster's arena, excluding the caster
	/// and both endpoints. They must lie between A and B along the segment and within the tuning
	/// Radius of it. The MaxRelays closest to the line are kept (ties broken by id), then reordered
	/// by position from A towards B. A zero-length segment or MaxRelays 0 yields no relays.
	/// </summary>
	private void BuildRelayPath(PlayerState caster, CasterState state, Vector2 endpointA, Vector2 endpointB)
	{
		_relayCandidates.Clear();
		Vector2 delta = endpointB - endpointA;
		float segmentLengthSquared = delta.LengthSquared();
		if (state.MaxRelays <= 0 || segmentLengthSquared <= 0.000001f)
		{
			state.RelayEntityIds = Array.Empty<int>();
			return;
		}

		float segmentLength = MathF.Sqrt(segmentLengthSquared);
		Vector2 direction = delta / segmentLength;
		float corridorSquared = state.Tuning.Radius * state.Tuning.Radius;

		_context.ReadAgents(_agentBuffer);
		foreach (AIAgentState agent in _agentBuffer)
		{
			if (agent.EntityId == state.EndpointAEntityId || agent.EntityId == state.EndpointBEntityId ||
				!agent.IsAlive || agent.ArenaIndex != caster.ArenaIndex ||
				!DiplomacyResolver.CanPlayerDamageAgent(_context, caster, agent, allowNeutral: true, allowSelf: false))
			{
				continue;
			}

			// Agents are placed on the plane by X and Z, while players use X and Y, here and in
			// TryGetHostilePosition.
			TryAddRelayCandidate(agent.EntityId, new Vector2(agent.X, agent.Z), endpointA, direction, segmentLength, corridorSquared);
		}

		_context.ReadPlayers(_playerBuffer);
		foreach (PlayerState player in _playerBuffer)
		{
			if (player.PlayerId == state.EndpointAEntityId || player.PlayerId == state.EndpointBEntityId ||
				player.PlayerId == caster.PlayerId || !player.IsAlive || player.ArenaIndex != caster.ArenaIndex ||
				!DiplomacyResolver.CanPlayerDamage(_context, caster, player.PlayerId, player.Team, allowNeutral: true, allowSelf: false))
			{
				continue;
			}

			TryAddRelayCandidate(player.PlayerId, new Vector2(player.X, player.Y), endpointA, direction, segmentLength, corridorSquared);
		}

		_relayCandidates.Sort((left, right) =>
		{
			int distance = left.PerpendicularDistanceSquared.CompareTo(right.PerpendicularDistanceSquared);
			return distance != 0 ? distance : left.EntityId.CompareTo(right.EntityId);
		});
		// Trims after the distance sort, so the relays nearest the line survive regardless of
		// where they sit along it.
		if (_relayCandidates.Count > state.MaxRelays)
		{
			_relayCandidates.RemoveRange(state.MaxRelays, _relayCandidates.Count - state.MaxRelays);
		}
		_relayCandidates.Sort((left, right) =>
		{
			int projection = left.Projection.CompareTo(right.Projection);
			return projection != 0 ? projection : left.EntityId.CompareTo(right.EntityId);
		});

		var relayIds = new int[_relayCandidates.Count];
		for (int index = 0; index < _relayCandidates.Count; index++)
		{
			relayIds[index] = _relayCandidates[index].EntityId;
		}
		state.RelayEntityIds = relayIds;
	}

	private void TryAddRelayCandidate(
		int entityId,
		Vector2 position,
		Vector2 endpointA,
		Vector2 direction,
		float segmentLength,
		float corridorSquared)
	{
		// With A=(0,0), B=(10,0) and a point at (4,3), the projection is 4 and the perpendicular
		// squared distance is 25−16=9, so the point qualifies when Radius is at least 3. A point
		// at (−1,0) has projection −1 and is rejected.
		Vector2 offset = position - endpointA;
		float projection = Vector2.Dot(offset, direction);
		if (projection < 0f || projection > segmentLength)
		{
			return;
		}

		// Max guards against a slightly negative result from float rounding when the point lies on
		// the line.
		float perpendicularSquared = MathF.Max(0f, offset.LengthSquared() - projection * projection);
		if (perpendicularSquared > corridorSquared)
		{
			return;
		}

		_relayCandidates.Add(new RelayCandidate(entityId, perpendicularSquared, projection));
	}

	/// <summary>
	/// Skips entities already hit in this pulse and targets no longer hostile. The damage magnitude
	/// and multiplier come from the stored tuning, and the stun lasts StunTicks from the pulse
	/// tick.
	/// </summary>
	private void ApplyPulseTarget(PlayerState caster, CasterState state, int targetEntityId, int currentTick)
	{
		if (!_pulseTargets.Add(targetEntityId) || !TryGetHostilePosition(caster, targetEntityId, out _))
		{
			return;
		}

		_damageSystem.QueueDamage(new DamageRequest(
			targetEntityId, caster.PlayerId, state.Tuning.EffectMagnitude,
			state.DamageType, DamageScalingMode.None, false, true, true,
			damageOutputMultiplier: state.Tuning.DamageOutputMultiplier,
			sourceSkillId: state.SkillId)
		{
			SourceKind = DamageSourceKind.Player
		});
		_statusEffectSystem.ApplyEffect(
			targetEntityId, caster.PlayerId, StatusEffectType.Stunned, state.StunTicks,
			currentTick: currentTick, sourceSkillId: state.SkillId);
	}

	/// <summary>
	/// The link holds while the distance is exactly BreakDistance and breaks only beyond it.
	/// </summary>
	private bool TryResolveLinkedEndpoints(
		PlayerState caster,
		CasterState state,
		out Vector2 endpointA,
		out Vector2 endpointB)
	{
		endpointA = default;
		endpointB = default;
		return TryGetHostilePosition(caster, state.EndpointAEntityId, out endpointA) &&
			TryGetHostilePosition(caster, state.EndpointBEntityId, out endpointB) &&
			Vector2.DistanceSquared(endpointA, endpointB) <= state.BreakDistance * state.BreakDistance;
	}

	/// <summary>
	/// Checks the id against agents first, then players. Neutral targets count as hostile here,
	/// while the caster, dead entities and other arenas do not.
	/// </summary>
	private bool TryGetHostilePosition(PlayerState caster, int targetEntityId, out Vector2 position)
	{
		position = default;
		AIAgentState? agent = _context.GetAgentIfExists(targetEntityId);
		if (agent != null)
		{
			if (!agent.IsAlive || agent.ArenaIndex != caster.ArenaIndex ||
				!DiplomacyResolver.CanPlayerDamageAgent(_context, caster, agent, allowNeutral: true, allowSelf: false))
			{
				return false;
			}
			position = new Vector2(agent.X, agent.Z);
			return true;
		}

		PlayerState? player = _context.GetPlayerIfExists(targetEntityId);
		if (player == null || !player.IsAlive || player.PlayerId == caster.PlayerId ||
			player.ArenaIndex != caster.ArenaIndex ||
			!DiplomacyResolver.CanPlayerDamage(_context, caster, player.PlayerId, player.Team, allowNeutral: true, allowSelf: false))
		{
			return false;
		}
		position = new Vector2(player.X, player.Y);
		return true;
	}

	/// <summary>
	/// A chain ends when its caster or either endpoint dies. Relay deaths do not affect it, because
	/// relays are rebuilt on every pulse.
	/// </summary>
	private void HandleEntityDied(int deadEntityId, int _)
	{
		_removalBuffer.Clear();
		foreach ((int casterId, CasterState state) in _statesByCaster)
		{
			if (casterId == deadEntityId || state.EndpointAEntityId == deadEntityId || state.EndpointBEntityId == deadEntityId)
			{
				_removalBuffer.Add(casterId);
			}
		}
		for (int index = 0; index < _removalBuffer.Count; index++)
		{
			_statesByCaster.Remove(_removalBuffer[index]);
		}
	}

	/// <summary>
	/// Instance ids tell successive chains of the same caster apart, which is how stale arrows are
	/// recognised in HandleProjectileResolution.
	/// </summary>
	private int AllocateInstanceId() => SkillEffectContext.AllocateInstanceId(ref _nextInstanceId);
	private int SecondsToTicks(float seconds) => SkillEffectContext.SecondsToTicks(seconds, _ticksPerSecond);

	/// <summary>
	/// Perpendicular distance is used to pick relays, and projection is used to order them from A
	/// to B.
	/// </summary>
	private readonly record struct RelayCandidate(
		int EntityId,
		float PerpendicularDistanceSquared,
		float Projection);
}
