/*
 * Drives the Stride runtime host through a VfxController. Each test gets a fresh scene, a host on
 * a new graphics device with pooling on, and the built-in catalog. Play adds one root entity per
 * effect to the scene. Tick drives light curves, mesh growth, anchor following and fade. An
 * immediate stop or expiry removes the root, and with pooling the next play of the same effect
 * reuses it. The last test wires a distortion compositor to show that a fullscreen layer is drawn
 * only once ticking has faded it in.
 */
using Stride.Core.Mathematics;
using Stride.Engine;
using Stride.Graphics;
using Stride.Particles.Components;
using Stride.Rendering;
using Stride.Rendering.Compositing;
using Stride.Rendering.Lights;
using StrideVfxForge.Core;

namespace StrideVfxForge.Stride.Tests;

public class RuntimeHostTests
{
    private readonly Scene _scene = new();
    private readonly StrideVfxRuntimeHost _host;
    private readonly VfxController _vfx;

    public RuntimeHostTests()
    {
        // Pooling is switched on here so the first test can see a stopped root come back.
        _host = new StrideVfxRuntimeHost(_scene, GraphicsDevice.New()) { PoolingEnabled = true };
        _vfx = new VfxController(_host);
        _vfx.RegisterRange(BuiltInEffectCatalog.CreateDefaultEffects());
    }

    /// <summary>
    /// Walks the hierarchy depth first, yielding each entity before its descendants, so components
    /// are gathered across the whole effect tree.
    /// </summary>
    private static IEnumerable<Entity> Tree(Entity entity) => entity.GetChildren().SelectMany(Tree).Prepend(entity);

    [Fact]
    public void PlaySpawnsTheEffectTreeTickLightsItAndStopRecyclesTheRoot()
    {
        var handle = _vfx.Play("hero.frost.nova", new VfxVec3(1, 0, 2));

        var root = Assert.Single(_scene.Entities);
        Assert.Equal(("hero.frost.nova", new Vector3(1, 0, 2)), (root.Name, root.Transform.Position));
        var components = Tree(root).SelectMany(e => e.Components).ToList();
        Assert.Contains(components, c => c is ParticleSystemComponent);
        Assert.Contains(components, c => c is ModelComponent);
        var light = Assert.Single(components.OfType<LightComponent>());
        // Light intensity is zero at spawn and rises only once Tick runs its curve.
        Assert.Equal(0f, light.Intensity);

        _vfx.Tick(0.2f);
        Assert.True(light.Intensity > 0f);

        // An immediate stop takes the root out of the scene at once, with no fade period.
        Assert.True(handle.Stop(VfxStopMode.Immediate));
        Assert.Empty(_scene.Entities);
        Assert.False(handle.IsAlive);
        // Empty ticks confirm that nothing is left waiting to retire after the immediate stop.
        for (var frame = 0; frame < 3; frame++) _vfx.Tick(0f);
        Assert.Equal(0, _host.GetHostDiagnostics().RetiredInstances);

        _vfx.Play("hero.frost.nova", new VfxVec3(0, 0, 0));
        // The replay gets back the very same entity as the first play, showing the stopped root
        // was pooled.
        Assert.Same(root, Assert.Single(_scene.Entities));
    }

    [Fact]
    public void AnEffectPastItsDurationLeavesTheScene()
    {
        var handle = _vfx.Play("child.impact.spark", new VfxVec3(0, 0, 0));
        Assert.Single(_scene.Entities);

        // Twelve ticks of 0.1 s, 1.2 s in total, carry the spark past its duration.
        for (var frame = 0; frame < 12; frame++) _vfx.Tick(0.1f);

        Assert.False(handle.IsAlive);
        Assert.Empty(_scene.Entities);
    }

    [Fact]
    public void AnUnknownEffectIsRefusedAndSpawnsNothing()
    {
        string? rejected = null;
        _vfx.SpawnRejected += (id, _) => rejected = id;

        var handle = _vfx.Play("no.such.effect", new VfxVec3(0, 0, 0));

        Assert.False(handle.IsValid);
        Assert.Equal("no.such.effect", rejected);
        Assert.Empty(_scene.Entities);
    }

