/*
 * Runs a wrapped post-processing chain first, then draws one fullscreen distortion pass on top of
 * its output for each registered lease. Callers get leases from TryRegister, and disposing a lease
 * removes it from the shared list. In Draw, each visible lease's world position is projected
 * through the camera to a UV center and a screen radius. The current output is copied to a
 * temporary texture, and the shader reads that copy and scene depth and writes back into the
 * output, so layers stack. Without depth as a shader resource, no layers draw.
 */
using Stride.Core;
using Stride.Core.Mathematics;
using Stride.Engine;
using Stride.Rendering;
using Stride.Rendering.Compositing;
using Stride.Rendering.Images;
using Stride.Graphics;
using StrideVfxForge.Core;

namespace StrideVfxForge.Stride;

public sealed class ForgeDistortionCompositor : IPostProcessingEffects
{
    /// <summary>
    /// Each key carries the name of a ForgeDistortionCompositeShader parameter, and Draw sets all
    /// of them on the effect once per lease.
    /// </summary>
    private static readonly ValueParameterKey<Vector2> Center = (ValueParameterKey<Vector2>)ParameterKeys.Merge(ParameterKeys.NewValue<Vector2>(default, "ForgeDistortionCompositeShader.CenterUv"), typeof(ForgeDistortionCompositor), "ForgeDistortionCompositor.Center");
    private static readonly ValueParameterKey<float> Radius = (ValueParameterKey<float>)ParameterKeys.Merge(ParameterKeys.NewValue(0f, "ForgeDistortionCompositeShader.Radius"), typeof(ForgeDistortionCompositor), "ForgeDistortionCompositor.Radius");
    private static readonly ValueParameterKey<float> Strength = (ValueParameterKey<float>)ParameterKeys.Merge(ParameterKeys.NewValue(0f, "ForgeDistortionCompositeShader.Strength"), typeof(ForgeDistortionCompositor), "ForgeDistortionCompositor.Strength");
    private static readonly ValueParameterKey<float> Age = (ValueParameterKey<float>)ParameterKeys.Merge(ParameterKeys.NewValue(0f, "ForgeDistortionCompositeShader.Age"), typeof(ForgeDistortionCompositor), "ForgeDistortionCompositor.Age");
    private static readonly ValueParameterKey<float> Aspect = (ValueParameterKey<float>)ParameterKeys.Merge(ParameterKeys.NewValue(0f, "ForgeDistortionCompositeShader.Aspect"), typeof(ForgeDistortionCompositor), "ForgeDistortionCompositor.Aspect");
    private static readonly ValueParameterKey<float> CenterDepth = (ValueParameterKey<float>)ParameterKeys.Merge(ParameterKeys.NewValue(0f, "ForgeDistortionCompositeShader.CenterDepth"), typeof(ForgeDistortionCompositor), "ForgeDistortionCompositor.CenterDepth");
    private IPostProcessingEffects _child;
    private CameraComponent _camera;
    private readonly ImageEffectShader _effect;
    /// <summary>
    /// TryRegister, the lease release callbacks and Draw all share this list, and its count is
    /// ActiveLayers.
    /// </summary>
    private readonly List<ForgeDistortionLease> _leases = [];

    /// <summary>Wraps <paramref name="child"/>, the post effects it runs first, and projects leases through <paramref name="camera"/>.</summary>
    public ForgeDistortionCompositor(IPostProcessingEffects child, CameraComponent camera)
    {
        _child = child ?? throw new ArgumentNullException(nameof(child));
        _camera = camera ?? throw new ArgumentNullException(nameof(camera));
        // The shader sources must be mounted before the effect can name its shader.
        ForgeShaderSourceMount.EnsureMounted();
        _effect = new ImageEffectShader("ForgeDistortionCompositeShader");
    }

    public string Name { get; set; } = "StrideVfxForge";
    public Guid Id { get; set; } = new("3f65de44-6f5a-42fa-8c02-3a3114fe731c");
    /// <summary>
    /// Buffer requests pass through to the child, while the distortion pass itself reads only the
    /// color output and depth.
    /// </summary>
    public bool RequiresVelocityBuffer => _child.RequiresVelocityBuffer;
    public bool RequiresNormalBuffer => _child.RequiresNormalBuffer;
    public bool RequiresSpecularRoughnessBuffer => _child.RequiresSpecularRoughnessBuffer;
    /// <summary>
    /// The cap is checked only in TryRegister, so lowering it does not evict leases already
    /// registered.
    /// </summary>
    public int MaximumLayers { get; set; } = 8;
    public long SuccessfulDraws { get; private set; }
    public int RenderedLayersLastFrame { get; private set; }
    public int ActiveLayers => _leases.Count;
    public bool DepthAvailable { get; private set; }

