using BrileTec.Simulation.Core;

namespace BrileTec.Simulation.Input;

/// <summary>
/// Invalidates the model configuration of every player's squads.
/// </summary>
public sealed record CommanderConfigurationInputCommand
    (int Tick) : ICommand
{
    /// <summary>
    /// Every player's squads are invalidated, not only the issuer's, since the command carries no
    /// owner.
    /// </summary>
    public void Apply(SimulationContext context)
    {
        foreach (var player in context.GetAllPlayers()) {
            player.PlayerSquads.InvalidateModelConfiguration();
        }
    }
}
