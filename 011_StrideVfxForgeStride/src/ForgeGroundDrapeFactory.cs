/*
 * Builds terrain-following grid meshes around an effect root by sampling ground height at each
 * grid point, and manages their vertex buffers across ticks. All draws share one static index
 * topology and one lazily created index buffer; only the vertex buffers belong to a single draw.
 * Release moves a draw from the live list to a pending list, and a later Advance either keeps it
 * for reuse or disposes it. Reuse happens only while UploadCommands is set, because reused buffers
 * are refilled through that command list.
 */
using System;
using System.Collections.Generic;
using Stride.Core.Mathematics;
using Stride.Graphics;
using Stride.Rendering;
using Buffer = Stride.Graphics.Buffer;

namespace StrideVfxForge.Stride;

public sealed class ForgeGroundDrapeFactory : IDisposable
{
    /// <summary>
    /// 14 cells per side gives a 15 by 15 grid of 225 vertices and 14 * 14 * 6 = 1176 indices.
    /// </summary>
    public const int CellsPerSide = 14;
    /// <summary>
    /// The grid half-extent is the radius times this factor, so a radius of 2 spans 2.7 units each
    /// way.
    /// </summary>
    public const float ShapeMargin = 1.35f;
    public const float SurfaceLift = 0.055f;

    readonly GraphicsDevice _device;
    readonly List<(MeshDraw Draw, long Tick)> _pendingDispose = new();
    /// <summary>
    /// A released draw waits at least this many Advance calls before it is recycled or disposed.
    /// </summary>
    const int DisposeDelayTicks = 3;
    static readonly int[] Topology = CreateTopology();
    long _tick;
    readonly List<MeshDraw> _live = new();
    readonly Stack<MeshDraw> _available = new();
    Buffer _indexBuffer;

