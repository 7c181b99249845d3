/*
 * Runs a two-endpoint link skill per caster: a first arrow marks anchor A, a recast arrow within
 * the recast window sets anchor B, and the linked wire then pulses damage and stun on both anchors
 * and on a chain of hostile bodies near the wire. Each caster has at most one CasterState,
 * advanced through LinkPhase by cast calls (ClassifyCast, TryCommitRecast, TryBeginArrow),
 * projectile resolution events and the per-tick Update. A second path plants scene-owned links for
 * the last-cart scene through the context delegates installed in the constructor; these have no
 * ordinary expiry and pulse only while the scene defense is fighting and a body crosses the
 * corridor. Damage is queued with the instance id as cast id, and ConfirmHit matches resolved
 * damage back to pending per-target entries to build the snapshot's confirmed-hit list.
 */
using System.Numerics;
using CombatCore.Damage;
using CombatCore.Status;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Diplomacy;
using BrileTec.Simulation.World;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;

namespace BrileTec.Simulation.Skills;

/// <summary>
/// Owns Storm Link's current-caster instances, catalytic arrows and contact-resolved jump gate.
/// </summary>
internal sealed class StormLinkSystem
{
    private readonly SimulationContext _context;
    private readonly DamageSystem _damageSystem;
    private readonly StatusEffectSystem _statusEffectSystem;
    private readonly int _ticksPerSecond;
    /// <summary>
    /// One live state per caster, keyed by the caster's PlayerId; a new first arrow is only
    /// admitted when no entry exists for that caster.
    /// </summary>
    private readonly Dictionary<int, CasterState> _statesByCaster = new();
    /// <summary>
    /// Collects caster ids to drop during Update and HandleEntityDied, because the dictionary
    /// cannot be modified while it is being enumerated.
    /// </summary>
    private readonly List<int> _removalBuffer = new();
    private readonly List<AIAgentState> _agentBuffer = new();
    private readonly List<PlayerState> _playerBuffer = new();
    /// <summary>
    /// Filled by GatherJumpCandidates and read afterwards by UpdateCorridorContacts, BuildJumpChain
    /// and FindCandidatePosition, so those readers see the most recent gather.
    /// </summary>
    private readonly List<JumpCandidate> _jumpCandidates = new();
    private readonly List<int> _jumpOrder = new();
    private readonly List<bool> _jumpFromWire = new();
    /// <summary>
    /// Entities already hit in the current pulse; cleared at the start of each EmitPulse so an
    /// entity takes at most one hit per pulse.
    /// </summary>
    private readonly HashSet<int> _pulseTargets = new();
    /// <summary>
    /// Starts at 1 and is passed by reference to the shared allocator, so instance ids come from
    /// this one counter.
    /// </summary>
    private int _nextInstanceId = 1;

