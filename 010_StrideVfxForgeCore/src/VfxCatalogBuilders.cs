/*
 * Builds catalog specs from short positional argument lists. The layer builders set Kind and fill
 * only the matching sub-spec (Particle, Mesh, Light, Material or Fullscreen), leaving the other
 * sub-specs at their defaults. Shader specs are built in a chain: Shader creates one, and
 * WithParams and WithForwarded each work on a copy made by Copy, so the shader passed in stays as
 * it was and can be reused by other effects. The parameter helpers are FloatParam with a fixed
 * name and default ranges.
 */
namespace StrideVfxForge.Core;

/// <summary>
/// Terse constructors the effect catalogs are written with. Each returns a fresh spec (new lists
/// and dictionaries), so a catalog may edit what it gets back without touching other effects.
/// Defaults are the ones <see cref="VfxSpecValidator"/> accepts: full-quality layers start at the
/// Performance tier, meshes grow instantly and fade by scale.
/// </summary>
public static class VfxCatalogBuilders
{
    /// <summary>
    /// minValue and maxValue are stored as MinMultiplier and MaxMultiplier exactly as given, and
    /// this method does not check that minValue is at most maxValue.
    /// </summary>
    public static VfxLayerControlSpec Control(string parameterName, VfxControlTarget targets, float weight, float minValue, float maxValue) => new()
    {
        ParameterName = parameterName,
        Targets = targets,
        Weight = weight,
        MinMultiplier = minValue,
        MaxMultiplier = maxValue,
    };

    /// <summary>
    /// The collection expression builds a new collection with the layer's existing controls first,
    /// then the new ones in argument order, with duplicates kept. The `with` copy leaves the
    /// original layer's Controls untouched, even when no controls are passed.
    /// </summary>
    public static VfxLayerSpec WithControls(VfxLayerSpec layer, params VfxLayerControlSpec[] controls) =>
        layer with { Controls = [.. layer.Controls, .. controls] };

    /// <summary>
    /// Of the layer builders here, only this one takes a priority. The others leave Priority at the
    /// layer default, and this one leaves Timeline and Transform at theirs.
    /// </summary>
    public static VfxLayerSpec ParticleLayer(
        string id,
        ParticleEmitterSpec particle,
        VfxLayerPriority priority = VfxLayerPriority.Important,
        VfxQualityTier quality = VfxQualityTier.Performance) => new()
    {
        Id = id,
        Kind = VfxLayerKind.Particle,
        Priority = priority,
        MinQualityTier = quality,
        Particle = particle,
    };

    /// <summary>
    /// Null position, rotation and scale become zero, zero and one, so the mesh sits at the layer
    /// origin unrotated at unit scale. A growthSeconds of 0 gives full scale from the first frame.
    /// </summary>
    public static VfxLayerSpec MeshLayer(
        string id,
        VfxMeshKind meshKind,
        VfxTimeline timeline,
        VfxColor startColor,
        VfxColor endColor,
        VfxBlendMode blendMode,
        ShaderEffectSpec? shader = null,
        VfxVec3? position = null,
        VfxVec3? rotation = null,
        VfxVec3? scale = null,
        VfxQualityTier quality = VfxQualityTier.Performance,
        VfxGrowthEase easing = VfxGrowthEase.Linear,
        float growthSeconds = 0f,
        VfxMeshFadeStyle fadeStyle = VfxMeshFadeStyle.Scale,
        bool groundConform = false) => new()
    {
        Id = id,
        Kind = VfxLayerKind.Mesh,
        MinQualityTier = quality,
        Timeline = timeline,
        Transform = new VfxTransformSpec(position ?? VfxVec3.Zero, rotation ?? VfxVec3.Zero, scale ?? VfxVec3.One),
        Mesh = new MeshLayerSpec
        {
            MeshKind = meshKind,
            StartColor = startColor,
            EndColor = endColor,
            BlendMode = blendMode,
            Shader = shader,
            FadeStyle = fadeStyle,
            GrowthSeconds = growthSeconds,
            GrowthEase = easing,
            GroundConform = groundConform,
        },
    };

    /// <summary>A terrain-draped, alpha-fading Disc decal.</summary>
    public static VfxLayerSpec GroundDecalLayer(
        string id,
        VfxTimeline timeline,
        VfxColor startColor,
        VfxColor endColor,
        VfxBlendMode blendMode,
        ShaderEffectSpec shader,
        VfxVec3 position,
        VfxVec3 scale,
        VfxGrowthEase growthEase = VfxGrowthEase.Linear) =>
        MeshLayer(id, VfxMeshKind.Disc, timeline, startColor, endColor, blendMode, shader, position, null, scale,
            easing: growthEase, fadeStyle: VfxMeshFadeStyle.Alpha, groundConform: true);

