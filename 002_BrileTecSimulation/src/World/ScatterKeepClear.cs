/*
 * Builds, for one arena, a set of keep-out tests that decide where trees, bushes and props may not
 * go. ForArena first gathers world data into private lists: clear regions, footpath features,
 * active pad lanes and travel terminals. Only when the profile's grove openness is above zero does
 * it then roll up to two meadow circles with a seeded generator. After that the object is only
 * read: IsPlayGround tests the gathered shapes, IsSuppressed adds meadows and grove noise for
 * trees and bushes, and IsInsideMeadow and GroveDensity expose those parts alone. All random draws
 * come from seeds hashed from fixed strings and the arena index.
 */
using System;
using System.Collections.Generic;

using BrileTec.Shared.Procedural;

using Stride.Core.Mathematics;

namespace BrileTec.Simulation.World;

/// <summary>
/// Where detail scatter must stay out: the play-ground, rolled meadows, and the grove shaped by
/// <see cref="ScatterDensityProfile.GroveOpenness"/>.
/// </summary>
public sealed class ScatterKeepClear
{
    /// <summary>
    /// Extra margin (m) around each clear region's box, added on top of half the footprint.
    /// </summary>
    public const float ClearRegionPadding = 3f;

    /// <summary>
    /// Extra half-width (m) added only across a footpath's local Z axis. PlanMeadows also reuses
    /// this value when it pads and sizes blueprint rooms.
    /// </summary>
    public const float RoadPadding = 2.5f;

    /// <summary>Meadow radius (m).</summary>
    public const float MeadowRadius = 20f;

    /// <summary>Rolled meadow centres per arena.</summary>
    public const int MeadowsPerArena = 2;

    /// <summary>Minimum meadow-to-meadow centre distance (m).</summary>
    public const float MeadowMinSeparation = 46f;

    /// <summary>Spatial frequency of the grove's clearing noise (1 / 38).</summary>
    public const float GroveFrequency = 0.026315789f;

    /// <summary>
    /// Radius (m) kept clear around each travel terminal. A footprint adds half its size, so a 2 m
    /// piece must stay at least 7 m away.
    /// </summary>
    public const float TerminalKeepClearRadius = 6f;

    /// <summary>
    /// Upper bound on candidate rolls. PlanMeadows stops early once MeadowsPerArena meadows are
    /// placed, and places fewer if too many candidates are rejected.
    /// </summary>
    private const int MeadowAttempts = 48;
    /// <summary>
    /// Meadow centres are rolled in a ring between these fractions of the arena's half size, e.g.
    /// 55 m to 80 m from the centre for a 200 m arena.
    /// </summary>
    private const float MeadowInnerRingFactor = 0.55f;
    private const float MeadowOuterRingFactor = 0.80f;
    private readonly Vector3 _center;
    private readonly float _groveOpenness;
    private readonly ulong _groveSeed;
    /// <summary>
    /// Axis-aligned boxes in world space, already shifted by the cell padding.
    /// </summary>
    private readonly List<(float MinX, float MinZ, float MaxX, float MaxZ)> _clearRegions = new();
    /// <summary>
    /// Footpath centre, half extents and the precomputed cos/sin of its rotation, so queries need
    /// no trigonometry.
    /// </summary>
    private readonly List<(float X, float Z, float RadiusX, float RadiusZ, float Cos, float Sin)> _roads = new();
    /// <summary>
    /// Pad position, plus whether the lane runs along X (pads on the PosX or NegX edge).
    /// </summary>
    private readonly List<(float X, float Z, bool Horizontal)> _lanes = new();
    private readonly List<(float X, float Z)> _terminals = new();
    private readonly List<ScatterMeadow> _meadows = new();

    /// <summary>
    /// Private, so instances come only from ForArena, which fills the lists.
    /// </summary>
    private ScatterKeepClear(Vector3 center, float groveOpenness, ulong groveSeed)
    {
        _center = center;
        _groveOpenness = groveOpenness;
        _groveSeed = groveSeed;
    }

