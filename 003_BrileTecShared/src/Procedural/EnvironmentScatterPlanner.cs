/*
 * Plans repeatable positions for trees, rocks and bushes in a ring around an arena center, and
 * supplies the footprint, collision-box and suppression tests that go with them. Plan seeds one
 * DeterministicRng from the rounded center and sizes the count with ResolveMaxPerArena. It then
 * makes repeated attempts that each pick an angle, radius, kind and scale, move rocks onto a wider
 * ring or cluster them near earlier rocks, and reject spots too close to what is already placed. A
 * second pass adds bush companions beside trees. Rock shape and collision come from a separate
 * position-seeded generator, so the same x, z and scale always give the same box.
 */
using System;
using System.Collections.Generic;

namespace BrileTec.Shared.Procedural;

/// <summary>
/// Density settings for Plan. Multiplier scales the area-based count and Cap bounds it. TreeShare
/// is the tree threshold for each attempt's roll, and InnerRingFactor sets the inner radius as a
/// fraction of half the arena size.
/// </summary>
public readonly record struct ScatterDensityProfile(
    float Multiplier,
    float TreeShare,
    int Cap,
    float InnerRingFactor,
    int BouldersAt140 = 0,
    float BoulderInnerRingFactor = EnvironmentScatterPlanner.InnerRingFactor,
    int CragsAt140 = 0,
    float GroveOpenness = 0f)
{
    /// <summary>
    /// At an arena size of 140 this gives 44 placements, a tree share of 0.7 and an inner ring at
    /// 60% of the half size.
    /// </summary>
    public static ScatterDensityProfile Default => new(
        1f,
        EnvironmentScatterPlanner.TreeShareDefault,
        EnvironmentScatterPlanner.MaxPerArena,
        EnvironmentScatterPlanner.InnerRingFactor);
}

public static class EnvironmentScatterPlanner
{
    public const int MaxPerArena = 44;
    public const float MinSpacing = 2.2f;
    /// <summary>
    /// Used twice: it shrinks rock scale before shape sizing, and it pads the minimum gap between
    /// placements in Plan.
    /// </summary>
    public const float ScatterSpacingSafety = 0.9f;
    public const float InnerRingFactor = 0.6f;
    public const float OuterRingFactor = 0.92f;
    private const int AttemptsPerSlot = 6;
    /// <summary>
    /// Salt for the placement generator; RockShapeSeedSalt keeps rock-shape draws separate from it
    /// at the same position.
    /// </summary>
    private const ulong ScatterSeedSalt = 97155045UL;
    public const float TreeShareDefault = 0.7f;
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
    public const float RockMaxVisualHeight = 1.1f;
    /// <summary>
    /// Narrows the rock collision box's width and depth below the drawn extents; the height is not
    /// inset.
    /// </summary>
    public const float RockCollisionXZInset = 0.88f;
    public const float SpawnScatterClearancePadding = 3.5f;
    private const ulong RockShapeSeedSalt = 82UL;

    [Obsolete("Rock collision height is per placement; use ResolveRockCollisionBox.")]
    public const float RockCollisionHeight = 1.5f;

    public const bool SolidTreeTrunksEnabled = true;
    public const float TreeTrunkCollisionWidthFactor = 0.09f;
    public const float TreeTrunkCollisionHeightFactor = 1.1f;
    public const float RockLakeShorePadding = 1.5f;
    public const float RockPadClearRadius = 7.5f;
    public const float WallClearPadding = 1.5f;
    public const float BigWallMinLength = 12f;
    public const float TreeFootprintFactor = 0.65f;

    public const float BushCompanionChance = 0.7f;
    public const float BushCompanionMinDistance = 1.3f;
    public const float BushCompanionMaxDistance = 2.6f;
    public const float BushCompanionRockClearance = 0.3f;

    public const float WallScatterOverlapClearance = 0.4f;

    /// <summary>
    /// Draws width, depth and height, in that order, from a generator seeded by the position
    /// rounded to quarter units, so repeated calls for the same rock agree; reordering the draws
    /// changes every rock. Example: scale 3 becomes 2.7 after the safety factor, and a half-height
    /// draw of 0.22 gives about 0.59, which is capped to 0.55.
    /// </summary>
    public static (float HalfWidth, float HalfHeight, float HalfDepth) ResolveRockHalfExtents(
        float x,
        float z,
        float scale)
    {
        scale *= ScatterSpacingSafety;
        var rng = new DeterministicRng(PositionSeed(x, z, RockShapeSeedSalt));
        var w = scale * rng.NextRange(RockHalfWidthMin, RockHalfWidthMax);
        var halfDepth = scale * rng.NextRange(RockHalfWidthMin, RockHalfWidthMax);
        var h = MathF.Min(scale * rng.NextRange(RockHalfHeightMin, RockHalfHeightMax), 0.55f);
        return (w, h, halfDepth);
    }