    public ForgeGroundDrapeFactory(GraphicsDevice device)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
    }

    public CommandList UploadCommands { get; set; }
    public int LiveMeshes => _live.Count;
    public int RetainedMeshes => _available.Count;
    public int PendingMeshes => _pendingDispose.Count;
    /// <summary>
    /// Counts one vertex buffer per tracked draw, plus the shared index buffer once it exists.
    /// </summary>
    public int BufferCount => _live.Count + _available.Count + _pendingDispose.Count + (_indexBuffer is null ? 0 : 1);
    public long ReusedMeshes { get; private set; }
    public int MaxRetainedMeshes { get; set; } = 64;

    public MeshDraw Build(Vector3 rootWorldPosition, float rootYawRadians, Vector3 localOffset, float radiusX, float radiusZ, Func<float, float, float> sampleGroundY)
    {
        ArgumentNullException.ThrowIfNull(sampleGroundY);
        BuildGrid(rootWorldPosition, rootYawRadians, localOffset, radiusX, radiusZ, sampleGroundY, out var vertices, out var indices, copyTopology: false);
        MeshDraw draw;
        // Without an upload command list, a new vertex buffer is created even when retained draws
        // are waiting.
        if (UploadCommands is not null && _available.TryPop(out var reused))
        {
            reused.VertexBuffers[0].Buffer.SetData(UploadCommands, vertices);
            draw = reused;
            ReusedMeshes++;
        }
        else
        {
            var vertexBuffer = Buffer.Vertex.New(_device, vertices, GraphicsResourceUsage.Dynamic);
            // Created only for the first new draw; later draws bind the same buffer, which works
            // because Topology never changes.
            _indexBuffer ??= Buffer.Index.New(_device, indices, GraphicsResourceUsage.Immutable);
            draw = new MeshDraw
            {
                PrimitiveType = PrimitiveType.TriangleList,
                DrawCount = indices.Length,
                IndexBuffer = new IndexBufferBinding(_indexBuffer, true, indices.Length, 0),
                VertexBuffers =
                [
                    new VertexBufferBinding(vertexBuffer, VertexPositionNormalTexture.Layout, vertices.Length, -1, 0)
                ]
            };
        }
        _live.Add(draw);
        return draw;
    }

    internal static void BuildGrid(Vector3 rootWorldPosition,
        float rootYawRadians,
        Vector3 localOffset,
        float radiusX,
        float radiusZ,
        Func<float, float, float> sampleGroundY,
        out VertexPositionNormalTexture[] vertices,
        out int[] indices)
    {
        BuildGrid(rootWorldPosition, rootYawRadians, localOffset, radiusX, radiusZ, sampleGroundY, out vertices, out indices, copyTopology: true);
    }

    static void BuildGrid(Vector3 rootWorldPosition,
        float rootYawRadians,
        Vector3 localOffset,
        float radiusX,
        float radiusZ,
        Func<float, float, float> sampleGroundY,
        out VertexPositionNormalTexture[] vertices,
        out int[] indices,
        bool copyTopology)
    {
        // Radii are clamped to at least 0.05, so a zero or negative radius still gives a
        // non-degenerate grid. Example: radiusX 2 gives drapeX 2.7 and stepX 5.4 / 14, about
        // 0.386.
        var rx = MathF.Max(0.05f, radiusX);
        var rz = MathF.Max(0.05f, radiusZ);
        var drapeX = rx * ShapeMargin;
        var drapeZ = rz * ShapeMargin;
        var stepX = drapeX * 2f / CellsPerSide;
        var stepZ = drapeZ * 2f / CellsPerSide;
        var cos = MathF.Cos(rootYawRadians);
        var sin = MathF.Sin(rootYawRadians);
        vertices = new VertexPositionNormalTexture[(CellsPerSide + 1) * (CellsPerSide + 1)];
        for (var z = 0; z <= CellsPerSide; z++)
        {
            var localZ = -drapeZ + stepZ * z;
            for (var x = 0; x <= CellsPerSide; x++)
            {
                var localX = -drapeX + stepX * x;
                var effectiveX = localOffset.X + localX;
                var effectiveZ = localOffset.Z + localZ;
                // The offset grid point is rotated by yaw about the root, and ground height is
                // sampled at that world position; at yaw 0 the point is simply root plus offset.
                var worldX = rootWorldPosition.X + (effectiveX * cos + effectiveZ * sin);
                var worldZ = rootWorldPosition.Z + (effectiveZ * cos - effectiveX * sin);
                var worldY = sampleGroundY(worldX, worldZ);
                // Stored positions are relative to the root: local grid X and Z without
                // localOffset, and a height equal to ground minus root Y plus SurfaceLift. Every
                // normal is UnitY whatever the slope.
                var height = worldY - rootWorldPosition.Y + SurfaceLift;
                vertices[z * (CellsPerSide + 1) + x] = new VertexPositionNormalTexture(
                    new Vector3(localX, height, localZ),
                    Vector3.UnitY,
                    new Vector2((localX / rx + 1f) * 0.5f, (localZ / rz + 1f) * 0.5f));
            }
        }

        // Build reads the shared array directly, while the internal overload returns a clone so
        // its callers cannot alter the cached topology.
        indices = copyTopology ? (int[])Topology.Clone() : Topology;
    }

    static int[] CreateTopology()
    {
        var indices = new int[CellsPerSide * CellsPerSide * 6];
        var cursor = 0;
        for (var z = 0; z < CellsPerSide; z++)
        {
            for (var x = 0; x < CellsPerSide; x++)
            {
                var row = CellsPerSide + 1;
                // i0 and i1 are the cell's near corners and i2 and i3 the corners one row further
                // on; each cell becomes the triangles (i0, i2, i1) and (i1, i2, i3).
                var i0 = z * row + x;
                var i1 = i0 + 1;
                var i2 = i0 + row;
                var i3 = i2 + 1;
                indices[cursor++] = i0;
                indices[cursor++] = i2;
                indices[cursor++] = i1;
                indices[cursor++] = i1;
                indices[cursor++] = i2;
                indices[cursor++] = i3;
            }
        }

        return indices;
    }

    internal static BoundingBox ResolveBounds(float radiusX, float radiusZ)
    {
        var x = MathF.Max(0.05f, radiusX) * ShapeMargin;
        var z = MathF.Max(0.05f, radiusZ) * ShapeMargin;
        // The vertical half-extent uses the larger horizontal one: radii 1 and 2 give x 1.35, z
        // 2.7 and y 2.7.
        var y = MathF.Max(x, z);
        return new BoundingBox(new Vector3(-x, -y, -z), new Vector3(x, y, z));
    }

    public void Release(MeshDraw draw)
    {
        // Null draws and draws that are not currently live are ignored, so releasing the same draw
        // twice has no effect.
        if (draw is null || !_live.Remove(draw))
            return;

        _pendingDispose.Add((draw, _tick));
    }

    public void Advance()
    {
        _tick++;
        if (_pendingDispose.Count == 0)
            return;
        for (var i = _pendingDispose.Count - 1; i >= 0; i--)
        {
            // Example: a draw released at tick 5 is skipped at ticks 6 and 7 and handled at tick
            // 8, when 8 - 5 reaches 3. Walking the list backward keeps the indices valid while
            // entries are removed.
            if (_tick - _pendingDispose[i].Tick < DisposeDelayTicks)
                continue;
            if (UploadCommands != null && _available.Count < MaxRetainedMeshes)
                _available.Push(_pendingDispose[i].Draw);
            else
                DisposeDraw(_pendingDispose[i].Draw);
            _pendingDispose.RemoveAt(i);
        }
    }

    public void Dispose()
    {
        foreach (var pending in _pendingDispose)
            DisposeDraw(pending.Draw);
        _pendingDispose.Clear();
        foreach (var draw in _live)
            DisposeDraw(draw);
        _live.Clear();
        foreach (var draw in _available)
            DisposeDraw(draw);
        _available.Clear();
        // The shared index buffer is disposed last, after every draw that binds it.
        _indexBuffer?.Dispose();
        _indexBuffer = null;
    }

    static void DisposeDraw(MeshDraw draw)
    {
        // A draw with no vertex buffers has nothing to release.
        if (draw.VertexBuffers is null)
            return;
        // Topology uses a separately owned cached _indexBuffer; never dispose it per draw.
        foreach (var vertexBuffer in draw.VertexBuffers)
            vertexBuffer.Buffer?.Dispose();
    }
}