    /// <summary>
    /// Read-only view over the live list. It is empty when grove openness is zero or below, or when
    /// no candidate passed.
    /// </summary>
    public IReadOnlyList<ScatterMeadow> Meadows => _meadows;

    /// <summary>Collects the clear rules and rolls the meadows for one arena. Pure function of the world.</summary>
    public static ScatterKeepClear ForArena(
        int arenaIndex,
        Vector3 center,
        float arenaSize,
        MultiArenaLayout multiArena,
        ScatterDensityProfile profile)
    {
        // The layout is needed later by the feature planner and by the lake lookup in PlanMeadows.
        if (multiArena == null)
        {
            throw new ArgumentNullException(nameof(multiArena));
        }

        // The grove seed depends only on the arena index, so GroveDensity yields the same noise
        // field on every rebuild.
        ScatterKeepClear keepClear = new(
            center,
            profile.GroveOpenness,
            DeterministicRng.HashSeed("scatter-grove", arenaIndex));

        // The play-ground regions laid over the blueprint.
        const float cellPadding = 1.25f;
        foreach (ArenaClearRegion region in ArenaClearRegionCatalog.Regions(arenaIndex))
        {
            // Converts cell bounds to world coordinates around the arena centre, with each side
            // shifted by the cell padding.
            keepClear._clearRegions.Add((
                center.X + MultiArenaLayout.CellToLocal(region.MinX) - cellPadding,
                center.Z + MultiArenaLayout.CellToLocal(region.MinZ) - cellPadding,
                center.X + MultiArenaLayout.CellToLocal(region.MaxXExclusive) - cellPadding,
                center.Z + MultiArenaLayout.CellToLocal(region.MaxZExclusive) - cellPadding));
        }

        // Every footpath: the shared planner, so scatter skips exactly what gets worn ground.
        IReadOnlyList<ArenaTerrainFeature> features = ArenaTerrainFeaturePlanner.Plan(multiArena);
        for (int i = 0; i < features.Count; i++)
        {
            ArenaTerrainFeature feature = features[i];
            // Keeps only path-kind features that belong to this arena.
            if (feature.ArenaIndex != arenaIndex || !ArenaTerrainFeaturePlanner.IsPathKind(feature.Kind))
            {
                continue;
            }

            keepClear._roads.Add((
                feature.Center.X,
                feature.Center.Z,
                feature.RadiusX,
                feature.RadiusZ,
                MathF.Cos(feature.RotationRadians),
                MathF.Sin(feature.RotationRadians)));
        }

        // The active pads, out along their row or column.
        foreach (ArenaEdge edge in MultiArenaLayout.GetActivePadEdges(arenaIndex))
        {
            Vector3 pad = MultiArenaLayout.ComputePadPosition(center, arenaSize, edge);
            // PosX/NegX pads mark a horizontal lane and the others a vertical one. IsPlayGround
            // reads this flag to pick the axis of the strip.
            keepClear._lanes.Add((pad.X, pad.Z, edge is ArenaEdge.PosX or ArenaEdge.NegX));
        }

        // The travel terminals placed in this arena.
        foreach (TravelTerminal terminal in TravelTerminalCatalog.All)
        {
            if (terminal.Arena == arenaIndex)
            {
                // Terminal offsets are arena-local, so adding the centre moves them into world
                // space.
                keepClear._terminals.Add((center.X + terminal.LocalX, center.Z + terminal.LocalZ));
            }
        }

        // With openness at or below zero there are no meadows and IsSuppressed skips the grove
        // test, so detail is held back only by the play-ground.
        if (profile.GroveOpenness > 0f)
        {
            keepClear.PlanMeadows(arenaIndex, arenaSize, multiArena);
        }

        return keepClear;
    }