    [Fact]
    public void TickGrowsMeshesRunsLightCurvesFollowsTheAnchorAndAppliesTheFade()
    {
        var timeline = new VfxTimeline(0f, 2f, 0f, 0f);
        var effect = new VfxEffectSpec
        {
            Id = "test.tick",
            DurationSeconds = 2f,
            Layers =
            {
                new VfxLayerSpec { Id = "ring", Kind = VfxLayerKind.Mesh, Timeline = timeline, Transform = new VfxTransformSpec(VfxVec3.Zero, VfxVec3.Zero, new VfxVec3(2, 1, 2)),
                    Mesh = new MeshLayerSpec { MeshKind = VfxMeshKind.Disc, GrowthSeconds = 1f, FadeStyle = VfxMeshFadeStyle.Scale } },
                new VfxLayerSpec { Id = "glow", Kind = VfxLayerKind.Light, Timeline = timeline,
                    Light = new LightLayerSpec { PeakIntensity = 4f, IntensityCurve = { new VfxFloatKey(0f, 1f), new VfxFloatKey(1f, 0f) } } },
            },
        };
        var target = new Entity { Transform = { Position = new Vector3(0, 0, 3) } };
        var context = new VfxSpawnContext(VfxVec3.Zero, VfxVec3.Forward, 1f, 7, Anchor: new StrideEntityAnchor(target));
        // Spawning on the host directly skips the controller, so each Tick passes the handle, the
        // delta and the elapsed time: 0.5, then 1.
        Assert.True(_host.Spawn(effect, context, out var handle, out _));
        var root = Assert.Single(_scene.Entities);
        var ring = root.GetChildren().Single(e => e.Name == "ring");
        var light = root.GetChildren().Single(e => e.Name == "glow").Get<LightComponent>()!;

        _host.Tick(handle, 0.5f, 0.5f);
        // Halfway through the one-second growth, the scale is half of the layer's (2,1,2).
        Assert.Equal(new Vector3(1f, 0.5f, 1f), ring.Transform.Scale);
        // Elapsed 0.5 s is 0.25 of the 2 s timeline. The curve gives 1 − 0.25 = 0.75, and times
        // the peak of 4 that is 3.
        Assert.Equal(3f, light.Intensity, 4);
        // The root sits at the anchor entity's position, not at the spawn origin.
        Assert.Equal(new Vector3(0, 0, 3), root.Transform.Position);

        target.Transform.Position = new Vector3(5, 0, 0);
        _host.SetFade(handle, 0.5f);
        _host.Tick(handle, 0.5f, 1f);
        // Growth is finished at 1 s, yet the scale stays at half because the Scale fade style
        // applies the 0.5 fade to the full (2,1,2).
        Assert.Equal(new Vector3(1f, 0.5f, 1f), ring.Transform.Scale);
        // At 1 s the curve gives 0.5 × 4 = 2, and the fade halves it to 1.
        Assert.Equal(1f, light.Intensity, 4);
        // On the next tick the root follows the anchor to its new position.
        Assert.Equal(new Vector3(5, 0, 0), root.Transform.Position);
    }

    [Fact]
    public void AFullscreenLayerDrawsItsDistortionOnceTickHasFadedItIn()
    {
        var camera = new CameraComponent();
        new Entity("camera") { Transform = { Position = new Vector3(0, 1, 8) } }.Add(camera);
        // The compositor is handed a post-processing chain that does nothing, so only the
        // distortion pass acts, seen through the camera at (0,1,8).
        var compositor = new ForgeDistortionCompositor(new NoPostEffects(), camera);
        _host.DistortionCompositor = compositor;
        var device = GraphicsDevice.New();
        var draw = new RenderDrawContext(new RenderContext(device), CommandList.New(device));
        var output = Texture.New2D(device, 64, 32, PixelFormat.R8G8B8A8_UNorm);
        var depth = Texture.New2D(device, 64, 32, PixelFormat.R8G8B8A8_UNorm, TextureFlags.DepthStencil);

        _vfx.Play("hero.supernova.shockwave", new VfxPlayOptions { QualityTier = VfxQualityTier.Quality });
        // The layer counts as active right after Play, but the first draw renders nothing because
        // it has not faded in yet.
        Assert.Equal(1, compositor.ActiveLayers);
        compositor.Draw(draw, new RenderOutputValidator(), [], depth, output);
        Assert.Equal(0, compositor.RenderedLayersLastFrame);

        // 0.3 s of ticking fades the layer in far enough to be drawn.
        _vfx.Tick(0.3f);
        compositor.Draw(draw, new RenderOutputValidator(), [], depth, output);
        Assert.Equal(1, compositor.RenderedLayersLastFrame);
    }

    /// <summary>
    /// Every member is empty; the class exists only to give the compositor the post-processing
    /// interface it takes.
    /// </summary>
    private sealed class NoPostEffects : IPostProcessingEffects
    {
        public Guid Id { get; set; }
        public string Name => "none";
        public bool RequiresVelocityBuffer => false;
        public bool RequiresNormalBuffer => false;
        public bool RequiresSpecularRoughnessBuffer => false;
        public void Collect(RenderContext context) { }
        public void Draw(RenderDrawContext context) { }
        public void Draw(RenderDrawContext drawContext, RenderOutputValidator outputValidator, Span<Texture> inputs, Texture? inputDepthStencil, Texture outputTarget) { }
        public void Dispose() { }
    }
}