    public StormLinkSystem(
        SimulationContext context,
        DamageSystem damageSystem,
        StatusEffectSystem statusEffectSystem,
        ProjectileSystem projectileSystem,
        int ticksPerSecond)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _damageSystem = damageSystem ?? throw new ArgumentNullException(nameof(damageSystem));
        _statusEffectSystem = statusEffectSystem ?? throw new ArgumentNullException(nameof(statusEffectSystem));
        ArgumentNullException.ThrowIfNull(projectileSystem);
        _ticksPerSecond = Math.Max(1, ticksPerSecond);
        // The three event subscriptions drive arrow landings, caster death cleanup and hit
        // confirmation; none of them is ever unsubscribed here.
        projectileSystem.SkillProjectileResolved += HandleProjectileResolution;
        damageSystem.EntityDied += HandleEntityDied;
        damageSystem.DamageResolved += ConfirmHit;
        // Exposes planting and clearing of last-cart links through the context, so scene code can
        // reach this system without holding a reference to it.
        context.PlantLastCartLinkHead = TryPlantLastCartLinkHead;
        context.ClearLastCartLinks = Clear;
    }

    /// <summary>
    /// Plants one endpoint of a scene-owned link. The first call creates a Marked seed at the
    /// defense endpoint, and a second call on that seed adds anchor B and links it. consume is
    /// called only after every check passes, so a rejected call spends nothing.
    /// </summary>
    internal bool TryPlantLastCartLinkHead(PlayerState caster, int tick, Func<bool> consume)
    {
        var scene = _context.LastCartScene;
        if (scene is null
            || !scene.CanPlantLinkHead(caster)
            || !_context.GameData.TryGetSkill(2017, out var skill)
            || skill.StormLink is null
            || !scene.TryGetDefenseEndpoint(caster, out var point))
        {
            return false;
        }

        if (_statesByCaster.TryGetValue(caster.PlayerId, out var existing))
        {
            // Only an unlinked scene seed accepts a second endpoint, within the link range.
            if (!existing.SceneConsumable || existing.Phase != LinkPhase.Marked)
            {
                return false;
            }
            var endpointSeparationSquared = Vector2.DistanceSquared(
                existing.AnchorA.LastPosition,
                point);
            // Rejects endpoints closer than 0.5 units (0.25 is the squared distance) or farther
            // apart than LinkRange; for example, with LinkRange 10 a separation of 12 gives 144 >
            // 100 and fails before consume runs.
            if (endpointSeparationSquared < 0.25f
                || endpointSeparationSquared
                    > existing.LinkRange * existing.LinkRange
                || !consume())
            {
                return false;
            }
            existing.AnchorB = StormLinkAnchor.FromPoint(point);
            existing.Phase = LinkPhase.Linked;
            // Scene links use expiry 0 as a placeholder, because Update and ClassifyCast never
            // apply the expiry check to scene-consumable states.
            existing.ExpiryTick = 0;
            // Setting the next pulse to the current tick lets the first scene pulse fire on the
            // next Update in which the defense is fighting and a corridor contact exists.
            existing.NextPulseTick = tick;
            existing.PulsesEmitted = 0;
            scene.RecordDefenseEndpoint();
            return true;
        }

        // Tuning is resolved at rank 1 with fixed arguments, so scene links do not depend on the
        // caster's own skill rank.
        var tuning = ResolvedSkillCastTuning.Resolve(
            skill,
            1,
            false,
            caster.Progression.ClassId,
            false,
            0);
        if (!consume())
        {
            return false;
        }
        // No state exists for this caster at this point, so TryBeginArrow takes its new-state
        // branch; a failure would mean the dictionary changed inside this call.
        if (!TryBeginArrow(
                caster,
                skill,
                tuning,
                tick,
                maxFlightTicks: 1,
                out var endpoint))
        {
            throw new InvalidOperationException(
                "Private link-head admission changed during one command.");
        }
        // Overrides the spec-derived cadence with fixed scene values: a 1.5 s pulse interval, a
        // 0.25 s stun and 3 jumps per pulse. This is why these three CasterState properties have
        // setters.
        var state = _statesByCaster[caster.PlayerId];
        state.SceneConsumable = true;
        state.PulseIntervalTicks = SecondsToTicks(1.5f);
        state.StunTicks = SecondsToTicks(0.25f);
        state.JumpsPerPulse = 3;
        state.AnchorA = StormLinkAnchor.FromPoint(point);
        state.Phase = LinkPhase.Marked;
        state.ExpiryTick = 0;
        scene.RecordDefenseEndpoint();
        return true;
    }

    /// <summary>
    /// Decides what a cast of this skill does now: no state gives FirstArrow; a scene seed, another
    /// skill or any phase other than Marked gives Blocked; a Marked state past its recast window is
    /// dropped (unless removeExpiredState is false) and gives FirstArrow; otherwise Recast.
    /// </summary>
    public StormLinkCastMode ClassifyCast(
        PlayerState caster,
        SkillDefinition skill,
        int currentTick,
        bool removeExpiredState = true)
    {
        ArgumentNullException.ThrowIfNull(caster);
        ArgumentNullException.ThrowIfNull(skill);
        if (!_statesByCaster.TryGetValue(caster.PlayerId, out var state))
            return StormLinkCastMode.FirstArrow;
        if (state.SceneConsumable)
            return StormLinkCastMode.Blocked;
        if (state.SkillId != skill.Id
            || state.Phase != LinkPhase.Marked)
        {
            return StormLinkCastMode.Blocked;
        }

        if (currentTick >= state.ExpiryTick)
        {
            if (removeExpiredState)
                _statesByCaster.Remove(caster.PlayerId);
            return StormLinkCastMode.FirstArrow;
        }

        return StormLinkCastMode.Recast;
    }

    /// <summary>
    /// Read-only preview of the recast decision. It passes removeExpiredState false, so asking
    /// about an expired mark leaves the state in place and returns false.
    /// </summary>
    internal bool TryGetRecastTuning(
        PlayerState caster,
        SkillDefinition skill,
        int currentTick,
        out ResolvedSkillCastTuning frozenTuning)
    {
        frozenTuning = default;
        if (ClassifyCast(caster, skill, currentTick, removeExpiredState: false)
            != StormLinkCastMode.Recast)
        {
            return false;
        }

        // The recast reuses the tuning frozen when the first arrow began, not the caster's current
        // tuning.
        frozenTuning = _statesByCaster[caster.PlayerId].Tuning;
        return true;
    }

    /// <summary>
    /// Commits the recast by moving Marked to SecondArrowCommitted; the caller then fires the
    /// second arrow through TryBeginArrow, which only accepts an existing state in this phase.
    /// </summary>
    public bool TryCommitRecast(
        PlayerState caster,
        SkillDefinition skill,
        int currentTick,
        out ResolvedSkillCastTuning frozenTuning)
    {
        frozenTuning = default;
        if (ClassifyCast(caster, skill, currentTick) != StormLinkCastMode.Recast
            || !_statesByCaster.TryGetValue(caster.PlayerId, out var state))
        {
            return false;
        }

        state.Phase = LinkPhase.SecondArrowCommitted;
        frozenTuning = state.Tuning;
        return true;
    }

    /// <summary>
    /// Starts an arrow and returns a token of instance id and shot index (1 or 2) that the
    /// projectile must carry back. An existing state is advanced to the second arrow; otherwise a
    /// new state is built from the skill's StormLink spec and the tuning.
    /// </summary>
    public bool TryBeginArrow(
        PlayerState caster,
        SkillDefinition skill,
        ResolvedSkillCastTuning tuning,
        int currentTick,
        int maxFlightTicks,
        out StormLinkArrowToken token)
    {
        token = default;
        // The flight deadline is at least one tick ahead, so a zero or negative maxFlightTicks
        // still gives the arrow one tick before Update removes the state.
        var expiry = currentTick + Math.Max(1, maxFlightTicks);
        if (_statesByCaster.TryGetValue(caster.PlayerId, out var existing))
        {
            if (existing.SkillId != skill.Id
                || existing.Phase != LinkPhase.SecondArrowCommitted)
            {
                return false;
            }

            existing.Phase = LinkPhase.SecondArrowInFlight;
            existing.ExpiryTick = expiry;
            token = new StormLinkArrowToken(existing.InstanceId, 2);
            return true;
        }

        var spec = skill.StormLink ?? new StormLinkSpec();
        // Rank is clamped to 1..4 before indexing the per-rank tables; ByRank then falls back to
        // the last entry when a table is shorter than the rank.
        var rank = Math.Clamp(tuning.EffectiveRank, 1, 4);
        var pulseInterval = Math.Max(1, SecondsToTicks(spec.PulseIntervalSeconds));
        var stun = Math.Max(1, SecondsToTicks(spec.StunSeconds));
        var state = new CasterState
        {
            InstanceId = AllocateInstanceId(),
            CasterEntityId = caster.PlayerId,
            SkillId = skill.Id,
            Tuning = tuning,
            DamageType = skill.DamageType,
            RecastWindowTicks = SecondsToTicks(spec.RecastWindowSeconds),
            PulseIntervalTicks = pulseInterval,
            PulseCount = Math.Max(1, ByRank(spec.PulsesByRank, rank, 3)),
            StunTicks = stun,
            AnchorStunTicks = Math.Max(
                stun,
                (int)MathF.Round(stun * MathF.Max(1f, spec.AnchorStunMultiplier))),
            AnchorDamageMultiplier = MathF.Max(1f, spec.AnchorDamageMultiplier),
            JumpsPerPulse = Math.Clamp(ByRank(spec.JumpsByRank, rank, 3), 0, 12),
            JumpRadius = MathF.Max(0f, spec.JumpRadius),
            LinkRange = MathF.Max(0f, ByRank(spec.LinkRangeByRank, rank, 10f)),
            BreakDistance = float.IsFinite(spec.BreakDistance)
                ? MathF.Max(0f, spec.BreakDistance)
                : 0f,
            Phase = LinkPhase.FirstArrowInFlight,
            ExpiryTick = expiry
        };

        // Add after all constructor work succeeds.
        _statesByCaster.Add(caster.PlayerId, state);
        token = new StormLinkArrowToken(state.InstanceId, 1);
        return true;
    }

    /// <summary>
    /// Per-tick maintenance: drops states whose caster is gone or whose scene link died, expires
    /// arrows in flight and unrecast marks, keeps entity anchors tracking their targets, breaks
    /// over-stretched wires and emits due pulses.
    /// </summary>
    public void Update(int currentTick)
    {
        if (_statesByCaster.Count == 0)
            return;

        _removalBuffer.Clear();
        foreach (var (casterId, state) in _statesByCaster)
        {
            var caster = _context.GetPlayerIfExists(casterId);
            if (caster is null || !caster.IsAlive || !caster.IsSpawned)
            {
                _removalBuffer.Add(casterId);
                continue;
            }
            // Scene-owned states live only while the last-cart scene reports its defense link
            // alive; a missing scene also removes them.
            if (state.SceneConsumable
                && _context.LastCartScene?.DefenseLinkAlive != true)
            {
                _removalBuffer.Add(casterId);
                continue;
            }

            switch (state.Phase)
            {
                case LinkPhase.FirstArrowInFlight:
                case LinkPhase.SecondArrowInFlight:
                    if (currentTick >= state.ExpiryTick)
                        _removalBuffer.Add(casterId);
                    break;

                case LinkPhase.Marked:
                case LinkPhase.SecondArrowCommitted:
                    // Only the Marked phase is expired here; a committed recast keeps its state
                    // while anchor A continues to be refreshed.
                    RefreshAnchor(caster, ref state.AnchorA);
                    // A scene seed deliberately has no ordinary state expiry.
                    if (!state.SceneConsumable
                        && state.Phase == LinkPhase.Marked
                        && currentTick >= state.ExpiryTick)
                    {
                        _removalBuffer.Add(casterId);
                    }
                    break;

                case LinkPhase.Linked:
                    RefreshAnchor(caster, ref state.AnchorA);
                    RefreshAnchor(caster, ref state.AnchorB);
                    // Normal links end at the expiry set when they linked or when the anchors
                    // drift beyond BreakDistance; scene links are only ended by the wire check.
                    if ((!state.SceneConsumable && currentTick >= state.ExpiryTick)
                        || !IsWireIntact(state))
                    {
                        _removalBuffer.Add(casterId);
                        break;
                    }

                    if (state.SceneConsumable)
                    {
                        var scene = _context.LastCartScene;
                        if (scene?.DefenseIsFighting != true)
                        {
                            // While the scene defense is idle, the pulse clock is held at the
                            // current tick, so a pulse is due as soon as fighting resumes.
                            state.NextPulseTick = currentTick;
                            break;
                        }
                        // Scene links pulse only on ticks when at least one body crossed the
                        // corridor since its last recorded position.
                        UpdateCorridorContacts(caster, state);
                        if (state.Contacts.Count <= 0)
                            break;
                    }

                    if (!state.SceneConsumable
                        && state.PulsesEmitted >= state.PulseCount)
                    {
                        break;
                    }

                    if (currentTick < state.NextPulseTick)
                        break;

                    // Normal links stamp the pulse at its scheduled tick to keep the cadence
                    // fixed; for example, with NextPulseTick 30, interval 15 and an Update at tick
                    // 32, the pulse is stamped 30 and the next is due at 45, not 47.
                    EmitPulse(
                        caster,
                        state,
                        state.SceneConsumable ? currentTick : state.NextPulseTick);
                    break;
            }
        }

        for (var i = 0; i < _removalBuffer.Count; i++)
            _statesByCaster.Remove(_removalBuffer[i]);
    }

    /// <summary>
    /// Builds the network view of every state that has anchor A set, so a first arrow still in
    /// flight is left out.
    /// </summary>
    public StormLinkStateSnapshot BuildSnapshot()
    {
        if (_statesByCaster.Count == 0)
            return StormLinkStateSnapshot.Empty;
        var entries = new List<StormLinkStateEntrySnapshot>(_statesByCaster.Count);
        foreach (var state in _statesByCaster.Values)
        {
            if (!state.AnchorA.IsSet)
                continue;
            var jumpSnapshots = new List<StormLinkJumpSnapshot>();
            byte contactFlags = 0;
            // Confirmed hits on anchor A or B become contact bits 1 and 2, and the rest are listed
            // as jumps.
            foreach (var jump in state.ConfirmedHits)
            {
                if (jump.EntityId == state.AnchorA.EntityId)
                {
                    contactFlags |= 1;
                    continue;
                }

                if (jump.EntityId == state.AnchorB.EntityId)
                {
                    contactFlags |= 2;
                    continue;
                }

                jumpSnapshots.Add(jump);
            }
            entries.Add(new StormLinkStateEntrySnapshot(
                state.InstanceId,
                state.CasterEntityId,
                state.Tuning.EffectiveRank,
                ToSnapshot(state.AnchorA),
                ToSnapshot(state.AnchorB),
                jumpSnapshots,
                state.LastPulseTick,
                state.ExpiryTick,
                state.Tuning.Radius,
                (byte)Math.Clamp(state.PulsesEmitted, 0, byte.MaxValue),
                state.SceneConsumable
                    ? (byte)0
                    : (byte)Math.Clamp(state.PulseCount, 0, byte.MaxValue),
                state.SceneConsumable,
                state.Tuning.ExecutionForm,
                contactFlags));
        }
        // Sorts by caster and then instance id so the snapshot order does not depend on dictionary
        // enumeration order.
        entries.Sort(static (left, right) =>
        {
            var casterComparison = left.CasterEntityId.CompareTo(right.CasterEntityId);
            return casterComparison == 0
                ? left.InstanceId.CompareTo(right.InstanceId)
                : casterComparison;
        });
        return entries.Count == 0
            ? StormLinkStateSnapshot.Empty
            : new StormLinkStateSnapshot(entries);
    }

    public void Clear()
    {
        _statesByCaster.Clear();
    }

    /// <summary>
    /// Drops only the given caster's state; the parameterless overload above drops all states and
    /// is the one installed as the context's clear delegate.
    /// </summary>
    internal void Clear(int casterEntityId) => _statesByCaster.Remove(casterEntityId);

    /// <summary>
    /// Applies an arrow landing. It is ignored unless caster, instance id and skill all match the
    /// current state, so a projectile from a replaced or cleared instance has no effect.
    /// </summary>
    internal void HandleProjectileResolution(SkillProjectileResolution resolution)
    {
        if (!_statesByCaster.TryGetValue(resolution.SourceEntityId, out var state)
            || state.InstanceId != resolution.StormLinkInstanceId
            || state.SkillId != resolution.SourceSkillId)
        {
            return;
        }

        var caster = _context.GetPlayerIfExists(resolution.SourceEntityId);
        if (caster is null || !caster.IsAlive)
        {
            _statesByCaster.Remove(resolution.SourceEntityId);
            return;
        }

        var anchor = BuildAnchor(caster, resolution);
        if (resolution.StormLinkShotIndex == 1 && state.Phase == LinkPhase.FirstArrowInFlight)
        {
            state.AnchorA = anchor;
            state.Phase = LinkPhase.Marked;
            // The recast window starts when the first arrow lands, not when it was fired.
            state.ExpiryTick = resolution.Tick + Math.Max(1, state.RecastWindowTicks);
            return;
        }

        // A second-shot landing only counts while the state is waiting for it; any other shot
        // index or phase is ignored and the state is left as it is.
        if (resolution.StormLinkShotIndex != 2
            || state.Phase != LinkPhase.SecondArrowInFlight)
        {
            return;
        }

        state.AnchorB = anchor;
        // Both anchors must still resolve and lie within LinkRange of each other, otherwise the
        // whole link is discarded.
        if (!TryResolveAnchorPosition(caster, ref state.AnchorA, out var first)
            || !TryResolveAnchorPosition(caster, ref state.AnchorB, out var second)
            || Vector2.DistanceSquared(first, second) >
                state.LinkRange * state.LinkRange)
        {
            _statesByCaster.Remove(resolution.SourceEntityId);
            return;
        }

        state.Phase = LinkPhase.Linked;
        // A normal link lasts PulseCount intervals from landing; for example, 3 pulses at 20 ticks
        // give expiry tick+60, with pulses at tick, tick+20 and tick+40.
        state.ExpiryTick = resolution.Tick + Math.Max(1, state.PulseCount * state.PulseIntervalTicks);
        state.NextPulseTick = resolution.Tick;
        state.PulsesEmitted = 0;
        state.LastPulseTick = 0;
        state.JumpEntityIds = Array.Empty<int>();
        state.JumpFromWire = Array.Empty<bool>();
        // The first pulse fires immediately on landing, which sets PulsesEmitted to 1 and
        // schedules the next pulse one interval later.
        EmitPulse(caster, state, resolution.Tick);
    }

    /// <summary>
    /// Anchors to the struck entity when a hostile entity was hit, and otherwise to the impact
    /// point projected onto the X/Z plane.
    /// </summary>
    private StormLinkAnchor BuildAnchor(
        PlayerState caster,
        SkillProjectileResolution resolution)
    {
        var point = new Vector2(resolution.ImpactPosition.X, resolution.ImpactPosition.Z);
        if (resolution.Kind == SkillProjectileResolutionKind.EntityHit
            && TryGetHostilePosition(
                caster,
                resolution.TargetEntityId,
                out var position))
        {
            return StormLinkAnchor.FromEntity(resolution.TargetEntityId, position);
        }

        return StormLinkAnchor.FromPoint(point);
    }

    /// <summary>
    /// Rebuilds Contacts: a candidate is a contact when LinkCorridorMath.Crosses reports that its
    /// move from the recorded previous position to its current one meets the corridor between the
    /// anchors at the tuning radius.
    /// </summary>
    private void UpdateCorridorContacts(PlayerState caster, CasterState state)
    {
        state.Contacts.Clear();
        if (!TryResolveAnchorPosition(caster, ref state.AnchorA, out var first)
            || !TryResolveAnchorPosition(caster, ref state.AnchorB, out var second))
        {
            return;
        }
        GatherJumpCandidates(caster, state);
        foreach (var candidate in _jumpCandidates)
        {
            // A body seen for the first time uses its current position as the previous one, so it
            // has no movement on that first tick.
            var previous = state.PreviousPositions.GetValueOrDefault(
                candidate.EntityId,
                candidate.Position);
            if (LinkCorridorMath.Crosses(
                    previous,
                    candidate.Position,
                    first,
                    second,
                    state.Tuning.Radius))
            {
                state.Contacts.Add(candidate.EntityId);
            }

            // The recorded position is updated for every candidate, contact or not, so the next
            // call measures only the movement since this one.
            state.PreviousPositions[candidate.EntityId] = candidate.Position;
        }
    }

    /// <summary>
    /// Confirms one pending pulse hit when its resolved damage matches this caster, skill and
    /// instance and is above zero.
    /// </summary>
    private void ConfirmHit(ResolvedDamageEvent hit)
    {
        if (!_statesByCaster.TryGetValue(hit.Request.SourceId, out var state)
            || hit.Request.SourceSkillId != state.SkillId
            || hit.Request.SourceCastId != state.InstanceId
            || !state.PendingHits.Remove(
                hit.Request.TargetId,
                out var pending)
            || hit.FinalDamage <= 0f)
        {
            return;
        }

        // Hits from a new pulse replace the previous pulse's list, so the snapshot only shows the
        // latest pulse; the list is capped at 12 entries.
        if (state.LastPulseTick != pending.PulseTick)
            state.ConfirmedHits.Clear();
        state.LastPulseTick = pending.PulseTick;
        if (state.ConfirmedHits.Count < 12)
        {
            state.ConfirmedHits.Add(new StormLinkJumpSnapshot(
                hit.Request.TargetId,
                pending.FromWire));
        }
    }

    /// <summary>
    /// Fires one pulse. Both anchors must resolve; the chain is rebuilt, anchors are hit with the
    /// anchor multiplier and anchor stun, and chain targets get the base magnitude and stun.
    /// </summary>
    private void EmitPulse(PlayerState caster, CasterState state, int pulseTick)
    {
        if (!TryResolveAnchorPosition(caster, ref state.AnchorA, out var endpointA)
            || !TryResolveAnchorPosition(caster, ref state.AnchorB, out var endpointB))
        {
            return;
        }

        _pulseTargets.Clear();
        // Pending hits from the previous pulse are dropped, so a late confirmation of an earlier
        // pulse is no longer matched.
        state.PendingHits.Clear();
        BuildJumpChain(caster, state, endpointA, endpointB);
        ApplyAnchorPulse(caster, state, state.AnchorA, pulseTick);
        ApplyAnchorPulse(caster, state, state.AnchorB, pulseTick);

        for (var i = 0; i < state.JumpEntityIds.Length; i++)
        {
            ApplyPulseTarget(
                caster,
                state,
                state.JumpEntityIds[i],
                pulseTick,
                state.Tuning.EffectMagnitude,
                state.StunTicks);
        }

        if (!state.SceneConsumable)
            state.PulsesEmitted++;
        state.NextPulseTick = pulseTick + state.PulseIntervalTicks;
    }

    /// <summary>
    /// Greedily builds up to JumpsPerPulse targets. The first jump takes the candidate nearest the
    /// wire segment; later jumps take the candidate nearest the previous one within JumpRadius.
    /// Equal distances go to the lower entity id.
    /// </summary>
    private void BuildJumpChain(
        PlayerState caster,
        CasterState state,
        Vector2 endpointA,
        Vector2 endpointB)
    {
        _jumpOrder.Clear();
        _jumpFromWire.Clear();
        if (state.JumpsPerPulse <= 0)
        {
            state.JumpEntityIds = Array.Empty<int>();
            state.JumpFromWire = Array.Empty<bool>();
            return;
        }

        GatherJumpCandidates(caster, state);
        var used = new HashSet<int>();
        var previous = default(Vector2);
        var hasPrevious = false;
        for (var jumpIndex = 0; jumpIndex < state.JumpsPerPulse; jumpIndex++)
        {
            var bestId = -1;
            var bestDistanceSquared = float.MaxValue;
            // The first jump is measured from the wire; later jumps search around the
            // previous jump within JumpRadius.
            var fromWire = !hasPrevious;

            for (var candidateIndex = 0; candidateIndex < _jumpCandidates.Count; candidateIndex++)
            {
                var candidate = _jumpCandidates[candidateIndex];
                if (used.Contains(candidate.EntityId))
                    continue;

                var distanceSquared = hasPrevious
                    ? Vector2.DistanceSquared(previous, candidate.Position)
                    : DistanceToSegmentSquared(candidate.Position, endpointA, endpointB);
                // For the first jump, non-scene links of a non-Basic form search up to JumpRadius
                // from the wire; scene links and the Basic form use the tuning radius.
                var searchRadius = !state.SceneConsumable
                    && state.Tuning.ExecutionForm != SkillExecutionForm.Basic
                    ? state.JumpRadius
                    : state.Tuning.Radius;
                var maximumDistanceSquared = hasPrevious
                    ? state.JumpRadius * state.JumpRadius
                    : searchRadius * searchRadius;
                // A scene link treats a body that crossed its corridor as touching the wire.
                if (!hasPrevious
                    && state.SceneConsumable
                    && state.Contacts.Contains(candidate.EntityId))
                {
                    distanceSquared = 0f;
                }
                if (distanceSquared > maximumDistanceSquared)
                    continue;

                // The candidate id comparison breaks ties deterministically, so equal distances
                // always choose the same entity.
                if (distanceSquared < bestDistanceSquared
                    || (distanceSquared == bestDistanceSquared
                    && bestId >= 0
                    && candidate.EntityId < bestId))
                {
                    bestDistanceSquared = distanceSquared;
                    bestId = candidate.EntityId;
                }
            }

            // Restarting from the wire does not use up a jump; the loop still ends, because each
            // wire search either adds an unused candidate or breaks. For example, with 3 jumps, X
            // near the wire, Y near X and nothing near Y, the chain is X, Y, then the wire's next
            // nearest, if any.
            if (bestId < 0 && hasPrevious)
            {
                // A broken chain restarts its search from the wire.
                hasPrevious = false;
                jumpIndex--;
                continue;
            }

            if (bestId < 0)
                break;

            used.Add(bestId);
            _jumpOrder.Add(bestId);
            _jumpFromWire.Add(fromWire);
            previous = FindCandidatePosition(bestId);
            // In the Basic form hasPrevious stays false, so every jump is measured from the wire
            // and each one is marked as from the wire.
            hasPrevious = state.Tuning.ExecutionForm != SkillExecutionForm.Basic;
        }

        state.JumpEntityIds = _jumpOrder.ToArray();
        state.JumpFromWire = _jumpFromWire.ToArray();
    }

    /// <summary>
    /// Lists every living, damageable agent and player in the caster's arena as a 2D candidate,
    /// leaving out both anchor entities and the caster.
    /// </summary>
    private void GatherJumpCandidates(PlayerState caster, CasterState state)
    {
        _jumpCandidates.Clear();
        _context.ReadAgents(_agentBuffer);
        foreach (var agent in _agentBuffer)
        {
            if (agent.EntityId == state.AnchorA.EntityId
                || agent.EntityId == state.AnchorB.EntityId
                || !agent.IsAlive
                || agent.ArenaIndex != caster.ArenaIndex
                || !DiplomacyResolver.CanPlayerDamageAgent(_context, caster, agent, true, false))
            {
                continue;
            }

            _jumpCandidates.Add(new JumpCandidate(
                agent.EntityId,
                new Vector2(agent.X, agent.Z)));
        }

        _context.ReadPlayers(_playerBuffer);
        foreach (var player in _playerBuffer)
        {
            if (player.PlayerId == state.AnchorA.EntityId
                || player.PlayerId == state.AnchorB.EntityId
                || player.PlayerId == caster.PlayerId
                || !player.IsAlive
                || player.ArenaIndex != caster.ArenaIndex
                || !DiplomacyResolver.CanPlayerDamage(
                    _context,
                    caster,
                    player.PlayerId,
                    player.Team,
                    true,
                    false))
            {
                continue;
            }

            _jumpCandidates.Add(new JumpCandidate(
                player.PlayerId,
                new Vector2(player.X, player.Y)));
        }
    }

    /// <summary>
    /// Only called with ids taken from the current candidate list; the default return is only
    /// reached for an id not in that list.
    /// </summary>
    private Vector2 FindCandidatePosition(int entityId)
    {
        for (var i = 0; i < _jumpCandidates.Count; i++)
        {
            if (_jumpCandidates[i].EntityId == entityId)
                return _jumpCandidates[i].Position;
        }

        return default;
    }

    /// <summary>
    /// Squared distance from a point to a segment, found by clamping the projection; for example,
    /// for a segment from (0,0) to (4,0), the point (2,3) gives 9 and the point (6,1) is clamped to
    /// (4,0) and gives 5. A near-zero segment falls back to the distance to its start.
    /// </summary>
    private static float DistanceToSegmentSquared(
        Vector2 point,
        Vector2 from,
        Vector2 to)
    {
        var segment = to - from;
        var lengthSquared = segment.LengthSquared();
        if (lengthSquared <= 0.000001f)
            return Vector2.DistanceSquared(point, from);
        var progress = Math.Clamp(
            Vector2.Dot(point - from, segment) / lengthSquared,
            0f,
            1f);
        return Vector2.DistanceSquared(point, from + segment * progress);
    }

    /// <summary>
    /// Only anchors marked HitEnemy take anchor damage; point anchors are skipped.
    /// </summary>
    private void ApplyAnchorPulse(
        PlayerState caster,
        CasterState state,
        StormLinkAnchor anchor,
        int pulseTick)
    {
        if (!anchor.HitEnemy)
            return;
        ApplyPulseTarget(
            caster,
            state,
            anchor.EntityId,
            pulseTick,
            state.Tuning.EffectMagnitude * state.AnchorDamageMultiplier,
            state.AnchorStunTicks);
    }

    private void ApplyPulseTarget(
        PlayerState caster,
        CasterState state,
        int targetEntityId,
        int currentTick,
        float damage,
        int stunTicks)
    {
        // The target is added to the pulse set before the hostility check, so a non-hostile id is
        // still counted as handled for the rest of this pulse.
        if (targetEntityId <= 0
            || !_pulseTargets.Add(targetEntityId)
            || !TryGetHostilePosition(caster, targetEntityId, out _))
        {
            return;
        }

        // Targets not in the chain, that is the anchors, default to from the wire.
        var fromWire = true;
        var chainIndex = Array.IndexOf(state.JumpEntityIds, targetEntityId);
        if (chainIndex >= 0 && chainIndex < state.JumpFromWire.Length)
            fromWire = state.JumpFromWire[chainIndex];
        // A pulse may contain several candidates. Track per-target origin rather than
        // one pulse-wide flag so anchor-vs-wire confirmation remains exact.
        state.PendingHits[targetEntityId] = (currentTick, fromWire);
        _damageSystem.QueueDamage(new DamageRequest(
            targetEntityId,
            caster.PlayerId,
            damage,
            state.DamageType,
            DamageScalingMode.None,
            false,
            true,
            true,
            0L,
            0L,
            DamageImpactProfile.None,
            state.Tuning.DamageOutputMultiplier,
            state.SkillId)
        {
            SourceKind = DamageSourceKind.Player,
            SourceCastId = state.InstanceId
        });
        // The stun refreshes on each pulse instead of stacking, with the anchor or base stun
        // duration chosen by the caller.
        _statusEffectSystem.ApplyEffect(
            targetEntityId,
            caster.PlayerId,
            StatusEffectType.Stun,
            stunTicks,
            0f,
            currentTick,
            StatusEffectStackMode.Refresh,
            1,
            state.SkillId,
            DamageScalingMode.None,
            1f,
            -1,
            0,
            DamageSourceKind.Unspecified,
            null);
    }

    /// <summary>
    /// Compares the anchors' last positions, which Update refreshes just before calling this; an
    /// unset anchor counts as a broken wire.
    /// </summary>
    private bool IsWireIntact(CasterState state)
    {
        if (!state.AnchorA.IsSet || !state.AnchorB.IsSet)
            return false;
        return Vector2.DistanceSquared(state.AnchorA.LastPosition, state.AnchorB.LastPosition) <=
               state.BreakDistance * state.BreakDistance;
    }

    /// <summary>
    /// Point anchors stay fixed. An entity anchor tracks its target while the target is still
    /// hostile and reachable, and otherwise becomes a point anchor at the last known position.
    /// </summary>
    private void RefreshAnchor(PlayerState caster, ref StormLinkAnchor anchor)
    {
        if (anchor.Kind != StormLinkAnchorKind.Entity)
            return;

        if (TryGetHostilePosition(caster, anchor.EntityId, out var position))
        {
            anchor.LastPosition = position;
            return;
        }

        // A lost target leaves a point anchor at its last known position.
        anchor = StormLinkAnchor.FromPoint(anchor.LastPosition);
    }

    private bool TryResolveAnchorPosition(
        PlayerState caster,
        ref StormLinkAnchor anchor,
        out Vector2 position)
    {
        RefreshAnchor(caster, ref anchor);
        position = anchor.LastPosition;
        return anchor.IsSet;
    }

    /// <summary>
    /// Checks agents first and then players; a player must be alive, not the caster, in the same
    /// arena and damageable under diplomacy.
    /// </summary>
    private bool TryGetHostilePosition(
        PlayerState caster,
        int targetEntityId,
        out Vector2 position)
    {
        position = default;
        var agent = _context.GetAgentIfExists(targetEntityId);
        if (agent is not null)
        {
            if (!agent.IsAlive
                || agent.ArenaIndex != caster.ArenaIndex
                || !DiplomacyResolver.CanPlayerDamageAgent(_context, caster, agent, true, false))
            {
                return false;
            }
            position = new Vector2(agent.X, agent.Z);
            return true;
        }

        var player = _context.GetPlayerIfExists(targetEntityId);
        if (player is null
            || !player.IsAlive
            || player.PlayerId == caster.PlayerId
            || player.ArenaIndex != caster.ArenaIndex
            || !DiplomacyResolver.CanPlayerDamage(
                _context,
                caster,
                player.PlayerId,
                player.Team,
                true,
                false))
        {
            return false;
        }

        position = new Vector2(player.X, player.Y);
        return true;
    }

    /// <summary>
    /// Drops the dead entity's state when it was a caster; dead anchor targets are handled by
    /// RefreshAnchor instead.
    /// </summary>
    private void HandleEntityDied(int deadEntityId, int _)
    {
        _removalBuffer.Clear();
        foreach (var (casterId, state) in _statesByCaster)
        {
            if (casterId == deadEntityId)
                _removalBuffer.Add(casterId);
        }
        for (var i = 0; i < _removalBuffer.Count; i++)
            _statesByCaster.Remove(_removalBuffer[i]);
    }

    private static StormLinkAnchorSnapshot ToSnapshot(StormLinkAnchor anchor)
    {
        return new StormLinkAnchorSnapshot(
            (byte)anchor.Kind,
            anchor.EntityId,
            anchor.LastPosition.X,
            anchor.LastPosition.Y,
            anchor.HitEnemy);
    }

    /// <summary>
    /// Indexes the table by a 1-based rank and returns the last entry when the rank is past the
    /// end; for example, a table [2,3] at rank 4 gives 3. The caller clamps rank to at least 1.
    /// </summary>
    private static int ByRank(int[] values, int rank, int fallback)
    {
        return values is { Length: > 0 }
            ? values[Math.Min(rank, values.Length) - 1]
            : fallback;
    }

    private static float ByRank(float[] values, int rank, float fallback)
    {
        return values is { Length: > 0 }
            ? values[Math.Min(rank, values.Length) - 1]
            : fallback;
    }

    private int AllocateInstanceId()
    {
        return Effects.SkillEffectContext.AllocateInstanceId(ref _nextInstanceId);
    }

    private int SecondsToTicks(float seconds)
    {
        return Effects.SkillEffectContext.SecondsToTicks(seconds, _ticksPerSecond);
    }

    /// <summary>
    /// Mutable per-caster link state. AnchorA and AnchorB are fields rather than properties so they
    /// can be passed by ref to RefreshAnchor and TryResolveAnchorPosition.
    /// </summary>
    private sealed class CasterState
    {
        public required int InstanceId { get; init; }
        public required int CasterEntityId { get; init; }
        public required int SkillId { get; init; }
        public required ResolvedSkillCastTuning Tuning { get; init; }
        public required DamageType DamageType { get; init; }
        public required int RecastWindowTicks { get; init; }
        public required int PulseIntervalTicks { get; set; }
        public required int PulseCount { get; init; }
        public required int StunTicks { get; set; }
        public required int AnchorStunTicks { get; init; }
        public required float AnchorDamageMultiplier { get; init; }
        public required int JumpsPerPulse { get; set; }
        public required float JumpRadius { get; init; }
        public required float LinkRange { get; init; }
        public required float BreakDistance { get; init; }
        public LinkPhase Phase { get; set; }
        public int ExpiryTick { get; set; }
        public int NextPulseTick { get; set; }
        public int LastPulseTick { get; set; }
        public StormLinkAnchor AnchorA;
        public StormLinkAnchor AnchorB;
        public int PulsesEmitted { get; set; }
        public bool SceneConsumable { get; set; }
        /// <summary>
        /// Last seen position of each candidate, used to detect corridor crossings between
        /// UpdateCorridorContacts calls.
        /// </summary>
        public readonly Dictionary<int, Vector2> PreviousPositions = new();
        public readonly HashSet<int> Contacts = new();
        /// <summary>
        /// Per-target pulse tick and origin for damage that is queued but not yet confirmed.
        /// </summary>
        public readonly Dictionary<int, (int PulseTick, bool FromWire)> PendingHits = new();
        public readonly List<StormLinkJumpSnapshot> ConfirmedHits = new();
        /// <summary>
        /// JumpEntityIds and JumpFromWire are parallel arrays from the latest chain build, so the
        /// same index refers to one jump.
        /// </summary>
        public int[] JumpEntityIds { get; set; } = Array.Empty<int>();
        public bool[] JumpFromWire { get; set; } = Array.Empty<bool>();
    }

    private readonly record struct JumpCandidate(
        int EntityId,
        Vector2 Position);

    /// <summary>
    /// Phases in order of progress: the first arrow flies, anchor A is marked, the recast is
    /// committed, the second arrow flies, and the two anchors are linked.
    /// </summary>
    private enum LinkPhase : byte
    {
        FirstArrowInFlight,
        Marked,
        SecondArrowCommitted,
        SecondArrowInFlight,
        Linked
    }
}
