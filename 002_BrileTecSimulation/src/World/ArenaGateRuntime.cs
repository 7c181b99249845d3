using System;
using System.Collections.Generic;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.World;

/// <summary>
/// Pure per-tick advance of one arena gate. No Stride, no engine clock: callers pass tick counts
/// from the 20 Hz loop, so the same code runs the simulation and the tests.
/// </summary>
public static class ArenaGateRuntime
{
    public const int MaxCatchUpTicks = 10;

    /// <summary>Leaves start sweeping for anyone within this many metres of the doorway plane.</summary>
    public const float OpenRadius = 3.9f;

    /// <summary>
    /// Hysteresis band: once the leaf is open it holds open out to this radius.
    /// </summary>
    public const float CloseRadius = 5.2f;

    /// <summary>Seconds for the leaf to sweep from shut to fully open.</summary>
    public const float OpenSeconds = 0.3f;

    /// <summary>Seconds for the trailing close: same arc reversed.</summary>
    public const float CloseSeconds = 0.42f;

    /// <summary>Full sweep in radians (about 100 degrees).</summary>
    public const float SwingAngleRadians = 1.75f;

    /// <summary>Squared open radius, so interest hot spots need no per-tick sqrt.</summary>
    private const float OpenRadiusSq = OpenRadius * OpenRadius;

    private const float CloseRadiusSq = CloseRadius * CloseRadius;

    /// <summary>Below this the leaf is shut: close is a comparison, not arithmetic, at the end.</summary>
    private const float ShutEpsilon = 0.0005f;

    /// <summary>
    /// Outward leaf angle about the hinge: the leaf root offset rotated about Y and the omni leaf
    /// yawed by that angle sweep the same arc, already opened to the outside of the doorway.
    /// </summary>
    /// <param name="state">
    /// Runtime state for one gate. <see cref="ArenaGateState.OpenFraction" /> is $o$ in
    /// $[0,1]$, eased by <see cref="Advance" />. <see cref="ArenaGateState.SwingSign" /> is the
    /// latched outward sign (+1 or -1), or 0 when none is latched (treated as +1).
    /// </param>
    /// <returns>
    /// Radians, $\theta = s \cdot \text{SwingAngle} \cdot o$ with SwingAngle = 1.75.
    /// </returns>
    public static float ResolveLeafAngle(in ArenaGateState state)
    {
        var angle = state.OpenFraction * SwingAngleRadians;
        // The sign is 0 only while unlatched, and that case renders as a positive swing.
        var sign = state.SwingSign == 0 ? 1 : state.SwingSign;
        return angle * sign;
    }

    /// <summary>
    /// Advance the leaf by <paramref name="ticks" /> and return the updated state. Read the leaf
    /// pose with <see cref="ResolveLeafAngle" /> after apply.
    /// </summary>
    /// <param name="state">
    /// Input: last tick's <see cref="ArenaGateState" /> (open fraction $o$, sign, opening flag).
    /// </param>
    /// <param name="door">
    /// Authored doorway (hinges, leaf, trigger box). Defines doorway plane and hinge side used once
    /// when the floor-unjam sign latches.
    /// </param>
    /// <param name="probes">
    /// World-space XZ positions of ground humanoids inside the interest AABBs for this arena, or
    /// empty when nobody is nearby (gate eases shut by $1 / \ \mathrm{CloseSeconds}$ per second).
    /// </param>
    /// <param name="ticks">Fixed simulation ticks since last apply.</param>
    /// <param name="tickRate">Tick rate in Hz, normally 20.</param>
    public static ArenaGateState Advance(ArenaGateState state, in DoorDefinition door, IReadOnlyList<Vector2> probes, int ticks, int tickRate)
    {
        // Zero or negative tick counts leave the state untouched, including the latch.
        if (ticks <= 0)
        {
            return state;
        }

        var rate = tickRate > 0 ? tickRate : 50;
        // For example, 2 ticks at 20 Hz give 0.1 s.
        var elapsed = ticks / (float)rate;
        var wantOpen = ResolveWantOpen(state, door, probes, out var nearestPerpendicular);

        // The sign can change only while the leaf is shut. A moving leaf never flips sides when
        // the nearest probe crosses the doorway plane.
        if (state.OpenFraction <= ShutEpsilon)
        {
            if (wantOpen)
            {
                if (state.SwingSign == 0)
                {
                    state.SwingSign = ResolveSwingSign(door, nearestPerpendicular);
                }
            }
            else
            {
                // Clearing the latch while shut and idle lets the next opening pick its side from
                // whoever approaches.
                state.SwingSign = 0;
            }
        }

        state.Opening = wantOpen;
        // At 0.1 s, opening advances 0.1 / 0.3 ≈ 0.333 and closing retreats 0.1 / 0.42 ≈ 0.238.
        // The 0.001 floor keeps a zero duration from dividing by zero.
        var progress = elapsed / MathF.Max(0.001f, wantOpen ? OpenSeconds : CloseSeconds);
        state.OpenFraction = wantOpen
            ? MathF.Min(1f, state.OpenFraction + progress)
            : MathF.Max(0f, state.OpenFraction - progress);

        // A residual fraction snaps to exactly 0 and the latch is released. The check above then
        // treats the gate as shut on the next tick.
        if (state.OpenFraction <= ShutEpsilon)
        {
            state.OpenFraction = 0f;
            state.SwingSign = 0;
        }

        return state;
    }

