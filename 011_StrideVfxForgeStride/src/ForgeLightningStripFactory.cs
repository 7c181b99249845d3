/*
 * Pools dynamic vertex buffers for animated lightning strips, and pushes shared atmosphere-haze
 * constants into registered material parameter collections. Acquire hands out a Lease, recycled or
 * newly built over one shared index buffer. Update refills and uploads its vertices only when the
 * refresh tick or scale changes. Release parks a lease, and Advance, called once per frame, either
 * pools it or disposes it three frames later. ForgeAtmosphere remembers parameter collections
 * through weak references and rewrites two Vector4 keys in all of them whenever the clamped camera
 * or distance values change.
 */
using System.Diagnostics.CodeAnalysis;
using Stride.Core.Mathematics;
using Stride.Graphics;
using Stride.Engine;
using Stride.Rendering;
using Stride.Rendering.Materials;
using Stride.Rendering.Materials.ComputeColors;
using StrideVfxForge.Core;
using Buffer = Stride.Graphics.Buffer;

namespace StrideVfxForge.Stride;

public sealed partial class ForgeLightningStripFactory(GraphicsDevice device) : IDisposable
{
    /// <summary>
    /// Shared by every lease and by BuildStaticMesh, which hands out a clone so callers cannot
    /// alter it.
    /// </summary>
    private static readonly int[] Indices = BuildIndices();
    private GraphicsDevice _device = device;
    private Buffer? _index;
    private const int Paths = 4;
    private const int PointsPerPath = 48;
    /// <summary>
    /// Four vertices per point: 4 paths x 48 points x 4 = 768 vertices per buffer.
    /// </summary>
    private const int VertexCount = Paths * PointsPerPath * 4;
    private readonly HashSet<Lease> _live = [];
    private readonly Stack<Lease> _available = [];
    private readonly List<(Lease Lease, long Frame)> _pending = [];
    private long _frame;
    public sealed class Lease
    {
        internal readonly VertexPositionNormalTexture[] Vertices;
        internal Vector3 LastScale;
        /// <summary>
        /// Holds the last refresh tick that was uploaded, not an engine frame; -1 never matches a
        /// tick, so the next Update always uploads.
        /// </summary>
        internal int LastFrame = -1;
        internal Lease(VertexPositionNormalTexture[] vertices, MeshDraw draw)
        {
            Vertices = vertices;
            Draw = draw;
        }
        public MeshDraw Draw { get; }
    }
    public CommandList? UploadCommands { get; set; }
    public int LiveMeshes => _live.Count;
    /// <summary>
    /// Counts vertex buffers in all three states, plus one for the index buffer once it has been
    /// created.
    /// </summary>
    public int BufferCount => _live.Count + _available.Count + _pending.Count + (_index is null ? 0 : 1);
    public Lease Acquire(LightningStripSpec spec, VfxQualityTier quality, int seed, Vector3 scale, int level = 4)
    {
        Lease lease;
        if (_available.TryPop(out var recycled))
        {
            lease = recycled;
        }
        else
        {
            VertexPositionNormalTexture[] vertices = new VertexPositionNormalTexture[VertexCount];
            FillVertices(vertices, spec, quality, seed, 0, scale, level);
            // Created lazily on the first new lease and shared by all of them; only Dispose
            // releases it.
            _index ??= Buffer.Index.New(_device, Indices);
            var vertex = Buffer.Vertex.New(_device, vertices, GraphicsResourceUsage.Dynamic);
            MeshDraw draw = new()
            {
                PrimitiveType = PrimitiveType.TriangleList,
                DrawCount = Indices.Length,
                IndexBuffer = new IndexBufferBinding(_index, true, Indices.Length),
                VertexBuffers = [new VertexBufferBinding(vertex, VertexPositionNormalTexture.Layout, VertexCount)]
            };
            lease = new Lease(vertices, draw);
        }
        // Resets the tick so the Update below uploads fresh data for this spec, even for a
        // recycled lease.
        lease.LastFrame = -1;
        _live.Add(lease);
        try
        {
            Update(lease, spec, quality, seed, 0, scale, level);
        }
        catch
        {
            _live.Remove(lease);
            // A failed upload disposes the lease's vertex buffer before rethrowing, so the lease
            // is not returned to any collection.
            lease.Draw.VertexBuffers[0].Buffer.Dispose();
            throw;
        }
        return lease;
    }
    public void Update(Lease lease, LightningStripSpec spec, VfxQualityTier quality, int seed, float age, Vector3 scale, int level = 4)
    {
        if (UploadCommands is null) return;
        // Age is clamped to zero or more and the rate to 1..60 Hz; age 0.5 at RefreshHz 20 gives
        // tick floor(10) = 10.
        int refresh = (int)MathF.Floor(Math.Max(0, age) * Math.Clamp(spec.RefreshHz, 1, 60));
        // Skips the refill and upload while both the tick and the scale are unchanged.
        if (lease.LastFrame == refresh && lease.LastScale == scale) return;
        FillVertices(lease.Vertices, spec, quality, seed, age, scale, level);
        lease.Draw.VertexBuffers[0].Buffer.SetData(UploadCommands, lease.Vertices);
        lease.LastFrame = refresh;
        lease.LastScale = scale;
    }
    public static (VertexPositionNormalTexture[] Vertices, int[] Indices) BuildStaticMesh()
    {
        VertexPositionNormalTexture[] vertices = new VertexPositionNormalTexture[VertexCount];
        // Builds one snapshot at age 0 with a default spec, Balanced quality, a fixed seed and a
        // thin scale, for use without a GPU buffer.
        FillVertices(vertices, new(), VfxQualityTier.Balanced, 1337, 0, new(0.02f, 1, 0.02f), 4);
        return (vertices, (int[])Indices.Clone());
    }
    [SuppressMessage(
        "SonarQube",
        "S109:Magic numbers should not be used",
        Justification = "Topology layout: 4 paths x (PointsPerPath - 1) segments x 2 quads x 6 indices.")]
    private static int[] BuildIndices()
    {
        int[] indices = new int[Paths * (PointsPerPath - 1) * 2 * 6];
        int value = 0;
        for (int path = 0; path < Paths; path++)
        {
            for (int segment = 0; segment < PointsPerPath - 1; segment++)
            {
                for (int half = 0; half < 2; half++)
                {
                    // Each point owns four consecutive vertices, so i + 4 is the matching vertex
                    // of the next point. For path 0, segment 0: half 0 emits 0,1,4 and 1,5,4, and
                    // half 1 emits 2,3,6 and 3,7,6.
                    int i = ((path * PointsPerPath) + segment) * 4 + half * 2;
                    indices[value++] = i;
                    indices[value++] = i + 1;
                    indices[value++] = i + 4;
                    indices[value++] = i + 1;
                    indices[value++] = i + 5;
                    indices[value++] = i + 4;
                }
            }
        }
        return indices;
    }
    public void Release(Lease? lease)
    {
        // Only live leases are queued, so a null, unknown or already released lease is ignored.
        if (lease is not null && _live.Remove(lease))
        {
            _pending.Add((lease, _frame));
        }
    }
    public void Advance()
    {
        _frame++;
        // Keep released buffers alive for three frames, then reuse them while pool space exists;
        // otherwise dispose them.
        for (int i = _pending.Count - 1; i >= 0; i--)
        {
            // Released at frame 5, a lease is reused or disposed once _frame reaches 8.
            if (_frame - _pending[i].Frame < 3) continue;
            var lease = _pending[i].Lease;
            // Leases are pooled only while an upload command list exists, because Update cannot
            // refresh a recycled lease without one.
            if (UploadCommands is not null && _available.Count < 64) _available.Push(lease);
            else lease.Draw.VertexBuffers[0].Buffer.Dispose();
            _pending.RemoveAt(i);
        }
    }
    public void Dispose()
    {
        foreach (Lease lease in _live) lease.Draw.VertexBuffers[0].Buffer.Dispose();
        foreach (Lease lease in _available) lease.Draw.VertexBuffers[0].Buffer.Dispose();
        foreach (var pending in _pending) pending.Lease.Draw.VertexBuffers[0].Buffer.Dispose();
        _live.Clear();
        _available.Clear();
        _pending.Clear();
        _index?.Dispose();
        _index = null;
    }
}

