/*
 * Creates a random stream scoped by a tag, a tick and three optional scope values that default to
 * 0.
 */
namespace BrileTec.Simulation.Core;

public interface IAuthoritativeRng
{
    DeterministicRandomStream CreateScopedStream(uint streamTag, int tick, int scopeA = 0, int scopeB = 0, int scopeC = 0);
}
