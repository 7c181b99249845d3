/*
 * Tracks which targets each attack sequence has already hit, so a target counts only once per
 * sequence. First records a hit and reports whether it is new. Retain drops expired sequences and
 * extends expiry. WriteState sorts keys and targets so the bytes do not depend on hash order.
 */
namespace BrileTec.Simulation.Combat;

internal sealed class AttackTargetRollHistory
{
    private readonly Dictionary<int, Entry> _attacks = [];

    internal void Retain(int sequence, int untilTick, int tick)
    {
        // Only entries whose UntilTick is below tick are removed, so an entry expiring at exactly
        // tick survives this call.
        foreach (var expired in _attacks.Where(p => p.Value.UntilTick < tick).Select(p => p.Key).ToArray()) _attacks.Remove(expired);
        if (!_attacks.TryGetValue(sequence, out var entry)) _attacks.Add(sequence, entry = new Entry());
        // Math.Max means a later call never shortens an existing entry's expiry.
        entry.UntilTick = Math.Max(entry.UntilTick, untilTick);
    }

    internal bool First(int sequence, int target, bool player, int tick)
    {
        Retain(sequence, tick + 1, tick);
        // Player flag goes in the high 32 bits (1 for player, 2 otherwise), and the uint cast
        // stops a negative id from sign-extending. For example, player target 5 packs to
        // 0x1_0000_0005, distinct from non-player target 5.
        return _attacks[sequence].Targets.Add(((long)(player ? 1 : 2) << 32) | (uint)target);
    }

    internal void Clear() => _attacks.Clear();

    internal void WriteState(BinaryWriter writer)
    {
        writer.Write(_attacks.Count);
        if (_attacks.Count == 0) return;
        // With one entry, ordering cannot change the output, so the sort is skipped.
        if (_attacks.Count == 1)
        {
            foreach (var pair in _attacks) WriteEntry(writer, pair.Key, pair.Value);
            return;
        }
        foreach (var pair in _attacks.OrderBy(p => p.Key)) WriteEntry(writer, pair.Key, pair.Value);
    }

    private static void WriteEntry(BinaryWriter writer, int sequence, Entry entry)
    {
        writer.Write(sequence); writer.Write(entry.UntilTick); writer.Write(entry.Targets.Count);
        if (entry.Targets.Count <= 1)
        {
            foreach (long target in entry.Targets) writer.Write(target);
            return;
        }
        foreach (long target in entry.Targets.Order()) writer.Write(target);
    }

    private sealed class Entry { internal int UntilTick; internal readonly HashSet<long> Targets = []; }
}
