using System;
using BrileTec.Simulation.Core;

namespace BrileTec.Simulation.Input;

/// <summary>Reserves one portable-combat actor using the caller's authenticated local player identity.</summary>
internal sealed record ReservePortableCombatActorCommand(
    int Tick,
    int PlayerId,
    Guid ReservationId,
    int ArenaIndex,
    int SeatOrdinal,
    int TeamId,
    int CommandId = 0) : IOrderedCommand
{
    /// <summary>
    /// Reservations carry no source entity; the seat is bound to PlayerId instead.
    /// </summary>
    public int SourceEntityId => 0;
}

/// <summary>Executes portable reservation on the scheduler owner.</summary>
internal sealed class ReservePortableCombatActorCommandHandler
    : ISimulationCommandHandler<ReservePortableCombatActorCommand>
{
    /// <summary>
    /// Arena, seat and team are checked and applied by the world context, not here.
    /// </summary>
    public void Apply(
        ReservePortableCombatActorCommand command,
        SimulationCommandContext context)
        => context.Context.ApplyPortableCombatActorReservation(command);
}
