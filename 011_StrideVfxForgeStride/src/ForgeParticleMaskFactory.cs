using System;
using System.Collections.Generic;
using Stride.Core.Mathematics;
using Stride.Graphics;
using Stride.Rendering.Materials.ComputeColors;
using StrideVfxForge.Core;

namespace StrideVfxForge.Stride;

/// <summary>
/// Bakes one procedural mask texture per particle mask shape, on first use, and tints it with the
/// particle's vertex colour.
/// </summary>
public sealed class ForgeParticleMaskFactory : IDisposable
{
    private const int Size = 64;
    private readonly GraphicsDevice _device;
    private readonly Dictionary<VfxParticleMaskShape, Texture> _masks = new();

    public ForgeParticleMaskFactory(GraphicsDevice device)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
    }

    /// <summary>The shape's mask texture multiplied by the particle's vertex colour.</summary>
    public IComputeColor CreateTintedParticleColor(VfxParticleMaskShape shape)
    {
        if (!_masks.TryGetValue(shape, out var texture))
        {
            texture = Texture.New2D(_device, Size, Size, PixelFormat.R8G8B8A8_UNorm, BuildMask(shape));
            _masks[shape] = texture;
        }

        return new ComputeBinaryColor(
            new ComputeTextureColor(texture),
            new ComputeVertexStreamColor { Stream = new ColorVertexStreamDefinition() },
            BinaryOperator.Multiply);
    }

    /// <summary>White texels whose alpha is the mask; rows run top to bottom.</summary>
    internal static Color[] BuildMask(VfxParticleMaskShape shape)
    {
        var texels = new Color[Size * Size];
        for (var row = 0; row < Size; row++)
        {
            for (var column = 0; column < Size; column++)
            {
                // Texel centres mapped to -1..1, with +y up.
                var x = (column + 0.5f) / Size * 2f - 1f;
                var y = 1f - (row + 0.5f) / Size * 2f;
                var alpha = (byte)MathF.Round(Math.Clamp(MaskAlpha(shape, x, y), 0f, 1f) * 255f);
                texels[row * Size + column] = new Color((byte)255, (byte)255, (byte)255, alpha);
            }
        }

        return texels;
    }

    /// <summary>Mask coverage at (x, y) in -1..1: 1 inside the shape, falling to 0 at its edge.</summary>
    internal static float MaskAlpha(VfxParticleMaskShape shape, float x, float y)
    {
        var r = MathF.Sqrt(x * x + y * y);
        return shape switch
        {
            VfxParticleMaskShape.Star => Soft(r / (0.4f + 0.6f * MathF.Pow(MathF.Abs(MathF.Cos(2.5f * MathF.Atan2(y, x))), 6f))),
            VfxParticleMaskShape.SparkCross or VfxParticleMaskShape.ForkSpark => Soft(MathF.Min(MathF.Abs(x), MathF.Abs(y)) * 7f) * Soft(r),
            VfxParticleMaskShape.Streak or VfxParticleMaskShape.EmberStreak or VfxParticleMaskShape.SpikeBolt => Soft(MathF.Sqrt(x * x * 16f + y * y)),
            VfxParticleMaskShape.Ring => Soft(MathF.Abs(r - 0.7f) / 0.22f),
            VfxParticleMaskShape.ThinRing => Soft(MathF.Abs(r - 0.8f) / 0.08f),
            VfxParticleMaskShape.Shard => Soft(MathF.Abs(x) * 2.2f + MathF.Abs(y)),
            // Flames are teardrops that narrow upward; the lick is slimmer and taller.
            VfxParticleMaskShape.FlameTongue => Teardrop(x, y, 0.6f),
            VfxParticleMaskShape.FlameLick => Teardrop(x, y, 0.42f),
            // A droplet is the same teardrop, pointing up with its round end down.
            VfxParticleMaskShape.Droplet => Teardrop(x, y, 0.55f),
            VfxParticleMaskShape.Leaf or VfxParticleMaskShape.Petal => Soft(MathF.Abs(x) / MathF.Max(0.001f, 0.5f * (1f - y * y)) * 0.9f + y * y * 0.1f),
            VfxParticleMaskShape.GlowOrb or VfxParticleMaskShape.PlasmaLobe => Soft(r) * Soft(r),
            _ => Soft(r),
        };
    }

    private static float Teardrop(float x, float y, float width)
    {
        // Width shrinks linearly from the round base at y = -1 to a point at y = 1.
        var halfWidth = width * (1f - (y + 1f) * 0.5f) + 0.001f;
        return Soft(MathF.Sqrt(x * x / (halfWidth * halfWidth) + y * y));
    }

    /// <summary>Smooth falloff: 1 at d = 0, 0 from d = 1 on.</summary>
    private static float Soft(float d)
    {
        var t = 1f - Math.Clamp(d, 0f, 1f) * Math.Clamp(d, 0f, 1f);
        return t * t;
    }

    public void Dispose()
    {
        foreach (var texture in _masks.Values)
        {
            texture.Dispose();
        }

        _masks.Clear();
    }
}
