/*
 * Plans a deterministic scatter of trees, rocks and bushes around an arena centre, and supplies
 * the footprint and collision sizes those placements need. Plan seeds a DeterministicRng from the
 * quantised centre and samples candidates in a ring. It rejects any candidate that crowds an
 * earlier placement, then a second pass adds bush companions near accepted trees.
 * ResolveMaxPerArena sets the count, ScatterFootprint sets spacing, and separate helpers test a
 * placement against a pad, a lake ellipse or large walls. Rock shape and collision are re-derived
 * from position alone, so one placement always yields the same rock.
 */
using System;
using System.Collections.Generic;

namespace BrileTec.Shared.Procedural;

public static class EnvironmentScatterPlanner
{
    /// <summary>
    /// Placement count for a 140-unit reference arena at multiplier 1; ResolveMaxPerArena scales it
    /// by area.
    /// </summary>
    public const int MaxPerArena = 44;

    public const float MinSpacing = 2.2f;

    /// <summary>
    /// Gap added on top of the mean of two footprints in Plan's main spacing test.
    /// </summary>
    public const float ScatterSpacingSafety = 0.9f;

    public const float InnerRingFactor = 0.6f;

    /// <summary>
    /// Outer sampling radius as a fraction of half the arena size; Plan takes the inner radius from
    /// the profile, not from InnerRingFactor.
    /// </summary>
    public const float OuterRingFactor = 0.92f;

    /// <summary>
    /// Plan allows this many candidate draws per target placement, so crowded arenas can return
    /// fewer placements than the cap.
    /// </summary>
    private const int AttemptsPerSlot = 6;

    private const ulong ScatterSeedSalt = 0x5CA77E5UL;

    public const float TreeShareDefault = 0.7f;

    /// <summary>
    /// Kind rolls below the tree share become trees, rolls below this value become rocks, and any
    /// other roll becomes a bush.
    /// </summary>
    private const float RockRollMax = 1f;

    public const bool LooseRockScatterEnabled = true;

    public static bool IsLooseRockScatterEnabled => LooseRockScatterEnabled;

    public const float TreeMinScale = 3.6f;

    public const float TreeMaxScale = 6.2f;

    public const float RockMinScale = 1.2f;

    public const float RockMaxScale = 3f;

    public const float BushMinScale = 1f;

    public const float BushMaxScale = 1.6f;

    public const float RockHalfWidthMin = 0.44f;

    public const float RockHalfWidthMax = 0.52f;

    public const float RockHalfHeightMin = 0.22f;

    public const float RockHalfHeightMax = 0.32f;

    /// <summary>
    /// ResolveRockHalfExtents caps the half height at half this value.
    /// </summary>
    public const float RockMaxVisualHeight = 1.1f;

    public const float RockCollisionXZInset = 0.88f;

    public const float SpawnScatterClearancePadding = 3.5f;

    /// <summary>
    /// A salt distinct from ScatterSeedSalt, so a rock's shape seed differs from the arena seed
    /// even at the same position.
    /// </summary>
    private const ulong RockShapeSeedSalt = 82UL;

    [Obsolete("Rock collision height is per placement; use ResolveRockCollisionBox.")]
    public const float RockCollisionHeight = 1.5f;

    /// <summary>
    /// Derives half extents from position, so repeated calls for one placement agree. With scale 3
    /// both widths fall between 1.32 and 1.56, and every height draw of 0.66 to 0.96 is capped to
    /// 0.55.
    /// </summary>
    public static (float halfWidthX, float halfHeight, float halfWidthZ) ResolveRockHalfExtents(
        float x,
        float z,
        float scale)
    {
        var rng = new DeterministicRng(
            PositionSeed(x, z, RockShapeSeedSalt),
            15726070495360670683UL);
        // The draw order of width, depth, then height is part of the result; reordering it changes
        // every rock's shape.
        float halfW = scale * rng.NextRange(RockHalfWidthMin, RockHalfWidthMax);
        float halfD = scale * rng.NextRange(RockHalfWidthMin, RockHalfWidthMax);
        float halfH = System.MathF.Min(
            scale * rng.NextRange(RockHalfHeightMin, RockHalfHeightMax),
            RockMaxVisualHeight * 0.5f);
        return (halfW, halfH, halfD);
    }

