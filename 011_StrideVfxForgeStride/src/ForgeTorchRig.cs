/*
 * Builds flickering torch entities for a Stride scene. Each torch is a root entity holding a warm
 * main point light, a wider, dimmer child fill light, an additive unlit sphere as a flame core,
 * and one particle system with three emitters. CreateTorch records both light components, their
 * base intensities and a flicker phase in the rig's registration list. UpdateFlicker then walks
 * that list to rescale the live light intensities. The phase input comes from a creation counter
 * that only grows, so the order in which torches are created affects their flicker.
 */
using System;
using System.Collections.Generic;
using StrideVfxForge.Core;
using Stride.Core.Mathematics;
using Stride.Engine;
using Stride.Particles.Components;
using Stride.Rendering;
using Stride.Rendering.Lights;

namespace StrideVfxForge.Stride;

public sealed class ForgeTorchRig
{
    private readonly ForgeMeshAssets _meshes;
    private readonly ForgeMaterialFactory _materials;
    private readonly ForgeParticleEmitterBuilder _particleBuilder;
    private readonly List<TorchRegistration> _torches = new();
    /// <summary>
    /// Incremented once per CreateTorch call and never reset. It is combined with the position to
    /// give each torch its own phase input.
    /// </summary>
    private int _index;

    public ForgeTorchRig(ForgeGraphicsAssets assets)
    {
        ArgumentNullException.ThrowIfNull(assets);
        _meshes = assets.Meshes;
        _materials = assets.Materials;
        _particleBuilder = assets.ParticleBuilder;
    }

    public int TorchCount => _torches.Count;

    /// <summary>
    /// Returns the root entity only; the rig keeps references to its two light components for
    /// flicker updates. Only the main light can cast shadows.
    /// </summary>
    public Entity CreateTorch(string name, Vector3 position, Color3 warmColor, float mainIntensity = 16f, float radius = 6.5f, bool castShadows = true)
    {
        var root = new Entity(name) { Transform = { Position = position } };

        var mainPoint = new LightPoint { Radius = radius };
        if (castShadows)
        {
            ConfigureShadow(mainPoint);
        }
        var mainLight = new LightComponent { Type = mainPoint, Intensity = mainIntensity };
        mainLight.SetColor(warmColor);
        root.Add(mainLight);

        // With the defaults the fill gets 16 × 0.35 = 5.6 intensity and a 6.5 × 1.6 = 10.4 radius.
        // It never casts shadows.
        var fillIntensity = mainIntensity * 0.35f;
        var fillPoint = new LightPoint { Radius = radius * 1.6f };
        var fillLight = new LightComponent { Type = fillPoint, Intensity = fillIntensity };
        fillLight.SetColor(warmColor);
        var fill = new Entity(name + ".Fill");
        fill.Add(fillLight);
        root.AddChild(fill);

        AddFlameMarker(root, warmColor);
        AddFlameParticles(root);

        // The post-increment gives the first torch index 0. The phase is computed only after the
        // entity is fully built.
        var phase = VfxMath.FlickerPhase(_index++, new VfxVec3(position.X, position.Y, position.Z));
        _torches.Add(new TorchRegistration(mainLight, mainIntensity, fillLight, fillIntensity, phase));
        return root;
    }

    /// <summary>
    /// Takes an absolute time. Each call recomputes the intensities from the stored base values
    /// rather than from the current ones, so the flicker never drifts.
    /// </summary>
    public void UpdateFlicker(float timeSeconds)
    {
        foreach (var torch in _torches)
        {
            var flicker = VfxMath.Flicker(torch.Phase, timeSeconds, amplitude: 0.12f);
            torch.Main.Intensity = torch.MainBase * flicker;
            // The fill swings half as far as the main light. With the defaults, a flicker of 1.1
            // gives main 16 × 1.1 = 17.6 and fill 5.6 × 1.05 = 5.88.
            torch.Fill.Intensity = torch.FillBase * (1f + 0.5f * (flicker - 1f));
        }
    }

