using System;
using BrileTec.Shared.AI;

namespace BrileTec.Simulation.Input;

/// <summary>
/// Orders the selected units. The unit id list is copied on construction; a null list becomes empty.
/// </summary>
public sealed class SelectedUnitOrderInputCommand : PlayerOrderedInputCommand
{
    /// <summary>
    /// The order every listed unit receives.
    /// </summary>
    public TacticalOrder Order { get; }
    public int[] UnitIds { get; }

    public SelectedUnitOrderInputCommand(int tick, int playerId, TacticalOrder order, int[]? unitIds, int commandId = 0)
        : base(tick, playerId, commandId)
    {
        Order = order;
        // Cloning means later changes to the caller's array cannot alter a queued command.
        UnitIds = unitIds is null ? Array.Empty<int>() : (int[])unitIds.Clone();
    }
}
