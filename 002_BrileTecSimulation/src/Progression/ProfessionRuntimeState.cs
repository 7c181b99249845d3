/*
 * A mutable value type holding a profession level and experience, both zero by default.
 */
namespace BrileTec.Simulation.Progression
{
    public struct ProfessionRuntimeState
    {
        public int Level;
        public int Experience;
    }
}
