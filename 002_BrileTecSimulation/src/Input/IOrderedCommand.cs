/*
 * A command that also names its source entity and carries a command id.
 */
namespace BrileTec.Simulation.Input
{
    public interface IOrderedCommand : ICommand
    {
        int SourceEntityId { get; }
        int CommandId { get; }
    }
}