    /// <summary>
    /// Turns half extents into full sizes and narrows width and depth by RockCollisionXZInset. The
    /// vertical argument is the half height h, paired with a size of 2h, so a center-anchored box
    /// sits on y = 0.
    /// </summary>
    public static ScatterRockCollisionBox ResolveRockCollisionBox(
        float x,
        float z,
        float scale)
    {
        var (w, h, halfDepth) = ResolveRockHalfExtents(x, z, scale);
        return new ScatterRockCollisionBox(
            x,
            h,
            z,
            w * 2f * RockCollisionXZInset,
            h * 2f,
            halfDepth * 2f * RockCollisionXZInset);
    }

    /// <summary>
    /// Linear footprint used for spacing and suppression; unlike the collision box, it does not
    /// vary with position.
    /// </summary>
    public static float RockCollisionFootprint(float scale) => 1.04f * scale;

    /// <summary>
    /// Thin trunk box: a tree of scale 5 gets a box 0.45 wide and 5.5 tall, with its vertical
    /// argument at 2.75.
    /// </summary>
    public static ScatterRockCollisionBox ResolveTreeTrunkCollisionBox(
        float x,
        float z,
        float scale)
    {
        var trunkW = scale * TreeTrunkCollisionWidthFactor;
        var height = scale * TreeTrunkCollisionHeightFactor;
        return new ScatterRockCollisionBox(x, height * 0.5f, z, trunkW, height, trunkW);
    }

    /// <summary>
    /// The pad test uses a square keepout; for example, a footprint of 2 gives 8.5 on each axis.
    /// The lake test grows both ellipse radii by half the footprint plus the shore padding, and a
    /// point exactly on the grown ellipse counts as suppressed.
    /// </summary>
    public static bool IsRockSuppressed(
        float rockX, float rockZ, float footprint,
        bool hasPad, float padX, float padZ,
        bool hasLake, float lakeCenterX, float lakeCenterZ, float lakeRadiusX, float lakeRadiusZ)
    {
        if (hasPad)
        {
            var keepout = footprint * 0.5f + RockPadClearRadius;
            if (MathF.Abs(rockX - padX) < keepout && MathF.Abs(rockZ - padZ) < keepout)
            {
                return true;
            }
        }

        if (hasLake)
        {
            var shore = footprint * 0.5f + RockLakeShorePadding;
            var nx = (rockX - lakeCenterX) / (lakeRadiusX + shore);
            var nz = (rockZ - lakeCenterZ) / (lakeRadiusZ + shore);
            if (nx * nx + nz * nz <= 1f)
            {
                return true;
            }
        }

        return false;
    }

    public static float TreeFootprint(float scale) => scale * TreeFootprintFactor;

    public static float BushFootprint(float scale) => scale * 0.5f;

    /// <summary>
    /// Any kind other than tree or rock uses bush sizing.
    /// </summary>
    public static float ScatterFootprint(ScatterKind kind, float scale) => kind switch
    {
        ScatterKind.Tree => TreeFootprint(scale),
        ScatterKind.Rock => RockCollisionFootprint(scale),
        _ => BushFootprint(scale),
    };

