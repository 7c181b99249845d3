/*
 * Captures a world snapshot for the run named by runId.
 */
namespace BrileTec.Shared.Testing
{
    public interface IWorldStateProvider
    {
        RuntimeWorldSnapshot Capture(string runId);
    }
}
