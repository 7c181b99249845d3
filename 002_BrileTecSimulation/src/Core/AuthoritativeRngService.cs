/*
 * Builds per-scope random streams from the region seed by folding the stream tag, tick and three
 * optional scope values into it in a fixed order, so equal inputs give equal streams whatever else
 * was drawn before.
 */
namespace BrileTec.Simulation.Core;


public sealed class AuthoritativeRngService : IAuthoritativeRng {
  private readonly ulong _baseSeed;

  public AuthoritativeRngService(RegionSimulationContext regionContext) {
    _baseSeed = regionContext.Seed;
  }

  public DeterministicRandomStream CreateScopedStream(
    uint streamTag,
    int tick,
    int scopeA = 0,
    int scopeB = 0,
    int scopeC = 0) {
    var stateSeed = _baseSeed;
    stateSeed = Mix(stateSeed, streamTag);
    // Negative values keep their bit pattern, so -1 mixes as 0xFFFFFFFF.
    stateSeed = Mix(stateSeed, unchecked((uint)tick));
    stateSeed = Mix(stateSeed, unchecked((uint)scopeA));
    stateSeed = Mix(stateSeed, unchecked((uint)scopeB));
    stateSeed = Mix(stateSeed, unchecked((uint)scopeC));

    return new DeterministicRandomStream(stateSeed);
  }

  private static ulong Mix(ulong current, uint value) {
    var mixed = current ^ value;
    mixed ^= mixed >> 33;
    mixed *= 0xff51afd7ed558ccdUL;
    mixed ^= mixed >> 33;
    mixed *= 0xc4ceb9fe1a85ec53UL;
    mixed ^= mixed >> 33;
    // A zero mix result is swapped for a nonzero constant.
    return mixed == 0UL ? 0x9e3779b97f4a7c15UL : mixed;
  }
}
