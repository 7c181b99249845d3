/*
 * Unit tests for the Stride particle parts. They check what the emitter builder produces for a
 * spec, which position initializer is chosen, the bounds each initializer keeps, and how the
 * swirl, drag and attractor updaters change velocity. Pool builds a particle pool with a fixed
 * random seed per particle plus any requested fields, so the initializers run on the same seeds
 * every time. Positions reads the Position field back for assertions, so it needs a pool created
 * with that field.
 */
using Stride.Core.Mathematics;
using Stride.Graphics;
using Stride.Particles;
using Stride.Rendering.Materials.ComputeColors;
using StrideVfxForge.Core;

namespace StrideVfxForge.Stride.Tests;

public class ParticleTests
{
    private static ParticlePool Pool(int count, params ParticleFieldDescription[] fields)
    {
        // One spare slot: a full ring of initialized indices would wrap back onto its start.
        var pool = new ParticlePool(count + 1);
        // Every pool gets a RandomSeed field, which the loop below fills for each particle; other
        // fields exist only when passed in.
        pool.FieldExists(ParticleFields.RandomSeed, forceCreate: true);
        foreach (var field in fields) pool.FieldExists(field, forceCreate: true);
        var seeds = pool.GetField(ParticleFields.RandomSeed);
        // Seeds follow i*7919+13, so particles 0, 1 and 2 get 13, 7932 and 15851, the same on
        // every run.
        for (var i = 0; i < count; i++) pool.FromIndex(pool.AddParticle()).Set(seeds, new RandomSeed((uint)(i * 7919 + 13)));
        return pool;
    }

    private static Vector3[] Positions(ParticlePool pool) => pool.Select(p => p.Get(pool.GetField(ParticleFields.Position))).ToArray();

    [Fact]
    public void BuildGivesTheSpecsInitializersUpdatersAndMaskMaterialSeededPerEmitter()
    {
        // A new graphics device is created only to reach the particle builder.
        var builder = new ForgeGraphicsAssets(GraphicsDevice.New()).ParticleBuilder;
        var spec = new ParticleEmitterSpec
        {
            Id = "spiral", EmitShape = VfxParticleEmitShape.Point, MotionPattern = ParticleMotionPattern.AscendingSpiral,
            MaskShape = VfxParticleMaskShape.Star, BlendMode = VfxBlendMode.Additive,
            WiggleAmplitude = 0.1f, WiggleFrequency = 2f, SwirlStrength = -1f, Drag = 0.5f,
        };

        // 42 is the build seed. The ring's SeedOffset must equal ResolveSeedOffset(42, "spiral"),
        // so the offset depends on both the seed and the emitter id.
        var emitter = builder.Build(spec, 42);

        var ring = Assert.Single(emitter.Initializers.OfType<ForgeRingPositionInitializer>());
        Assert.Equal((0.35f, ForgeParticleEmitterBuilder.ResolveSeedOffset(42, "spiral")), (ring.SpiralRise, ring.SeedOffset));
        Assert.Equal(EmitterRandomSeedMethod.Fixed, emitter.RandomSeedMethod);
        // Only this library's updaters are compared, filtering out stock Stride ones. Their order
        // must be wiggle, swirl, then drag, and the spec sets a nonzero value for each.
        Assert.Equal(
            [typeof(ForgeParticleWiggleUpdater), typeof(ForgeParticleSwirlUpdater), typeof(ForgeParticleDragUpdater)],
            emitter.Updaters.Select(u => u.GetType()).Where(t => t.Namespace == "StrideVfxForge.Stride"));
        var material = Assert.IsType<ForgeDynamicParticleMaterial>(emitter.Material);
        // An additive blend is expected to give the material a full AlphaAdditive of 1.
        Assert.Equal(1f, material.AlphaAdditive);
        // The colour is a binary node: the mask texture on the left is combined with the
        // per-vertex colour stream on the right.
        var tinted = Assert.IsType<ComputeBinaryColor>(material.ComputeColor);
        Assert.IsType<ComputeTextureColor>(tinted.LeftChild);
        Assert.IsType<ComputeVertexStreamColor>(tinted.RightChild);
    }

