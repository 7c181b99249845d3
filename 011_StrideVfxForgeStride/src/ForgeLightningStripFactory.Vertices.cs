using Stride.Core.Mathematics;
using Stride.Graphics;
using StrideVfxForge.Core;

namespace StrideVfxForge.Stride;

public sealed partial class ForgeLightningStripFactory
{
    /// <summary>
    /// Writes the bolt (path 0) and its branches (paths 1-3) from <see cref="LightningStripEvaluator"/>.
    /// Each path point gets two crossed pairs of vertices, one spread along X by scale.X and one
    /// along Z by scale.Z, so the strip shows from every side; the unit-length shape itself is
    /// scaled by scale.Y. Points past a path's node count, and branches the quality or level does
    /// not allow, collapse onto their last point and draw nothing.
    /// </summary>
    private static void FillVertices(VertexPositionNormalTexture[] vertices, LightningStripSpec spec, VfxQualityTier quality, int seed, float age, Vector3 scale, int level)
    {
        var nodes = LightningStripEvaluator.NodeCount(spec, quality);
        var branches = LightningStripEvaluator.BranchCount(spec, quality, level);
        for (var path = 0; path < Paths; path++)
        {
            var branch = path - 1;
            var count = path == 0 ? nodes : LightningStripEvaluator.BranchNodes;
            // Branches are thinner than the bolt.
            var width = path == 0 ? 1f : 0.6f;
            for (var point = 0; point < PointsPerPath; point++)
            {
                var node = Math.Min(point, count - 1);
                var center = branch < branches
                    ? LightningStripEvaluator.Sample(spec, node, nodes, seed, age, branch).ToStride() * scale.Y
                    : Vector3.Zero;
                var halfX = branch < branches ? scale.X * width : 0f;
                var halfZ = branch < branches ? scale.Z * width : 0f;
                var v = node / (float)Math.Max(1, count - 1);
                var first = (path * PointsPerPath + point) * 4;
                vertices[first] = new VertexPositionNormalTexture(center - new Vector3(halfX, 0f, 0f), Vector3.UnitZ, new Vector2(0f, v));
                vertices[first + 1] = new VertexPositionNormalTexture(center + new Vector3(halfX, 0f, 0f), Vector3.UnitZ, new Vector2(1f, v));
                vertices[first + 2] = new VertexPositionNormalTexture(center - new Vector3(0f, 0f, halfZ), Vector3.UnitX, new Vector2(0f, v));
                vertices[first + 3] = new VertexPositionNormalTexture(center + new Vector3(0f, 0f, halfZ), Vector3.UnitX, new Vector2(1f, v));
            }
        }
    }
}
