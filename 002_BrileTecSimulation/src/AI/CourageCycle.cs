using CombatCore.Determinism;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.AI.Behaviors;

namespace BrileTec.Simulation.AI;

/// <summary>
/// Scared/brave cycle phase: a bounded repeating flee/regroup/attack rhythm.
/// </summary>
public enum CouragePhase
{
    /// <summary>Normal aggression. Entered when a brave burst ends; left for
    /// Scared when a disengage is wanted.</summary>
    Calm = 0,

    /// <summary>Retreats from the threat for an adaptive window that starts at
    /// <see cref="CourageCycle.BaseScaredTicks"/>, shrinks with every completed
    /// cycle and jitters ±10% by a deterministic keyed stream. Ends Brave when
    /// the window elapses or the threat is out of feared range.</summary>
    Scared = 1,

    /// <summary>Attacks for a fixed window; ends in Calm once elapsed, which
    /// completes a cycle.</summary>
    Brave = 2,
}

/// <summary>
/// Per-agent scared/brave courage-cycle state: a bounded repeating
/// Calm → Scared → Brave → Calm rhythm, deterministic per (arena, agent,
/// completed cycle). Each completed cycle halves the fear scale (down to
/// <see cref="MinFearScale"/>) and is counted in CompletedCycles.
/// <see cref="Settle"/> clears only a lingering Scared phase and keeps
/// CompletedCycles, while <see cref="Clear"/> drops the agent's whole entry.
/// </summary>
internal sealed class CourageCycle
{
    /// <summary>
    /// With no completed cycles the window is 150 ticks; after one, 75; after two, 150 × 0.25 =
    /// 37.5, raised to the 50 floor.
    /// </summary>
    internal const int BaseScaredTicks = 150;    // 2.5 s at 60 Hz base window
    internal const int MinScaredTicks = 50;      // adaptive floor
    internal const float ScaredJitter = 0.1f;    // ±10% per resume
    /// <summary>
    /// Fixed length: neither jitter nor the fear scale applies to the brave burst.
    /// </summary>
    internal const int BraveTicks = 125;         // ~2.08 s attack burst
    internal const float FearDecay = 0.5f;       // window shortens per completed cycle
    /// <summary>
    /// Reached after three completed cycles (1, 0.5, 0.25, 0.125); by then the MinScaredTicks floor
    /// already governs the base window.
    /// </summary>
    internal const float MinFearScale = 0.125f;  // lower bound of the fear scale
    /// <summary>
    /// Example: an attack reach of 2 ends Scared early once the threat is 8 or more away.
    /// </summary>
    internal const float GapExitMargin = 6f;     // movement-control units beyond attack reach

    // Deterministic salt for the per-resume jitter stream.
    private const uint RngSalt = 0x5E9A0004u;

    public float FearScale(int agentId)
        => _entries.TryGetValue(agentId, out var e) ? e.FearScale : 1f;

    public CouragePhase Phase(int agentId)
        => _entries.TryGetValue(agentId, out var e) ? e.Phase : CouragePhase.Calm;

    /// <summary>True while the agent is in its Brave burst.</summary>
    public bool IsBrave(int agentId)
        => Phase(agentId) == CouragePhase.Brave;

    public int CompletedCycles(int agentId)
        => _entries.TryGetValue(agentId, out var e) ? e.CompletedCycles : 0;

    /// <summary>
    /// Deterministically advances the cycle one decision tick and returns the
    /// resulting phase. <paramref name="wantsDisengage"/> is the merged per-tick
    /// disengage intent.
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

        int id = agent.EntityId;
        // A missing entry starts Calm at scale 1 and is stored only on a phase change, so calm
        // agents that never disengage hold no entry.
        if (!_entries.TryGetValue(id, out var e))
        {
            e = new Entry
            {
                Phase = CouragePhase.Calm,
                FearScale = 1f,
            };
        }

