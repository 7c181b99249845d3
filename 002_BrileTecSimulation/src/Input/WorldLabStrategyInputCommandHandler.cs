namespace BrileTec.Simulation.Input;

/// <summary>
/// Applies a sampled strategic posture to the world lab, if one is present.
/// </summary>
internal sealed class WorldLabStrategyInputCommandHandler
    : ISimulationCommandHandler<WorldLabStrategyInputCommand>
{
    /// <summary>
    /// With no world lab present the command is silently dropped.
    /// </summary>
    public void Apply(WorldLabStrategyInputCommand command, SimulationCommandContext context)
        => context.Context.WorldLab?.ApplyStrategy(command);
}
