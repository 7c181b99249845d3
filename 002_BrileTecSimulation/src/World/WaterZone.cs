/*
 * Tests whether an X/Z point is water: it must be on the zone's arena, inside the axis-aligned
 * ellipse around Center, and on no island, so islands cut holes out of the ellipse. Non-positive
 * radii make the zone hold nothing, and null Islands means no islands.
 */
using System;
using System.Collections.Generic;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.World
{
    public readonly record struct WaterZone(
        int ArenaIndex,
        Vector3 Center,
        float RadiusX,
        float RadiusZ,
        float MovementMultiplier,
        IReadOnlyList<WaterIsland> Islands)
    {
        public bool Contains(float worldX, float worldZ, int arenaIndex)
        {
            if (arenaIndex != ArenaIndex || RadiusX <= 0f || RadiusZ <= 0f)
            {
                return false;
            }
            // Scales the point into a unit circle: Center.X 10, RadiusX 4 and worldX 14 give x =
            // 1, which still counts as inside when worldZ equals Center.Z.
            float x = (worldX - Center.X) / RadiusX;
            float z = (worldZ - Center.Z) / RadiusZ;
            if ((x * x) + (z * z) > 1f)
            {
                return false;
            }
            return !ContainsIsland(worldX, worldZ);
        }

        public bool ContainsIsland(float worldX, float worldZ)
        {
            if (Islands is null)
            {
                return false;
            }
            for (int i = 0; i < Islands.Count; i++)
            {
                if (Islands[i].Contains(worldX, worldZ))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