    [Fact]
    public void PositionInitializerFollowsShapeThenRingThenDistributionThenBox()
    {
        var point = new ParticleEmitterSpec { Id = "p", EmitShape = VfxParticleEmitShape.Point };

        // Precedence runs from top to bottom. A non-point emit shape beats an orbital motion, an
        // orbital motion on a point shape beats a non-uniform distribution, and a distribution
        // beats the default box.
        Assert.Equal(ForgePositionInitializerKind.Shape, ForgeParticleEmitterBuilder.ResolvePositionInitializer(point with { EmitShape = VfxParticleEmitShape.Disc, MotionPattern = ParticleMotionPattern.OrbitalCore }));
        Assert.Equal(ForgePositionInitializerKind.Ring, ForgeParticleEmitterBuilder.ResolvePositionInitializer(point with { MotionPattern = ParticleMotionPattern.OrbitalCore, SpawnDistribution = VfxSpawnDistribution.Gaussian }));
        Assert.Equal(ForgePositionInitializerKind.Distributed, ForgeParticleEmitterBuilder.ResolvePositionInitializer(point with { SpawnDistribution = VfxSpawnDistribution.Gaussian }));
        Assert.Equal(ForgePositionInitializerKind.Box, ForgeParticleEmitterBuilder.ResolvePositionInitializer(point));
    }

    [Fact]
    public void InitializersPlaceParticlesInsideTheirShapes()
    {
        var ring = Pool(64, ParticleFields.Position);
        // Start 0, end 64 and a capacity of 65 match the pool's one spare slot.
        new ForgeRingPositionInitializer { Center = new Vector3(0, 1, 0), Radius = 2f, RadiusJitter = 0.2f }.Initialize(ring, 0, 64, 65);
        // Distance from the Y axis must lie within radius ± jitter, 2 ± 0.2, and every Y must
        // equal the centre's 1, so the ring is flat.
        Assert.All(Positions(ring), p => Assert.Equal((true, 1f), (MathF.Sqrt(p.X * p.X + p.Z * p.Z) is >= 1.8f and <= 2.2f, p.Y)));

        var sphere = Pool(64, ParticleFields.Position);
        new ForgeShapePositionInitializer { Center = new Vector3(0, 1, 0), Radius = 1f }.Initialize(sphere, 0, 64, 65);
        // The 1.0001 bound allows for float rounding at the sphere's surface.
        Assert.All(Positions(sphere), p => Assert.InRange(Vector3.Distance(p, new Vector3(0, 1, 0)), 0f, 1.0001f));

        // Gaussian clusters toward the centre, InverseGaussian piles up at the edges.
        float MeanOffset(VfxSpawnDistribution distribution)
        {
            var pool = Pool(256, ParticleFields.Position);
            new ForgeDistributedPositionInitializer { Extents = Vector3.One, Distribution = distribution }.Initialize(pool, 0, 256, 257);
            Assert.All(Positions(pool), p => Assert.True(MathF.Abs(p.X) <= 1f && MathF.Abs(p.Y) <= 1f && MathF.Abs(p.Z) <= 1f));
            // For a uniform spread over -1..1 the mean |X| would be about 0.5; the ranges below
            // require Gaussian under 0.4 and InverseGaussian above 0.6.
            return Positions(pool).Average(p => MathF.Abs(p.X));
        }

        Assert.InRange(MeanOffset(VfxSpawnDistribution.Gaussian), 0f, 0.4f);
        Assert.InRange(MeanOffset(VfxSpawnDistribution.InverseGaussian), 0.6f, 1f);
    }

    [Fact]
    public void UpdatersTurnSlowAndPullTheParticles()
    {
        var pool = Pool(1, ParticleFields.Position, ParticleFields.Velocity);
        var particle = pool.FromIndex(0);
        var position = pool.GetField(ParticleFields.Position);
        var velocity = pool.GetField(ParticleFields.Velocity);
        particle.Set(position, new Vector3(2, 0, 0));
        particle.Set(velocity, new Vector3(1, 0, 0));

        // A strength of π/2 over dt 1 turns the velocity a quarter turn about Y, from (1,0,0) to
        // (0,0,1), with its speed unchanged.
        new ForgeParticleSwirlUpdater { Strength = MathF.PI / 2f }.Update(1f, pool);
        AssertNear(new Vector3(0, 0, 1), particle.Get(velocity));

        // Drag 1 over dt 1 scales the velocity by e⁻¹ to about 0.368, so the drag is exponential;
        // a linear drag would have stopped the particle.
        new ForgeParticleDragUpdater { Drag = 1f, DragJitter = 0f }.Update(1f, pool);
        AssertNear(new Vector3(0, 0, 1 / MathF.E), particle.Get(velocity));

        // With the particle at (2,0,0), the negative strength adds 0.5 to X velocity over dt 0.5
        // and leaves Z as the drag left it.
        new ForgeParticleAttractorUpdater { Strength = -2f, FalloffPower = 1f }.Update(0.5f, pool);
        AssertNear(new Vector3(0.5f, 0, 1 / MathF.E), particle.Get(velocity));
    }

    /// <summary>
    /// The 1e-4 tolerance absorbs float error from the rotation and the exponential.
    /// </summary>
    private static void AssertNear(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 1e-4f, $"{expected} != {actual}");
}
