/*
 * Builds and owns the factories used for forge rendering on one graphics device. The mask factory
 * is passed into the particle material factory, and that factory is passed into the emitter
 * builder. Shader source mounting runs before any factory is created. Each shader flag comes from
 * the constructor argument when one is given, otherwise from an environment variable.
 */
using System;
using Stride.Graphics;

namespace StrideVfxForge.Stride;

public sealed class ForgeGraphicsAssets : IDisposable
{
    public ForgeGraphicsAssets(GraphicsDevice graphicsDevice, bool? particleShadersEnabled = null, bool? shaderPreviewEnabled = null)
    {
        ArgumentNullException.ThrowIfNull(graphicsDevice);
        ForgeShaderSourceMount.EnsureMounted();
        // An unset variable, or any value other than "0", enables particle shaders; only "0" turns
        // them off.
        var particleShadersRequested = particleShadersEnabled
            ?? !string.Equals(Environment.GetEnvironmentVariable("STRIDE_VFX_FORGE_PARTICLE_SHADER"), "0", StringComparison.OrdinalIgnoreCase);
        ShaderPreviewEnabled = shaderPreviewEnabled
            ?? !string.Equals(Environment.GetEnvironmentVariable("STRIDE_VFX_FORGE_SHADER_PREVIEW"), "0", StringComparison.OrdinalIgnoreCase);
        MaskFactory = new ForgeParticleMaskFactory(graphicsDevice);
        ParticleMaterials = new ForgeParticleMaterialFactory(MaskFactory, particleShadersRequested);
        ParticleBuilder = new ForgeParticleEmitterBuilder(ParticleMaterials);
        Materials = new ForgeMaterialFactory(graphicsDevice, ShaderPreviewEnabled);
        Meshes = new ForgeMeshAssets(graphicsDevice);
        GroundDrape = new ForgeGroundDrapeFactory(graphicsDevice);
    }

    /// <summary>
    /// Resolved once at construction and also handed to the material factory.
    /// </summary>
    public bool ShaderPreviewEnabled { get; }
    public ForgeParticleMaskFactory MaskFactory { get; }
    public ForgeParticleMaterialFactory ParticleMaterials { get; }
    public ForgeParticleEmitterBuilder ParticleBuilder { get; }
    public ForgeMaterialFactory Materials { get; }
    public ForgeMeshAssets Meshes { get; }
    public ForgeGroundDrapeFactory GroundDrape { get; }

    public void Dispose()
    {
        MaskFactory.Dispose();
        GroundDrape.Dispose();
    }
}
