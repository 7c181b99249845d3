/*
 * Deterministic count, placement and timing math for summoned units. ResolveRisePoint lays units
 * along a golden-angle spiral around a center. Its start angle and its jitter come from integer
 * hashes of the instance id and unit index, so the same inputs always give the same point. The
 * interval and lifetime helpers convert spec seconds into whole ticks with lower bounds.
 */
using System;
using BrileTec.Shared.GameData;

namespace BrileTec.Simulation.Skills
{
    public static class SummonGeometry
    {
        private const float GoldenAngleRadians = 2.399963f; // ~137.5 degrees

        public const int MaxCountPerRaise = 24;

        public const float MaxScatterRadius = 12f;

        public static int ResolveCount(SummonSpec spec, int rank)
        {
            ArgumentNullException.ThrowIfNull(spec);
            int[] ladder = spec.CountByRank;
            if (ladder == null || ladder.Length == 0) return 1;
            // A rank below 1 uses the first ladder entry, and a rank past the end uses the last
            // entry. The chosen count is then held to 1..24.
            int index = Math.Clamp(rank, 1, ladder.Length) - 1;
            return Math.Clamp(ladder[index], 1, MaxCountPerRaise);
        }

        public static (float X, float Z) ResolveRisePoint(
            int instanceId, int index, int count, float centerX, float centerZ, float scatterRadius)
        {
            int total = Math.Max(1, count);
            int idx = Math.Clamp(index, 0, total - 1);
            float radius = Math.Clamp(scatterRadius, 0f, MaxScatterRadius);
            // The start rotation is the hashed instance id taken mod 360 whole degrees, so
            // different bands begin their spirals at different angles.
            float start = ((uint)(instanceId * unchecked((int)0x9E3779B1)) % 360u) * (MathF.PI / 180f);
            float evenStep = (MathF.Tau) / total;
            // Angular jitter is at most ±45% of an even share of the circle (0.5 * 0.9), which
            // keeps neighbours from swapping places.
            float angleJitter = (Unit(instanceId, idx, channel: 1) - 0.5f) * evenStep * 0.9f;
            float angle = start + idx * GoldenAngleRadians + angleJitter;
            float distanceJitter = (Unit(instanceId, idx, channel: 2) - 0.5f) * 0.8f;
            // The ring fraction has up to ±0.4 of jitter before dividing by the total. Taking its
            // square root spreads units evenly by area. With 4 units, index 0 and no jitter: ring
            // 0.125, so the distance is about 0.354 of the radius.
            float ring = MathF.Max(0f, (idx + 0.5f + distanceJitter) / total);
            float distance = MathF.Sqrt(MathF.Min(1f, ring)) * radius;
            return (centerX + MathF.Cos(angle) * distance, centerZ + MathF.Sin(angle) * distance);
        }

        public static int ResolveRiseIntervalTicks(SummonSpec spec, int ticksPerSecond)
        {
            ArgumentNullException.ThrowIfNull(spec);
            int tps = Math.Max(1, ticksPerSecond);
            float seconds = MathF.Max(0f, spec.RiseIntervalSeconds);
            // Zero seconds still gives a 1-tick spacing. For example, 0.25 s at 30 tps rounds 7.5
            // to 8 ticks.
            return Math.Max(1, (int)MathF.Round(seconds * tps));
        }

        public static int ResolveLifetimeTicks(SummonSpec spec, int ticksPerSecond)
        {
            ArgumentNullException.ThrowIfNull(spec);
            int tps = Math.Max(1, ticksPerSecond);
            // Lifetime is held to 1..300 seconds, so the result is always at least one second's
            // worth of ticks.
            float seconds = Math.Clamp(spec.LifetimeSeconds, 1f, 300f);
            return Math.Max(tps, (int)MathF.Round(seconds * tps));
        }

        private static float Unit(int instanceId, int index, int channel)
        {
            uint hash = (uint)(instanceId * unchecked((int)0x9E3779B1));
            hash ^= (uint)((index + 1) * unchecked((int)0x85EBCA77));
            hash ^= (uint)((channel + 1) * unchecked((int)0xC2B2AE3D));
            hash ^= hash >> 15;
            hash *= 0x9E3779B1u;
            hash ^= hash >> 13;
            // The low 24 bits divided by 2^24 give a value in [0, 1).
            return (hash & 0x00FFFFFFu) / 16_777_216.0f;
        }
    }
}