public sealed class ForgeAtmosphere
{
    /// <summary>
    /// The w component carries the enabled flag (1 or 0) beside the camera position.
    /// </summary>
    public static readonly ValueParameterKey<Vector4> CameraKey = (ValueParameterKey<Vector4>)ParameterKeys.Merge(new ValueParameterKey<Vector4>("ForgeAtmosphereBase.CameraAndEnabled"), typeof(ForgeAtmosphere), "ForgeAtmosphere.CameraKey");
    /// <summary>
    /// Packs start, end and terminal distances with maximum opacity, in that order.
    /// </summary>
    public static readonly ValueParameterKey<Vector4> DistancesKey = (ValueParameterKey<Vector4>)ParameterKeys.Merge(new ValueParameterKey<Vector4>("ForgeAtmosphereBase.HazeDistances"), typeof(ForgeAtmosphere), "ForgeAtmosphere.DistancesKey");
    public static IComputeScalar WrapMeshAlpha(IComputeScalar alpha)
    {
        ForgeShaderSourceMount.EnsureMounted();
        // Multiplies the incoming alpha by the atmosphere shader class after the shader sources
        // are mounted.
        return new ComputeBinaryScalar(alpha, new ComputeShaderClassScalar { MixinReference = "ForgeMeshAtmosphereColor" }, BinaryOperator.Multiply);
    }
    public static IComputeColor WrapParticleColor(IComputeColor color)
    {
        ForgeShaderSourceMount.EnsureMounted();
        return new ComputeBinaryColor(color, new ComputeShaderClassColor { MixinReference = "ForgeParticleAtmosphereColor" }, BinaryOperator.Multiply);
    }
    private readonly List<WeakReference<ParameterCollection>> _bindings = [];
    private Vector4 _camera;
    private Vector4 _distances;
    private int _registrationsSincePrune;
    public void Register(Material material)
    {
        foreach (var pass in material.Passes)
        {
            Register(pass.Parameters);
        }
    }
    public void Register(ParameterCollection parameters)
    {
        // Dynamic particles and generated batches construct parameter collections continuously. Keep
        // registration O(1), but periodically compact dead retained wrappers without taking a strong ref.
        if (++_registrationsSincePrune >= 128)
        {
            // Drops entries whose collections have been collected; the list holds only weak
            // references.
            _bindings.RemoveAll(binding => !binding.TryGetTarget(out _));
            _registrationsSincePrune = 0;
        }
        _bindings.Add(new(parameters));
        // A newly registered collection gets the current values at once instead of waiting for the
        // next change.
        Apply(parameters);
    }
    public void Update(Vector3 camera, float start, float end, float terminal, float maximumOpacity, bool enabled)
    {
        bool finite = float.IsFinite(camera.X) && float.IsFinite(camera.Y) && float.IsFinite(camera.Z) && float.IsFinite(start) && float.IsFinite(end) && float.IsFinite(terminal) && float.IsFinite(maximumOpacity);
        // Any non-finite input zeroes both vectors, which also clears the enabled flag.
        Vector4 nextCamera = finite ? new(camera, enabled ? 1 : 0) : Vector4.Zero;
        start = MathF.Max(0, start);
        // Keeps the distances strictly increasing: start -1, end 0, terminal 0 becomes 0, 0.001,
        // 0.002.
        end = MathF.Max(start + 0.001f, end);
        terminal = MathF.Max(end + 0.001f, terminal);
        Vector4 nextDistances = finite ? new(start, end, terminal, Math.Clamp(maximumOpacity, 0, 1)) : Vector4.Zero;
        // Skips the walk over the bindings when nothing changed after clamping.
        if (_camera == nextCamera && _distances == nextDistances) return;
        _camera = nextCamera;
        _distances = nextDistances;
        // Apply after all constants settle to avoid exposing one intermediate camera/distance pair.
        for (int i = _bindings.Count - 1; i >= 0; i--)
        {
            if (_bindings[i].TryGetTarget(out var target)) Apply(target); else _bindings.RemoveAt(i);
        }
    }
    private void Apply(ParameterCollection parameters)
    {
        parameters.Set(CameraKey, _camera);
        parameters.Set(DistancesKey, _distances);
    }
    private static float SmoothStep(float start, float end, float value)
    {
        // The 0.001 floor guards against a zero or negative span; start 0, end 2, value 1 gives t
        // = 0.5 and a result of 0.5.
        float t = Math.Clamp((value - start) / MathF.Max(0.001f, end - start), 0, 1);
        return t * t * (3 - 2 * t);
    }
}
