/*
 * Turns effect specs into Stride entity trees under one root entity per spawn, keeps each live
 * spawn under a generated handle, and drives it every frame. SpawnBound builds particle layers
 * first, then mesh, material, fullscreen-fallback and light layers, attaches the root to the scene
 * and only then records the instance; a throw rolls back whatever was built. Tick moves anchored
 * roots and layers, gates emitters by their timelines, and pushes opacity, age and parameters into
 * materials, lights, surface leases and distortion leases. Despawn and rollback detach the root at
 * once but park the instance in a retired list, and BeginFrame recycles it three of its own calls
 * later, pooling emitters and roots when pooling is on and disposing them otherwise. Counters for
 * fallback layers and shader particle emitters are shared across instances and feed
 * GetHostDiagnostics.
 */
using StrideVfxForge.Core;
using Stride.Core;
using Stride.Core.Mathematics;
using Stride.Engine;
using Stride.Graphics;
using Stride.Particles;
using Stride.Particles.Components;
using Stride.Particles.Spawners;
using Stride.Rendering;
using Stride.Rendering.Lights;

namespace StrideVfxForge.Stride;

/// <summary>
/// Spawns and despawns VFX by live <c>Scene.Entities.Add/Remove</c>.
/// Owns a particle emitter pool.
/// </summary>
public sealed class StrideVfxRuntimeHost : IVfxBoundEffectHost, IVfxEffectHost, IVfxDiagnosticHost, IVfxFrameHost, IVfxLiveLodHost, IDisposable
{
    /// <summary>
    /// Fallback AuthoredDrapeRadius for HostLayer. Mounted particle layers pass it explicitly and
    /// light layers take it as the record default. Mesh layers always pass their own value, which
    /// is 0 when the shader has no "radius" param.
    /// </summary>
    private const float DefaultSdfRadius = 0.82f;
    /// <summary>
    /// Per-pass float key that receives the instance age on each Tick, but only for layers whose
    /// shader EffectName is ForgeDissolveFamilyShader.
    /// </summary>
    private static readonly ValueParameterKey<float> DissolveAgeKey =
        new ValueParameterKey<float>("ForgeDissolveFamilyShader.EffectAge");

    /// <summary>Optional distortion compositor.</summary>
    public ForgeDistortionCompositor? DistortionCompositor { get; set; }

    /// <summary>
    /// Live instances keyed by the handle from SpawnBound and compared ordinally. An instance
    /// enters only after its root is in the scene and leaves on Despawn. A lookup miss therefore
    /// means the handle is unknown or already despawned, and the public calls quietly return.
    /// </summary>
    private readonly Dictionary<string, HostInstance> _instances = new(StringComparer.Ordinal);

    /// <summary>
    /// Multiplies every active emitter's authored emit rate (0 = stop, 1 = full).
    /// </summary>
    public void SetEmissionScale(string hostHandle, float scale)
    {
        // Non-finite scales, unknown handles and stopped instances are ignored. The last check
        // keeps StopEmitting's zero rates from being raised again.
        if (!float.IsFinite(scale)
            || !_instances.TryGetValue(hostHandle, out var instance)
            || instance.EmissionStopped)
        {
            return;
        }

        // Each call rebuilds the rates from the authored base rather than multiplying in place, so
        // repeated calls don't compound. Example: a base of 40 per second with scale 0.25 gives
        // 10, and a scale of 3 clamps to 1 and restores 40.
        var s = Math.Clamp(scale, 0f, 1f);
        foreach (var (spawner, baseRate) in instance.EmissionRates)
        {
            spawner.SpawnCount = baseRate * s;
        }
    }

    public void SetFade(string hostHandle, float fade)
    {
        // Stored only. On the next Tick it multiplies every layer, lease and distortion opacity,
        // and it reaches light intensity through that opacity.
        if (_instances.TryGetValue(hostHandle, out var instance))
        {
            instance.ExternalFade = Math.Clamp(fade, 0f, 1f);
        }
    }

    /// <summary>
    /// Toggles the attached root's components without despawning.
    /// </summary>
    public void SetVisible(string hostHandle, bool visible)
    {
        if (!_instances.TryGetValue(hostHandle, out var instance))
        {
            return;
        }

        // Walks the whole root tree, so particle, model and light components all toggle. Emission
        // state, timelines and age are untouched, and Tick keeps running on the hidden instance.
        SetComponentsEnabled(instance.Root, visible);
        foreach (var (_, distortion, _) in instance.Distortions)
        {
            distortion.Visible = visible;
        }
    }

    /// <summary>
    /// Depth-first: the entity's own activable components first, then each child recursively.
    /// </summary>
    private static void SetComponentsEnabled(Entity entity, bool enabled)
    {
        foreach (var component in entity.Components)
        {
            if (component is ActivableEntityComponent activable)
            {
                activable.Enabled = enabled;
            }
        }

        foreach (var child in entity.GetChildren())
        {
            SetComponentsEnabled(child, enabled);
        }
    }

    /// <summary>
    /// Global multiplier applied to every light layer's intensity in UpdateLightLayer on each Tick.
    /// Particles and meshes ignore it.
    /// </summary>
    public float LightIntensityScale { get; set; } = 1f;

    /// <summary>
    /// Despawned or rolled-back instances, each with the frame it was retired on. BeginFrame
    /// recycles an instance once UnsharedMaterialFrameCount frames have passed, and Dispose
    /// recycles the rest at once.
    /// </summary>
    private readonly List<(HostInstance Instance, long RetireAtFrame)> _retired = new();
    /// <summary>
    /// Recycle pushes roots back only while pooling is on and fewer than 64 are held. SpawnBound
    /// pops one of them before it would create a new Entity.
    /// </summary>
    private readonly ForgeEmitterPool _emitterPool = new();
    private readonly Stack<Entity> _rootPool = new();

    /// <summary>When enabled, particle emitters and root entities are recycled through pools. Off by default.</summary>
    public bool PoolingEnabled { get; set; }

    /// <summary>
    /// Both values are read straight from the emitter pool and reported through GetHostDiagnostics.
    /// </summary>
    public int RetainedEmitters => _emitterPool.Count;
    public long ReusedEmitters => _emitterPool.Hits;

    /// <summary>
    /// Builds its own ForgeGraphicsAssets from the device and takes ownership, so Dispose also
    /// disposes those assets.
    /// </summary>
    public StrideVfxRuntimeHost(Scene scene, GraphicsDevice graphicsDevice, IStrideVfxSurfaceBinder? surfaceBinder = null)
        : this(scene, new ForgeGraphicsAssets(graphicsDevice), ownsAssets: true, surfaceBinder)
    {
    }

    /// <summary>
    /// Caches the asset factories once, and all layer building goes through these fields. With
    /// ownsAssets false, the caller keeps the assets alive and disposes them.
    /// </summary>
    public StrideVfxRuntimeHost(Scene scene, ForgeGraphicsAssets? assets, bool ownsAssets = false, IStrideVfxSurfaceBinder? surfaceBinder = null)
    {
        // Both null checks run before anything reads assets, so a null argument throws
        // ArgumentNullException rather than failing on assets.ParticleMaterials.
        _scene = scene ?? throw new ArgumentNullException(nameof(scene));
        _assets = assets ?? throw new ArgumentNullException(nameof(assets));
        _ownsAssets = ownsAssets;
        _particleMaterialFactory = assets.ParticleMaterials;
        _particleBuilder = assets.ParticleBuilder;
        _shaderPreviewEnabled = assets.ShaderPreviewEnabled;
        _materials = assets.Materials;
        _meshes = assets.Meshes;
        _groundDrape = assets.GroundDrape;
        _surfaceBinder = surfaceBinder;
    }

    /// <summary>World-terrain height sampler for ground-conforming FX layers.</summary>
    public Func<float, float, float>? GroundSampler { get; set; }

    /// <summary>
    /// Resolves the effect's parameters against the context overrides, then hands off to
    /// SpawnBound. Only VfxSpecException becomes a false return carrying its message; any other
    /// exception from binding propagates.
    /// </summary>
    public bool Spawn(VfxEffectSpec effect, VfxSpawnContext context, out string hostHandle, out string failureReason)
    {
        VfxParameterBinding binding;
        try
        {
            binding = VfxParameterBinder.Bind(effect.Parameters, context.ParameterOverrides);
        }
        catch (VfxSpecException ex)
        {
            hostHandle = string.Empty;
            failureReason = ex.Message;
            return false;
        }

        return SpawnBound(effect, context, binding, out hostHandle, out failureReason);
    }

    public bool SpawnBound(VfxEffectSpec effect, VfxSpawnContext context, VfxParameterBinding binding, out string hostHandle, out string failureReason)
    {
        // A fresh GUID in "N" format (32 hex digits, no hyphens) on each call. Every failure path
        // below resets it to empty, so callers only ever hold handles of live spawns.
        hostHandle = Guid.NewGuid().ToString("N");
        failureReason = string.Empty;
        HostInstance? initialized = null;
        try
        {
            // A pooled root comes back from Recycle with no children, only its transform component
            // and a reset transform. The next lines still set name, scale, position and rotation
            // for every root.
            var root = PoolingEnabled && _rootPool.TryPop(out var recycled) ? recycled : new Entity();
            root.Name = effect.Id;
            root.Transform.Scale = Vector3.One;
            root.Transform.Position = StrideVfxConversions.ToStride(context.Position);
            // Only yaw comes from the direction, and Atan2(X, Z) makes +Z face 0. Example:
            // direction (1, 0, 0) gives yaw π/2, while pitch and roll stay 0.
            root.Transform.Rotation = Quaternion.RotationYawPitchRoll(MathF.Atan2(context.Direction.X, context.Direction.Z), 0f, 0f);

            // LastPartPositions exists only for spawns with part anchors. PlaceLayer needs both it
            // and Anchors before it applies a part offset.
            initialized = new HostInstance(root, binding, context.Intensity, context.QualityTier, context.CameraDistance, context.OwnerId)
            {
                Seed = context.Seed,
                Anchor = context.Anchor,
                Anchors = context.Anchors,
                LastAnchorPosition = StrideVfxConversions.ToStride(context.Position),
                LastPartPositions = context.Anchors != null
                    ? new Dictionary<string, Vector3>(StringComparer.Ordinal)
                    : null,
            };
            // Particle layers are built before mesh, material, fullscreen and light layers, and
            // each pass keeps its own budget counter over the same eligible list.
            var eligibleLayers = VfxLayerSelection.SelectEligible(effect, context.QualityTier);
            AddParticleLayers(root, initialized, effect, eligibleLayers);
            AddMeshMaterialAndLightLayers(root, initialized, effect, eligibleLayers);

            // The instance is registered only after the root is in the scene, so a throw anywhere
            // above leaves no handle behind.
            _scene.Entities.Add(root);
            _instances[hostHandle] = initialized;
            return true;
        }
        catch (Exception ex)
        {
            // initialized is null only if the throw came while preparing the root, and then there
            // is nothing to roll back. Rollback errors are swallowed so that the caller sees the
            // original message.
            if (initialized != null)
            {
                try
                {
                    RollbackFailedSpawn(initialized);
                }
                catch { }
            }

            failureReason = ex.Message;
            hostHandle = string.Empty;
            return false;
        }
    }