    /// <summary>
    /// Only Color, PeakIntensity and Radius are set, so Kind stays Point, the intensity curve is
    /// empty (constant 1) and there is no flicker or pulse.
    /// </summary>
    public static VfxLayerSpec LightLayer(string id, VfxTimeline timeline, VfxColor color, float peakIntensity, float radius, VfxVec3 position) => new()
    {
        Id = id,
        Kind = VfxLayerKind.Light,
        Timeline = timeline,
        Transform = new VfxTransformSpec(position),
        Light = new LightLayerSpec { Color = color, PeakIntensity = peakIntensity, Radius = radius },
    };

    /// <summary>
    /// FallbackScale and SurfacePriority are left at their defaults (null and 0), and
    /// MinQualityTier keeps the layer default.
    /// </summary>
    public static VfxLayerSpec MaterialLayer(
        string id,
        string? targetTag,
        ShaderEffectSpec shader,
        VfxTimeline timeline,
        VfxVec3? position = null,
        VfxVec3? rotation = null,
        VfxVec3? scale = null,
        VfxMeshKind? fallbackMeshKind = null,
        VfxBlendMode fallbackBlendMode = VfxBlendMode.AlphaPremultiplied,
        float fallbackOpacityScale = 1f) => new()
    {
        Id = id,
        Kind = VfxLayerKind.Material,
        Timeline = timeline,
        Transform = new VfxTransformSpec(position ?? VfxVec3.Zero, rotation ?? VfxVec3.Zero, scale ?? VfxVec3.One),
        Material = new MaterialLayerSpec
        {
            TargetTag = targetTag,
            Shader = shader,
            FallbackMeshKind = fallbackMeshKind,
            FallbackBlendMode = fallbackBlendMode,
            FallbackOpacityScale = fallbackOpacityScale,
        },
    };

    /// <summary>
    /// Every argument is required, and no Transform is set.
    /// </summary>
    public static VfxLayerSpec FullscreenLayer(
        string id,
        ShaderEffectSpec shader,
        bool requiresDepth,
        VfxTimeline timeline,
        VfxQualityTier quality,
        VfxMeshKind fallbackMeshKind,
        VfxBlendMode fallbackBlendMode,
        float fallbackOpacityScale) => new()
    {
        Id = id,
        Kind = VfxLayerKind.Fullscreen,
        MinQualityTier = quality,
        Timeline = timeline,
        Fullscreen = new FullscreenLayerSpec
        {
            Shader = shader,
            RequiresDepth = requiresDepth,
            FallbackMeshKind = fallbackMeshKind,
            FallbackBlendMode = fallbackBlendMode,
            FallbackOpacityScale = fallbackOpacityScale,
        },
    };

    /// <summary>A burst of large soft haze puffs (accent, Balanced tier and up).</summary>
    public static VfxLayerSpec AerialHazeLayer(string id, int count) =>
        ParticleLayer(id, ParticleEmitterPresets.AerialHaze(id, count), VfxLayerPriority.Accent, VfxQualityTier.Balanced);

    /// <summary>A faint looping column of warm shimmer puffs rising above a heat source.</summary>
    public static ParticleEmitterSpec HeatHaze(string id, VfxVec3 spawnOffset, VfxVec3 positionJitter) =>
        ParticleEmitterPresets.AerialHaze(id, 6) with
        {
            Looping = true,
            SpawnRate = 6f,
            SpawnOffset = spawnOffset,
            PositionJitter = positionJitter,
            LifetimeMinSeconds = 0.6f,
            LifetimeMaxSeconds = 1.1f,
            SizeMin = 0.2f,
            SizeMax = 0.45f,
            AlphaAdditive = 0.25f,
            VelocityBase = new VfxVec3(0f, 0.7f, 0f),
            VelocitySpread = new VfxVec3(0.08f, 0.15f, 0.08f),
            ColorStops = [new(0f, new VfxColor(1f, 0.9f, 0.8f, 0.1f)), new(1f, new VfxColor(1f, 0.8f, 0.6f, 0f))],
        };

    /// <summary>
    /// Variant keys are applied in argument order into a case-insensitive dictionary. For example,
    /// ("Mode","a") then ("mode","b") leaves a single entry whose value is "b".
    /// </summary>
    public static ShaderEffectSpec Shader(string effectName, string family, string? sdslPath, params (string Key, string Value)[] variantKeys)
    {
        var shader = new ShaderEffectSpec { EffectName = effectName, ShaderFamily = family, SdslPath = sdslPath };
        // The indexer is used instead of Add, so a repeated key overwrites the earlier value
        // rather than throwing.
        foreach (var (key, value) in variantKeys) shader.VariantKeys[key] = value;
        return shader;
    }

