/*
 * Base command contract: each command carries an int tick.
 */
namespace BrileTec.Simulation.Input;

public interface ICommand
{
    int Tick { get; }
}