    /// <summary>
    /// Undoes a spawn that never reached _instances, the same way Despawn does: it subtracts the
    /// counters already added and releases leases, distortions and drapes. It then parks the
    /// instance in _retired, so its emitters and root go through the normal Recycle path.
    /// </summary>
    private void RollbackFailedSpawn(HostInstance instance)
    {
        // Counters are clamped at 0, so subtracting more than was added never drives the
        // diagnostics negative.
        _fallbackLayerCount = Math.Max(0, _fallbackLayerCount - instance.FallbackLayerCount);
        _activeShaderParticleEmitters = Math.Max(0, _activeShaderParticleEmitters - instance.ShaderParticleEmitterCount);
        foreach (var entry in instance.SurfaceLeases)
        {
            entry.Lease.Dispose();
        }

        foreach (var (_, distortion, _) in instance.Distortions)
        {
            distortion.Dispose();
        }

        ReleaseGroundDrapes(instance);
        _scene.Entities.Remove(instance.Root);
        _retired.Add((instance, _frame));
    }

    /// <summary>
    /// Hands each layer's GroundDrape to the drape factory, including the null ones of undraped
    /// layers.
    /// </summary>
    private void ReleaseGroundDrapes(HostInstance instance)
    {
        foreach (var layer in instance.Layers)
        {
            _groundDrape.Release(layer.GroundDrape);
        }
    }

    /// <summary>
    /// The order matters. Live handles are despawned first so they join _retired. Pooling is then
    /// switched off, so Recycle disposes every emitter instead of pooling it and pushes no root.
    /// Only after that are the pools emptied and owned assets disposed.
    /// </summary>
    public void Dispose()
    {
        // Keys are copied because Despawn removes entries from the dictionary being walked.
        foreach (var handle in _instances.Keys.ToArray())
        {
            Despawn(handle);
        }

        PoolingEnabled = false;
        foreach (var (instance, _) in _retired)
        {
            Recycle(instance);
        }

        _retired.Clear();
        _emitterPool.Dispose();
        _rootPool.Clear();
        if (_ownsAssets)
        {
            _assets.Dispose();
        }
    }

    /// <summary>
    /// Detaches the root at once but frees neither emitters nor root: the instance is stamped with
    /// the current frame and waits in _retired for BeginFrame to recycle it. Unknown or repeated
    /// handles return without effect.
    /// </summary>
    public void Despawn(string hostHandle)
    {
        if (!_instances.Remove(hostHandle, out var instance))
        {
            return;
        }

        _fallbackLayerCount = Math.Max(0, _fallbackLayerCount - instance.FallbackLayerCount);
        _activeShaderParticleEmitters = Math.Max(0, _activeShaderParticleEmitters - instance.ShaderParticleEmitterCount);
        foreach (var entry in instance.SurfaceLeases)
        {
            entry.Lease.Dispose();
        }

        foreach (var (_, distortion, _) in instance.Distortions)
        {
            distortion.Dispose();
        }

        ReleaseGroundDrapes(instance);
        _scene.Entities.Remove(instance.Root);
        _retired.Add((instance, _frame));
    }

    /// <summary>
    /// Unlike Despawn, the instance stays live and keeps ticking, and the flag makes later
    /// SetEmissionScale calls do nothing. Only the per-second spawners collected at build time are
    /// zeroed.
    /// </summary>
    public void StopEmitting(string hostHandle)
    {
        if (!_instances.TryGetValue(hostHandle, out var instance))
        {
            return;
        }

        instance.EmissionStopped = true;
        foreach (var (spawner, _) in instance.EmissionRates)
        {
            // Stride.Particles has no reliable in-place stop/clear; zero the per-second spawn rate so
            // new particles quit emitting while existing ones finish their lifetime before Despawn.
            spawner.SpawnCount = 0f;
        }
    }

    /// <summary>
    /// Advances the drape factory and the frame counter, then recycles retired instances that are
    /// old enough. Example: an instance retired at frame 10 is recycled in the call that moves the
    /// counter to 13, since 13 − 10 reaches UnsharedMaterialFrameCount (3).
    /// </summary>
    public void BeginFrame()
    {
        _groundDrape.Advance();
        _frame++;
        // Walks backward so that RemoveAt does not shift entries not yet checked.
        for (var index = _retired.Count - 1; index >= 0; index--)
        {
            if (_frame - _retired[index].RetireAtFrame >= UnsharedMaterialFrameCount)
            {
                Recycle(_retired[index].Instance);
                _retired.RemoveAt(index);
            }
        }
    }

    /// <summary>
    /// Advances one live instance to <paramref name="ageSeconds"/>: the root follows its anchor,
    /// emitters emit only inside their layer timelines, layers follow their parts and motion, mesh
    /// layers grow and fade through their material frames, lights run their curves, and surface
    /// and distortion leases get the layer's age and opacity. Runtime fades (SetFade) scale every
    /// opacity.
    /// </summary>
    public void Tick(string hostHandle, float deltaTimeSeconds, float ageSeconds)
    {
        if (!_instances.TryGetValue(hostHandle, out var instance))
        {
            return;
        }

        // A lost anchor leaves the root where the anchor was last seen.
        if (instance.Anchor is { } anchor)
        {
            if (anchor.TryGetWorldPosition(out var anchored))
            {
                instance.LastAnchorPosition = StrideVfxConversions.ToStride(anchored);
            }

            instance.Root.Transform.Position = instance.LastAnchorPosition;
        }

        foreach (var recipe in instance.EmitterRecipes)
        {
            // Emission is switched on each tick from the layer's own timeline at the absolute age.
            // An emitter outside its window keeps its living particles but adds none, and instant
            // particle timelines always report active.
            recipe.Emitter.CanEmitParticles = ResolveLayerTimelineSample(recipe.Layer, ageSeconds).IsActive;
        }

        foreach (var layer in instance.Layers)
        {
            // Each layer samples its own timeline, and the runtime fade multiplies the sample's
            // opacity. Placement runs for every layer before the light or mesh update.
            var sample = ResolveLayerTimelineSample(layer.Spec, ageSeconds);
            var opacity = sample.Opacity * instance.ExternalFade;
            PlaceLayer(instance, layer, sample.NormalizedAge, ageSeconds);
            // A layer with a light is never treated as a mesh layer. Mounted particle layers have
            // neither component, so they are only placed.
            if (layer.Light is { } light && layer.Spec.Light is { } lightSpec)
            {
                UpdateLightLayer(instance, layer, light, lightSpec, sample, opacity, ageSeconds);
            }
            else if (layer.Model is { } model)
            {
                UpdateMeshLayer(instance, layer, model, sample, opacity, ageSeconds);
            }
        }

        foreach (var entry in instance.SurfaceLeases)
        {
            var sample = ResolveLayerTimelineSample(entry.Spec, ageSeconds);
            entry.Lease.Update(instance.Binding, sample.NormalizedAge, sample.Opacity * instance.ExternalFade);
        }

        foreach (var (layer, distortion, model) in instance.Distortions)
        {
            // Follows the world translation of the fallback mesh entity, and falls back to the
            // root's position when that entity is null.
            distortion.Position = model.Entity?.Transform.WorldMatrix.TranslationVector ?? instance.Root.Transform.Position;
            distortion.Age = ageSeconds;
            distortion.Opacity = ResolveLayerTimelineSample(layer, ageSeconds).Opacity * instance.ExternalFade;
        }
    }

