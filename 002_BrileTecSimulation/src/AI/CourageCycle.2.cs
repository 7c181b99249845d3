using System;
using System.Collections.Generic;
using CombatCore.Determinism;
using BrileTec.Simulation.Core;

namespace BrileTec.Simulation.AI;

/// <summary>
/// The courage / fear life cycle of AI agents. One owner drives every cycle so each caller
/// agrees on the same phase:
///
/// - Scared : entered from Calm when the agent wants to disengage. The duration is base
///   150 ticks multiplied by the accumulated FearScale with a 50-tick minimum, times a
///   per-agent deterministic jitter in [0.9 … 1.1]. The phase ends early once the gap to
///   the threat has opened past the attack reach by <see cref="GapExitMargin"/>.
/// - Brave : follows the scared phase for <see cref="BraveTicks"/> ticks. Every completed
///   brave phase halves <see cref="FearScale"/> exactly once, clamped at 0.125, so repeated
///   cycles shorten the scared phase.
/// - Calm : the resting phase. CompletedCycles records the completed brave phases; it and
///   FearScale survive a settle and reset on Clear.
///
/// Phase timing is a pure function of the server tick and the spatial relation, with no
/// wall clock. The scared jitter is drawn from a scoped stream of the authoritative random
/// source. The owner holds only per-agent entries and mutates only
/// agent.CourageCyclesCompleted.
/// </summary>
internal sealed class CourageCycle
{
    /// <summary>
    /// Base Scared-phase duration in ticks before fear attenuation and the per-agent
    /// deterministic jitter.
    /// </summary>
    internal const int BaseScaredTicks = 150;

    /// <summary>Minimum Scared-phase duration in ticks after fear attenuation, before jitter.</summary>
    internal const int MinScaredTicks = 50;

    /// <summary>Half-width of the seeded jitter on the Scared-phase length (10 percent).</summary>
    internal const float ScaredJitter = 0.1f;

    /// <summary>Brave-phase length in ticks after the scared phase ends.</summary>
    internal const int BraveTicks = 125;

    /// <summary>Multiplier applied to FearScale once per completed cycle.</summary>
    internal const float FearDecay = 0.5f;

    /// <summary>Lower bound on FearScale.</summary>
    internal const float MinFearScale = 0.125f;

    /// <summary>
    /// Clear-gap margin above the attack reach at which the Scared phase ends before its
    /// expiry tick. This is the absolute current gap, not a reach ratio.
    /// </summary>
    internal const float GapExitMargin = 6f;

    /// <summary>
    /// Salt separating this jitter stream from other scoped streams of the authoritative source.
    /// </summary>
    private const uint RngSalt = 0x5E9A0004u;

    /// <summary>
    /// Returns the accumulated fear scale for <paramref name="agentId"/>; 1.0 for agents with
    /// no cycle state. The Scared phase length is scaled by this value.
    /// </summary>
    public float FearScale(int agentId)
    {
        return _entries.TryGetValue(agentId, out Entry entry) ? entry.FearScale : 1f;
    }

    /// <summary>
    /// Returns the phase last recorded for <paramref name="agentId"/>; CouragePhase.Calm for
    /// agents with no entry.
    /// </summary>
    public CouragePhase Phase(int agentId)
    {
        return _entries.TryGetValue(agentId, out Entry entry) ? entry.Phase : CouragePhase.Calm;
    }

    /// <summary>True when <see cref="Phase"/> is CouragePhase.Brave for the agent.</summary>
    public bool IsBrave(int agentId) => Phase(agentId) == CouragePhase.Brave;

    /// <summary>
    /// Returns the number of Brave phases the agent has completed since the last clear;
    /// 0 for agents with no entry. Incremented exactly once per completed brave phase.
    /// </summary>
    public int CompletedCycles(int agentId)
    {
        return _entries.TryGetValue(agentId, out Entry entry) ? entry.CompletedCycles : 0;
    }

