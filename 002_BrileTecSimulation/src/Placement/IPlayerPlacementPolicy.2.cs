/*
 * Policy contract that picks an arena index from a placement context.
 */
namespace BrileTec.Simulation.Placement;

public interface IPlayerPlacementPolicy
{
    int SelectArena(PlacementContext context);
}