    /// <summary>
    /// Re-places layers that move after spawn: the authored position (with its PositionZ control),
    /// plus the anchor part's offset from the root, plus the motion curve; the rotation turns at
    /// the layer's angular velocity. Draped and static layers keep their build-time transform.
    /// </summary>
    private static void PlaceLayer(HostInstance instance, HostLayer layer, float normalizedAge, float ageSeconds)
    {
        // Draped layers are fitted to the terrain at build time, and static layers keep what
        // ApplyLayerTransform set, so this method touches neither.
        var spec = layer.Spec;
        if (layer.GroundDrape is not null
            || (spec.Motion is null && string.IsNullOrEmpty(spec.AnchorKey) && spec.AngularVelocityDegrees == VfxVec3.Zero))
        {
            return;
        }

        // Starts from the authored position on every tick rather than the current one, so offsets
        // never build up across frames.
        var position = ResolvePositionZControlled(StrideVfxConversions.ToStride(spec.Transform.Position), spec, instance);
        if (!string.IsNullOrEmpty(spec.AnchorKey)
            && instance.LastPartPositions is { } lastParts
            && instance.Anchors is { } parts
            && parts.TryGetValue(spec.AnchorKey, out var part))
        {
            // A part that is lost this frame keeps its last seen position.
            if (part.TryGetWorldPosition(out var partPosition))
            {
                lastParts[spec.AnchorKey] = StrideVfxConversions.ToStride(partPosition);
            }

            if (lastParts.TryGetValue(spec.AnchorKey, out var partWorld))
            {
                var root = instance.Root.Transform;
                // The part's world offset from the root is rotated back through the inverse root
                // rotation into the root's local space, because the layer entity is a child of the
                // root. Example: a root at (10, 0, 0) with yaw 0 and a part at (11, 2, 0) adds (1,
                // 2, 0). Root scale is not divided out, which holds because roots keep unit scale.
                position += Vector3.Transform(partWorld - root.Position, Quaternion.Invert(root.Rotation));
            }
        }

        if (spec.Motion is { } motion)
        {
            // Motion adds on top of the anchored position and is sampled with both the normalized
            // and the absolute age.
            position += StrideVfxConversions.ToStride(VfxMotionCurveEvaluator.Evaluate(motion, normalizedAge, ageSeconds));
        }

        layer.Entity.Transform.Position = position;
        if (spec.AngularVelocityDegrees != VfxVec3.Zero)
        {
            // Rotation is computed from the authored degrees each tick, not accumulated. Example:
            // authored yaw 0 with angular velocity (0, 90, 0) at 2 seconds gives yaw 180 degrees.
            // As in ApplyLayerTransform, Y maps to yaw, X to pitch and Z to roll.
            var degrees = spec.Transform.RotationDegrees + spec.AngularVelocityDegrees * ageSeconds;
            layer.Entity.Transform.Rotation = Quaternion.RotationYawPitchRoll(
                MathUtil.DegreesToRadians(degrees.Y),
                MathUtil.DegreesToRadians(degrees.X),
                MathUtil.DegreesToRadians(degrees.Z));
        }
    }

    /// <summary>
    /// Swaps in the material frame for the layer's age and opacity and drives the shader's
    /// dissolve, age and drape radius. The build-time scale takes the ScaleXz/ScaleY controls;
    /// mesh layers also grow over GrowthSeconds, and a Scale-fade mesh shrinks with its opacity.
    /// A draped layer keeps unit scale and grows through its shader radius instead.
    /// </summary>
    private void UpdateMeshLayer(HostInstance instance, HostLayer layer, ModelComponent model, VfxTimelineSample sample, float opacity, float ageSeconds)
    {
        var mesh = layer.Spec.Mesh;
        // Growth starts at the layer's delay, with negative delays counted as 0. Example: delay
        // 0.5 s, GrowthSeconds 1 and age 1.0 give t = 0.5, eased by GrowthEase (linear leaves
        // 0.5). Before the delay t clamps to 0, which gives a non-draped mesh zero scale. Without
        // GrowthSeconds, growth stays 1.
        var growth = mesh is { GrowthSeconds: > 0f }
            ? ApplyGrowthEase(mesh.GrowthEase, Math.Clamp((ageSeconds - MathF.Max(0f, layer.Spec.Timeline.DelaySeconds)) / mesh.GrowthSeconds, 0f, 1f))
            : 1f;
        // ResolveMaterialFrameIndex picks the frame from age and opacity, and very low opacity
        // forces the last frame.
        var frame = layer.MaterialFrames.Count > 0
            ? ResolveMaterialFrame(layer.MaterialFrames, sample.NormalizedAge, opacity)
            : null;
        if (frame is not null && model.Model is { Materials.Count: > 0 } drawn)
        {
            // Only slot 0 is swapped, matching AddMeshLayerCore, which gives every model a single
            // material.
            drawn.Materials[0] = frame;
        }

        var shader = layer.Spec.Material?.Shader ?? mesh?.Shader;
        // Parameters go only into the frame selected on this tick. The other frames keep whatever
        // they were last given until they are selected again.
        foreach (var pass in frame?.Passes ?? [])
        {
            if (layer.DissolveKey is { } dissolveKey)
            {
                // Dissolve is the inverse of opacity. Example: opacity 0.25 writes 0.75.
                pass.Parameters.Set(dissolveKey, 1f - opacity);
            }

            if (shader?.EffectName == "ForgeDissolveFamilyShader")
            {
                pass.Parameters.Set(DissolveAgeKey, ageSeconds);
            }

            if (layer.DrapeRadiusKey is { } radiusKey)
            {
                // For draped layers, the authored radius grows with the mesh in place of the
                // entity scale. Example: radius 0.82 at growth 0.5 writes 0.41. This replaces the
                // Radius value that ApplyAuthoredShaderParams set at build.
                pass.Parameters.Set(radiusKey, layer.AuthoredDrapeRadius * growth);
            }
        }

        // Draped layers must keep the unit scale set at build, and a layer without BuiltScale has
        // no reference scale to start from.
        if (layer.GroundDrape is not null || layer.BuiltScale is not { } built)
        {
            return;
        }

        var scaleXz = VfxControlEvaluator.ResolveMultiplier(layer.Spec.Controls, VfxControlTarget.ScaleXz, instance.Binding, instance.SpawnIntensity);
        var scaleY = VfxControlEvaluator.ResolveMultiplier(layer.Spec.Controls, VfxControlTarget.ScaleY, instance.Binding, instance.SpawnIntensity);
        var fade = mesh?.FadeStyle == VfxMeshFadeStyle.Scale ? opacity : 1f;
        // X and Z share the ScaleXz multiplier, and growth and the Scale fade multiply all three
        // axes. Example: built (2, 1, 2) with ScaleXz 1.5, ScaleY 1, growth 0.5 and fade 1 gives
        // (1.5, 0.5, 1.5). Starting from BuiltScale on every tick keeps the result from
        // compounding.
        layer.Entity.Transform.Scale = new Vector3(built.X * scaleXz, built.Y * scaleY, built.Z * scaleXz) * (growth * fade);
    }

    /// <summary>
    /// Intensity is PeakIntensity × the intensity curve × flicker × pulse × the LightIntensity
    /// control × opacity × <see cref="LightIntensityScale"/>; the colour runs to EndColor over the
    /// layer's timeline, and the LightRadius control scales the range.
    /// </summary>
    private void UpdateLightLayer(HostInstance instance, HostLayer layer, LightComponent light, LightLayerSpec spec, VfxTimelineSample sample, float opacity, float ageSeconds)
    {
        // The intensity curve is sampled at normalized age. Flicker applies only when
        // FlickerAmount is positive and uses the per-layer phase stored by AddLightLayer.
        var intensity = spec.PeakIntensity * VfxMath.SampleCurve(spec.IntensityCurve, sample.NormalizedAge, spec.IntensityCurveEase);
        if (spec.FlickerAmount > 0f)
        {
            intensity *= VfxMath.Flicker(layer.FlickerPhase, ageSeconds, spec.FlickerAmount);
        }

        intensity *= ResolvePulse(spec, ageSeconds)
            * VfxControlEvaluator.ResolveMultiplier(layer.Spec.Controls, VfxControlTarget.LightIntensity, instance.Binding, instance.SpawnIntensity);
        // Clamped at 0, so a negative curve or control never gives negative intensity.
        light.Intensity = MathF.Max(0f, intensity * opacity * LightIntensityScale);
        if (spec.EndColor is { } end)
        {
            // The colour is rewritten only when EndColor is set; otherwise the colour from
            // AddLightLayer stays.
            var color = VfxMath.Lerp(spec.Color, end, sample.NormalizedAge);
            light.SetColor(new global::Stride.Core.Mathematics.Color3(color.R, color.G, color.B));
        }

        // Range has a floor of 0.1, the same floor AddLightLayer uses. Only point radius and spot
        // range are handled, and any other light type keeps its range.
        var radius = MathF.Max(0.1f, spec.Radius * VfxControlEvaluator.ResolveMultiplier(layer.Spec.Controls, VfxControlTarget.LightRadius, instance.Binding, instance.SpawnIntensity));
        switch (light.Type)
        {
            case LightPoint point:
                point.Radius = radius;
                break;
            case LightSpot spot:
                spot.Range = radius;
                break;
        }
    }

    /// <summary>1 without a pulse; otherwise dips by up to PulseDepth over each cycle of the wave.</summary>
    internal static float ResolvePulse(LightLayerSpec light, float ageSeconds)
    {
        // position is the fractional part of the cycle count and lies in [0, 1). Example: 2 Hz at
        // 1.125 s gives 2.25 cycles and position 0.25, where Sine gives wave 1 and so no dip.
        var cycle = ageSeconds * light.PulseFrequencyHz;
        var position = cycle - MathF.Floor(cycle);
        var wave = light.PulseShape switch
        {
            VfxLightPulse.Sine => 0.5f + 0.5f * MathF.Sin(position * MathF.PI * 2f),
            VfxLightPulse.Square => position < 0.5f ? 1f : 0f,
            VfxLightPulse.Triangle => 1f - MathF.Abs(2f * position - 1f),
            _ => 1f,
        };
        // A wave of 1 leaves full strength and a wave of 0 dips by PulseDepth. Example: depth 0.4
        // at Sine position 0.75 gives wave 0 and a result of 0.6. A shape outside the three listed
        // gives 1. At frequency 0 the position stays 0, so Sine holds at 1 − depth/2.
        return 1f - light.PulseDepth * (1f - wave);
    }

