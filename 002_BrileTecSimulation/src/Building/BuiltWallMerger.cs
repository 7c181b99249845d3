/*
 * Turns completed wall pieces into merged rectangular wall segments for each arena. Merge keeps
 * live wall towers whose template maps to a style tier, and buckets their occupied cells by arena,
 * tier and rounded height scale. BuildEnvironmentAnalyzer.DecomposeCellsIntoRectangles then covers
 * each bucket with rectangles. Each rectangle becomes a BuiltWallSegmentSnapshot carrying a
 * world-space center and size taken from that arena's NavigationGrid, the highest height scale
 * among its towers, and an id hashed from its bounds. The two mapping methods convert between
 * build template ids and the three style tiers.
 */
using System;
using System.Collections.Generic;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Building;

    public static class BuiltWallMerger
    {
        public const byte WoodStyleTier = 0;
        public const byte StoneStyleTier = 1;
        public const byte StrengthenedStyleTier = 2;

        /// <summary>
        /// Any tier other than stone or strengthened, including unknown values, maps to the wood
        /// template.
        /// </summary>
        public static int StyleTierToTemplateId(byte styleTier)
        {
            return styleTier switch
            {
                StoneStyleTier => 4004,
                StrengthenedStyleTier => 4005,
                _ => 4002
            };
        }

        /// <summary>
        /// Reverses StyleTierToTemplateId for the three known templates. Any other id returns
        /// false, with styleTier set to wood so the out value is always assigned.
        /// </summary>
        public static bool TryResolveStyleTier(int buildTemplateId, out byte styleTier)
        {
            switch (buildTemplateId)
            {
                case 4002:
                    styleTier = WoodStyleTier;
                    return true;
                case 4004:
                    styleTier = StoneStyleTier;
                    return true;
                case 4005:
                    styleTier = StrengthenedStyleTier;
                    return true;
                default:
                    styleTier = WoodStyleTier;
                    return false;
            }
        }

        public static IReadOnlyList<BuiltWallSegmentSnapshot> Merge(
            IReadOnlyList<TowerState> completedTowers,
            Func<int, NavigationGrid> gridResolver,
            int arenaCount,
            IReadOnlyList<BuildStructureEnvironmentSnapshot>? structureRecords)
        {
            if (completedTowers == null)
                throw new ArgumentNullException(nameof(completedTowers));
            if (gridResolver == null)
                throw new ArgumentNullException(nameof(gridResolver));

            // A later record with a repeated TowerId overwrites an earlier one. The map stays null
            // when there are no records, so every tower falls back to the default height.
            Dictionary<int, float>? heightScaleByTowerId = null;
            if (structureRecords != null && structureRecords.Count > 0)
            {
                heightScaleByTowerId = new Dictionary<int, float>(structureRecords.Count);
                for (var i = 0; i < structureRecords.Count; i++)
                    heightScaleByTowerId[structureRecords[i].TowerId] = structureRecords[i].HeightScale;
            }

            // The sorted key gives the same group order, and so the same segment order, for the
            // same input. Towers whose rounded heights differ never merge into one segment.
            var groups = new SortedDictionary<(int ArenaIndex, byte StyleTier, int HeightScaleKey), StyleGroup>();
            for (var i = 0; i < completedTowers.Count; i++)
            {
                var tower = completedTowers[i];
                if (!tower.IsAlive
                    || tower.BuildPieceKind != Shared.GameData.BuildPieceKind.Wall)
                {
                    continue;
                }

                if (!TryResolveStyleTier(tower.BuildTemplateId, out var styleTier))
                    continue;

                var key = (tower.ArenaIndex, styleTier, ResolveHeightScaleKey(tower, heightScaleByTowerId));
                if (!groups.TryGetValue(key, out var group))
                {
                    group = new StyleGroup();
                    groups[key] = group;
                }

                // A wall with no blocked cells contributes only its anchor cell.
                if (tower.BlockedCells.Count == 0)
                {
                    group.AddCell(tower.GridX, tower.GridZ, tower.TowerId);
                    continue;
                }

                for (var cellIndex = 0; cellIndex < tower.BlockedCells.Count; cellIndex++)
                {
                    var (x, z) = tower.BlockedCells[cellIndex];
                    group.AddCell(x, z, tower.TowerId);
                }
            }

            // This returns only when no tower qualified. Groups that are all filtered out below
            // still produce an empty list.
            if (groups.Count == 0)
                return Array.Empty<BuiltWallSegmentSnapshot>();

            var result = new List<BuiltWallSegmentSnapshot>();
            foreach (var ((arenaIndex, styleTier, _), group) in groups)
            {
                // Out-of-range arenas are dropped after grouping. Math.Max keeps arena 0 valid
                // even when arenaCount is zero or negative.
                if (arenaIndex < 0 || arenaIndex >= Math.Max(1, arenaCount))
                    continue;

                var grid = gridResolver(arenaIndex);
                if (grid == null)
                    continue;

                // The rectangles are used as inclusive cell bounds, which is why the size below
                // adds one to each span.
                var rectangles = BuildEnvironmentAnalyzer.DecomposeCellsIntoRectangles(group.Cells);
                for (var rectIndex = 0; rectIndex < rectangles.Count; rectIndex++)
                {
                    var (minX, minZ, maxX, maxZ) = rectangles[rectIndex];
                    var heightScale = ResolveRectangleHeightScale(
                        group,
                        heightScaleByTowerId,
                        minX,
                        minZ,
                        maxX,
                        maxZ);
                    // The center is the midpoint of the world positions that GridToWorld gives for
                    // the two corner cells. The size is the cell count times CellSize, so columns
                    // 3 to 5 with a CellSize of 2 give a width of 6.
                    var (minWorldX, minWorldZ) = grid.GridToWorld(minX, minZ);
                    var (maxWorldX, maxWorldZ) = grid.GridToWorld(maxX, maxZ);
                    var center = new System.Numerics.Vector2(
                        (minWorldX + maxWorldX) * 0.5f,
                        (minWorldZ + maxWorldZ) * 0.5f);
                    var size = new System.Numerics.Vector2(
                        (maxX - minX + 1) * grid.CellSize,
                        (maxZ - minZ + 1) * grid.CellSize);
                    result.Add(new BuiltWallSegmentSnapshot(
                        arenaIndex,
                        ComputeSegmentId(arenaIndex, styleTier, minX, minZ, maxX, maxZ),
                        center,
                        size,
                        styleTier,
                        heightScale));
                }
            }

            return result;
        }

        /// <summary>
        /// Floors the scale at 0.85 and rounds it to thousandths. A recorded 1.2 gives key 1200, an
        /// unrecorded tower gives 850, and scales within half a thousandth of each other share a
        /// group.
        /// </summary>
        private static int ResolveHeightScaleKey(
            TowerState tower,
            Dictionary<int, float>? heightScaleByTowerId)
        {
            var heightScale = 0.85f;
            if (heightScaleByTowerId != null
                && heightScaleByTowerId.TryGetValue(tower.TowerId, out var recordedScale)
                && recordedScale > heightScale)
            {
                heightScale = recordedScale;
            }

            return (int)MathF.Round(heightScale * 1000f);
        }

        /// <summary>
        /// Returns the largest recorded scale among the towers that own cells in the rectangle,
        /// never below 0.85. A cell whose tower has no record leaves the result unchanged.
        /// </summary>
        private static float ResolveRectangleHeightScale(
            StyleGroup group,
            Dictionary<int, float>? heightScaleByTowerId,
            int minX,
            int minZ,
            int maxX,
            int maxZ)
        {
            var result = 0.85f;
            if (heightScaleByTowerId == null)
                return result;

            for (var x = minX; x <= maxX; x++)
            {
                for (var z = minZ; z <= maxZ; z++)
                {
                    if (!group.TowerIdByCell.TryGetValue((x, z), out var towerId))
                        continue;

                    if (heightScaleByTowerId.TryGetValue(towerId, out var heightScale)
                        && heightScale > result)
                    {
                        result = heightScale;
                    }
                }
            }

            return result;
        }

        private static int ComputeSegmentId(
            int arenaIndex,
            byte styleTier,
            int minX,
            int minZ,
            int maxX,
            int maxZ)
        {
            // A multiply-and-add hash over the arena, tier and inclusive bounds. The mask clears
            // the sign bit so ids are never negative. The same rectangle gets the same id on every
            // call, whatever its height scale.
            unchecked
            {
                var hash = 17;
                hash = hash * 31 + arenaIndex;
                hash = hash * 31 + styleTier;
                hash = hash * 31 + minX;
                hash = hash * 31 + minZ;
                hash = hash * 31 + maxX;
                hash = hash * 31 + maxZ;
                return hash & int.MaxValue;
            }
        }

        /// <summary>
        /// Collects a group's distinct cells in the order they were first seen and records which
        /// tower claimed each one.
        /// </summary>
        private sealed class StyleGroup
        {
            public List<(int X, int Z)> Cells { get; } = new();
            public Dictionary<(int X, int Z), int> TowerIdByCell { get; } = new();

            public void AddCell(int x, int z, int towerId)
            {
                var cell = (x, z);
                // The first tower to claim a cell keeps it. Later claims by overlapping walls are
                // ignored, so Cells never holds a duplicate.
                if (TowerIdByCell.TryAdd(cell, towerId))
                    Cells.Add(cell);
            }
        }
    }
