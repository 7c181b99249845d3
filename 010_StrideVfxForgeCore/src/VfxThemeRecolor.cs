namespace StrideVfxForge.Core;

/// <summary>
/// Deterministically re-colors a resolved effect onto a named <see cref="VfxTheme"/> ramp:
/// <b>primary =&gt; core, secondary =&gt; a desaturated warm mix of the ramp</b>; particle color stops,
/// mesh start/end colors, light colors and themed color parameter defaults follow the ramp.
/// </summary>
public static class VfxThemeRecolor
{
    /// <summary>
    /// The parameter name an int <see cref="VfxParameterValue"/> override targets to choose a
    /// theme column at spawn. See <see cref="ApplyFromContext"/>.
    /// </summary>
    public const string ThemeParameterName = "theme";

    /// <summary>
    /// The highest valid theme column index. An out-of-range int override is clamped to it
    /// rather than rejected.
    /// </summary>
    public const int MaxThemeValue = 11;

    /// <summary>
    /// Hue rotation (degrees) applied to <see cref="VfxThemeSlot.Secondary"/> layers only. Combined
    /// with the saturation and value multipliers below this produces a mix distinct from plain primary.
    /// </summary>
    private const float SecondaryHueShiftDegrees = -18f;
    /// <summary>
    /// The saturation and value multipliers apply only to secondary layers; a value above 1
    /// brightens, so channel range depends on how VfxColorMath.Shift bounds its result.
    /// </summary>
    private const float SecondarySaturationMul = 0.85f;
    private const float SecondaryValueMul = 1.05f;

    /// <summary>
    /// Color parameter names whose defaults are re-colored by a theme. Each entry is
    /// (parameterName, sampleT) where sampleT picks a position along the theme's ramp.
    /// </summary>
    private static readonly (string Name, float SampleT)[] ThemedParameterDefaults =
    {
        ("coreColor", 0f),
        ("fillColor", 0f),
        ("innerTint", 0.35f),
        ("rimColor", 0.5f),
        ("edgeColor", 0.5f),
    };

    /// <summary>
    /// Applies the theme chosen by a positive int <see cref="ThemeParameterName"/> override, provided
    /// the effect declares that parameter. Otherwise the same unmodified effect reference is returned.
    /// </summary>
    public static VfxEffectSpec ApplyFromContext(VfxEffectSpec effect, VfxSpawnContext context)
    {
        // Every condition must hold: a zero or negative int, a non-int override, or an effect that
        // does not declare a "theme" parameter leaves the effect untouched.
        if (context.ParameterOverrides is not null &&
            context.ParameterOverrides.TryGetValue(ThemeParameterName, out var themeOverride) &&
            themeOverride.Type == VfxParameterType.Int &&
            themeOverride.IntValue > 0 &&
            effect.Parameters.Any(p => string.Equals(
                p.Name,
                ThemeParameterName,
                StringComparison.OrdinalIgnoreCase)))
        {
            // The guard already excludes values below 1, so only the upper clamp matters; 40
            // becomes 11.
            return Apply(effect, (VfxTheme)Math.Clamp(themeOverride.IntValue, 0, MaxThemeValue));
        }

        // Same reference, not a copy, so callers can detect "no theme applied" by reference
        // equality.
        return effect;
    }

    /// <summary>
    /// Re-colors <paramref name="effect"/> and every themed <see cref="VfxLayerSpec"/> within it onto
    /// <paramref name="theme"/>'s ramp per that layer's <see cref="VfxLayerSpec.ThemeSlot"/>. Returns
    /// the same reference unchanged for <see cref="VfxTheme.Neutral"/> so a caller can call this
    /// unconditionally.
    /// </summary>
    public static VfxEffectSpec Apply(VfxEffectSpec effect, VfxTheme theme)
    {
        ArgumentNullException.ThrowIfNull(effect);
        // Unthemed short-circuits before any allocation, keeping the input reference intact.
        if (theme == VfxTheme.Neutral) return effect;

        var ramp = VfxThemePalette.For(theme);
        var themedLayers = new List<VfxLayerSpec>(effect.Layers.Count);
        foreach (var layer in effect.Layers)
        {
            // Layers with no slot keep their original reference; only slotted layers are rebuilt.
            themedLayers.Add(layer.ThemeSlot == VfxThemeSlot.None ? layer : RecolorLayer(layer, ramp));
        }

        // Also re-color the effect's own header colors and its themed color parameter defaults.
        return new VfxEffectSpec
        {
            Id = effect.Id,
            SchemaVersion = effect.SchemaVersion,
            Category = effect.Category,
            DurationSeconds = effect.DurationSeconds,
            QualityTier = effect.QualityTier,
            PaletteId = effect.PaletteId,
            PrimaryColor = WithRgb(effect.PrimaryColor, ramp.Core),
            SecondaryColor = WithRgb(effect.SecondaryColor, ramp.Mid),
            IntensityScale = effect.IntensityScale,
            Intent = effect.Intent,
            Parameters = RecolorParameterDefaults(effect.Parameters, ramp),
            Layers = themedLayers,
            Events = effect.Events,
            Budget = effect.Budget,
            Optimization = effect.Optimization,
            Levels = effect.Levels,
            Proxies = effect.Proxies,
        };
    }

