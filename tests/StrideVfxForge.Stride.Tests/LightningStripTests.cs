using Stride.Core.Mathematics;

namespace StrideVfxForge.Stride.Tests;

public class LightningStripTests
{
    [Fact]
    public void StaticStripRunsTheBoltEndToEndWithItsBranchesAndCollapsesTheUnusedOne()
    {
        var (vertices, indices) = ForgeLightningStripFactory.BuildStaticMesh();

        // 4 paths x 48 points x 4 vertices; each point is two crossed pairs 0.02 either side.
        Assert.Equal(768, vertices.Length);
        Assert.Equal(new Vector3(-0.02f, -0.5f, 0f), vertices[0].Position);
        Assert.Equal(new Vector3(0.02f, 0.5f, 0f), vertices[47 * 4 + 1].Position);
        Assert.Equal(0.04f, Vector3.Distance(vertices[10 * 4 + 2].Position, vertices[10 * 4 + 3].Position), 5);
        // The default strip has two branches: paths 1 and 2 leave the bolt, path 3 draws nothing.
        Assert.All(new[] { 1, 2 }, path => Assert.NotEqual(Vector3.Zero, vertices[(path * 48 + 5) * 4].Position));
        Assert.All(vertices[(3 * 48 * 4)..], v => Assert.Equal(Vector3.Zero, v.Position));
        Assert.All(indices, i => Assert.InRange(i, 0, vertices.Length - 1));
    }
}
