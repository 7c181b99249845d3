using System;
using BrileTec.Shared.GameData;

namespace BrileTec.Simulation.Skills;

/// <summary>
/// Pure, allocation-free geometry for Summon cast-shaped summoned bands (Phase 1B).
/// </summary>
/// <remarks>
/// All placement values are deterministic: ordering, angular jitter, radial jitter and the
/// resolved spawn point contain no RNG consumption and no floating-point accumulation.
/// </remarks>
public static class SummonGeometry
{
    private const float GoldenAngleRadians = 2.399963f; // 137.5° in radians.

    /// <summary>Hard cap on units per single cast, on top of the caster's active cap.</summary>
    public const int MaxCountPerRaise = 24;

    /// <summary>Hard cap on the scatter radius, in metres.</summary>
    public const float MaxScatterRadius = 12f;

    /// <summary>
    /// Resolves the unit count for the cast rank, clamped to a sane range. Rank is 1-based and
    /// clamps to the known mastery tiers.
    /// </summary>
    public static int ResolveCount(SummonSpec spec, int rank)
    {
        ArgumentNullException.ThrowIfNull(spec);

        int[] table = spec.CountByRank;
        if (table is null || table.Length <= 0)
        {
            return 1;
        }

        // The rank is clamped into the table, so a rank of zero or less uses the first tier and a
        // rank past the end uses the last.
        int tier = Math.Clamp(rank, 1, table.Length) - 1;
        int value = table[tier];
        return Math.Clamp(value, 1, MaxCountPerRaise);
    }

    /// <summary>
    /// Resolves a deterministic spawn point for instance <paramref name="index"/> of
    /// <paramref name="count"/>, scattered inside <paramref name="scatterRadius"/> of the cast
    /// centre.
    /// </summary>
    /// <param name="instanceId">Stable band id for this raise; seeds hash-based angular jitter.</param>
    /// <param name="index">Zero-based instance ordinal within the band.</param>
    /// <param name="count">Total instances in the band (>= 1 to avoid divide-by-zero).</param>
    /// <param name="centerX">Cast centre X (world).</param>
    /// <param name="centerZ">Cast centre Z (world).</param>
    /// <param name="scatterRadius">Maximum placement distance from the centre.</param>
    /// <returns>Continuous world <c>(x, z)</c>.</returns>
    public static (float X, float Z) ResolveRisePoint(
        int instanceId,
        int index,
        int count,
        float centerX,
        float centerZ,
        float scatterRadius)
    {
        // A count of zero or less is treated as one, so the slot division below never divides by
        // zero and the index clamps to 0.
        int safeCount = Math.Max(1, count);
        int safeIndex = Math.Clamp(index, 0, safeCount - 1);
        float radius = Math.Clamp(scatterRadius, 0f, MaxScatterRadius);

        // Per-band base rotation, golden-angle spiral per instance, bounded jitter inside each slot.
        float baseAngle = (unchecked((uint)instanceId * 0x9E3779B1u) % 360u) * (MathF.PI / 180f);
        // Each instance gets an equal share of the full circle; the jitter is held to 90% of that
        // share. With 8 units a slot is about 0.785 rad, so the jitter stays within about ±0.353
        // rad.
        float slot = (MathF.PI * 2f) / safeCount;
        float angularJitter = (Unit(instanceId, safeIndex, 1) - 0.5f) * slot * 0.9f;
        float angle = baseAngle + (safeIndex * GoldenAngleRadians) + angularJitter;

        // Disc distribution: square-root the normalised radius so ring density stays uniform.
        float radialJitter = (Unit(instanceId, safeIndex, 2) - 0.5f) * 0.8f;
        // Each index gets its own radial band, (index + 0.5) / count, shifted by up to ±0.4 of one
        // band. With index 0 of 4 that is 0.125 ± 0.1, and the floor at zero keeps negative jitter
        // from going below the centre.
        float normalized = MathF.Max(0f, (safeIndex + 0.5f + radialJitter) / safeCount);
        // Clamping to 1 before the root keeps the last instance, with positive jitter, inside the
        // scatter radius.
        float distance = MathF.Sqrt(MathF.Min(1f, normalized)) * radius;
        float x = centerX + (MathF.Cos(angle) * distance);
        float z = centerZ + (MathF.Sin(angle) * distance);
        return (x, z);
    }

    /// <summary>Resolves the ongoing rise interval in simulation ticks.</summary>
    public static int ResolveRiseIntervalTicks(SummonSpec spec, int ticksPerSecond)
    {
        ArgumentNullException.ThrowIfNull(spec);
        int tps = Math.Max(1, ticksPerSecond);
        float seconds = spec.RiseIntervalSeconds;
        if (seconds < 0f)
        {
            seconds = 0f;
        }

        // The interval is never below one tick, so a zero interval still spaces rises one tick
        // apart. For example, 0.25 s at 20 tps rounds to 5 ticks.
        return Math.Max(1, (int)MathF.Round(seconds * tps));
    }

    /// <summary>Resolves the lifetime in simulation ticks.</summary>
    public static int ResolveLifetimeTicks(SummonSpec spec, int ticksPerSecond)
    {
        ArgumentNullException.ThrowIfNull(spec);
        int tps = Math.Max(1, ticksPerSecond);
        // The lifetime is clamped to between 1 and 300 seconds, so the result is never below one
        // second of ticks.
        float seconds = Math.Clamp(spec.LifetimeSeconds, 1f, 300f);
        return Math.Max(tps, (int)MathF.Round(seconds * tps));
    }

    /// <summary>
    /// Integer lattice + xorshift jitter in [0, 1). No floating-point accumulation feeds this.
    /// </summary>
    private static float Unit(int instanceId, int index, int channel)
    {
        unchecked
        {
            uint h = (uint)instanceId * 0x9E3779B1u;
            h ^= (uint)(index + 1) * 0x85EBCA77u;
            h ^= (uint)(channel + 1) * 0xC2B2AE3Du;
            // The shift-xor and multiply steps mix the high bits into the low 24 bits used below.
            h ^= h >> 15;
            h *= 2654435761u;
            h ^= h >> 13;
            // Keeping only the low 24 bits and dividing by 2^24 gives a value that is always below
            // 1.0 and exactly representable as a float.
            return ((h & 0xFFFFFFu) / 16777216f);
        }
    }
}
