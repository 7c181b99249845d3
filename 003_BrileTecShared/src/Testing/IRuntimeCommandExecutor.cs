/*
 * Runs one runtime test step and reports how dispatch went.
 */
namespace BrileTec.Shared.Testing
{
    public interface IRuntimeCommandExecutor
    {
        RuntimeCommandDispatchResult Execute(RuntimeTestStep step, RuntimeObservationToken observationToken);
    }
}
