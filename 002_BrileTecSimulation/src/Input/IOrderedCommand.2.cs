/*
 * Command that also carries a source entity id and a command id.
 */
namespace BrileTec.Simulation.Input;

public interface IOrderedCommand : ICommand
{
    int SourceEntityId { get; }
    int CommandId { get; }
}