    /// <summary>True where a piece of that kind and footprint must not be raised.</summary>
    public bool IsSuppressed(ScatterKind kind, float x, float z, float footprint)
    {
        // Only trees and bushes count as detail. Every other kind is never suppressed here, even
        // on the play-ground.
        bool detail = kind is ScatterKind.Tree or ScatterKind.Bush;
        if (!detail)
        {
            return false;
        }

        if (IsPlayGround(x, z, footprint))
        {
            return true;
        }

        float halfFootprint = footprint * 0.5f;
        for (int i = 0; i < _meadows.Count; i++)
        {
            ScatterMeadow meadow = _meadows[i];
            float dx = x - meadow.X;
            float dz = z - meadow.Z;
            // The meadow circle is grown by half the footprint, so e.g. a 4 m tree is blocked
            // within 22 m of a meadow centre.
            float reach = meadow.Radius + halfFootprint;
            if (dx * dx + dz * dz < reach * reach)
            {
                return true;
            }
        }

        // The grove: below the openness floor on its own sparse noise a spot stays empty.
        return kind == ScatterKind.Tree
               && _groveOpenness > 0f
               && GroveDensity(x, z) < _groveOpenness;
    }

    /// <summary>
    /// True where no prop may be placed: the travel terminals, the clear regions, the footpaths and the
    /// pads' lanes. <see cref="IsSuppressed"/> builds detail scatter on top of this; the prop pass asks it
    /// directly.
    /// </summary>
    public bool IsPlayGround(float x, float z, float footprint)
    {
        float halfFootprint = footprint * 0.5f;

        for (int i = 0; i < _terminals.Count; i++)
        {
            float dx = x - _terminals[i].X;
            float dz = z - _terminals[i].Z;
            float reach = TerminalKeepClearRadius + halfFootprint;
            if (dx * dx + dz * dz < reach * reach)
            {
                return true;
            }
        }

        // AABB overlap with each clear region.
        for (int i = 0; i < _clearRegions.Count; i++)
        {
            (float minX, float minZ, float maxX, float maxZ) = _clearRegions[i];
            float reach = halfFootprint + ClearRegionPadding;
            // Box overlap with the region grown by halfFootprint + ClearRegionPadding on every
            // side, so a 2 m piece is blocked within 4 m of a region's edge.
            if (x + reach > minX && x - reach < maxX && z + reach > minZ && z - reach < maxZ)
            {
                return true;
            }
        }

        for (int i = 0; i < _roads.Count; i++)
        {
            (float rx, float rz, float radiusX, float radiusZ, float cos, float sin) = _roads[i];
            float dx = x - rx;
            float dz = z - rz;
            // Rotates the offset into the path's frame, where u runs along its local X and v along
            // its local Z.
            float u = dx * cos + dz * sin;
            float v = -dx * sin + dz * cos;
            // Rectangle test in that frame: half widths radiusX and radiusZ, each grown by half
            // the footprint, with RoadPadding added only across v.
            if (MathF.Abs(u) < radiusX + halfFootprint && MathF.Abs(v) < radiusZ + halfFootprint + RoadPadding)
            {
                return true;
            }
        }

        // Half-width (m) of the strip kept clear along each pad's lane.
        const float laneStrip = 10.25f;

        for (int i = 0; i < _lanes.Count; i++)
        {
            (float px, float pz, bool horizontal) = _lanes[i];
            if (horizontal)
            {
                // The strip covers only the half of the arena on the pad's side of the centre, and
                // a piece straddling the centre line counts too. E.g. a pad with x greater than
                // the centre blocks points to the right of centre with |z - pad z| < 10.25 + half
                // footprint.
                bool outward = MathF.Sign(x - _center.X) == MathF.Sign(px - _center.X)
                               || MathF.Abs(x - _center.X) < halfFootprint;
                if (outward && MathF.Abs(z - pz) < laneStrip + halfFootprint)
                {
                    return true;
                }
            }
            else
            {
                // Only on the pad's side of the arena centre.
                bool outward = MathF.Sign(z - _center.Z) == MathF.Sign(pz - _center.Z)
                               || MathF.Abs(z - _center.Z) < halfFootprint;
                if (outward && MathF.Abs(x - px) < laneStrip + halfFootprint)
                {
                    return true;
                }
            }
        }

        return false;
    }

