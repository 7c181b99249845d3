namespace BrileTec.Simulation.Core;

/// <summary>
/// How the event bus treats events published while it is dispatching. The only mode is
/// same-tick: a nested publish is dispatched in the same DispatchAll pass, after the events
/// already queued.
/// </summary>
internal sealed record EventDispatchPolicy(NestedPublishMode NestedPublishes)
{
    public static EventDispatchPolicy Default { get; } = new(NestedPublishMode.SameTick);
}
