/*
 * Internal contract that applies one command type against a simulation command context.
 */
namespace BrileTec.Simulation.Input;

internal interface ISimulationCommandHandler<in TCommand> where TCommand : ICommand
{
    void Apply(TCommand command, SimulationCommandContext context);
}