    private static VfxLayerSpec RecolorLayer(VfxLayerSpec layer, VfxThemeRamp ramp)
    {
        // Secondary layers sample a ramp whose three stops are each shifted, so the same key
        // yields a different color than on a primary layer.
        var slotRamp = layer.ThemeSlot == VfxThemeSlot.Secondary ? new VfxThemeRamp(
            ShiftForSecondary(ramp.Core),
            ShiftForSecondary(ramp.Mid),
            ShiftForSecondary(ramp.Tail)) : ramp;
        var themed = layer;

        // Particle: re-color each color stop in place by sampling the ramp at the stop's key.
        ParticleEmitterSpec? particle = layer.Particle;
        // An empty stop list is left as is rather than replaced by an equally empty new list.
        if (particle is not null && particle.ColorStops.Count > 0)
        {
            var themedStops = new List<VfxColorStop>(particle.ColorStops.Count);
            foreach (var stop in particle.ColorStops)
            {
                // Each stop keeps its key and alpha; only RGB comes from the ramp at that key, so
                // a stop at 0.5 takes the ramp's midpoint color.
                themedStops.Add(new VfxColorStop(stop.Key, WithRgb(stop.Color, slotRamp.Sample(stop.Key))));
            }
            // The record copy replaces only ColorStops; every other emitter field is carried over.
            themed = themed with { Particle = particle with { ColorStops = themedStops } };
        }

        // Mesh: re-author the start->end colors with the ramp's core->tail stops; the other
        // copied fields are kept as authored.
        MeshLayerSpec? mesh = layer.Mesh;
        if (mesh is not null)
        {
            // Mesh is rebuilt field by field, so any MeshLayerSpec member not listed here is not
            // carried into the themed layer.
            themed = themed with
            {
                Mesh = new MeshLayerSpec
                {
                    MeshKind = mesh.MeshKind,
                    BlendMode = mesh.BlendMode,
                    StartColor = WithRgb(mesh.StartColor, slotRamp.Core),
                    EndColor = WithRgb(mesh.EndColor, slotRamp.Tail),
                    Shader = mesh.Shader,
                    GrowthEase = mesh.GrowthEase,
                    GrowthSeconds = mesh.GrowthSeconds,
                    FadeStyle = mesh.FadeStyle,
                },
            };
        }

        LightLayerSpec? light = layer.Light;
        if (light is not null)
        {
            // Light is rebuilt field by field as well; a LightLayerSpec member missing from this
            // list is lost.
            themed = themed with
            {
                Light = new LightLayerSpec
                {
                    Kind = light.Kind,
                    Color = WithRgb(light.Color, slotRamp.Core),
                    EndColor = light.EndColor is { } end ? WithRgb(end, slotRamp.Mid) : null,
                    PeakIntensity = light.PeakIntensity,
                    Radius = light.Radius,
                    SpotInnerAngleDegrees = light.SpotInnerAngleDegrees,
                    SpotOuterAngleDegrees = light.SpotOuterAngleDegrees,
                    IntensityCurve = light.IntensityCurve,
                    IntensityCurveEase = light.IntensityCurveEase,
                    FlickerAmount = light.FlickerAmount,
                    PulseShape = light.PulseShape,
                    PulseFrequencyHz = light.PulseFrequencyHz,
                    PulseDepth = light.PulseDepth,
                },
            };
        }

        return themed;
    }

    /// <summary>
    /// Re-colors the <see cref="ThemedParameterDefaults"/> color parameters this effect declares
    /// (matched case-insensitively by name), copying every other field. Returns the original list
    /// when nothing matched.
    /// </summary>
    private static List<VfxParameterDefinition> RecolorParameterDefaults(
        List<VfxParameterDefinition> parameters,
        VfxThemeRamp ramp)
    {
        // Empty input returns the same list with no copy.
        if (parameters.Count == 0) return parameters;

        List<VfxParameterDefinition>? themed = null;
        for (var i = 0; i < parameters.Count; i++)
        {
            var param = parameters[i];
            // Only Color parameters are eligible; a same-named parameter of another type keeps its
            // default.
            if (param.Type != VfxParameterType.Color) continue;

            foreach (var (name, sampleT) in ThemedParameterDefaults)
            {
                if (!string.Equals(param.Name, name, StringComparison.OrdinalIgnoreCase)) continue;

                // The copy is made lazily on the first match, so an effect with no themed names
                // allocates nothing.
                themed ??= new List<VfxParameterDefinition>(parameters);
                themed[i] = new VfxParameterDefinition
                {
                    Name = param.Name,
                    Type = param.Type,
                    DefaultValue = VfxParameterValue.Color(WithRgb(param.DefaultValue.ColorValue, ramp.Sample(sampleT))),
                    Min = param.Min,
                    Max = param.Max,
                    Description = param.Description,
                };
                // Names in ThemedParameterDefaults are distinct, so once one matches there is
                // nothing more to check for this parameter.
                break;
            }
        }

        // Returning the original list when nothing matched lets the rebuilt effect share it.
        return themed ?? parameters;
    }

    /// <summary>
    /// <see cref="VfxThemeSlot.Secondary"/> gets a hue-shifted, saturation-reduced, brightened HSV
    /// variant of the theme's ramp, while keeping its own alpha.
    /// </summary>
    private static VfxColor ShiftForSecondary(VfxColor color)
    {
        var shifted = VfxColorMath.Shift(color, SecondaryHueShiftDegrees, SecondarySaturationMul, SecondaryValueMul);
        // Alpha is restored from the input so a secondary shift never changes transparency.
        return new VfxColor(shifted.R, shifted.G, shifted.B, color.A);
    }

    /// <summary>
    /// RGB taken from <paramref name="rgbSource"/> (the themed ramp sample), alpha kept from
    /// <paramref name="target"/>'s own authored value.
    /// </summary>
    private static VfxColor WithRgb(VfxColor target, VfxColor rgbSource) =>
        new(rgbSource.R, rgbSource.G, rgbSource.B, target.A);
}
