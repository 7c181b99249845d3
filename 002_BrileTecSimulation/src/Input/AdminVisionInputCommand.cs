namespace BrileTec.Simulation.Input;

/// <summary>
/// Admin Cat: see all entities (bypass fog of war). Separate from God Mode.
/// </summary>
public sealed class AdminVisionInputCommand : PlayerOrderedInputCommand
{
    public bool Active { get; }

    public AdminVisionInputCommand(int tick, int playerId, bool active, int commandId = 0)
        : base(tick, playerId, commandId)
    {
        // This toggles only the fog-of-war bypass. God mode is controlled by its own command.
        Active = active;
    }
}
