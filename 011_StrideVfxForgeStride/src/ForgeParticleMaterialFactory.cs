/*
 * Turns a particle material spec into a Stride particle material by trying three sources in turn:
 * an optional caller-supplied factory, a shader-backed color when the spec names a shader and
 * shader particles are enabled, and otherwise a tinted color from the mask factory. Two counters
 * record how many shader-backed materials were built and how many shader requests ended on the
 * mask path. Every built-in path ends in CreateMaterial, which clamps emission gain, alpha
 * blending and soft-edge distance before filling in the material.
 */
using System;
using StrideVfxForge.Core;
using Stride.Particles.Materials;
using Stride.Rendering.Materials;
using Stride.Rendering.Materials.ComputeColors;

namespace StrideVfxForge.Stride
{
    public sealed class ForgeParticleMaterialFactory
    {
        private readonly ForgeParticleMaskFactory _maskFactory;

        public ForgeParticleMaterialFactory(
            ForgeParticleMaskFactory maskFactory,
            bool shaderParticlesEnabled = true)
        {
            _maskFactory = maskFactory ?? throw new ArgumentNullException(nameof(maskFactory));
            ShaderParticlesEnabled = shaderParticlesEnabled;
            ForgeShaderSourceMount.EnsureMounted();
        }

        public bool ShaderParticlesEnabled { get; }
        public Func<ForgeParticleMaterialSpec, ParticleMaterial> CustomFactory { get; set; }
        public int ShaderBackedMaterialsCreated { get; private set; }
        public int ShaderFallbacks { get; private set; }

        public ParticleMaterial Create(ForgeParticleMaterialSpec spec)
        {
            // A null from the custom factory is not final; the spec then goes on to the built-in
            // paths below.
            var custom = CustomFactory?.Invoke(spec);
            if (custom != null)
                return custom;

            if (spec.Shader != null && ShaderParticlesEnabled)
            {
                try
                {
                    // The shader color is multiplied by the per-vertex particle color, so particle
                    // tint still applies on top of the shader output.
                    var baseColor = new ComputeVertexStreamColor
                    {
                        Stream = new ColorVertexStreamDefinition()
                    };
                    var shaderColor = ForgeParticleShaderSources.Create(spec.Shader);
                    // Counted only after the shader color was built, so a throwing lookup never
                    // counts as shader-backed.
                    ShaderBackedMaterialsCreated++;
                    return CreateMaterial(new ComputeBinaryColor(shaderColor, baseColor, BinaryOperator.Multiply), spec);
                }
                catch
                {
                    // Any exception, such as a missing shader source, is swallowed and counted,
                    // and the mask-based material below is used instead.
                    ShaderFallbacks++;
                }
            }
            else if (spec.Shader != null)
            {
                // A spec that asks for a shader while shader particles are disabled also counts as
                // a fallback.
                ShaderFallbacks++;
            }

            return CreateMaterial(_maskFactory.CreateTintedParticleColor(spec.Shape), spec);
        }

        internal static ForgeDynamicParticleMaterial CreateMaterial(
            IComputeColor computeColor,
            ForgeParticleMaterialSpec spec)
        {
            // Gain is held to 0.25–2.5, so 3 becomes 2.5 and 0.1 becomes 0.25; a gain within 0.001
            // of 1 skips the extra multiply node.
            var emissionGain = System.Math.Clamp(spec.EmissionGain, 0.25f, 2.5f);
            IComputeColor emissiveColor = computeColor;
            if (MathF.Abs(emissionGain - 1f) > 0.001f)
            {
                emissiveColor = new ComputeBinaryColor(
                    computeColor,
                    new ComputeColor(new global::Stride.Core.Mathematics.Color4(
                        emissionGain,
                        emissionGain,
                        emissionGain,
                        1f)),
                    BinaryOperator.Multiply);
            }

            var material = new ForgeDynamicParticleMaterial
            {
                ComputeColor = emissiveColor,
                AlphaAdditive = spec.BlendMode == VfxBlendMode.Additive
                    ? 1f
                    : System.Math.Clamp(spec.AlphaAdditive, 0f, 1f),
                SoftEdgeDistance = MathF.Max(0f, spec.SoftEdgeDistance),
                ForceTexCoords = true
            };
            return material;
        }
    }
}