    /// <summary>
    /// Point lights use a cube shadow map with 5x5 PCF softening. The depth bias and normal offset
    /// push shadow lookups off the surface to limit self-shadowing artifacts.
    /// </summary>
    private static void ConfigureShadow(LightPoint point)
    {
        point.Shadow.Enabled = true;
        point.Shadow.Type = LightPointShadowMapType.CubeMap;
        point.Shadow.Size = LightShadowMapSize.Medium;
        point.Shadow.Filter = new LightShadowMapFilterTypePcf { FilterSize = LightShadowMapFilterTypePcfSize.Filter5x5 };
        point.Shadow.BiasParameters.DepthBias = 0.02f;
        point.Shadow.BiasParameters.NormalOffsetScale = 2f;
    }

    private void AddFlameMarker(Entity torch, Color3 warm)
    {
        var model = new Model();
        model.Meshes.Add(new Mesh
        {
            Draw = _meshes.GetDraw(VfxMeshKind.Sphere),
            MaterialIndex = 0
        });
        // Keeps red and scales green by 0.85 and blue by 0.55. For example, a warm colour of (1,
        // 0.6, 0.3) gives a core of (1, 0.51, 0.165).
        model.Materials.Add(_materials.CreateUnlit(new VfxColor(warm.R, warm.G * 0.85f, warm.B * 0.55f, 1f), VfxBlendMode.Additive));
        var flame = new Entity(torch.Name + ".FlameCore")
        {
            Transform =
            {
                Position = new Vector3(0f, 0.16f, 0f),
                Scale = new Vector3(0.16f, 0.26f, 0.16f)
            }
        };
        // The flame core is kept out of shadow casting.
        flame.Add(new ModelComponent { Model = model, IsShadowCaster = false });
        torch.AddChild(flame);
    }

    /// <summary>
    /// All three emitters share one component on the torch root, so they move with it.
    /// </summary>
    private void AddFlameParticles(Entity torch)
    {
        var particleComponent = new ParticleSystemComponent { Enabled = true };
        particleComponent.ParticleSystem.Emitters.Add(_particleBuilder.Build(TorchInnerFlameSpec()));
        particleComponent.ParticleSystem.Emitters.Add(_particleBuilder.Build(TorchOuterFlameSpec()));
        particleComponent.ParticleSystem.Emitters.Add(_particleBuilder.Build(TorchSparkSpec()));
        torch.Add(particleComponent);
    }

