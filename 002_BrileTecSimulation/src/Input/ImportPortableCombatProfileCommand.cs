using System;
using BrileTec.Simulation.Core;

namespace BrileTec.Simulation.Input;

/// <summary>Applies one authenticated profile envelope reserved for the asserted player.</summary>
internal sealed record ImportPortableCombatProfileCommand(
    int Tick,
    int SourceEntityId,
    Guid AdmissionId,
    string CanonicalBody,
    string PayloadSha256,
    int CommandId = 0) : IOrderedCommand;

/// <summary>Executes portable profile import on the scheduler owner.</summary>
internal sealed class ImportPortableCombatProfileCommandHandler
    : ISimulationCommandHandler<ImportPortableCombatProfileCommand>
{
    /// <summary>
    /// Import validation and application live in the world context; the handler only forwards the
    /// command so it runs on the scheduler owner in tick order.
    /// </summary>
    public void Apply(
        ImportPortableCombatProfileCommand command,
        SimulationCommandContext context)
        => context.Context.ApplyPortableCombatImport(command);
}