    /// <summary>
    /// Final teardown for a retired instance. It empties and disposes the particle systems, pools
    /// each emitter under its adjusted spec and seed or disposes it, strips all children and
    /// non-transform components, and resets the transform so a pooled root starts clean.
    /// </summary>
    private void Recycle(HostInstance instance)
    {
        // Runs first so that the particle systems no longer list the emitters when they are
        // disposed, leaving the loop below to pool or dispose each emitter exactly once.
        DetachParticles(instance.Root);
        foreach (var recipe in instance.EmitterRecipes)
        {
            if (PoolingEnabled)
            {
                _emitterPool.Return(recipe.Spec, instance.Seed, recipe.Emitter);
            }
            else
            {
                recipe.Emitter.Dispose();
            }
        }
        // Clearing the transform's children detaches every layer entity, mounted particle entities
        // included.
        instance.Root.Transform.Children.Clear();
        // The components are copied to an array because Remove changes the collection being
        // walked, and the TransformComponent is kept.
        foreach (var component in instance.Root.Components.ToArray())
        {
            if (component is not TransformComponent)
            {
                instance.Root.Remove(component);
            }
        }

        instance.Root.Transform.Position = Vector3.Zero;
        instance.Root.Transform.Rotation = Quaternion.Identity;
        instance.Root.Transform.Scale = Vector3.One;
        // At most 64 roots are kept. A root beyond that, or any root while pooling is off, is
        // simply dropped.
        if (PoolingEnabled && _rootPool.Count < 64)
        {
            _rootPool.Push(instance.Root);
        }
    }

    /// <summary>
    /// Children are handled before the entity's own components, so every ParticleSystemComponent in
    /// the tree, shared or mounted, is emptied and disposed.
    /// </summary>
    private static void DetachParticles(Entity entity)
    {
        foreach (var child in entity.GetChildren())
        {
            DetachParticles(child);
        }

        foreach (var component in entity.Components)
        {
            if (component is ParticleSystemComponent particle)
            {
                particle.ParticleSystem.Emitters.Clear();
                particle.ParticleSystem.Dispose();
            }
        }
    }

    /// <summary>
    /// A layer counts as ready if any of its emitters has living particles, if it holds a surface
    /// lease, or if its model is enabled or its light is above zero. Unknown handles and layer ids
    /// report false, and so do model layers of an instance hidden by SetVisible.
    /// </summary>
    public bool IsLayerDrawReady(string hostHandle, string layerId)
    {
        if (!_instances.TryGetValue(hostHandle, out var instance))
        {
            return false;
        }

        if (instance.EmitterRecipes.Any(e => e.LayerId == layerId && e.Emitter.LivingParticles > 0))
        {
            return true;
        }
        if (instance.SurfaceLeases.Any(e => e.Spec.Id == layerId))
        {
            return true;
        }
        return instance.Layers.Any(l => l.Spec.Id == layerId && (l.Model?.Enabled == true || (l.Light?.Intensity ?? 0) > 0));
    }

    /// <summary>Render state reported through host diagnostics.</summary>
    public bool FullscreenCompositeActive { get; set; }
    public bool BloomAvailable { get; set; }

    public VfxHostDiagnostics GetHostDiagnostics()
    {
        // The fallback count is net of the distortion leases that the compositor handled, floored
        // at 0. Example: 3 fallback layers with 1 handled lease report 2. The composite counts as
        // active if the compositor drew any layer last frame or FullscreenCompositeActive is set.
        return new VfxHostDiagnostics(
            Math.Max(
                0,
                _fallbackLayerCount
                - _instances.Values.Sum(i => i.Distortions.Count(d => d.Distortion.Handled))),
            _shaderPreviewEnabled,
            DistortionCompositor?.RenderedLayersLastFrame > 0 || FullscreenCompositeActive,
            _particleMaterialFactory.ShaderParticlesEnabled,
            _particleMaterialFactory.ShaderFallbacks,
            _activeShaderParticleEmitters,
            CountAttachedMeshLayers())
        {
            // Each call recomputes the particle, capacity and light totals by walking all live
            // instances. Retired instances appear only in RetiredInstances.
            BloomAvailable = BloomAvailable,
            CompositeInstalled = DistortionCompositor is not null,
            LivingParticles = _instances.Values.Sum(i => i.EmitterRecipes.Sum(e => e.Emitter.LivingParticles)),
            ParticleCapacity = _instances.Values.Sum(i => i.EmitterRecipes.Sum(e => VfxSpecValidator.ResolveParticleCapacity(e.Spec))),
            Lights = _instances.Values.Sum(i => i.Layers.Count(l => l.Light is not null)),
            DrapeBuffers = _groundDrape.BufferCount,
            RetainedEmitters = RetainedEmitters,
            ReusedEmitters = ReusedEmitters,
            RetiredInstances = _retired.Count,
        };
    }

    /// <summary>
    /// Counts model layers whose entity still sits under its instance root, and skips instances
    /// whose root is not in a scene.
    /// </summary>
    private int CountAttachedMeshLayers()
    {
        var count = 0;
        foreach (var instance in _instances.Values)
        {
            if (instance.Root.Scene == null)
            {
                continue;
            }

            foreach (var layer in instance.Layers)
            {
                if (layer.Model != null && IsDescendantOf(layer.Entity, instance.Root))
                {
                    count++;
                }
            }
        }

        return count;
    }

