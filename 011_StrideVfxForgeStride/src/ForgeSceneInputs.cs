/*
 * Gives material passes a shared set of scene inputs: copies of the current color and depth render
 * targets, a visibility texture, camera matrices, the eye position and surface settings. Materials
 * are registered once and held through weak references, so each PrepareFrame re-applies the latest
 * values to every pass whose parameter collection is still alive and drops the rest. A frame is
 * expected to call PrepareTargets to size the copies to the live targets, then Capture to copy
 * into them. Any mismatch is reported once through ReportFallback and the copy is skipped. Until
 * everything is in place, passes receive a 1x1 transparent texture and a zero ready flag.
 */
using System.Runtime.CompilerServices;
using Stride.Core;
using Stride.Core.Mathematics;
using Stride.Engine;
using Stride.Graphics;
using Stride.Rendering;

namespace StrideVfxForge.Stride;

/// <summary>Frame inputs for material passes; scene targets are copied only when they match the prepared copies.</summary>
public sealed class ForgeSceneInputs : IDisposable
{
    /// <summary>
    /// Each key is merged under this class using the parameter name it is built from, so values set
    /// here land on the matching ForgeSurfaceSceneBase parameters of each pass.
    /// </summary>
    static readonly ObjectParameterKey<Texture> ColorKey = (ObjectParameterKey<Texture>)ParameterKeys.Merge(new ObjectParameterKey<Texture>("ForgeSurfaceSceneBase.SceneColor"), typeof(ForgeSceneInputs), $"{nameof(ForgeSceneInputs)}.{nameof(ColorKey)}");
    static readonly ObjectParameterKey<Texture> DepthKey = (ObjectParameterKey<Texture>)ParameterKeys.Merge(new ObjectParameterKey<Texture>("ForgeSurfaceSceneBase.SceneDepth"), typeof(ForgeSceneInputs), $"{nameof(ForgeSceneInputs)}.{nameof(DepthKey)}");
    static readonly ObjectParameterKey<Texture> VisibilityKey = (ObjectParameterKey<Texture>)ParameterKeys.Merge(new ObjectParameterKey<Texture>("ForgeSurfaceSceneBase.SceneVisibility"), typeof(ForgeSceneInputs), $"{nameof(ForgeSceneInputs)}.{nameof(VisibilityKey)}");
    static readonly ObjectParameterKey<SamplerState> LinearKey = (ObjectParameterKey<SamplerState>)ParameterKeys.Merge(new ObjectParameterKey<SamplerState>("ForgeSurfaceSceneBase.SceneSampler"), typeof(ForgeSceneInputs), $"{nameof(ForgeSceneInputs)}.{nameof(LinearKey)}");
    static readonly ObjectParameterKey<SamplerState> PointKey = (ObjectParameterKey<SamplerState>)ParameterKeys.Merge(new ObjectParameterKey<SamplerState>("ForgeSurfaceSceneBase.DepthSampler"), typeof(ForgeSceneInputs), $"{nameof(ForgeSceneInputs)}.{nameof(PointKey)}");
    static readonly ValueParameterKey<Matrix> ViewKey = (ValueParameterKey<Matrix>)ParameterKeys.Merge(new ValueParameterKey<Matrix>("ForgeSurfaceSceneBase.SceneViewProjection"), typeof(ForgeSceneInputs), $"{nameof(ForgeSceneInputs)}.{nameof(ViewKey)}");
    static readonly ValueParameterKey<Matrix> InverseKey = (ValueParameterKey<Matrix>)ParameterKeys.Merge(new ValueParameterKey<Matrix>("ForgeSurfaceSceneBase.SceneInverseViewProjection"), typeof(ForgeSceneInputs), $"{nameof(ForgeSceneInputs)}.{nameof(InverseKey)}");
    static readonly ValueParameterKey<Vector4> CameraKey = (ValueParameterKey<Vector4>)ParameterKeys.Merge(new ValueParameterKey<Vector4>("ForgeSurfaceSceneBase.SceneEye"), typeof(ForgeSceneInputs), $"{nameof(ForgeSceneInputs)}.{nameof(CameraKey)}");
    static readonly ValueParameterKey<Vector4> MaskKey = (ValueParameterKey<Vector4>)ParameterKeys.Merge(new ValueParameterKey<Vector4>("ForgeSurfaceSceneBase.VisibilityBounds"), typeof(ForgeSceneInputs), $"{nameof(ForgeSceneInputs)}.{nameof(MaskKey)}");
    static readonly ValueParameterKey<Vector4> SettingsKey = (ValueParameterKey<Vector4>)ParameterKeys.Merge(new ValueParameterKey<Vector4>("ForgeSurfaceSceneBase.SurfaceSettings"), typeof(ForgeSceneInputs), $"{nameof(ForgeSceneInputs)}.{nameof(SettingsKey)}");
    static readonly ValueParameterKey<Vector4> WeatherKey = (ValueParameterKey<Vector4>)ParameterKeys.Merge(new ValueParameterKey<Vector4>("ForgeSurfaceSceneBase.SurfaceWeather"), typeof(ForgeSceneInputs), $"{nameof(ForgeSceneInputs)}.{nameof(WeatherKey)}");
    static readonly ValueParameterKey<Vector3> SunKey = (ValueParameterKey<Vector3>)ParameterKeys.Merge(new ValueParameterKey<Vector3>("ForgeSurfaceSceneBase.SurfaceSunDirection"), typeof(ForgeSceneInputs), $"{nameof(ForgeSceneInputs)}.{nameof(SunKey)}");