    /// <summary>Authored shader constants, added to a copy of the shader.</summary>
    public static ShaderEffectSpec WithParams(ShaderEffectSpec shader, params (string Name, float Value)[] values)
    {
        // The copy is taken before writing, so the caller's ShaderParams dictionary is not
        // changed.
        var copy = Copy(shader);
        // A name already in ShaderParams, in any letter case, has its value replaced.
        foreach (var (name, value) in values) copy.ShaderParams[name] = value;
        return copy;
    }

    /// <summary>
    /// Effect parameters the host forwards to the shader on every binding, added to a copy of the
    /// shader's parameter schema.
    /// </summary>
    public static ShaderEffectSpec WithForwarded(ShaderEffectSpec shader, params string[] parameterNames)
    {
        var copy = Copy(shader);
        foreach (var name in parameterNames)
        {
            // Names are compared case-insensitively against the schema, including names added
            // earlier in this same call. Passing "Heat" and then "heat" therefore adds one entry.
            // The new definition has only Name set, so its type, default and range are the
            // VfxParameterDefinition defaults.
            if (!copy.ParameterSchema.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)))
                copy.ParameterSchema.Add(new VfxParameterDefinition { Name = name });
        }

        return copy;
    }

    /// <summary>
    /// The default value is not clamped into min..max here, and the bounds are stored as given.
    /// </summary>
    public static VfxParameterDefinition FloatParam(string name, float defaultValue, float min, float max) => new()
    {
        Name = name,
        Type = VfxParameterType.Float,
        DefaultValue = VfxParameterValue.Float(defaultValue),
        Min = min,
        Max = max,
    };

    public static VfxParameterDefinition IntParam(string name, int defaultValue, int min, int max) => new()
    {
        Name = name,
        Type = VfxParameterType.Int,
        DefaultValue = VfxParameterValue.Int(defaultValue),
        Min = min,
        Max = max,
    };

    /// <summary>
    /// No Min or Max is set, so colour parameters carry no range.
    /// </summary>
    public static VfxParameterDefinition ColorParam(string name, VfxColor defaultValue) => new()
    {
        Name = name,
        Type = VfxParameterType.Color,
        DefaultValue = VfxParameterValue.Color(defaultValue),
    };

    /// <summary>
    /// With no arguments this gives a "power" parameter with a default of 1 and a range of 0.3 to
    /// 2.5.
    /// </summary>
    public static VfxParameterDefinition PowerParam(float defaultValue = 1f, float min = 0.3f, float max = 2.5f) => FloatParam("power", defaultValue, min, max);

    /// <summary>
    /// RadiusParam and ShockwaveParam have no defaults, so every catalog entry must pick its own
    /// range. SmokeParam and HeatParam default to 1 and differ only in their lower bound (0 and
    /// 0.2).
    /// </summary>
    public static VfxParameterDefinition RadiusParam(float defaultValue, float min, float max) => FloatParam("radius", defaultValue, min, max);

    public static VfxParameterDefinition SmokeParam(float defaultValue = 1f, float min = 0f, float max = 2.5f) => FloatParam("smoke", defaultValue, min, max);

    public static VfxParameterDefinition HeatParam(float defaultValue = 1f, float min = 0.2f, float max = 2.5f) => FloatParam("heat", defaultValue, min, max);

    public static VfxParameterDefinition ShockwaveParam(float defaultValue, float min, float max) => FloatParam("shockwave", defaultValue, min, max);

    /// <summary>Auto-generated L1..L4 variants on the default escalating table.</summary>
    public static VfxLevelSpec EscalatingLevels() => new();

    /// <summary>
    /// Scale is fixed at one, so only the offset and rotation vary.
    /// </summary>
    public static VfxTransformSpec Transform(VfxVec3 spawnOffset, VfxVec3 rotation) => new(spawnOffset, rotation, VfxVec3.One);

    /// <summary>
    /// A plain `with` would share the dictionaries and list with the source shader. New collections
    /// are made instead, passing OrdinalIgnoreCase again so lookups stay case-insensitive. The
    /// schema list is new, but it holds the same VfxParameterDefinition objects as the source.
    /// </summary>
    private static ShaderEffectSpec Copy(ShaderEffectSpec shader) => shader with
    {
        VariantKeys = new Dictionary<string, string>(shader.VariantKeys, StringComparer.OrdinalIgnoreCase),
        ShaderParams = new Dictionary<string, float>(shader.ShaderParams, StringComparer.OrdinalIgnoreCase),
        ParameterSchema = new List<VfxParameterDefinition>(shader.ParameterSchema),
    };
}
