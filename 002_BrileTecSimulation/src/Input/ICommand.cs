/*
 * Base command contract: every command exposes the simulation tick it targets.
 */
namespace BrileTec.Simulation.Input
{
    public interface ICommand
    {
        int Tick { get; }
    }
}
