/*
 * Applies one command type within a simulation command context; the handler is contravariant in
 * TCommand.
 */
namespace BrileTec.Simulation.Input
{
    internal interface ISimulationCommandHandler<in TCommand> where TCommand : ICommand
    {
        void Apply(TCommand command, SimulationCommandContext context);
    }
}