    readonly GraphicsDevice _device;
    readonly Texture _empty;
    Texture? _color, _depth, _depthTarget;
    /// <summary>
    /// Weak references let registered materials be collected without unregistering; dead entries
    /// are pruned in Register and PrepareFrame.
    /// </summary>
    readonly List<WeakReference<ParameterCollection>> _bindings = new();
    Matrix _viewProjection = Matrix.Identity, _inverse = Matrix.Identity;
    Vector3 _eye;
    /// <summary>
    /// Holds the reasons already reported, compared ordinally and never cleared, so each distinct
    /// reason reaches ReportFallback at most once per instance, even across Reset.
    /// </summary>
    readonly HashSet<string> _fallbacks = new(StringComparer.Ordinal);
    bool _disposed;
    int _registrations;
    public bool Active { get; set; } = true;
    /// <summary>
    /// Set by the first PrepareFrame that runs while Active is false, so later inactive frames
    /// return early instead of re-applying.
    /// </summary>
    bool _suspended;
    Vector4 _weather = new(1, 0, 0.25f, 0.15f);
    public Vector4 Weather { get => _weather; set => _weather = value; }
    Vector3 _sun = Vector3.UnitY;
    public Vector3 SunDirection { get => _sun; set => _sun = value; }

    public ForgeSceneInputs(GraphicsDevice device)
    {
        _device = device;
        // This 1x1 transparent texture is bound in place of any missing color, depth or visibility
        // texture; it is owned here and disposed in Dispose.
        _empty = Texture.New2D(device, 1, 1, PixelFormat.R8G8B8A8_UNorm, new[] { Color.Transparent });
    }

    public CameraComponent? Camera { get; set; }
    public bool Enabled { get; set; }
    public Action<string>? ReportFallback { get; set; }
    public int ReflectionSteps { get; set; }
    public Texture? Visibility { get; set; }
    public Vector4 VisibilityBounds { get; set; }
    public long Captures { get; private set; }
    public long ColorCopies { get; private set; }
    /// <summary>
    /// Counts only the color copy: width times height times 12 bytes for R16G16B16A16_Float and 8
    /// otherwise, computed in long so large targets don't overflow int; 1920x1080 at the float
    /// format gives 24,883,200.
    /// </summary>
    public long OwnedBytes => _color is null ? 0 : _color.Width * (long)_color.Height * (_color.Format == PixelFormat.R16G16B16A16_Float ? 12 : 8);