    /// <summary>
    /// Axis-aligned test: each wall half size is widened by half the footprint plus the clearance.
    /// The comparisons are strict, so touching the widened edge exactly is not an overlap.
    /// </summary>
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
        var halfX = wallSizeX * 0.5f + footprint * 0.5f + clearance;
        var halfZ = wallSizeZ * 0.5f + footprint * 0.5f + clearance;
        return MathF.Abs(x - wallCenterX) < halfX && MathF.Abs(z - wallCenterZ) < halfZ;
    }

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
        // Walls whose longest side is under BigWallMinLength never suppress scatter.
        if (MathF.Max(wallSizeX, wallSizeZ) < BigWallMinLength)
        {
            return false;
        }

        return IsScatterOverlapsWall(x, z, footprint, wallCenterX, wallCenterZ, wallSizeX, wallSizeZ, clearance);
    }

    /// <summary>
    /// The count scales with area relative to a 140-unit arena. Size 70 gives 44 × 0.25 = 11, and
    /// size 280 gives 176, which the default Cap clamps to 44. A negative multiplier counts as
    /// zero, and a negative Cap yields zero.
    /// </summary>
    public static int ResolveMaxPerArena(float arenaSize, ScatterDensityProfile profile)
    {
        if (arenaSize <= 0f)
        {
            return 0;
        }

        var areaRatio = arenaSize / 140f * (arenaSize / 140f);
        var value = (int)MathF.Round(MaxPerArena * areaRatio * MathF.Max(0f, profile.Multiplier));
        return Math.Clamp(value, 0, Math.Max(0, profile.Cap));
    }

    public static List<ScatterPlacement> Plan(float centerX, float centerZ, float arenaSize)
        => Plan(centerX, centerZ, arenaSize, ScatterDensityProfile.Default);

    public static List<ScatterPlacement> Plan(
        float centerX,
        float centerZ,
        float arenaSize,
        ScatterDensityProfile profile)
    {
        var cap = ResolveMaxPerArena(arenaSize, profile);
        var result = new List<ScatterPlacement>(Math.Max(1, cap));
        var half = arenaSize * 0.5f;
        // Arenas under 8 units across, or a zero count, return the empty list before any random
        // draw.
        if (half < 4f || cap == 0)
        {
            return result;
        }

        var innerRadius = half * profile.InnerRingFactor;
        // Rocks may come as close as 4.4 units to the center even when the tree ring starts
        // farther out.
        var effectiveInnerRadius = MathF.Min(innerRadius, 4.4f);
        var outerRadius = half * OuterRingFactor;
        // Six attempts per slot, e.g. 264 for a cap of 44; rejected attempts still use up the
        // budget, and the loop stops early once the cap is reached.
        var maxAttempts = (cap * AttemptsPerSlot);
        var treeShare = Math.Clamp(profile.TreeShare, 0f, 1f);
        var rng = new DeterministicRng(PositionSeed(centerX, centerZ, ScatterSeedSalt));
        // Parallel to result: footprints[i] belongs to result[i], so every Add to one must be
        // matched by an Add to the other.
        var footprints = new List<float>(Math.Max(1, cap));

        var rockSeeds = new List<ScatterPlacement>();
        for (var attempt = 0; attempt < maxAttempts && result.Count < cap; attempt++)
        {
            // Every attempt makes the same six draws in the same order whatever its kind, which
            // keeps the sequence stable; adding or reordering a draw shifts every later placement.
            var angle = rng.NextRange(0f, MathF.PI * 2f);
            var baseR = rng.NextRange(innerRadius, outerRadius);
            var x = centerX + MathF.Cos(angle) * baseR;
            var z = centerZ + MathF.Sin(angle) * baseR;
            var roll = rng.NextUnit();
            var kind = roll < treeShare
                ? ScatterKind.Tree
                : roll < RockRollMax
                    ? ScatterKind.Rock
                    : ScatterKind.Bush;
            var yaw = rng.NextUnit();
            var scale = kind switch
            {
                ScatterKind.Tree => rng.NextRange(TreeMinScale, TreeMaxScale),
                ScatterKind.Rock => rng.NextRange(RockMinScale, RockMaxScale),
                _ => rng.NextRange(BushMinScale, BushMaxScale),
            };
            var rockYaw = rng.NextRange(0f, MathF.PI * 2f);

            // Rocks are moved from the tree ring onto the annulus from effectiveInnerRadius to
            // outerRadius by interpolating r² linearly. Example, arena 140: inner 42, effective
            // 4.4, outer 64.4. A baseR of 53.2 gives radialT 0.5 and a groveMinR of sqrt(19.36 +
            // 0.5 × 4128) ≈ 45.64.
            if (kind == ScatterKind.Rock)
            {
                var radialT = Math.Clamp(
                    (baseR - innerRadius) / MathF.Max(0.001f, outerRadius - innerRadius),
                    0f,
                    1f);
                var groveMinR = MathF.Sqrt(
                    effectiveInnerRadius * effectiveInnerRadius +
                    radialT * (outerRadius * outerRadius - effectiveInnerRadius * effectiveInnerRadius));
                x = centerX + MathF.Cos(angle) * groveMinR;
                z = centerZ + MathF.Sin(angle) * groveMinR;
            }

            // Once a seed exists, two of every three rock attempts instead land 3.1 + 8·yaw² units
            // from a seed rock in direction rockYaw (yaw 0.5 gives 5.1). The chosen seed advances
            // every third attempt, and spots outside the rock annulus are discarded.
            if (kind == ScatterKind.Rock && rockSeeds.Count > 0 && attempt % 3 != 0)
            {
                var seed = rockSeeds[(attempt / 3) % rockSeeds.Count];
                var nearDist = 3.1f + 8f * yaw * yaw;
                x = seed.X + MathF.Cos(rockYaw) * nearDist;
                z = seed.Z + MathF.Sin(rockYaw) * nearDist;

                var distFromCenter = (x - centerX) * (x - centerX) + (z - centerZ) * (z - centerZ);
                if (distFromCenter < effectiveInnerRadius * effectiveInnerRadius || distFromCenter > outerRadius * outerRadius)
                {
                    continue;
                }
            }

            var footprint = ScatterFootprint(kind, scale);
            var tooClose = false;
            for (var i = 0; i < result.Count; i++)
            {
                var dx = result[i].X - x;
                var dz = result[i].Z - z;
                // The required gap is the mean of the two footprints plus ScatterSpacingSafety,
                // never less than MinSpacing. A scale 4 tree (footprint 2.6) next to a scale 2
                // rock (footprint 2.08) needs 3.24.
                var requiredSpacing = MathF.Max(
                    MinSpacing,
                    ((footprint + footprints[i]) * 0.5f) + ScatterSpacingSafety);
                if (dx * dx + dz * dz < requiredSpacing * requiredSpacing)
                {
                    tooClose = true;
                    break;
                }
            }

            if (tooClose)
            {
                continue;
            }

            result.Add(new ScatterPlacement(kind, x, z, yaw, scale, rockYaw));
            footprints.Add(footprint);
            // A rock becomes a seed only if it is the first rock or was placed on an attempt
            // divisible by three, so clustered rocks never start clusters of their own.
            if (kind == ScatterKind.Rock && (rockSeeds.Count == 0 || attempt % 3 == 0))
            {
                rockSeeds.Add(result[^1]);
            }
        }

        // Companions are checked only against rocks from the first pass, so they may overlap
        // trees, bushes or each other, and the total can exceed the cap.
        var placedCount = result.Count;
        for (var idx = 0; idx < placedCount; idx++)
        {
            var parent = result[idx];
            // Because of the short-circuit, the chance draw is made only for trees, so adding or
            // removing trees also shifts later companion draws.
            if (parent.Kind != ScatterKind.Tree || rng.NextUnit() >= BushCompanionChance)
            {
                continue;
            }

            var theta = rng.NextRange(0f, MathF.PI * 2f);
            var dist = rng.NextRange(BushCompanionMinDistance, BushCompanionMaxDistance);
            var bx = parent.X + MathF.Cos(theta) * dist;
            var bz = parent.Z + MathF.Sin(theta) * dist;
            var bushYaw = rng.NextUnit();
            var bushScale = rng.NextRange(BushMinScale, BushMaxScale);
            var bushRockYaw = rng.NextRange(0f, MathF.PI * 2f);
            var bushFootprint = BushFootprint(bushScale);
            var closeToRock = false;
            for (var rockIdx = 0; rockIdx < placedCount; rockIdx++)
            {
                if (result[rockIdx].Kind != ScatterKind.Rock)
                {
                    continue;
                }

                var dx = result[rockIdx].X - bx;
                var dz = result[rockIdx].Z - bz;
                // Looser than the first pass: half the footprint sum plus 0.3, with no MinSpacing
                // floor.
                var requiredSpacing = ((bushFootprint + footprints[rockIdx]) * 0.5f) + BushCompanionRockClearance;
                if (dx * dx + dz * dz < requiredSpacing * requiredSpacing)
                {
                    closeToRock = true;
                    break;
                }
            }

            if (closeToRock)
            {
                continue;
            }

            result.Add(new ScatterPlacement(
                ScatterKind.Bush,
                bx,
                bz,
                bushYaw,
                bushScale,
                bushRockYaw));
            footprints.Add(bushFootprint);
        }

        return result;
    }

    /// <summary>
    /// Uses the FNV-1a 64-bit offset basis and prime, but mixes whole 32-bit words of the
    /// quarter-unit coordinates and the salt; x values of 10.0 and 10.1 both round to 40 and share
    /// a seed.
    /// </summary>
    private static ulong PositionSeed(float x, float z, ulong salt)
    {
        var xi = (int)MathF.Round(x * 4f);
        var zi = (int)MathF.Round(z * 4f);
        ulong h = 14695981039346656037UL;
        h = (h ^ (uint)xi) * 1099511628211UL;
        h = (h ^ (uint)zi) * 1099511628211UL;
        h = (h ^ (uint)salt) * 1099511628211UL;
        return h;
    }
}