    private static bool IsDescendantOf(Entity entity, Entity root)
    {
        // The walk starts at the entity itself, so a root counts as its own descendant, and it
        // ends at a transform with no parent.
        for (var current = entity.Transform; current != null; current = current.Parent)
        {
            if (current.Entity == root)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Builds, and then throws away, what the effect's eligible layers would use, chosen by the
    /// effect's own quality tier. That covers particle emitters with seed 0, mesh draws, shader
    /// preview materials for material layers and the shader variant manifest. The first exception
    /// stops the walk, and its message becomes failureReason.
    /// </summary>
    public bool Prewarm(VfxEffectSpec effect, out string failureReason)
    {
        failureReason = string.Empty;
        try
        {
            foreach (var layer in VfxLayerSelection.SelectEligible(effect, effect.QualityTier))
            {
                if (layer.Kind == VfxLayerKind.Particle && layer.Particle is not null)
                {
                    _particleBuilder.Build(layer.Particle, 0);
                }

                if (layer.Mesh is not null)
                {
                    _meshes.GetDraw(layer.Mesh.MeshKind);
                }

                if (layer.Material?.Shader is not null)
                {
                    // The preview colour and the additive blend mode are fixed here, not taken
                    // from the layer.
                    _materials.CreateShaderPreview(layer.Material.Shader, new VfxColor(0.35f, 0.72f, 1f, 0.5f), VfxBlendMode.Additive);
                }

                if (layer.Fullscreen?.Shader is not null)
                {
                    // Fullscreen layers only have their effect name read; nothing is built for
                    // them.
                    _ = layer.Fullscreen.Shader.EffectName;
                }
            }

            _ = ShaderVariantManifestBuilder.Build([effect]);
            return true;
        }
        catch (Exception ex)
        {
            failureReason = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Each eligible particle layer, up to the budget, becomes one emitter. Unplaced layers share
    /// one ParticleSystemComponent on the root, and placed ones get their own child entity so that
    /// PlaceLayer can move them.
    /// </summary>
    private void AddParticleLayers(
        Entity root,
        HostInstance instance,
        VfxEffectSpec effect,
        IReadOnlyList<VfxLayerSpec> eligibleLayers)
    {
        var particleSystem = new ParticleSystemComponent
        {
            Enabled = true,
        };

        var particleLayers = 0;
        foreach (var layer in eligibleLayers)
        {
            if (layer.Kind != VfxLayerKind.Particle || layer.Particle is null)
            {
                continue;
            }

            // Particle layers past MaxParticleLayers are dropped in eligible-list order, and a
            // budget of 0 builds none.
            if (particleLayers >= effect.Budget.MaxParticleLayers)
            {
                break;
            }

            // The spec is adjusted in a fixed order: quality tier and camera distance, then the
            // effect's base intensity, then the layer's controls with this spawn's binding. The
            // pool is keyed on the final spec, which is also stored for recycling.
            var adjusted = VfxEffectScaler.ApplyQualityTier(
                layer.Particle,
                instance.QualityTier,
                instance.CameraDistance,
                effect.Optimization ?? VfxOptimizationProfile.Default);
            adjusted = VfxEffectScaler.ApplyBaseIntensity(adjusted, effect.IntensityScale);
            adjusted = VfxControlEvaluator.ApplyParticleControls(
                adjusted,
                layer.Controls,
                instance.Binding,
                instance.SpawnIntensity);
            // With pooling on, emitters are rented by adjusted spec and seed, and the builder
            // makes a new one on a miss.
            var emitter = PoolingEnabled
                ? _emitterPool.Rent(adjusted, instance.Seed, _particleBuilder.Build)
                : _particleBuilder.Build(adjusted, instance.Seed);
            instance.EmitterRecipes.Add((adjusted, emitter, layer.Id, layer));

            foreach (var spawner in emitter.Spawners)
            {
                if (spawner is SpawnerPerSecond perSecond)
                {
                    // Records each per-second spawner's rate as built, before any scaling or
                    // stopping, as the base that SetEmissionScale works from.
                    instance.EmissionRates.Add((perSecond, perSecond.SpawnCount));
                }
            }

            // Layers placed off-identity get their own child entity; everything else stays on the shared emitter root.
            if (!string.IsNullOrEmpty(layer.AnchorKey) || layer.Transform != VfxTransformSpec.Identity || layer.Motion is not null || layer.AngularVelocityDegrees != VfxVec3.Zero)
            {
                // A mounted layer becomes a HostLayer with no model or light, so Tick only places
                // it. Its own ParticleSystemComponent is disposed along with the rest in
                // DetachParticles.
                var mountedParticles = new ParticleSystemComponent { Enabled = true };
                mountedParticles.ParticleSystem.Emitters.Add(emitter);
                var mounted = new Entity(layer.Id);
                ApplyLayerTransform(mounted, layer.Transform);
                ApplyPositionZControl(mounted, layer, instance);
                mounted.Add(mountedParticles);
                root.AddChild(mounted);
                instance.Layers.Add(new HostLayer(mounted, layer, Model: null, Light: null,
                   Array.Empty<Material>(), 0f, null, null, null,
                   DefaultSdfRadius));
            }
            else
            {
                particleSystem.ParticleSystem.Emitters.Add(emitter);
            }
            // The emitter is counted both on the instance and on the host, so Despawn and rollback
            // can subtract exactly what this spawn added.
            if (adjusted.Shader is not null && _particleMaterialFactory.ShaderParticlesEnabled)
            {
                instance.ShaderParticleEmitterCount++;
                _activeShaderParticleEmitters++;
            }
            particleLayers++;
        }

        // The shared system is attached only if at least one emitter stayed on it.
        if (particleSystem.ParticleSystem.Emitters.Count > 0)
        {
            root.Add(particleSystem);
            instance.Particles = particleSystem;
        }
    }

    /// <summary>
    /// Mesh layers, material fallbacks and fullscreen fallbacks all use one MaxMeshLayers budget,
    /// counted in list order. Material layers bound to a surface, and all light layers, never use
    /// it.
    /// </summary>
    private void AddMeshMaterialAndLightLayers(
        Entity root,
        HostInstance instance,
        VfxEffectSpec effect,
        IReadOnlyList<VfxLayerSpec> eligibleLayers)
    {
        var meshLayers = 0;
        foreach (var layer in eligibleLayers)
        {
            switch (layer.Kind)
            {
                case VfxLayerKind.Mesh:
                    if (layer.Mesh is null || meshLayers >= effect.Budget.MaxMeshLayers)
                    {
                        break;
                    }

                    AddMeshLayer(
                        root,
                        instance,
                        layer,
                        layer.Mesh.MeshKind,
                        layer.Mesh.StartColor,
                        layer.Mesh.EndColor,
                        layer.Mesh.BlendMode,
                        layer.Mesh.Shader);
                    meshLayers++;
                    break;
                case VfxLayerKind.Material:
                    if (layer.Material is null)
                    {
                        break;
                    }

                    // A surface binding replaces the mesh: a non-null lease is recorded and the
                    // layer stops there. A null lease, a missing binder or a blank tag falls
                    // through to the fallback mesh.
                    if (_surfaceBinder is not null && !string.IsNullOrWhiteSpace(layer.Material.TargetTag))
                    {
                        var request = new StrideVfxSurfaceBindingRequest(
                            instance.OwnerId,
                            layer.Material.TargetTag!,
                            layer.Material.Shader,
                            layer.Material.SurfacePriority,
                            instance.Binding);
                        var lease = _surfaceBinder.Bind(request);
                        if (lease is not null)
                        {
                            instance.SurfaceLeases.Add(new SurfaceLeaseEntry(layer, lease));
                            break;
                        }
                    }

                    if (layer.Material.FallbackMeshKind is null || meshLayers >= effect.Budget.MaxMeshLayers)
                    {
                        break;
                    }

                    var fallbackColor = ResolveShaderPreviewColor(layer.Material.Shader, effect);
                    // Alpha is clamped to [0.01, 1]. Example: preview alpha 0.72 with
                    // FallbackOpacityScale 0.5 gives 0.36, and a scale of 0 still gives 0.01.
                    var opacity = Math.Clamp(fallbackColor.A * layer.Material.FallbackOpacityScale, 0.01f, 1f);
                    fallbackColor = fallbackColor with { A = opacity };
                    // FallbackScale replaces only the scale, so position and rotation remain the
                    // layer's own.
                    VfxTransformSpec? materialFallbackOverride = layer.Material.FallbackScale is { } scale
                        ? layer.Transform with { Scale = scale }
                        : null;
                    // The end colour has alpha 0, so ResolveFrameColor gives the last frame the
                    // start colour at 15% with alpha 0.03 instead of this 18% colour.
                    AddMeshLayer(
                        root,
                        instance,
                        layer,
                        layer.Material.FallbackMeshKind.Value,
                        fallbackColor,
                        new VfxColor(fallbackColor.R * 0.18f, fallbackColor.G * 0.18f, fallbackColor.B * 0.18f, 0f),
                        layer.Material.FallbackBlendMode,
                        layer.Material.Shader,
                        materialFallbackOverride);
                    meshLayers++;
                    break;
                case VfxLayerKind.Fullscreen:
                    if (layer.Fullscreen is not null)
                    {
                        if (meshLayers >= effect.Budget.MaxMeshLayers)
                        {
                            break;
                        }

                        // The fallback mesh is built even when a compositor takes the layer. The
                        // distortion lease is tied to that mesh's model, which is the layer just
                        // added last.
                        AddFullscreenFallbackLayer(root, instance, layer, effect);
                        var distortion = DistortionCompositor?.TryRegister(layer.Fullscreen);
                        if (distortion is not null)
                        {
                            instance.Distortions.Add((layer, distortion, instance.Layers.Last().Model!));
                        }

                        meshLayers++;
                    }
                    break;
                // Light layers have no budget.
                case VfxLayerKind.Light:
                    if (layer.Light is not null)
                    {
                        AddLightLayer(root, instance, layer, layer.Light);
                    }

                    break;
            }
        }
    }

    /// <summary>
    /// The drape is built before the rest of the layer, so its offset and radius come from the same
    /// resolved transform. If building the layer then throws, the drape is released before the
    /// exception reaches SpawnBound's rollback.
    /// </summary>
    private void AddMeshLayer(
        Entity root,
        HostInstance instance,
        VfxLayerSpec layer,
        VfxMeshKind meshKind,
        VfxColor start,
        VfxColor end,
        VfxBlendMode blendMode,
        ShaderEffectSpec? shader,
        VfxTransformSpec? transformOverride = null)
    {
        var model = new Model();
        var meshTransform = transformOverride ?? layer.Transform;
        // The offset includes the PositionZ control, so the drape is sampled where the entity will
        // sit.
        var drapeOffset = ResolvePositionZControlled(
            StrideVfxConversions.ToStride(meshTransform.Position),
            layer,
            instance);
        var drape = TryBuildGroundDrape(root, instance, layer, meshKind, meshTransform, drapeOffset, out var drapeRadius);
        try
        {
            AddMeshLayerCore(root, instance, layer, meshKind, start, end, blendMode, shader, model, meshTransform, drapeOffset, drape, drapeRadius);
        }
        catch
        {
            _groundDrape.Release(drape);
            throw;
        }
    }

    private void AddMeshLayerCore(
        Entity root,
        HostInstance instance,
        VfxLayerSpec layer,
        VfxMeshKind meshKind,
        VfxColor start,
        VfxColor end,
        VfxBlendMode blendMode,
        ShaderEffectSpec? shader,
        Model model,
        VfxTransformSpec meshTransform,
        Vector3 drapeOffset,
        MeshDraw? drape,
        Vector2 drapeRadius)
    {
        // A draped mesh takes its bounds from its radius, while shared meshes use a fixed ±1 box.
        if (drape is not null)
        {
            model.Meshes.Add(new Mesh
            {
                Draw = drape,
                MaterialIndex = 0,
                BoundingBox = ForgeGroundDrapeFactory.ResolveBounds(drapeRadius.X, drapeRadius.Y),
            });
        }
        else
        {
            model.Meshes.Add(new Mesh
            {
                Draw = _meshes.GetDraw(meshKind),
                MaterialIndex = 0,
                BoundingBox = new BoundingBox(new Vector3(-1f, -1f, -1f), new Vector3(1f, 1f, 1f)),
            });
        }

        // Binding applies only when the shader declares a schema and the spawn has values. Fused
        // params cover variant keys and the portal warp shader.
        var hasParameterBinding = shader is { ParameterSchema.Count: > 0 } && instance.Binding.Values.Count > 0;
        var hasFusedShaderParams = shader is not null && (shader.VariantKeys.Count > 0 || shader.EffectName == "ForgePortalWarpShader");
        var hasAuthoredShaderParams = shader is not null && shader.ShaderParams.Count > 0;
        // Cached factory materials are shared across instances, so any per-instance parameter
        // (binding, variant, authored params or a ground drape) needs unshared material frames.
        var materialFrames = CreateMaterialFrames(
            shader,
            start,
            end,
            blendMode,
            hasParameterBinding || hasFusedShaderParams || hasAuthoredShaderParams || drape is not null);
        // These run in this order, so where keys overlap, bound values win over authored params,
        // which win over variant parameters.
        if (hasFusedShaderParams)
        {
            ApplyShaderVariantParameters(materialFrames, shader!, start, end);
        }

        if (hasAuthoredShaderParams)
        {
            ApplyAuthoredShaderParams(materialFrames, shader!);
        }

        if (hasParameterBinding)
        {
            ApplyBindingToMaterials(materialFrames, shader!, instance.Binding);
        }

        // Frame 0 is drawn first, and UpdateMeshLayer swaps in later frames as the layer ages.
        model.Materials.Add(materialFrames[0]);

        var component = new ModelComponent
        {
            Model = model,
            IsShadowCaster = false,
        };

        var entity = new Entity(layer.Id);
        ApplyLayerTransform(entity, meshTransform);
        ApplyPositionZControl(entity, layer, instance);
        if (drape is not null)
        {
            // Terrain drape: reset scale and rotation, keep only the XZ offset.
            entity.Transform.Scale = Vector3.One;
            entity.Transform.Rotation = Quaternion.Identity;
            entity.Transform.Position = new Vector3(drapeOffset.X, 0f, drapeOffset.Z);
        }
        entity.Add(component);
        root.AddChild(entity);

        // A dissolve key is made for Alpha-fade meshes and for every draped mesh, but only when
        // there is a shader to name it. UpdateMeshLayer writes 1 − opacity through it.
        var dissolveKey = (layer.Mesh?.FadeStyle == VfxMeshFadeStyle.Alpha || drape is not null) && shader is not null
            ? new ValueParameterKey<float>($"{shader.EffectName}.Dissolve")
            : null;
        var authoredDrapeRadius = 0f;
        // TryGetValue leaves authoredDrapeRadius at 0 when there is no "radius" param. The radius
        // key is made only when the layer is draped and the param exists.
        var hasAuthoredRadius = shader is not null
            && shader.ShaderParams.TryGetValue("radius", out authoredDrapeRadius);
        var drapeRadiusKey = drape is not null && hasAuthoredRadius
            ? new ValueParameterKey<float>($"{shader!.EffectName}.Radius")
            : null;
        // BuiltScale is read after the PositionZ control and the drape reset, so draped layers
        // record unit scale.
        instance.Layers.Add(new HostLayer(entity, layer, component, Light: null, materialFrames, DissolveKey: dissolveKey, GroundDrape: drape, DrapeRadiusKey: drapeRadiusKey, AuthoredDrapeRadius: authoredDrapeRadius, BuiltScale: entity.Transform.Scale));
    }

    /// <summary>
    /// Builds a terrain drape mesh through <see cref="ForgeGroundDrapeFactory"/> for eligible layers.
    /// Returns the <see cref="MeshDraw"/> (release via <see cref="ForgeGroundDrapeFactory.Release"/>),
    /// plus the world-XZ half-extent the shader's SDF shape is driven with.
    /// </summary>
    private MeshDraw? TryBuildGroundDrape(
        Entity root,
        HostInstance instance,
        VfxLayerSpec layer,
        VfxMeshKind meshKind,
        VfxTransformSpec transform,
        Vector3 localOffset,
        out Vector2 radius)
    {
        // radius is zeroed first, so every early return reports no drape.
        radius = Vector2.Zero;
        // No drape is built without a mesh spec, a ground sampler, and a pass from CanDrape.
        if (layer.Mesh is not { } mesh || GroundSampler is not { } sampler || !CanDrape(mesh, meshKind, layer, instance))
        {
            return null;
        }

        var multiplier = VfxControlEvaluator.ResolveMultiplier(
            layer.Controls,
            VfxControlTarget.ScaleXz,
            instance.Binding,
            instance.SpawnIntensity);
        // Example: a Disc with scale (4, 1, 2) and ScaleXz 1.5 gives (2, 1) × 1.5 = (3, 1.5), and
        // each axis is then floored at 0.05.
        radius = ResolveGroundHalfExtent(meshKind, transform.Scale) * multiplier;
        radius = new Vector2(MathF.Max(0.05f, radius.X), MathF.Max(0.05f, radius.Y));

        // The drape is built in world space from the root's position and yaw, so it depends on
        // SpawnBound having set the root transform before it adds layers.
        var yaw = ExtractYaw(root.Transform.Rotation);
        return _groundDrape.Build(root.Transform.Position, yaw, localOffset, radius.X, radius.Y, sampler);
    }

    /// <summary>The world-space XZ half-extent the SDF shape is driven with: its authored footprint × the layer scale.</summary>
    internal static Vector2 ResolveGroundHalfExtent(VfxMeshKind meshKind, VfxVec3 authoredScale)
    {
        // Disc and plane meshes span −0.5..0.5, so their half-extent is half the authored scale.
        var unit = meshKind is VfxMeshKind.Disc or VfxMeshKind.Plane
            ? 0.5f
            : 1f;
        // Uses X and Z only. Authored height (Y) does not affect the footprint. Example: a Disc
        // with scale (4, 1, 2) gives a half-extent of (2, 1).
        return new Vector2(authoredScale.X * unit, authoredScale.Z * unit);
    }

    /// <summary>
    /// Pulls the plain inputs from the layer and the instance.
    /// </summary>
    private static bool CanDrape(MeshLayerSpec mesh, VfxMeshKind meshKind, VfxLayerSpec layer, HostInstance instance)
    {
        return CanDrape(mesh, meshKind, layer.AnchorKey, layer.Motion is not null, instance.Anchor is not null);
    }

    /// <summary>Drape eligibility from plain inputs.</summary>
    public static bool CanDrape(
        MeshLayerSpec mesh,
        VfxMeshKind meshKind,
        string? anchorKey,
        bool hasMotion,
        bool hasInstanceAnchor)
    {
        // All of these must hold: ground conform is on, the mesh is a Plane or Disc, a shader is
        // set, and nothing moves the layer after spawn (no motion, part anchor or instance
        // anchor).
        if (!mesh.GroundConform)
        {
            return false;
        }

        if (meshKind is not (VfxMeshKind.Plane or VfxMeshKind.Disc))
        {
            return false;
        }

        if (mesh.Shader is null)
        {
            return false;
        }

        return !hasMotion && string.IsNullOrEmpty(anchorKey) && !hasInstanceAnchor;
    }

    /// <summary>Near-flat mesh close to the ground with a shader — looks like a ground decal.</summary>
    internal static bool LooksLikeGroundDecal(MeshLayerSpec mesh, VfxMeshKind meshKind, VfxTransformSpec transform)
    {
        if (meshKind is not (VfxMeshKind.Plane or VfxMeshKind.Disc) || mesh.Shader is null)
        {
            return false;
        }

        return MathF.Abs(transform.RotationDegrees.X) <= 1f
            && MathF.Abs(transform.RotationDegrees.Z) <= 1f
            && MathF.Abs(transform.Position.Y) <= 0.30f;
    }

    /// <summary>
    /// Yaw about Y taken from a quaternion. Example: RotationYawPitchRoll(π/2, 0, 0) has Y =
    /// sin(π/4), W = cos(π/4) and X = Z = 0, which gives Atan2(1, 0) = π/2.
    /// </summary>
    private static float ExtractYaw(Quaternion rotation)
    {
        return MathF.Atan2(
            2f * (rotation.W * rotation.Y + rotation.X * rotation.Z),
            1f - 2f * (rotation.Y * rotation.Y + rotation.X * rotation.X));
    }

    /// <summary>Applies authored shader params, keyed as <c>EffectName.Param</c>.</summary>
    private static void ApplyAuthoredShaderParams(IReadOnlyList<Material> materials, ShaderEffectSpec shader)
    {
        // Each param name gets its first letter upper-cased and is placed under the effect name.
        // Example: "radius" on an effect E becomes "E.Radius". Every pass of every frame receives
        // the value as a float.
        foreach (var (name, value) in shader.ShaderParams)
        {
            var key = $"{shader.EffectName}.{char.ToUpperInvariant(name[0])}{name.Substring(1)}";
            foreach (var material in materials)
            {
                foreach (var pass in material.Passes)
                {
                    pass.Parameters.Set(new ValueParameterKey<float>(key), value);
                }
            }
        }
    }

    /// <summary>
    /// Runs after ApplyLayerTransform, so it overrides the authored Z.
    /// </summary>
    private static void ApplyPositionZControl(Entity entity, VfxLayerSpec layer, HostInstance instance)
    {
        entity.Transform.Position = ResolvePositionZControlled(entity.Transform.Position, layer, instance);
    }

    private static Vector3 ResolvePositionZControlled(Vector3 position, VfxLayerSpec layer, HostInstance instance)
    {
        // With no controls, there is no multiplier to look up.
        if (layer.Controls.Count == 0)
        {
            return position;
        }

        var multiplier = VfxControlEvaluator.ResolveMultiplier(
            layer.Controls,
            VfxControlTarget.PositionZ,
            instance.Binding,
            instance.SpawnIntensity);
        // A multiplier within 0.00001 of 1 leaves the position alone. The negated comparison also
        // makes a NaN multiplier leave it alone.
        if (!(MathF.Abs(multiplier - 1f) > 0.00001f))
        {
            return position;
        }

        // Example: authored Z 2 with multiplier 1.5 gives Z 3, while X and Y come from the
        // incoming position.
        return new Vector3(
            position.X,
            position.Y,
            layer.Transform.Position.Z * multiplier);
    }

    private void AddFullscreenFallbackLayer(Entity root, HostInstance instance, VfxLayerSpec layer, VfxEffectSpec effect)
    {
        var fullscreen = layer.Fullscreen ?? throw new InvalidOperationException("Fullscreen fallback requires a fullscreen layer spec.");
        var fallbackColor = new VfxColor(
            effect.PrimaryColor.R,
            effect.PrimaryColor.G,
            effect.PrimaryColor.B,
            Math.Clamp(effect.PrimaryColor.A * fullscreen.FallbackOpacityScale, 0.01f, 1f));
        var secondary = effect.SecondaryColor.A > 0f
            ? new VfxColor(effect.SecondaryColor.R, effect.SecondaryColor.G, effect.SecondaryColor.B, 0f)
            : VfxColor.Transparent;

        // A layer with the identity transform gets a wide, nearly flat default slab centred on the
        // root.
        var transform = layer.Transform == VfxTransformSpec.Identity
            ? new VfxTransformSpec(VfxVec3.Zero, VfxVec3.Zero, new VfxVec3(2.65f, 0.035f, 2.65f))
            : layer.Transform;

        AddMeshLayer(
            root,
            instance,
            layer,
            fullscreen.FallbackMeshKind,
            fallbackColor,
            secondary,
            fullscreen.FallbackBlendMode,
            shader: null,
            transformOverride: transform);
        // Counters go up only after the mesh layer is built, so a throw never counts a fallback
        // that was not added.
        instance.FallbackLayerCount++;
        _fallbackLayerCount++;
    }

    private static void AddLightLayer(Entity root, HostInstance instance, VfxLayerSpec layer, LightLayerSpec light)
    {
        // Spot angles are clamped to [0.01, 89] degrees, and the outer angle is never smaller than
        // the inner. Example: inner 30 with outer 20 gives outer 30. Range and radius are floored
        // at 0.1.
        ILight stride = light.Kind == VfxLightKind.Spot
            ? new LightSpot
            {
                Range = MathF.Max(0.1f, light.Radius),
                AngleInner = Math.Clamp(light.SpotInnerAngleDegrees, 0.01f, 89f),
                AngleOuter = Math.Clamp(MathF.Max(light.SpotInnerAngleDegrees, light.SpotOuterAngleDegrees), 0.01f, 89f),
            }
            : new LightPoint
            {
                Radius = MathF.Max(0.1f, light.Radius),
            };

        // Mounted at 0 — lights start dark.
        var lightComponent = new LightComponent
        {
            Type = stride,
            Intensity = 0f,
        };

        lightComponent.SetColor(new global::Stride.Core.Mathematics.Color3(
            light.Color.R,
            light.Color.G,
            light.Color.B));

        var entity = new Entity(layer.Id);
        entity.Add(lightComponent);

        ApplyLayerTransform(entity, layer.Transform);
        ApplyPositionZControl(entity, layer, instance);
        root.AddChild(entity);

        // The phase depends only on the id length and the authored position, so layers that match
        // in both share a phase.
        var phase = VfxMath.FlickerPhase(layer.Id.Length, layer.Transform.Position);
        instance.Layers.Add(new HostLayer(entity, layer, Model: null, Light: lightComponent, Array.Empty<Material>(), phase));
    }

    private readonly ForgeParticleEmitterBuilder _particleBuilder;
    private readonly ForgeParticleMaterialFactory _particleMaterialFactory;
    private readonly ForgeMaterialFactory _materials;
    private readonly ForgeMeshAssets _meshes;
    private readonly ForgeGraphicsAssets _assets;
    private readonly ForgeGroundDrapeFactory _groundDrape;
    private readonly bool _shaderPreviewEnabled;
    private readonly Scene _scene;
    private readonly bool _ownsAssets;

    private readonly IStrideVfxSurfaceBinder? _surfaceBinder;

    /// <summary>
    /// Totals across all instances, from which Despawn and rollback subtract each instance's own
    /// share.
    /// </summary>
    private int _fallbackLayerCount;
    private int _activeShaderParticleEmitters;
    /// <summary>
    /// Counts BeginFrame calls, and retirement age is measured in these frames.
    /// </summary>
    private long _frame;
    /// <summary>
    /// Frame counts for cached and unshared material sets. The unshared count also sets how many
    /// frames a retired instance waits before Recycle.
    /// </summary>
    private const int MaterialFrameCount = 8;
    private const int UnsharedMaterialFrameCount = 3;

    /// <summary>
    /// Particle layers on the instant timeline skip sampling and always get the same fixed active
    /// sample, whatever the age. Every other layer samples its timeline at the given age.
    /// </summary>
    public static VfxTimelineSample ResolveLayerTimelineSample(VfxLayerSpec layer, float ageSeconds)
    {
        if (layer.Kind == VfxLayerKind.Particle
            && layer.Timeline == VfxTimeline.Instant)
        {
            return new VfxTimelineSample(true, 0f, 1f);
        }

        return layer.Timeline.Sample(ageSeconds);
    }

    private static void ApplyLayerTransform(Entity entity, VfxTransformSpec transform)
    {
        entity.Transform.Position = StrideVfxConversions.ToStride(transform.Position);
        entity.Transform.Rotation = Quaternion.RotationYawPitchRoll(
            MathUtil.DegreesToRadians(transform.RotationDegrees.Y),
            MathUtil.DegreesToRadians(transform.RotationDegrees.X),
            MathUtil.DegreesToRadians(transform.RotationDegrees.Z));
        entity.Transform.Scale = StrideVfxConversions.ToStride(transform.Scale);
    }

    /// <summary>
    /// ForgeOrchestratedArcShader always gets one frame in the start colour. Otherwise unshared
    /// sets get 3 frames and cached sets 8. Colours step evenly with t = index / (count − 1), so 3
    /// frames use t = 0 and 0.5 plus a tail frame.
    /// </summary>
    private Material[] CreateMaterialFrames(
        ShaderEffectSpec? shader,
        VfxColor start,
        VfxColor end,
        VfxBlendMode blendMode,
        bool bypassCache = false)
    {
        var frameCount = shader?.EffectName == "ForgeOrchestratedArcShader"
            ? 1
            : bypassCache ? UnsharedMaterialFrameCount : MaterialFrameCount;
        var frames = new Material[frameCount];
        for (var index = 0; index < frameCount; index++)
        {
            var frameColor = frameCount == 1
                ? start
                : ResolveFrameColor(start, end, index / (float)(frameCount - 1), index == frameCount - 1);
            // bypassCache is passed on for shader materials only; unlit materials are requested
            // without it.
            frames[index] = shader is not null
                ? _materials.CreateShaderPreview(shader, frameColor, blendMode, bypassCache)
                : _materials.CreateUnlit(frameColor, blendMode);
        }

        return frames;
    }

    /// <summary>
    /// The tail frame shows the end colour unless its alpha is 0.02 or less, and then shows a dim
    /// 15% start at alpha 0.03. Other frames lerp, and when the lerped alpha drops to 0.02 or
    /// below, the start colour fades by 1 − t with alpha floored at 0.02. Example: start alpha 0.02
    /// and end alpha 0 at t = 0.5 lerp to 0.01, so start × 0.5 is used with alpha 0.02.
    /// </summary>
    internal static VfxColor ResolveFrameColor(VfxColor start, VfxColor end, float t, bool isTail)
    {
        if (isTail)
        {
            return end.A <= 0.02f
                ? new VfxColor(start.R * 0.15f, start.G * 0.15f, start.B * 0.15f, 0.03f)
                : end;
        }

        var interpolated = VfxMath.Lerp(start, end, t);
        if (interpolated.A > 0.02f)
        {
            return interpolated;
        }

        var fade = 1f - t;
        return new VfxColor(start.R * fade, start.G * fade, start.B * fade, Math.Clamp(start.A * fade, 0.02f, 1f));
    }

    /// <summary>
    /// Replaces the stored binding, which later Ticks pass to control multipliers and surface
    /// leases. It also pushes the values into every material frame of each shader layer, not only
    /// the frame on screen. Layers without a shader are left as they are.
    /// </summary>
    public void UpdateParameters(string hostHandle, VfxParameterBinding binding)
    {
        if (!_instances.TryGetValue(hostHandle, out var instance))
        {
            return;
        }

        instance.Binding = binding;
        foreach (var layer in instance.Layers)
        {
            var shader = layer.Spec.Material?.Shader ?? layer.Spec.Mesh?.Shader;
            if (shader is not null && layer.MaterialFrames.Count > 0)
            {
                ApplyBindingToMaterials(layer.MaterialFrames, shader, binding);
            }
        }
    }

    private static void ApplyBindingToMaterials(
        IReadOnlyList<Material> materials,
        ShaderEffectSpec shader,
        VfxParameterBinding binding)
    {
        // Walks the shader's declared schema rather than the binding, so extra binding values are
        // ignored, and schema entries with no name or no bound value are skipped.
        foreach (var definition in shader.ParameterSchema)
        {
            if (string.IsNullOrEmpty(definition.Name))
            {
                continue;
            }

            if (!binding.TryGetValue(definition.Name, out var value))
            {
                continue;
            }

            // Example: "glowStrength" on effect E becomes "E.GlowStrength". This is the same key
            // shape as ApplyAuthoredShaderParams, so a bound value overwrites an authored one of
            // the same name.
            var key = $"{shader.EffectName}.{char.ToUpperInvariant(definition.Name[0])}{definition.Name[1..]}";
            foreach (var material in materials)
            {
                foreach (var pass in material.Passes)
                {
                    SetShaderParameter(pass.Parameters, key, value);
                }
            }
        }
    }

    /// <summary>
    /// Spawn-time shader variant parameters: variant keys lower onto int discriminators and
    /// palette colors on the consuming shader. Other shaders are left untouched.
    /// </summary>
    private static void ApplyShaderVariantParameters(
        IReadOnlyList<Material> materials,
        ShaderEffectSpec shader,
        VfxColor start,
        VfxColor end)
    {
        // Each branch handles one effect name and returns, and a name that matches none of them
        // gets nothing.
        if (shader.EffectName == "ForgeOrchestratedArcShader")
        {
            foreach (var material in materials)
            {
                foreach (var pass in material.Passes)
                {
                    pass.Parameters.Set(
                        new ValueParameterKey<global::Stride.Core.Mathematics.Vector3>("ForgeOrchestratedArcShader.FillColor"),
                        new global::Stride.Core.Mathematics.Vector3(start.R, start.G, start.B));
                }
            }
            return;
        }

        if (shader.EffectName == "ForgeDissolveFamilyShader")
        {
            foreach (var material in materials)
            {
                ForgeShaderUniforms.ApplyDissolvePalette(
                    material,
                    shader.VariantKeys.GetValueOrDefault("palette"));
            }

            return;
        }

        if (string.Equals(shader.EffectName, "ForgePortalWarpShader", StringComparison.Ordinal))
        {
            foreach (var material in materials)
            {
                ForgeShaderUniforms.ApplyPortalPalette(material, start, end);
            }

            return;
        }

        if (string.Equals(shader.EffectName, "ForgeStatusSurfaceShader", StringComparison.Ordinal))
        {
            var variant = shader.VariantKeys.TryGetValue("variant", out var statusVariant)
                ? statusVariant
                : null;
            var statusKind = ResolveStatusSurfaceVariantKind(variant);
            foreach (var material in materials)
            {
                foreach (var pass in material.Passes)
                {
                    pass.Parameters.Set(
                        new ValueParameterKey<int>("ForgeStatusSurfaceShader.VariantKind"),
                        statusKind);
                }
            }

            return;
        }

        if (!string.Equals(shader.EffectName, "ForgeGroundSigilSdfShader", StringComparison.Ordinal))
        {
            return;
        }

        // Unknown shapes and a missing shape key both map to 0.
        var shapeKind = shader.VariantKeys.TryGetValue("shape", out var shape)
            ? shape switch
            {
                "ring" => 1,
                "ellipse" => 2,
                "capsule" => 3,
                "runeCircle" => 4,
                "crackDisc" => 5,
                "roots" => 6,
                "scorchBranches" => 7,
                "fracturedEarth" => 8,
                "stormArcs" => 9,
                "shadowFissures" => 10,
                "petalBloom" => 11,
                "wardArcs" => 12,
                _ => 0,
            }
            : 0;
        // The edge takes the end colour when it is visible; otherwise the start is brightened by
        // 1.35 and capped at 1. Example: start (0.8, 0.4, 0.2) gives (1, 0.54, 0.27).
        var edgeColor = end.A > 0.02f
            ? new global::Stride.Core.Mathematics.Vector3(end.R, end.G, end.B)
            : new global::Stride.Core.Mathematics.Vector3(
                MathF.Min(start.R * 1.35f, 1f),
                MathF.Min(start.G * 1.35f, 1f),
                MathF.Min(start.B * 1.35f, 1f));
        var fillColor = new global::Stride.Core.Mathematics.Vector3(start.R, start.G, start.B);
        foreach (var material in materials)
        {
            foreach (var pass in material.Passes)
            {
                pass.Parameters.Set(
                    new ValueParameterKey<int>("ForgeGroundSigilSdfShader.ShapeKind"),
                    shapeKind);
                pass.Parameters.Set(
                    new ValueParameterKey<global::Stride.Core.Mathematics.Vector3>("ForgeGroundSigilSdfShader.FillColor"),
                    fillColor);
                pass.Parameters.Set(
                    new ValueParameterKey<global::Stride.Core.Mathematics.Vector3>("ForgeGroundSigilSdfShader.EdgeColor"),
                    edgeColor);
            }
        }
    }

    /// <summary>
    /// Null or unknown variants map to 0, and several spellings can share one kind.
    /// </summary>
    internal static int ResolveStatusSurfaceVariantKind(string? variant) => variant switch
    {
        "glass" or "glass-shell" or "glass-shell-sustain" => 1,
        "poison" => 2,
        "holy" or "holy-shell" => 3,
        "void" => 4,
        "burn" => 5,
        "arc" => 6,
        _ => 0,
    };

    /// <summary>
    /// Colours are written as Vector3, which drops alpha, and parameter types outside these cases
    /// write nothing.
    /// </summary>
    private static void SetShaderParameter(ParameterCollection parameters, string key, VfxParameterValue value)
    {
        switch (value.Type)
        {
            case VfxParameterType.Float:
                parameters.Set(new ValueParameterKey<float>(key), value.FloatValue);
                break;
            case VfxParameterType.Int:
                parameters.Set(new ValueParameterKey<int>(key), value.IntValue);
                break;
            case VfxParameterType.Bool:
                parameters.Set(new ValueParameterKey<bool>(key), value.BoolValue);
                break;
            case VfxParameterType.Vector2:
                parameters.Set(new ValueParameterKey<Vector2>(key), new Vector2(value.Vector2Value.X, value.Vector2Value.Y));
                break;
            case VfxParameterType.Vector3:
                parameters.Set(new ValueParameterKey<Vector3>(key), StrideVfxConversions.ToStride(value.Vector3Value));
                break;
            case VfxParameterType.Color:
                parameters.Set(new ValueParameterKey<Vector3>(key), new Vector3(
                    value.ColorValue.R,
                    value.ColorValue.G,
                    value.ColorValue.B));
                break;
        }
    }

    /// <summary>
    /// Any ease other than the two listed stays linear.
    /// </summary>
    private static float ApplyGrowthEase(VfxGrowthEase ease, float t) => ease switch
    {
        VfxGrowthEase.EaseOutCubic => VfxMath.EaseOutCubic(t),
        VfxGrowthEase.EaseOutExpo => VfxMath.EaseOutExpo(t),
        _ => t,
    };

    private static Material ResolveMaterialFrame(IReadOnlyList<Material> materials, float normalizedAge, float opacity)
    {
        return materials[ResolveMaterialFrameIndex(materials.Count, normalizedAge, opacity)];
    }

    /// <summary>
    /// Below opacity 0.18 the last frame is used whatever the age. Otherwise normalized age is
    /// clamped to [0, 1] and rounded to the nearest frame. Example: 8 frames (max index 7) at age
    /// 0.4 give 2.8 + 0.5 = 3.3, which is index 3. A count of 0 or 1 gives index 0.
    /// </summary>
    internal static int ResolveMaterialFrameIndex(int frameCount, float normalizedAge, float opacity)
    {
        var frameMax = frameCount - 1;
        if (frameMax <= 0)
        {
            return 0;
        }

        if (opacity < 0.18f)
        {
            return frameMax;
        }

        return Math.Clamp((int)((Math.Clamp(normalizedAge, 0f, 1f) * frameMax) + 0.5f), 0, frameMax);
    }

    /// <summary>
    /// A known palette key picks a fixed preview colour. An unknown palette, like no palette, uses
    /// the effect's primary colour when its alpha is above 0, and otherwise a colour chosen by
    /// shader family.
    /// </summary>
    private static VfxColor ResolveShaderPreviewColor(ShaderEffectSpec shader, VfxEffectSpec effect)
    {
        if (shader.VariantKeys.TryGetValue("palette", out var palette))
        {
            return palette switch
            {
                "burn" => new VfxColor(1f, 0.38f, 0.12f, 0.72f),
                "freeze" => new VfxColor(0.50f, 0.88f, 1f, 0.68f),
                "arc" => new VfxColor(0.50f, 0.36f, 1f, 0.72f),
                "solar-core" => new VfxColor(1f, 0.76f, 0.24f, 0.82f),
                "cyan" => new VfxColor(0.24f, 0.92f, 1f, 0.72f),
                _ => effect.PrimaryColor.A > 0f ? effect.PrimaryColor : ResolveShaderPreviewColor(shader.ShaderFamily),
            };
        }

        return effect.PrimaryColor.A > 0f
            ? effect.PrimaryColor
            : ResolveShaderPreviewColor(shader.ShaderFamily);
    }

    /// <summary>
    /// Unknown families get the last, neutral entry.
    /// </summary>
    private static VfxColor ResolveShaderPreviewColor(string shaderFamily)
    {
        return shaderFamily switch
        {
            "dissolve" => new VfxColor(1f, 0.42f, 0.16f, 0.62f),
            "enchant" or "trail" => new VfxColor(0.30f, 0.90f, 1f, 0.66f),
            _ => new VfxColor(0.70f, 0.80f, 1f, 0.55f),
        };
    }

    /// <summary>
    /// One built layer: its entity, its spec, an optional model or light component, its material
    /// frames, and the keys and values that Tick needs. BuiltScale is set only for mesh layers, and
    /// GroundDrape is non-null only for draped meshes.
    /// </summary>
    private sealed record HostLayer(
        Entity Entity,
        VfxLayerSpec Spec,
        ModelComponent? Model,
        LightComponent? Light,
        IReadOnlyList<Material> MaterialFrames,
        float FlickerPhase = 0f,
        ValueParameterKey<float>? DissolveKey = null,
        MeshDraw? GroundDrape = null,
        ValueParameterKey<float>? DrapeRadiusKey = null,
        float AuthoredDrapeRadius = DefaultSdfRadius,
        Vector3? BuiltScale = null);

    /// <summary>
    /// Pairs a surface lease with the layer spec whose timeline drives it in Tick.
    /// </summary>
    private sealed record SurfaceLeaseEntry(VfxLayerSpec Spec, IStrideVfxSurfaceLease Lease);

    /// <summary>
    /// Per-spawn state shared by Tick, the setters, Despawn and Recycle. The counts stored here let
    /// Despawn subtract this spawn's share of the host totals.
    /// </summary>
    private sealed class HostInstance(Entity root, VfxParameterBinding binding, float spawnIntensity, VfxQualityTier qualityTier, float cameraDistance, long ownerId)
    {
        public Entity Root { get; } = root;
        /// <summary>
        /// Settable so that UpdateParameters can replace it; anything built at spawn read the first
        /// value.
        /// </summary>
        public VfxParameterBinding Binding { get; set; } = binding;
        public float SpawnIntensity { get; } = spawnIntensity;
        public VfxQualityTier QualityTier { get; } = qualityTier;
        public float CameraDistance { get; } = cameraDistance;
        public long OwnerId { get; } = ownerId;
        public int Seed { get; init; }
        /// <summary>
        /// Set by StopEmitting and never cleared, so SetEmissionScale stays off for the rest of the
        /// instance's life.
        /// </summary>
        public bool EmissionStopped { get; set; }
        /// <summary>
        /// Each distortion lease with its layer and the fallback mesh it follows; all are disposed
        /// on Despawn or rollback.
        /// </summary>
        public List<(VfxLayerSpec Layer, ForgeDistortionLease Distortion, ModelComponent Model)> Distortions { get; } = new();

        public ParticleSystemComponent? Particles { get; set; }

        /// <summary>Emitter recipes retained for recycling and diagnostics.</summary>
        public List<(ParticleEmitterSpec Spec, ParticleEmitter Emitter, string LayerId, VfxLayerSpec Layer)> EmitterRecipes { get; } = new();

        /// <summary>(Spawner, authored SpawnCount) for every per-second spawner in this host's
        /// particle system; emission scaling re-drives Spawner.SpawnCount from the authored base.</summary>
        public List<(SpawnerPerSecond Spawner, float BaseSpawnCount)> EmissionRates { get; } = new();

        public List<HostLayer> Layers { get; } = new();
        public List<SurfaceLeaseEntry> SurfaceLeases { get; } = new();

        /// <summary>
        /// Null for unanchored spawns, and Tick then leaves the root where SpawnBound put it.
        /// </summary>
        public IVfxAnchor? Anchor { get; set; }

        public IReadOnlyDictionary<string, IVfxAnchor>? Anchors { get; set; }

        public Vector3 LastAnchorPosition { get; set; }

        /// <summary>
        /// Last seen world position per anchor key, filled by PlaceLayer as parts report positions.
        /// </summary>
        public Dictionary<string, Vector3>? LastPartPositions { get; set; }

        public int FallbackLayerCount { get; set; }
        public int ShaderParticleEmitterCount { get; set; }
        /// <summary>
        /// Runtime fade from SetFade, multiplied into every opacity; it starts at full.
        /// </summary>
        public float ExternalFade { get; set; } = 1f;
    }

}