    /// <summary>Binds the shared parameters to every pass of the material; live bindings are refreshed each frame.</summary>
    public void Register(Material material)
    {
        // On every 128th call, when the counter's low seven bits wrap to zero, dead weak
        // references are swept out, so the list is also trimmed when materials are created and
        // dropped between frames.
        if ((++_registrations & 127) == 0) _bindings.RemoveAll(binding => !binding.TryGetTarget(out _));
        foreach (var pass in material.Passes)
        {
            _bindings.Add(new WeakReference<ParameterCollection>(pass.Parameters));
            // Applied at once so a newly registered pass has textures and matrices before the next
            // PrepareFrame.
            Apply(pass.Parameters);
        }
    }

    /// <summary>Refreshes the camera matrices and eye position and re-applies them to live bindings; releases owned targets while disabled.</summary>
    public void PrepareFrame()
    {
        // While Active is false, only the first call proceeds and pushes a zero ready flag to the
        // bindings; later calls do nothing until Active is set again.
        if (_disposed || (!Active && _suspended)) return;
        _suspended = !Active;
        // While disabled the copy targets are freed, so the bindings below fall back to the empty
        // texture.
        if (!Enabled) ReleaseTargets();
        _viewProjection = Camera?.ViewProjectionMatrix ?? Matrix.Identity;
        Matrix.Invert(ref _viewProjection, out _inverse);
        var view = Camera?.ViewMatrix ?? Matrix.Identity;
        // The eye is the translation of the inverted view matrix, the camera's world position;
        // with no camera both matrices stay identity and the eye is the origin.
        Matrix.Invert(ref view, out var world);
        _eye = world.TranslationVector;
        // Walks backward so RemoveAt on a collected entry does not shift entries not yet visited.
        for (var i = _bindings.Count - 1; i >= 0; i--)
            if (_bindings[i].TryGetTarget(out var parameters)) Apply(parameters);
            else _bindings.RemoveAt(i);
    }

    /// <summary>Allocates copy targets matching the current color and depth render targets.</summary>
    public void PrepareTargets(RenderDrawContext context)
    {
        if (_disposed) return;
        // A disabled call still runs PrepareFrame, which releases the targets and publishes the
        // not-ready state.
        if (!Enabled) { PrepareFrame(); return; }
        if (!Enabled || Camera is null || context.CommandList.RenderTargetCount == 0) return;
        // Sizes come from the first bound render target and the current depth-stencil buffer, so
        // this must be called while the scene's targets are bound.
        var sourceColor = context.CommandList.RenderTargets[0];
        var sourceDepth = context.CommandList.DepthStencilBuffer;
        // If either target is missing, the reason is reported once and any earlier copies are left
        // as they are.
        if (sourceColor is null || sourceDepth is null) { Fallback("opaque targets unavailable"); return; }
        PrepareTargets(context, sourceColor.Width, sourceColor.Height, sourceColor.Format, sourceDepth.Format);
    }

    public void PrepareTargets(RenderDrawContext context, int width, int height, PixelFormat colorFormat, PixelFormat depthFormat)
    {
        if (_disposed) return;
        if (!Enabled) { PrepareFrame(); return; }
        if (Camera is null || width <= 0 || height <= 0 || colorFormat == PixelFormat.None || depthFormat == PixelFormat.None) return;
        // Depth width and height are not compared because both copies are always created together
        // at the color size; only the depth format is checked.
        if (_color is null || _color.Width != width || _color.Height != height || _color.Format != colorFormat || _depthTarget?.Format != depthFormat)
        {
            ReleaseTargets();
            // Capture copies only when this texture has exactly the size and format of the source.
            _color = Texture.New2D(_device, width, height, colorFormat, TextureFlags.ShaderResource, 1, GraphicsResourceUsage.Default);
            _depthTarget = Texture.New2D(_device, width, height, depthFormat,
                TextureFlags.DepthStencil | TextureFlags.ShaderResource, 1, GraphicsResourceUsage.Default);
            // Without depth-as-SRV support the depth copy is still made but not exposed, so the
            // ready flag stays zero and the readable-depth fallback is reported below.
            _depth = _device.Features.HasDepthAsSRV ? _depthTarget : null;
        }
        if (_depth is null) Fallback("readable depth unavailable");
        PrepareFrame();
    }

