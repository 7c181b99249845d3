namespace BrileTec.Simulation.Core;


/// <summary>
/// Small deterministic PRNG built around SplitMix64 so simulation consumers can
/// use per-tick/per-system streams without hidden call-order coupling.
/// </summary>
public sealed class DeterministicRandomStream {
  private ulong _state;

  public DeterministicRandomStream(ulong seed) {
    // A zero seed is replaced with a fixed constant, so seed 0 and that constant give the same
    // stream.
    _state = seed == 0UL ? 0x9e3779b97f4a7c15UL : seed;
  }

  public ulong NextUInt64() {
    unchecked {
      // The state advances by a fixed odd step and the output is then scrambled, so identical
      // seeds give identical sequences.
      _state += 0x9e3779b97f4a7c15UL;
      var value = _state;
      value = (value ^ (value >> 30)) * 0xbf58476d1ce4e5b9UL;
      value = (value ^ (value >> 27)) * 0x94d049bb133111ebUL;
      return value ^ (value >> 31);
    }
  }

  public int NextInt(int minInclusive, int maxExclusive) {
    // An empty or reversed range returns the minimum without consuming a value, which shifts later
    // draws.
    if (maxExclusive <= minInclusive) {
      return minInclusive;
    }

    // Modulo gives a slight bias when the range does not divide 2^64. Casting the difference to
    // long first would prevent overflow when the span exceeds int.MaxValue.
    var range = (ulong)(maxExclusive - minInclusive);
    return minInclusive + unchecked((int)(NextUInt64() % range));
  }

  public float NextFloat() {
    // Use the top 53 bits so the fractional float value is deterministic.
    return (float)((NextUInt64() >> 11) * (1.0 / (1UL << 53)));
  }

  public bool NextBool() {
    return (NextUInt64() & 1UL) == 1UL;
  }

  /// <summary>
  /// Split a child stream without relying on incidental ordering of calls.
  /// </summary>
  public DeterministicRandomStream Split(uint streamTag) {
    unchecked {
      // Consumes one value from the parent, so the child depends on the parent's position as well
      // as the tag.
      var next = NextUInt64() ^ ((ulong)streamTag * 0xd6e8feb86659fd93UL);
      return new DeterministicRandomStream(next);
    }
  }
}