    public ForgeDistortionLease? TryRegister(FullscreenLayerSpec spec)
    {
        // A lease is refused (null) when the shader family is not exactly "distortion" (ordinal,
        // case-sensitive) or when the cap is reached.
        if (!string.Equals(spec.Shader.ShaderFamily, "distortion", StringComparison.Ordinal) || _leases.Count >= MaximumLayers)
        {
            return null;
        }

        // The lease cannot be named in its own constructor argument, so it starts with a no-op
        // release that is replaced by a closure removing this exact instance.
        var lease = new ForgeDistortionLease(() => { });
        lease.Release = () => _leases.Remove(lease);
        _leases.Add(lease);
        return lease;
    }

    public void Collect(RenderContext context) => _child.Collect(context);
    /// <summary>
    /// This overload only forwards to the child, and no distortion is drawn here.
    /// </summary>
    public void Draw(RenderDrawContext context) => ((IGraphicsRendererBase)_child).Draw(context);

    public void Draw(RenderDrawContext drawContext, RenderOutputValidator outputValidator, Span<Texture> inputs, Texture? inputDepthStencil, Texture outputTarget)
    {
        // The counter is reset before any early return, so frames with no leases or no depth
        // report 0.
        RenderedLayersLastFrame = 0;
        _child.Draw(drawContext, outputValidator, inputs, inputDepthStencil, outputTarget);
        // The child always draws first, and with no leases no depth or temporary texture is
        // requested.
        if (_leases.Count == 0) return;
        var depth = drawContext.Resolver.GetDepthStenctilAsShaderResource(inputDepthStencil);
        DepthAvailable = depth is not null;
        if (depth is null) return;
        var scene = drawContext.RenderContext.Allocator.GetTemporaryTexture2D(outputTarget.Width, outputTarget.Height, outputTarget.Format, TextureFlags.ShaderResource);
        try
        {
            foreach (var lease in _leases)
            {
                // Handled is set even for leases skipped below, but not when depth was missing.
                lease.Handled = true;
                if (!lease.Visible || lease.Opacity <= 0) continue;
                var clip = Vector4.Transform(new Vector4(lease.Position, 1), _camera.ViewProjectionMatrix);
                // The lease is skipped when it is behind the camera (W <= 0) or outside the clip
                // depth range 0 to W.
                if (clip.W <= 0 || clip.Z <= 0 || clip.Z >= clip.W) continue;
                // NDC is mapped to UV with Y flipped, so NDC (0.5, 0.5) gives UV (0.75, 0.25).
                var center = new Vector2(clip.X / clip.W * 0.5f + 0.5f, 0.5f - clip.Y / clip.W * 0.5f);
                // M22 is the projection's vertical scale, so the result is the radius as a
                // fraction of screen height; for example 2.65 × 1.0 / (2 × 10) = 0.1325, clamped
                // to 0.002 to 0.8.
                var radius = Math.Clamp(lease.WorldRadius * _camera.ProjectionMatrix.M22 / (2f * clip.W), 0.002f, 0.8f);
                // The copy is made before every pass, so the shader samples earlier leases'
                // distortion and never the target it writes.
                drawContext.CommandList.Copy(outputTarget, scene);
                _effect.SetInput(0, scene);
                _effect.SetInput(1, depth);
                _effect.SetOutput(outputTarget);
                _effect.Parameters.Set(Center, center);
                _effect.Parameters.Set(Radius, radius);
                // Strength is scaled by opacity and capped at 0.025, so the default 0.008 at
                // opacity 0.5 gives 0.004.
                _effect.Parameters.Set(Strength, Math.Clamp(lease.Strength * lease.Opacity, 0, .025f));
                _effect.Parameters.Set(Age, lease.Age);
                _effect.Parameters.Set(Aspect, outputTarget.Width / (float)outputTarget.Height);
                // The center's NDC depth lets the shader compare against the sampled depth
                // texture.
                _effect.Parameters.Set(CenterDepth, clip.Z / clip.W);
                _effect.Draw(drawContext);
                // SuccessfulDraws accumulates across frames, while RenderedLayersLastFrame
                // restarts each frame.
                SuccessfulDraws++;
                RenderedLayersLastFrame++;
            }
        }
        finally
        {
            drawContext.RenderContext.Allocator.ReleaseReference(scene);
            drawContext.Resolver.ReleaseDepthStenctilAsShaderResource(depth);
        }
    }

    public void Dispose()
    {
        // The list is cleared without calling lease releases, so a lease disposed later removes
        // itself from an empty list.
        _leases.Clear();
        _effect.Dispose();
        _child.Dispose();
    }
}