    /// <summary>
    /// Advances the courage cycle for one agent and returns the resulting authoritative
    /// phase. The inputs are re-read every server tick:
    ///
    /// - <paramref name="wantsDisengage"/>: whether the agent wants to disengage. Drives the
    ///   Calm entry into Scared.
    /// - <paramref name="distanceToThreat"/>: current authoritative distance to the threat.
    /// - <paramref name="attackReach"/>: attack reach used as the base distance that, with
    ///   <see cref="GapExitMargin"/>, ends the Scared phase early.
    /// - <paramref name="currentTick"/>: server tick used as the sole clock for phase timing.
    ///
    /// The scared duration derives from <see cref="BaseScaredTicks"/> multiplied by the
    /// accumulated FearScale (floored at <see cref="MinScaredTicks"/>) times a jitter in
    /// [0.9 … 1.1], with the jitter drawn from a scoped stream keyed on
    /// (RngSalt, currentTick, ArenaIndex, agent.EntityId, CompletedCycles).
    /// </summary>
    public CouragePhase Advance(
        AIAgentState agent,
        SimulationContext simulation,
        bool wantsDisengage,
        float distanceToThreat,
        float attackReach,
        int currentTick)
    {
        ArgumentNullException.ThrowIfNull(agent);
        ArgumentNullException.ThrowIfNull(simulation);

        int entityId = agent.EntityId;
        // Entry is a struct copy, so every change must be written back to the dictionary. A Calm
        // agent that does not want to disengage gets no stored entry.
        Entry entry = _entries.TryGetValue(entityId, out Entry stored)
            ? stored
            : new Entry { Phase = BrileTec.Simulation.AI.CouragePhase.Calm, FearScale = 1f };

        switch (entry.Phase)
        {
            case CouragePhase.Scared:
                bool gapOpenedClearly = distanceToThreat >= attackReach + GapExitMargin;
                // Expiry is inclusive: at currentTick equal to PhaseEndTick the agent turns Brave.
                if (currentTick >= entry.PhaseEndTick || gapOpenedClearly)
                {
                    entry.Phase = CouragePhase.Brave;
                    entry.PhaseEndTick = currentTick + BraveTicks;
                    _entries[entityId] = entry;
                    return CouragePhase.Brave;
                }

                return CouragePhase.Scared;

            case CouragePhase.Brave:
                // When Brave ends, that tick always returns Calm even if disengage is wanted.
                // Scared can only begin on the following call.
                if (currentTick < entry.PhaseEndTick)
                {
                    return CouragePhase.Brave;
                }

                // Brave completed: halve the fear scale once per cycle.
                entry.FearScale = MathF.Max(MinFearScale, entry.FearScale * FearDecay);
                entry.CompletedCycles++;
                // This is the only mutation of agent state. It mirrors the count so other readers
                // see the same value.
                agent.CourageCyclesCompleted = entry.CompletedCycles;
                entry.Phase = CouragePhase.Calm;
                entry.PhaseEndTick = currentTick;
                _entries[entityId] = entry;
                return CouragePhase.Calm;

            default:
                if (!wantsDisengage)
                {
                    return CouragePhase.Calm;
                }

                entry.Phase = CouragePhase.Scared;
                entry.PhaseEndTick = currentTick + ResolveScaredTicks(agent, simulation, in entry, currentTick);
                _entries[entityId] = entry;
                return CouragePhase.Scared;
        }
    }

    /// <summary>
    /// Forgets the agent's cycle state: the next Advance call starts from a Calm entry with
    /// FearScale 1.0 and CompletedCycles 0.
    /// </summary>
    public void Clear(int agentId)
    {
        _entries.Remove(agentId);
    }

    /// <summary>
    /// Settles the agent out of the Scared phase without clearing the rest of its state:
    /// FearScale and CompletedCycles survive. When the agent is Scared the phase resets to
    /// CouragePhase.Calm and the next Advance call that wants to disengage can enter Scared
    /// again. Other phases stay untouched.
    /// </summary>
    public void Settle(int agentId)
    {
        if (_entries.TryGetValue(agentId, out Entry entry) && entry.Phase == CouragePhase.Scared)
        {
            // PhaseEndTick is left stale but unused, because the Calm branch recomputes it on
            // entry to Scared.
            entry.Phase = CouragePhase.Calm;
            _entries[agentId] = entry;
        }
    }

    /// <summary>Forgets every agent's cycle state.</summary>
    public void ClearAll()
    {
        _entries.Clear();
    }

    /// <summary>
    /// Resolves the seeded Scared-phase length: base scaled by fear, floored at the minimum,
    /// then jittered by +/- <see cref="ScaredJitter"/>. The jitter stream keys on
    /// (RngSalt, tick, ArenaIndex, agent, CompletedCycles).
    /// </summary>
    private static int ResolveScaredTicks(
        AIAgentState agent,
        SimulationContext simulation,
        in Entry entry,
        int currentTick)
    {
        // The floor applies before jitter, so the result can still fall below 50. Example: 50
        // times 0.9 gives 45.
        float scaled = MathF.Max(MinScaredTicks, BaseScaredTicks * entry.FearScale);
        DeterministicRandomStream stream = simulation.AuthoritativeRng.CreateScopedStream(
            RngSalt,
            currentTick,
            agent.ArenaIndex,
            agent.EntityId,
            entry.CompletedCycles);
        float jitter = 0.9f + 2f * ScaredJitter * stream.NextFloat();
        // At least one tick, so Scared always lasts past its entry tick.
        return Math.Max(1, (int)MathF.Round(scaled * jitter));
    }

    private readonly Dictionary<int, Entry> _entries = new();

    private struct Entry
    {
        public CouragePhase Phase;
        public int PhaseEndTick;
        public float FearScale;
        public int CompletedCycles;
    }
}
