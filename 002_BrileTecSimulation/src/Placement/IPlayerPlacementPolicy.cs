/*
 * Chooses an arena index for a player from a placement context.
 */
namespace BrileTec.Simulation.Placement
{
    public interface IPlayerPlacementPolicy
    {
        int SelectArena(PlacementContext context);
    }
}
