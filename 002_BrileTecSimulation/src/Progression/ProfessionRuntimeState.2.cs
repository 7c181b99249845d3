/*
 * Mutable value type holding a profession's level and experience.
 */
namespace BrileTec.Simulation.Progression;

public struct ProfessionRuntimeState
{
    public int Level;
    public int Experience;
}