    public float GroveDensity(float x, float z)
    {
        // Maps the noise sample s to 0.5 + 0.5s. E.g. s = 0.2 gives 0.6, which is above an
        // openness of 0.33, so a tree there is kept.
        return 0.5f + (0.5f * EnvironmentNoise.SampleHeight(x, z, _groveSeed, GroveFrequency, 1f));
    }

    /// <summary>True when <paramref name="x"/>/<paramref name="z"/> is inside any rolled meadow.</summary>
    public bool IsInsideMeadow(float x, float z)
    {
        // A plain circle test with no footprint, unlike the meadow test in IsSuppressed.
        for (int i = 0; i < _meadows.Count; i++)
        {
            float dx = x - _meadows[i].X;
            float dz = z - _meadows[i].Z;
            if (dx * dx + dz * dz < _meadows[i].Radius * _meadows[i].Radius)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Rejection sampling: a roll is dropped if it lies near a blueprint room, inside the lake
    /// grown by a meadow radius, or closer than MeadowMinSeparation to an earlier meadow.
    /// </summary>
    private void PlanMeadows(int arenaIndex, float arenaSize, MultiArenaLayout multiArena)
    {
        float half = arenaSize * 0.5f;
        float road = RoadPadding;

        // A meadow must not roll onto the arena's own lake.
        bool hasLake = WaterTerrainPlanner.TryResolveLakeForArena(multiArena, arenaIndex, out WaterZone lake);

        // Seeded from the arena index, so the sequence of rolls, and thus the meadows, repeat for
        // the same arena.
        DeterministicRng rng = new(
            DeterministicRng.HashSeed("scatter-meadow", arenaIndex),
            15726070495360670683UL);

        // The loop ends at 48 rolls or 2 meadows, whichever comes first.
        for (int attempt = 0; attempt < MeadowAttempts && _meadows.Count < MeadowsPerArena; attempt++)
        {
            float angle = rng.NextRange(0f, MathF.PI * 2f);
            float radius = rng.NextRange(half * MeadowInnerRingFactor, half * MeadowOuterRingFactor);
            float x = _center.X + (MathF.Cos(angle) * radius);
            float z = _center.Z + (MathF.Sin(angle) * radius);

            bool reject = false;

            // Never over a placed landmark.
            foreach (BlueprintRoom room in ArenaBlueprintCatalog.Rooms(arenaIndex))
            {
                float minX = _center.X + MultiArenaLayout.CellToLocal(room.X) - road * 0.5f;
                float minZ = _center.Z + MultiArenaLayout.CellToLocal(room.Z) - road * 0.5f;
                // Clamping the candidate into the room's rectangle gives the room's closest point.
                // A distance of zero means the candidate is inside the room.
                float cx = Math.Clamp(x, minX, minX + (room.Width * road));
                float cz = Math.Clamp(z, minZ, minZ + (room.Depth * road));
                float dx = x - cx;
                float dz = z - cz;
                // Rejects when that point is closer than MeadowRadius + road, which is 22.5 m.
                if (dx * dx + dz * dz < (MeadowRadius + road) * (MeadowRadius + road))
                {
                    reject = true;
                    break;
                }
            }

            if (!reject && hasLake)
            {
                // Normalised ellipse test with each lake radius widened by MeadowRadius; a sum
                // below 1 means the meadow disc would reach the lake. E.g. radii 30/20 become
                // 50/40, and a candidate 30 m east of the lake centre gives 0.36 and is rejected.
                float ex = (x - lake.Center.X) / (lake.RadiusX + MeadowRadius);
                float ez = (z - lake.Center.Z) / (lake.RadiusZ + MeadowRadius);
                reject = (ex * ex) + (ez * ez) < 1f;
            }

            for (int i = 0; i < _meadows.Count && !reject; i++)
            {
                float dx = x - _meadows[i].X;
                float dz = z - _meadows[i].Z;
                // Centres closer than 46 m are rejected, so two 20 m meadows keep a gap of at
                // least 6 m.
                reject = (dx * dx) + (dz * dz) < MeadowMinSeparation * MeadowMinSeparation;
            }

            if (!reject)
            {
                _meadows.Add(new ScatterMeadow(x, z, MeadowRadius));
            }
        }
    }
}