    /// <summary>
    /// Dense, fast, short-lived core flame. Its size rises from 0.45 to a 1.05 peak a quarter of
    /// the way through life, then shrinks to 0.12. Its colour fades to fully transparent orange.
    /// </summary>
    private static ParticleEmitterSpec TorchInnerFlameSpec() => new()
    {
        Id = "torch.flame.inner",
        MotionPattern = ParticleMotionPattern.FlameColumn,
        MaskShape = VfxParticleMaskShape.FlameTongue,
        Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.FlameTongue),
        BlendMode = VfxBlendMode.AlphaPremultiplied,
        AlphaAdditive = 0.1f,
        Looping = true,
        SpawnRate = 34f,
        Count = 36,
        LifetimeMinSeconds = 0.2f,
        LifetimeMaxSeconds = 0.42f,
        SizeMin = 0.05f,
        SizeMax = 0.13f,
        SpawnOffset = new VfxVec3(0f, 0.17f, 0f),
        PositionJitter = new VfxVec3(0.03f, 0.02f, 0.03f),
        VelocityBase = new VfxVec3(0f, 1.5f, 0f),
        VelocitySpread = new VfxVec3(0.07f, 0.5f, 0.07f),
        GravityY = 0.7f,
        WiggleAmplitude = 0.03f,
        WiggleFrequency = 10f,
        TurbulenceStrength = 0.28f,
        NoiseScale = 1.5f,
        RandomInitialAngle = false,
        ColorStops = VfxColorMath.HsvGradient(new VfxColor(1f, 0.92f, 0.55f, 0.95f), new VfxColor(0.9f, 0.3f, 0.06f, 0f)),
        SizeCurve =
        {
            new VfxFloatKey(0f, 0.45f),
            new VfxFloatKey(0.25f, 1.05f),
            new VfxFloatKey(1f, 0.12f)
        }
    };

    /// <summary>
    /// Larger, slower, longer-lived outer flame that bends. It spawns fewer particles than the
    /// inner layer and peaks in size a little later.
    /// </summary>
    private static ParticleEmitterSpec TorchOuterFlameSpec() => new()
    {
        Id = "torch.flame.outer",
        MotionPattern = ParticleMotionPattern.FlameColumn,
        BendStrength = 0.5f,
        BendFrequency = 0.8f,
        MaskShape = VfxParticleMaskShape.FlameLick,
        Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.FlameLick),
        BlendMode = VfxBlendMode.AlphaPremultiplied,
        AlphaAdditive = 0.07f,
        Looping = true,
        SpawnRate = 21f,
        Count = 24,
        LifetimeMinSeconds = 0.3f,
        LifetimeMaxSeconds = 0.62f,
        SizeMin = 0.085f,
        SizeMax = 0.18f,
        SpawnOffset = new VfxVec3(0f, 0.16f, 0f),
        PositionJitter = new VfxVec3(0.05f, 0.03f, 0.05f),
        VelocityBase = new VfxVec3(0f, 1.05f, 0f),
        VelocitySpread = new VfxVec3(0.13f, 0.4f, 0.13f),
        GravityY = 0.5f,
        WiggleAmplitude = 0.04f,
        WiggleFrequency = 7f,
        TurbulenceStrength = 0.38f,
        NoiseScale = 1.3f,
        RandomInitialAngle = false,
        ColorStops = VfxColorMath.HsvGradient(new VfxColor(1f, 0.55f, 0.16f, 0.7f), new VfxColor(0.32f, 0.05f, 0.01f, 0f)),
        SizeCurve =
        {
            new VfxFloatKey(0f, 0.3f),
            new VfxFloatKey(0.3f, 1.05f),
            new VfxFloatKey(1f, 0.1f)
        }
    };

    /// <summary>
    /// Small additive sparks that use a radial burst, strong turbulence and spin. Their three-step
    /// gradient fades to transparent and their size falls to zero at the end of life.
    /// </summary>
    private static ParticleEmitterSpec TorchSparkSpec() => new()
    {
        Id = "torch.flame.sparks",
        MotionPattern = ParticleMotionPattern.RadialBurst,
        MaskShape = VfxParticleMaskShape.SoftCircle,
        Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.SoftCircle),
        BlendMode = VfxBlendMode.Additive,
        AlphaAdditive = 1f,
        Looping = true,
        SpawnRate = 9f,
        Count = 14,
        LifetimeMinSeconds = 0.55f,
        LifetimeMaxSeconds = 1.15f,
        SizeMin = 0.018f,
        SizeMax = 0.045f,
        SpawnOffset = new VfxVec3(0f, 0.2f, 0f),
        PositionJitter = new VfxVec3(0.06f, 0.03f, 0.06f),
        VelocityBase = new VfxVec3(0f, 1.8f, 0f),
        VelocitySpread = new VfxVec3(0.3f, 0.5f, 0.3f),
        GravityY = 0.25f,
        TurbulenceStrength = 0.7f,
        NoiseScale = 1.7f,
        SpinDegreesPerSecond = 220f,
        ColorStops = VfxColorMath.HsvGradient(new VfxColor(1f, 0.72f, 0.28f, 0.9f), new VfxColor(0.3f, 0.05f, 0.01f, 0f), steps: 3),
        SizeCurve =
        {
            new VfxFloatKey(0f, 1f),
            new VfxFloatKey(0.6f, 0.7f),
            new VfxFloatKey(1f, 0f)
        }
    };

    /// <summary>
    /// Holds live references to the light components, so UpdateFlicker changes the lights already
    /// in the scene.
    /// </summary>
    private sealed record TorchRegistration(LightComponent Main, float MainBase, LightComponent Fill, float FillBase, float Phase);
}