        switch (e.Phase)
        {
            case CouragePhase.Scared:
                // A NaN distance never satisfies this, leaving only the timer to end the phase.
                bool outOfFearedRange = distanceToThreat >= attackReach + GapExitMargin;
                if (currentTick >= e.PhaseEndTick || outOfFearedRange)
                {
                    e.Phase = CouragePhase.Brave;
                    e.PhaseEndTick = currentTick + BraveTicks;
                    // Entry is a struct; every change must be written back to the dictionary.
                    _entries[id] = e;
                    return CouragePhase.Brave;
                }
                return CouragePhase.Scared;

            case CouragePhase.Brave:
                // The burst ignores disengage intent and distance until its end tick.
                if (currentTick < e.PhaseEndTick)
                {
                    return CouragePhase.Brave;
                }
                // The burst completes a cycle: the next scared window shortens.
                e.FearScale = MathF.Max(MinFearScale, e.FearScale * FearDecay);
                e.CompletedCycles++;
                agent.CourageCyclesCompleted = e.CompletedCycles;
                e.Phase = CouragePhase.Calm;
                e.PhaseEndTick = currentTick;
                _entries[id] = e;
                return CouragePhase.Calm;

            default: // Calm
                // One transition per call: a Calm agent that wants out becomes Scared now and is
                // re-evaluated on its next decision.
                if (!wantsDisengage)
                {
                    return CouragePhase.Calm;
                }
                // Resume with adaptive scaled, jittered scared time.
                e.Phase = CouragePhase.Scared;
                // The window uses the current CompletedCycles, so it reflects every burst finished
                // so far.
                e.PhaseEndTick = currentTick + ResolveScaredTicks(agent, simulation, in e, currentTick);
                _entries[id] = e;
                return CouragePhase.Scared;
        }
    }

    /// <summary>Drops the agent's cycle state so a brand-new battle starts from a
    /// fresh Calm cycle.</summary>
    public void Clear(int agentId)
    {
        _entries.Remove(agentId);
    }

    /// <summary>
    /// Settles a lingering Scared phase back to Calm without disturbing
    /// CompletedCycles.
    /// </summary>
    public void Settle(int agentId)
    {
        // Brave and Calm are left alone, and the fear scale keeps its decay.
        if (_entries.TryGetValue(agentId, out var e) && e.Phase == CouragePhase.Scared)
        {
            e.Phase = CouragePhase.Calm;
            _entries[agentId] = e;
        }
    }

    /// <summary>Drops every agent's courage-cycle state.</summary>
    public void ClearAll()
    {
        _entries.Clear();
    }

    /// <summary>
    /// Resolves the jittered scared duration for the upcoming window. Pure:
    /// no mutation, keyed on the deterministic
    /// (arena, agent, CompletedCycles, currentTick) so the same per-decision
    /// tick resolves the same jitter regardless of when the decision pass runs.
    /// </summary>
    private static int ResolveScaredTicks(
        AIAgentState agent, SimulationContext simulation, in Entry entry, int currentTick)
    {
        float baseTicks = MathF.Max(MinScaredTicks, BaseScaredTicks * entry.FearScale);

        // Deterministic uniform factor in [1 - ScaredJitter, 1 + ScaredJitter].
        DeterministicRandomStream random = simulation.AuthoritativeRng.CreateScopedStream(
            RngSalt, currentTick, agent.ArenaIndex, agent.EntityId, entry.CompletedCycles);
        // Maps NextFloat in 0..1 to a factor of 0.9..1.1.
        float jitterFactor = (1f - ScaredJitter) + (2f * ScaredJitter) * random.NextFloat();

        // The floor applies before jitter, so a base of 50 with factor 0.9 gives 45 ticks.
        // MathF.Round sends halves to the even integer, and the result is never below 1.
        return Math.Max(1, (int)MathF.Round(baseTicks * jitterFactor));
    }

    private struct Entry
    {
        public CouragePhase Phase;
        public int PhaseEndTick;
        public float FearScale;
        public int CompletedCycles;
    }

    private readonly Dictionary<int, Entry> _entries = new();
}
