/*
 * Holds the fixed positions, prop ids and route for the opening road scene, plus helpers that add
 * props and boundary walls to an arena under construction. The route is built from the fixed
 * points and from Wedge, which comes from the road geometry's wheel stop point. Prop, Cage and
 * Invisible each take a Scene by reference and append to its ArenaLayout, and Prop also reads
 * object definitions from the scene's game data catalog.
 */
using System;
using System.Collections.Generic;

using BrileTec.Shared.Navigation;
using BrileTec.Shared.WorldObjects;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.World
{
    /// <summary>
    /// Shared road geometry for the opening chapter. Gameplay requires the route, while the
    /// cinematic presentation uses the ruinous cart, crates, and background silhouettes.
    /// </summary>
    internal static class LastCartSceneLayout
    {
        /// <summary>
        /// Every fixed point below lies well inside plus or minus HalfSize on both X and Z.
        /// </summary>
        internal const float HalfSize = 100.0f;
        internal const float NavigationCellSize = 1.0f;
        internal static readonly Vector3 Cart = new(20, 0, -24);
        internal static readonly Vector3 Ridge = new(-50.0f, 0, 20.0f);
        internal static readonly Vector3 Bend = new(-24f, 0, 4f);
        internal static readonly Vector3 Crate = new(-10, 0, -22);
        internal static readonly Vector3 CrateApproach = new(-2, 0, -21);
        internal static readonly Vector3 Junction = new(-7, 0, 3);
        internal static readonly Vector3 Gate = new(-29, 0, 8);
        internal const int CartPropId = 990_101;
        internal const int CratePropId = 990_102;
        internal const int MastPropId = 990_103;
        internal const int BannerPropId = 990_104;

        /// <summary>
        /// Maps the 2D wheel stop point onto the ground plane, so its X stays X, its Y becomes Z,
        /// and the height is 0.
        /// </summary>
        internal static Vector3 Wedge =>
            new(
                LastCartRoadGeometry.WheelStopPoint.X,
                0.0f,
                LastCartRoadGeometry.WheelStopPoint.Y);

        /// <summary>
        /// Builds a new 11-point list on each read; the path goes from Cart to Wedge, returns to
        /// Cart, then runs through Ridge, Bend, CrateApproach and Junction to Gate.
        /// </summary>
        internal static IReadOnlyList<Vector3> OpeningRoute =>
        [
            Cart, Wedge, Cart, new(-48f, 0, -20f), new(-48f, 0, 12f), Ridge,
            new(-25f, 0, -8f), Bend, CrateApproach, Junction, Gate,
        ];

        private static void Prop(int id, string asset, Vector3 point, ref Scene scene)
        {
            // The definition is looked up before anything is added, so a missing asset throws and
            // leaves the placement list unchanged.
            if (!scene.Data.WorldObjects.TryGetValue(asset, out var definition))
            {
                throw new InvalidOperationException(
                    $"Private road prop '{asset}' is not authored.");
            }

            scene.Arena.ObjectPlacements.Add(
                ObjectColliderMath.Resolve(
                    definition,
                    new AuthoredObjectPlacement
                    {
                        Id = id,
                        ArenaIndex = 0,
                        AssetId = asset,
                        Position = new(point.X, point.Y, point.Z),
                    },
                    ObjectIntactState.Intact));
        }

        private static void Cage(Vector3 center, Vector3 size, ref Scene scene)
        {
            // One wall and one role are appended together, which keeps each wall's role at the
            // same index as the wall.
            scene.Arena.Walls.Add(new(center, size));
            scene.Arena.WallRoles.Add(ArenaWallRole.OuterBoundary);
        }

        private static void Invisible(Vector3 center, Vector3 size, ref Scene scene)
        {
            scene.Arena.Walls.Add(new(center, size));
            scene.Arena.WallRoles.Add(ArenaWallRole.OuterBoundary);
        }

        private struct Scene
        {
            public BrileTec.Shared.GameData.GameDataCatalog Data;
            public ArenaLayout Arena;
        }
    }
}
