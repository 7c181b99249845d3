/*
 * Covers two behaviours on the Stride side. A guided motion player pushes a physics rigid body
 * along a straight 4-unit path until it reports arrival. The shader prewarm plan names each shader
 * effect the catalog uses once, sorted case-insensitively. The motion test builds a minimal scene
 * by hand, with a physics processor on a scene instance and a 2 kg crate, and steps it at 60
 * frames per second.
 */
using Stride.Core;
using Stride.Engine;
using Stride.Games;
using Stride.Physics;
using StrideVfxForge.Core;
using StrideVfxForge.Core.Motion;
using StrideVfxForge.Stride.Motion;

namespace StrideVfxForge.Stride.Tests;

public class GuidedMotionAndPrewarmTests
{
    [Fact]
    public void GuidedPlayerImpulsesARigidBodyAlongItsPathToArrival()
    {
        var scene = new Scene();
        var physics = new PhysicsProcessor();
        var sceneInstance = new SceneInstance(new ServiceRegistry(), scene);
        // The player below is given physics.Simulation, so the processor is registered with the
        // scene instance before the player is built.
        sceneInstance.Processors.Add(physics);
        var body = new RigidbodyComponent { Mass = 2f };
        var entity = new Entity("crate");
        entity.Add(body);
        scene.Entities.Add(entity);
        var recipe = new MotionRecipe
        {
            Mode = MotionMode.Physical,
            Duration = 1f,
            Path = new MotionPathSpec { Start = System.Numerics.Vector3.Zero, Offset = new System.Numerics.Vector3(4, 0, 0), Amplitude = System.Numerics.Vector3.Zero, RelativeToAnchor = false },
        };
        // The using declaration disposes the player at the end of the test.
        using var player = new StrideGuidedMotionPlayer(physics.Simulation, body, recipe, MotionBodyState.At(System.Numerics.Vector3.Zero));

        var step = TimeSpan.FromSeconds(1.0 / 60.0);
        // The 120-frame cap is two seconds, twice the recipe's one-second duration, so a player
        // that never completes fails the asserts instead of looping forever.
        for (var frame = 0; frame < 120 && !player.IsComplete; frame++)
        {
            // Each frame updates the player first, then advances the scene with a total time of
            // step × (frame + 1).
            player.UpdateFrame((float)step.TotalSeconds);
            sceneInstance.Update(new GameTime(step * (frame + 1), step));
        }

        Assert.Equal(MotionMode.Physical, player.Mode);
        Assert.True(player.TryDequeueEvent(out var arrival));
        Assert.Equal(MotionEventKind.Arrived, arrival.Kind);
        // The path ends at Start + Offset = (4, 0, 0), and the crate must stop within 0.1 units of
        // it.
        Assert.InRange(global::Stride.Core.Mathematics.Vector3.Distance(entity.Transform.Position, new(4, 0, 0)), 0f, 0.1f);
    }

    [Fact]
    public void PrewarmPlanListsEachShaderEffectOnceInOrder()
    {
        var effects = BuiltInEffectCatalog.CreateDefaultEffects();

        var plan = StrideShaderPrewarmer.CreatePlan(effects);

        // Takes the first non-null shader among the layer kinds; OfType drops layers that carry no
        // shader.
        var used = effects.SelectMany(e => e.Layers)
            .Select(l => l.Particle?.Shader ?? l.Mesh?.Shader ?? l.Material?.Shader ?? l.Fullscreen?.Shader)
            .OfType<ShaderEffectSpec>().Select(s => s.EffectName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The plan must equal this deduplicated, case-insensitive set in sorted order, so a shader
        // shared by several effects appears once.
        Assert.Equal(used.Order(StringComparer.OrdinalIgnoreCase), plan.EffectNames);
        Assert.All(plan.SdslPaths, path => Assert.EndsWith(".sdsl", path));
    }
}
