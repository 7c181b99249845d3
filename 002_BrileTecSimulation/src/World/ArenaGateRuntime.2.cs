using System;
using System.Collections.Generic;

namespace BrileTec.Simulation.World;

/// <summary>
/// Single-source-of-truth for gate animation timing + state transition.
///
/// All methods below are pure state transforms — no I/O and no per-call buffer
/// allocation.
/// </summary>
public static class ArenaGateRuntime
{
    /// <summary>
    /// Hard cap on the catch-up window for one advance call.
    /// </summary>
    public const int MaxCatchUpTicks = 10;

    /// <summary>Player proximity that triggers OPENING while the gate is shut.</summary>
    public const float OpenRadius = 3.9f;

    /// <summary>Player proximity that keeps an open gate from CLOSING. Outer ring so
    /// a player walking INTO the doorway doesn't snap the leaf shut mid-pass.</summary>
    public const float CloseRadius = 5.2f;

    /// <summary>OpenFraction goes 0→1 over this window.</summary>
    public const float OpenSeconds = 0.3f;

    /// <summary>OpenFraction goes 1→0 over this window. Slightly slower than open
    /// so the leaf reads as "settling" rather than "slamming".</summary>
    public const float CloseSeconds = 0.42f;

    /// <summary>Hinge swing cap. 1.75 rad ≈ 100°.</summary>
    public const float SwingAngleRadians = 1.75f;

    /// <summary>Squared versions of OpenRadius/CloseRadius — the inner loop
    /// compares squared distance and never sqrts.</summary>
    private const float OpenRadiusSq = OpenRadius * OpenRadius;

    private const float CloseRadiusSq = CloseRadius * CloseRadius;

    /// <summary>If OpenFraction is at or below this the gate is treated as fully closed.</summary>
    private const float ShutEpsilon = 0.0005f;

    /// <summary>
    /// Public read accessor used by renderers so the visual angle stays consistent
    /// across a single source of truth (open fraction * swing cap * sign). Returns
    /// 0 for fully-shut gates.
    /// </summary>
    public static float ResolveLeafAngle(in ArenaGateState state)
    {
        float magnitude = state.OpenFraction * SwingAngleRadians;
        return magnitude * (state.SwingSign == 0 ? 1 : state.SwingSign);
    }

    /// <summary>
    /// Advance a single gate state by <paramref name="ticks"/> ticks of authoritative
    /// sim time. The gate opens while any of the <paramref name="probes"/> is within
    /// range of the <paramref name="door"/> footprint and closes otherwise.
    /// </summary>
    /// <returns>The advanced state.</returns>
    public static ArenaGateState Advance(
        ArenaGateState state,
        in DoorDefinition door,
        IReadOnlyList<Stride.Core.Mathematics.Vector2> probes,
        int ticks,
        int tickRate)
    {
        // Zero or negative ticks return the state unchanged, so an empty catch-up call never
        // re-arms or clears the swing sign.
        if (ticks <= 0) return state;

        // A non-positive tick rate falls back to 50, so 5 ticks count as 0.1 s instead of dividing
        // by zero.
        int rate = tickRate > 0 ? tickRate : 50;
        float elapsed = ticks / (float)rate;

        // Runs before the shut check because it also supplies the perpendicular offset used to
        // pick the swing side.
        bool wantOpen = ResolveWantOpen(in state, in door, probes, out float nearestPerp);

        // Re-arm the swing direction when a fully-shut gate is woken by a player.
        if (state.OpenFraction <= ShutEpsilon)
        {
            if (wantOpen)
            {
                // The sign is set only on the first wake from shut, so the leaf keeps its side for
                // the rest of that swing.
                if (state.SwingSign == 0) state.SwingSign = ResolveSwingSign(in door, nearestPerp);
            }
            else
            {
                state.SwingSign = 0;
            }
        }

        state.Opening = wantOpen;

        // The durations are wall-clock seconds for a full open or close, not a
        // fixed tick count.
        float delta = elapsed / MathF.Max(0.001f, wantOpen ? OpenSeconds : CloseSeconds);
        state.OpenFraction = wantOpen
            ? MathF.Min(1f, state.OpenFraction + delta)
            : MathF.Max(0f, state.OpenFraction - delta);

        // Snaps near-zero values to exactly 0 and drops the sign so the next open picks its side
        // again.
        if (state.OpenFraction <= ShutEpsilon)
        {
            state.OpenFraction = 0f;
            state.SwingSign = 0;
        }

        return state;
    }

    private static bool ResolveWantOpen(
        in ArenaGateState state,
        in DoorDefinition door,
        IReadOnlyList<Stride.Core.Mathematics.Vector2> probes,
        out float nearestPerpendicular)
    {
        nearestPerpendicular = 0f;
        if (probes is null || probes.Count == 0) return false;

        bool currentlyOpen = state.OpenFraction > ShutEpsilon;
        // Hysteresis: a gate that is already open stays open out to 5.2, while a shut one waits
        // until someone is within 3.9.
        float thresholdSq = currentlyOpen ? CloseRadiusSq : OpenRadiusSq;

        float nearestSq = float.MaxValue;
        bool sawIn = false;

        for (int i = 0; i < probes.Count; i++)
        {
            float dx = probes[i].X - door.Center.X;
            // Probe Y is compared with door Z, since probes are ground-plane X/Z positions.
            float dz = probes[i].Y - door.Center.Z;
            float distSq = ResolveDistanceSquaredToDoorway(in door, dx, dz);
            if (distSq > thresholdSq) continue;
            // Keeps only the closest qualifying probe, and its offset decides the swing side; on
            // equal distances the earlier probe wins.
            if (distSq >= nearestSq) continue;

            nearestSq = distSq;
            sawIn = true;
            nearestPerpendicular = door.SpansX ? dz : dx;
        }

        return sawIn;
    }

    private static float ResolveDistanceSquaredToDoorway(in DoorDefinition door, float dx, float dz)
    {
        // Measure against the gate leaf footprint, not just the doorway center.
        // Wide doors should still react when a player is straddling the threshold.
        float halfAlong = (door.SpansX ? door.Size.X : door.Size.Z) * 0.5f;
        float halfPerpendicular = (door.SpansX ? door.Size.Z : door.Size.X) * 0.5f;

        // Distance is zero anywhere inside the footprint. For example, a 4-wide door with a probe
        // 3 along and 0 across gives (3 − 2)² = 1.
        float alongAbs = MathF.Abs(door.SpansX ? dx : dz) - halfAlong;
        float perpAbs = MathF.Abs(door.SpansX ? dz : dx) - halfPerpendicular;
        float clampedAlong = MathF.Max(0f, alongAbs);
        float clampedPerp = MathF.Max(0f, perpAbs);
        return clampedAlong * clampedAlong + clampedPerp * clampedPerp;
    }

    private static sbyte ResolveSwingSign(in DoorDefinition door, float nearestPerpendicular)
    {
        // The sign follows the side of the doorway the nearest player stands on,
        // flipped for doors that do not span the X axis.
        sbyte baseSign = nearestPerpendicular >= 0f ? (sbyte)1 : (sbyte)(-1);
        // For doors that do not span X, the perpendicular axis is X, so the sign is inverted to
        // match their hinge orientation.
        return door.SpansX ? baseSign : (sbyte)(-baseSign);
    }
}