    /// <summary>
    /// Decides whether the gate should be opening toward fully open or closing toward shut, and finds
    /// the nearest probe that still supports a <see cref="ArenaGateState.Opening" /> intent for
    /// floor-unjam sign capture.
    /// </summary>
    /// <param name="state">Current gate state (no mutation).</param>
    /// <param name="door">Doorway rectangle for distance-to-plane.</param>
    /// <param name="probes">Humanoid XZ samples in interest.</param>
    /// <param name="nearestPerpendicular">
    /// Out: signed offset across the doorway plane at the winning probe (meters), or 0 if none.
    /// </param>
    private static bool ResolveWantOpen(in ArenaGateState state, in DoorDefinition door, IReadOnlyList<Vector2> probes, out float nearestPerpendicular)
    {
        nearestPerpendicular = 0f;
        if (probes is null || probes.Count == 0)
        {
            return false;
        }

        // Once open, the wider close radius applies. A probe between 3.9 m and 5.2 m keeps an open
        // leaf open but cannot start a shut one.
        var opening = state.OpenFraction > ShutEpsilon;
        var radiusSq = opening ? CloseRadiusSq : OpenRadiusSq;
        var best = float.MaxValue;
        var found = false;
        for (var i = 0; i < probes.Count; i++)
        {
            var dx = probes[i].X - door.Center.X;
            var dz = probes[i].Y - door.Center.Z;
            var distanceSq = ResolveDistanceSquaredToDoorway(door, dx, dz);
            // The strict comparison keeps the first of equally near probes, so the perpendicular
            // comes from that one.
            if (distanceSq > radiusSq || distanceSq >= best)
            {
                continue;
            }

            best = distanceSq;
            found = true;
            // Only the component across the doorway plane matters for the side: dz when the door
            // spans X, dx otherwise.
            nearestPerpendicular = door.SpansX ? dz : dx;
        }

        return found;
    }

    /// <summary>
    /// Squared distance from a door-local $(dx, dz)$ vector to the nearest point on the doorway
    /// rectangle. A point inside the rectangle contributes zero, so the gate opens when any humanoid
    /// is under the opening rather than inside its depth band: exactly the jam case.
    /// </summary>
    private static float ResolveDistanceSquaredToDoorway(in DoorDefinition door, float dx, float dz)
    {
        var halfAlong = (door.SpansX ? door.Size.X : door.Size.Z) * 0.5f;
        var halfAcross = (door.SpansX ? door.Size.Z : door.Size.X) * 0.5f;
        // Negative means within the span. For example, a 4 m span with dx = 3 gives 3 − 2 = 1 m
        // outside along the plane.
        var alongPlane = MathF.Abs(door.SpansX ? dx : dz) - halfAlong;
        var acrossPlane = MathF.Abs(door.SpansX ? dz : dx) - halfAcross;
        var outsideAlong = MathF.Max(0f, alongPlane);
        var outsideAcross = MathF.Max(0f, acrossPlane);
        return (outsideAlong * outsideAlong) + (outsideAcross * outsideAcross);
    }

    /// <summary>
    /// Outward hinge sign for the floor-unjam case, where the rotation is captured once while shut.
    /// Everything else keeps a latch that was recorded by that capture.
    /// </summary>
    private static sbyte ResolveSwingSign(in DoorDefinition door, float nearestPerpendicular)
    {
        // A probe exactly on the plane counts as the positive side. Z-spanning doors negate the
        // sign so the leaf still swings away from the approaching side.
        var outwardPositive = nearestPerpendicular >= 0f ? (sbyte)1 : (sbyte)-1;
        return door.SpansX ? outwardPositive : (sbyte)-outwardPositive;
    }
}
