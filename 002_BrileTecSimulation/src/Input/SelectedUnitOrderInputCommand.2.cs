/*
 * Ordered player input that issues one tactical order to a set of unit ids.
 */
using BrileTec.Shared.AI;

namespace BrileTec.Simulation.Input
{
    public sealed class SelectedUnitOrderInputCommand : PlayerOrderedInputCommand
    {
        public TacticalOrder Order { get; }
        public int[] UnitIds { get; }

        public SelectedUnitOrderInputCommand(
            int tick,
            int playerId,
            TacticalOrder order,
            int[]? unitIds,
            int commandId = 0)
            : base(tick, playerId, commandId)
        {
            Order = order;
            // Keeps a copy of the ids, so later edits to the caller's array do not change the
            // command; null becomes an empty array.
            UnitIds = unitIds == null
                ? System.Array.Empty<int>()
                : (int[])unitIds.Clone();
        }
    }
}