    public void Capture(RenderDrawContext context)
    {
        if (_disposed) return;
        if (!Enabled || Camera is null || context.CommandList.RenderTargetCount == 0) return;
        var sourceColor = context.CommandList.RenderTargets[0];
        var sourceDepth = context.CommandList.DepthStencilBuffer;
        // A copy happens only when both copies match the live targets exactly; if the window is
        // resized to 1920x1080 after PrepareTargets made 1280x720 copies, this frame is skipped
        // and reported.
        if (_color is null || _depthTarget is null || sourceColor is null || sourceDepth is null ||
            _color.Width != sourceColor.Width || _color.Height != sourceColor.Height || _color.Format != sourceColor.Format ||
            _depthTarget.Width != sourceDepth.Width || _depthTarget.Height != sourceDepth.Height || _depthTarget.Format != sourceDepth.Format)
        {
            Fallback("scene inputs were not prepared for the current targets");
            return;
        }
        context.CommandList.Copy(sourceColor, _color);
        context.CommandList.Copy(sourceDepth, _depthTarget);
        Captures++; ColorCopies++;
    }

    void Fallback(string reason) { if (_fallbacks.Add(reason)) ReportFallback?.Invoke(reason); }

    void Apply(ParameterCollection parameters)
    {
        // The ready flag is set only when the inputs are active and enabled, all three textures
        // and a camera are present, and the visibility bounds have positive Z and W; shaders
        // receive it in CameraKey.W and SettingsKey.X.
        var ready = Active && Enabled && _color is not null && _depth is not null && Camera is not null && Visibility is not null && VisibilityBounds.Z > 0 && VisibilityBounds.W > 0;
        parameters.Set(ColorKey, _color ?? _empty);
        parameters.Set(DepthKey, _depth ?? _empty);
        parameters.Set(VisibilityKey, Visibility ?? _empty);
        parameters.Set(LinearKey, _device.SamplerStates.LinearClamp);
        parameters.Set(PointKey, _device.SamplerStates.PointClamp);
        parameters.Set(ViewKey, _viewProjection);
        parameters.Set(InverseKey, _inverse);
        parameters.Set(CameraKey, new Vector4(_eye, ready ? 1 : 0));
        parameters.Set(MaskKey, VisibilityBounds);
        // Packs the ready flag, the reflection steps clamped to 0..12 (20 becomes 12, -3 becomes
        // 0), and the color copy's size, or 1x1 when there is none.
        parameters.Set(SettingsKey, new Vector4(ready ? 1 : 0, Math.Clamp(ReflectionSteps, 0, 12), _color?.Width ?? 1, _color?.Height ?? 1));
        parameters.Set(WeatherKey, Weather);
        parameters.Set(SunKey, SunDirection);
    }

    void ReleaseDepth() { _depth = null; }
    /// <summary>
    /// _depth only aliases _depthTarget, so it is cleared rather than disposed, and the texture is
    /// disposed only once.
    /// </summary>
    void ReleaseTargets() { ReleaseDepth(); _depthTarget?.Dispose(); _depthTarget = null; _color?.Dispose(); _color = null; }
    /// <summary>
    /// Frees the copies and publishes at once, so passes stop referencing the disposed textures.
    /// </summary>
    public void Reset() { ReleaseTargets(); PrepareFrame(); }

    public void Dispose()
    {
        // Repeated calls do nothing; the flag also makes PrepareFrame, PrepareTargets and Capture
        // return early afterwards.
        if (_disposed) return;
        _disposed = true;
        ReleaseTargets(); _empty.Dispose(); _bindings.Clear();
    }
}
