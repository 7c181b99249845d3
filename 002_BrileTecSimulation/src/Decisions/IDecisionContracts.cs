using BrileTec.Shared.Decisions;

namespace BrileTec.Simulation.Decisions;

/// <summary>
/// Optional host hook: re-checks whether a Conditional decision is still valid each
/// Tick() call. Transport-free simulation core; the room / proving ground supplies a
/// concrete implementation.
/// </summary>
public interface IDecisionConditionEvaluator
{
    /// <summary>Returns true if the decision should remain visible.</summary>
    bool StillValid(DecisionInstance decision, int currentTick);
}

/// <summary>
/// Side-effect sink. The simulation core stays world-agnostic — hosts implement this
/// to actually change combat state, drop items, kick players, etc.
/// </summary>
public interface IDecisionEffectSink
{
    /// <summary>Apply one effect from a chosen option. Should be idempotent-safe.</summary>
    void Apply(DecisionEffect effect, DecisionInstance decision, int resolvingPlayerId, int currentTick);
}
