using System;
using System.Numerics;

namespace BrileTec.Simulation.AI
{
    /// <summary>
    /// Group-play formation parameters: a deterministic, loosely packed Vogel spiral
    /// over group slots, and a steady per-agent idle sway yaw.
    /// </summary>
    public static class LooseFormation
    {
        /// <summary>
        /// Offset of a group slot around the leader along a Vogel spiral:
        /// θ = slot × 2.3999631, r = spacing × √(slot+1).
        /// </summary>
        public static Vector2 Offset(int slot, float spacing)
        {
            if (slot < 0)
            {
                return Vector2.Zero;
            }

            // 2.3999631 radians is the golden angle, which spreads successive slots evenly without
            // lining them up.
            float angle = slot * 2.3999631f;
            // Slot 0 sits one spacing from the leader, not on top of it, because the root uses
            // slot+1.
            float radius = spacing * MathF.Sqrt(slot + 1);
            return new Vector2(MathF.Cos(angle) * radius, MathF.Sin(angle) * radius);
        }

        /// <summary>
        /// Idle sway yaw for a group member: a bounded steady value derived purely from
        /// the stable per-agent id and the server tick.
        /// </summary>
        public static float IdleYaw(int entityId, int tick)
        {
            // The sway period varies per agent, so the yaw holds steady within a period
            // instead of re-randomizing every tick.
            int interval = 150 + (int)((uint)entityId % 251u);
            // Negative ticks collapse to period 0.
            uint period = (uint)Math.Max(0, tick / interval);
            // This arithmetic wraps silently in the default unchecked context. The low 16 bits map
            // onto the range 0 to 2π, excluding 2π.
            uint hash = (uint)entityId * 0x9E3779B1u + period * 0x85EBCA77u;
            hash ^= hash >> 16;
            return (hash & 0xFFFFu) * (MathF.PI * 2f / 65536f);
        }
    }
}