    public static ScatterRockCollisionBox ResolveRockCollisionBox(float x, float z, float scale)
    {
        (float halfW, float halfH, float halfD) = ResolveRockHalfExtents(x, z, scale);
        // Passes halfH as the vertical position and the full height halfH*2, as the trunk box
        // does. The horizontal sizes are full widths shrunk by the inset.
        return new ScatterRockCollisionBox(
            x,
            halfH,
            z,
            halfW * 2f * RockCollisionXZInset,
            halfH * 2f,
            halfD * 2f * RockCollisionXZInset);
    }

    /// <summary>
    /// 1.04 is twice RockHalfWidthMax, so the footprint spans the widest possible visual rock.
    /// </summary>
    public static float RockCollisionFootprint(float scale) => 1.04f * scale;

    public const bool SolidTreeTrunksEnabled = true;

    public const float TreeTrunkCollisionWidthFactor = 0.09f;

    public const float TreeTrunkCollisionHeightFactor = 1.1f;

    /// <summary>
    /// Builds a square column; scale 5 gives width 0.45, height 5.5 and vertical position 2.75.
    /// </summary>
    public static ScatterRockCollisionBox ResolveTreeTrunkCollisionBox(float x, float z, float scale)
    {
        float width = scale * TreeTrunkCollisionWidthFactor;
        float height = scale * TreeTrunkCollisionHeightFactor;
        return new ScatterRockCollisionBox(
            x,
            height * 0.5f,
            z,
            width,
            height,
            width);
    }

    public const float RockLakeShorePadding = 1.5f;

    public const float RockPadClearRadius = 7.5f;

    /// <summary>
    /// Either test alone suppresses the rock; each one runs only when its flag is set.
    /// </summary>
    public static bool IsRockSuppressed(
        float rockX,
        float rockZ,
        float footprint,
        bool hasPad,
        float padX,
        float padZ,
        bool hasLake,
        float lakeCenterX,
        float lakeCenterZ,
        float lakeRadiusX,
        float lakeRadiusZ)
    {
        if (hasPad)
        {
            // Pad clearance is an axis-aligned square with half size footprint/2 plus 7.5, not a
            // circle.
            float clearX = footprint * 0.5f + RockPadClearRadius;
            float clearZ = footprint * 0.5f + RockPadClearRadius;
            if (System.MathF.Abs(rockX - padX) < clearX && System.MathF.Abs(rockZ - padZ) < clearZ)
            {
                return true;
            }
        }

        if (hasLake)
        {
            // Grows both lake radii by half the footprint plus shore padding, so radii 10 and 6
            // with footprint 2 become 12.5 and 7.5. A point exactly on the grown boundary counts
            // as suppressed.
            float grownX = lakeRadiusX + (footprint * 0.5f + RockLakeShorePadding);
            float grownZ = lakeRadiusZ + (footprint * 0.5f + RockLakeShorePadding);
            float nx = (rockX - lakeCenterX) / grownX;
            float nz = (rockZ - lakeCenterZ) / grownZ;
            if (nx * nx + nz * nz <= 1f)
            {
                return true;
            }
        }

        return false;
    }

    public const float WallScatterOverlapClearance = 0.4f;

    public static bool IsScatterOverlapsWall(
        float x,
        float z,
        float footprint,
        float wallCenterX,
        float wallCenterZ,
        float wallSizeX,
        float wallSizeZ,
        float clearance = WallScatterOverlapClearance)
    {
        // Expanded-rectangle test with strict comparisons, so a placement exactly at the expanded
        // edge does not overlap.
        float wx = wallSizeX * 0.5f + footprint * 0.5f + clearance;
        float wz = wallSizeZ * 0.5f + footprint * 0.5f + clearance;
        return System.MathF.Abs(x - wallCenterX) < wx && System.MathF.Abs(z - wallCenterZ) < wz;
    }

    public const float WallClearPadding = 1.5f;

    public const float BigWallMinLength = 12f;

