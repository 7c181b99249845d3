namespace BrileTec.Simulation.AI;

/// <summary>
/// Canonical <see cref="ISquadDirector"/>: a model-backed policy bounded by SquadDoctrine's fixed
/// action vocabulary. The model proposes a doctrine; this class validates and clamps it before it
/// is handed back. So a bad, hostile, out-of-range, or out-of-catalog output from a small client
/// model can at worst make one squad's AI act poorly — it cannot break the engine.
///
/// The policy itself is an injected delegate rather than a hard dependency on a model provider, which
/// keeps Simulation provider-agnostic and keeps this type directly testable (a throwing/garbage policy
/// must degrade to <see cref="SquadDoctrine.Neutral"/>, never propagate). When that policy raises, we
/// fall back to Neutral — the exact behavior a model outage must have, since a robust game never
/// depends on a model being up.
/// </summary>
public sealed class ModelSquadDirector : ISquadDirector
{
    private readonly Func<SquadArenaSummary, SquadDoctrine?> _propose;

    /// <summary>
    /// <param name="propose">Producer of a candidate doctrine from an arena summary; null means "no
    /// opinion" (noop turn). May throw or return out-of-range values — both are handled below.</param>
    /// </summary>
    public ModelSquadDirector(Func<SquadArenaSummary, SquadDoctrine?> propose) => _propose = propose;

    public SquadDoctrine Decide(in SquadArenaSummary summary)
    {
        SquadDoctrine? proposed;
        try
        {
            // Any exception, including from a hostile or broken model, is swallowed below and
            // never reaches the simulation loop.
            proposed = _propose(summary);
        }
        catch
        {
            return SquadDoctrine.Neutral; // model/transport failure is normal and non-fatal
        }

        // Null means the policy had no opinion; that turn runs Neutral.
        if (proposed is not { } doctrine)
            return SquadDoctrine.Neutral;

        // The whole safety contract: never hand back an invalid doctrine. If the producer already
        // returns a valid value (the common case) this is just a range check; otherwise clamp/repair
        // to the fixed vocabulary so the planner only ever sees values it can apply.
        return doctrine.IsValid() ? doctrine : doctrine.Clamped();
    }
}
