/*
 * Three dispositions for command diagnostics. Refused is zero and so is the default.
 */
namespace BrileTec.Simulation.Input
{
    public enum SimulationCommandDiagnosticDisposition
    {
        Refused = 0,
        Ordinary = 1,
        PrivatePortable = 2,
    }
}