    public static float TreeFootprint(float scale) => scale * TreeFootprintFactor;

    public static float BushFootprint(float scale) => scale * 0.5f;

    public const float TreeFootprintFactor = 0.65f;

    /// <summary>
    /// Any kind other than Tree or Rock is sized as a bush.
    /// </summary>
    public static float ScatterFootprint(ScatterKind kind, float scale) => kind switch
    {
        ScatterKind.Tree => TreeFootprint(scale),
        ScatterKind.Rock => RockCollisionFootprint(scale),
        _ => BushFootprint(scale),
    };

    public static bool IsScatterSuppressedByWall(
        float x,
        float z,
        float footprint,
        float wallCenterX,
        float wallCenterZ,
        float wallSizeX,
        float wallSizeZ,
        float clearance = WallClearPadding)
    {
        // Walls whose longer side is under 12 never suppress scatter.
        if (System.MathF.Max(wallSizeX, wallSizeZ) < BigWallMinLength)
        {
            return false;
        }

        return IsScatterOverlapsWall(
            x, z, footprint, wallCenterX, wallCenterZ, wallSizeX, wallSizeZ, clearance);
    }

    /// <summary>
    /// Scales MaxPerArena by arena area relative to 140 and by the profile multiplier, then clamps
    /// to the profile cap. An arena of 70 at multiplier 1 gives 44 * 0.25 = 11; a negative
    /// multiplier or cap yields 0.
    /// </summary>
    public static int ResolveMaxPerArena(float arenaSize, ScatterDensityProfile profile)
    {
        if (arenaSize <= 0f)
        {
            return 0;
        }

        const float referenceArenaSize = 140f;
        float areaRatio = (arenaSize / referenceArenaSize) * (arenaSize / referenceArenaSize);
        int scaled = (int)System.MathF.Round(MaxPerArena * areaRatio * System.MathF.Max(0f, profile.Multiplier));
        int cap = profile.Cap;
        int max = Math.Max(0, cap);
        return Math.Clamp(scaled, 0, max);
    }

    public static List<ScatterPlacement> Plan(float centerX, float centerZ, float arenaSize)
    {
        return Plan(centerX, centerZ, arenaSize, ScatterDensityProfile.Default);
    }

    public static List<ScatterPlacement> Plan(
        float centerX,
        float centerZ,
        float arenaSize,
        ScatterDensityProfile profile)
    {
        int maxPlacements = ResolveMaxPerArena(arenaSize, profile);
        var result = new List<ScatterPlacement>(Math.Max(1, maxPlacements));

        float half = arenaSize * 0.5f;
        // Arenas under 8 units across return an empty list before any random draw.
        if (half < 4f)
        {
            return result;
        }

        if (maxPlacements == 0)
        {
            return result;
        }

        float inner = half * profile.InnerRingFactor;
        float outer = half * OuterRingFactor;
        int maxAttempts = maxPlacements * AttemptsPerSlot;

        float treeShare = Math.Clamp(profile.TreeShare, 0f, 1f);
        // The seed depends only on the quantised centre, so for a given size and profile the same
        // centre always yields the same plan.
        var rng = new DeterministicRng(
            PositionSeed(centerX, centerZ, ScatterSeedSalt),
            15726070495360670683UL);
        // footprints stays index-aligned with result; both spacing passes read footprints[i] as
        // the footprint of result[i].
        var footprints = new List<float>(Math.Max(1, maxPlacements));

        for (int attempt = 0; attempt < maxAttempts && result.Count < maxPlacements; attempt++)
        {
            float angle = rng.NextRange(0f, MathF.PI * 2f);
            float radius = rng.NextRange(inner, outer);
            float x = centerX + MathF.Cos(angle) * radius;
            float z = centerZ + MathF.Sin(angle) * radius;

            float roll = rng.NextUnit();
            ScatterKind kind = roll < treeShare
                ? ScatterKind.Tree
                : roll < RockRollMax
                    ? ScatterKind.Rock
                    : ScatterKind.Bush;

            // kindRoll is only stored, but it is drawn before scale and yaw; every draw shifts all
            // later ones, so the order must stay.
            float kindRoll = rng.NextUnit();
            float scale = kind switch
            {
                ScatterKind.Tree => rng.NextRange(TreeMinScale, TreeMaxScale),
                ScatterKind.Rock => rng.NextRange(RockMinScale, RockMaxScale),
                _ => rng.NextRange(BushMinScale, BushMaxScale),
            };
            float yaw = rng.NextRange(0f, MathF.PI * 2f);

            float footprint = ScatterFootprint(kind, scale);
            bool clamped = false;
            for (int i = 0; i < result.Count; i++)
            {
                float dx = result[i].X - x;
                float dz = result[i].Z - z;
                // A tree of scale 4 (footprint 2.6) and a bush of scale 1 (footprint 0.5) need 3.1
                // * 0.5 + 0.9 = 2.45. Smaller pairs fall back to MinSpacing.
                float pairSpacing = MathF.Max(MinSpacing, (footprint + footprints[i]) * 0.5f + ScatterSpacingSafety);
                if (dx * dx + dz * dz < pairSpacing * pairSpacing)
                {
                    clamped = true;
                    break;
                }
            }

            if (clamped) continue;

            result.Add(new ScatterPlacement(kind, x, z, kindRoll, scale, yaw));
            footprints.Add(footprint);
        }

        // Only main-pass placements act as anchors, and the same RNG sequence continues, so
        // companions depend on how many draws the first pass made. Companions are added beyond
        // maxPlacements.
        int anchorCount = result.Count;
        for (int i = 0; i < anchorCount; i++)
        {
            ScatterPlacement anchor = result[i];
            // Because of short-circuit evaluation, the chance roll is drawn only for tree anchors.
            if (anchor.Kind != ScatterKind.Tree || rng.NextUnit() >= BushCompanionChance)
            {
                continue;
            }

            float angle = rng.NextRange(0f, MathF.PI * 2f);
            float distance = rng.NextRange(BushCompanionMinDistance, BushCompanionMaxDistance);
            float x = anchor.X + MathF.Cos(angle) * distance;
            float z = anchor.Z + MathF.Sin(angle) * distance;
            float kindRoll = rng.NextUnit();
            float scale = rng.NextRange(BushMinScale, BushMaxScale);
            float yaw = rng.NextRange(0f, MathF.PI * 2f);
            float footprint = BushFootprint(scale);
            bool clamped = false;
            // Companions are checked only against main-pass rocks, so they may overlap trees,
            // other bushes and earlier companions.
            for (int j = 0; j < anchorCount; j++)
            {
                if (j == i || result[j].Kind != ScatterKind.Rock)
                {
                    continue;
                }

                float dx = result[j].X - x;
                float dz = result[j].Z - z;
                // Unlike the main pass, no MinSpacing floor applies here.
                float pairMin = (footprint + footprints[j]) * 0.5f + BushCompanionRockClearance;
                if (dx * dx + dz * dz < pairMin * pairMin)
                {
                    clamped = true;
                    break;
                }
            }

            if (clamped)
            {
                continue;
            }

            result.Add(new ScatterPlacement(ScatterKind.Bush, x, z, kindRoll, scale, yaw));
            footprints.Add(footprint);
        }

        return result;
    }

    public const float BushCompanionChance = 0.7f;

    public const float BushCompanionMinDistance = 1.3f;

    public const float BushCompanionMaxDistance = 2.6f;

    public const float BushCompanionRockClearance = 0.3f;

    /// <summary>
    /// Quantises position to quarter units before hashing, so positions that round to the same
    /// quarter grid share a seed.
    /// </summary>
    private static ulong PositionSeed(float x, float z, ulong salt)
    {
        int qx = (int)MathF.Round(x * 4f);
        int qz = (int)MathF.Round(z * 4f);
        ulong h = 14695981039346656037UL;
        // FNV-1a style fold over each value's 32-bit pattern; only the low 32 bits of the salt
        // enter the hash.
        h = (h ^ (uint)qx) * 1099511628211UL;
        h = (h ^ (uint)qz) * 1099511628211UL;
        h = (h ^ (uint)salt) * 1099511628211UL;
        return h;
    }
}
