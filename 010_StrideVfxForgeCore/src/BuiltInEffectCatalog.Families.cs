/*
 * Each private factory here builds one VfxEffectSpec and returns it. It sets the identity, palette
 * and color fields, declares named parameters, appends layers in a fixed order and, for some
 * effects, adds timed events. Layers take effect parameters by name through WithForwarded, or fix
 * shader values through WithParams. Every name forwarded in these factories is also declared in
 * the same spec's Parameters. Effects reach each other only through strings: a SpawnEffect event
 * carries a TargetEffectId equal to the Id that one of the Child factories below assigns. The
 * factories share no state, and only VerdantBloom returns a spec it did not build itself.
 */
namespace StrideVfxForge.Core;

public static partial class BuiltInEffectCatalog
{
    /// <summary>
    /// The returned spec is whatever BotanicalEffectAuthoring.Create builds for the argument false.
    /// No field is changed afterwards.
    /// </summary>
    private static VfxEffectSpec VerdantBloom()
    {
        return BotanicalEffectAuthoring.Create(false);
    }

    /// <summary>
    /// Builds a 3.2-second spec from a ground glyph, a warning ring, a status material and a shell
    /// sphere on a shared timeline, anticipation motes and a keyed light. Four events act on it.
    /// SetParameter steps at 0.09 and 0.36 rewrite the shell's phase, threshold, crackIntensity and
    /// glintStrength. SpawnEffect events at 0.12 and 0.82 start the child.frost.nova-impact and
    /// child.shatter.shards specs built later in this file.
    /// </summary>
    private static VfxEffectSpec FrostNova()
    {
        // Uses the Cinematic tier and budget. ChildFrostNovaImpact repeats PaletteId frost-nova
        // and IntensityScale 1.45, so the parent and its spawned child carry the same palette and
        // scale values.
        var effect = new VfxEffectSpec
        {
            Id = "hero.frost.nova",
            Category = "hero.frost",
            DurationSeconds = 3.2f,
            QualityTier = VfxQualityTier.Cinematic,
            Budget = VfxBudgetSpec.Cinematic,
            PaletteId = "frost-nova",
            PrimaryColor = new VfxColor(0.50f, 0.86f, 1.00f, 0.92f),
            SecondaryColor = new VfxColor(0.15f, 0.36f, 0.90f, 0.58f),
            IntensityScale = 1.45f
        };

        // variantKind starts at 0 within 0 to 6, and only the frost.status.shell layer forwards
        // it. GlassPrison and RadiantPillar declare the same name with 1 and 3, so each effect
        // sets its own number for one forwarded name of the same status-surface shader.
        effect.Parameters.Add(VfxCatalogBuilders.IntParam("variantKind", 0, 0, 6));
        // shapeKind 5 is forwarded by the ground glyph only. The warning ring uses the same shader
        // but forwards nothing; it carries only its crackDisc shape tuple and its fixed WithParams
        // values.
        effect.Parameters.Add(VfxCatalogBuilders.IntParam("shapeKind", 5, 0, 5));
        // phase here, and threshold, crackIntensity and glintStrength below, are the four values
        // the SetParameter events replace. phase goes from 0.10 to 0.52 at time 0.09, then to 0.92
        // at 0.36. Only the status shell forwards these four.
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("phase", 0.10f, 0, 1));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("threshold", 0.18f, 0, 1));
        // Both the glyph and the shell forward edgeWidth, so the one declared value 0.12 reaches
        // two layers. The glyph's WithParams also fixes 0.10 for it on the glyph shader.
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("edgeWidth", 0.12f, 0.01f, 0.60f));
        effect.Parameters.Add(VfxCatalogBuilders.ColorParam("rimColor", new VfxColor(0.74f, 0.96f, 1.00f, 1.00f)));
        effect.Parameters.Add(VfxCatalogBuilders.ColorParam("innerTint", new VfxColor(0.30f, 0.62f, 0.92f, 1.00f)));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("crackIntensity", 0.55f, 0, 1));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("glintStrength", 0.70f, 0, 2));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("fillOpacity", 0.74f, 0, 1));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("noiseScale", 2.20f, 0.5f, 5));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("crackScale", 3.20f, 0.5f, 8));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("fresnelPower", 2.70f, 0.5f, 8));
        // The declared radius is 0.88, while the glyph and the warning ring each fix 0.84 through
        // WithParams. The glyph both forwards radius and fixes it, so both settings land on one
        // shader reference.
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("radius", 0.88f, 0.05f, 1));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("innerRadius", 0.52f, 0, 0.95f));
        // runeAmount 14 has a range of 0 to 32, far wider than the 0 to 1 ranges of most
        // neighbours. Only the glyph forwards it.
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("runeAmount", 14.0f, 0, 32));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("crackAmount", 0.74f, 0, 1));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("noiseAmount", 0.18f, 0, 1));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("pulse", 0.48f, 0, 1.5f));
        // dissolve starts at 0 and no event in this spec writes it. Only the glyph forwards it.
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("dissolve", 0.00f, 0, 1));
        // fillColor and edgeColor are the last two names in the glyph's forwarded list. The shell
        // forwards rimColor and innerTint instead, so each color parameter here feeds exactly one
        // layer.
        effect.Parameters.Add(VfxCatalogBuilders.ColorParam("fillColor", new VfxColor(0.16f, 0.58f, 0.92f, 1.00f)));
        effect.Parameters.Add(VfxCatalogBuilders.ColorParam("edgeColor", new VfxColor(0.82f, 0.97f, 1.00f, 1.00f)));

        // Ground glyph. WithForwarded passes eleven declared parameters by name, then WithParams
        // fixes radius, edgeWidth, crackAmount and noiseAmount on the same shader reference. Scale
        // 2.5 by 0.04 by 2.5 flattens the plane and groundConform is on. Its height 0.055 differs
        // from the warning ring's 0.07, so the two planes never share a height.
        effect.Layers.Add(VfxCatalogBuilders.MeshLayer(
            "frost.anticipation.glyph",
            VfxMeshKind.Plane,
            new VfxTimeline(0f, 2.65f, 0.18f, 0.95f),
            new VfxColor(0.30f, 0.76f, 1.00f, 0.66f),
            new VfxColor(0.08f, 0.22f, 0.80f, 0.08f),
            VfxBlendMode.Additive,
            VfxCatalogBuilders.WithParams(VfxCatalogBuilders.WithForwarded(
                    VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader", "ground-sigil", "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl",
                        ("shape", "crackDisc"), ("palette", "frost")),
                    "shapeKind", "radius", "innerRadius", "edgeWidth", "runeAmount", "crackAmount", "noiseAmount",
                    "pulse", "dissolve", "fillColor", "edgeColor"),
                ("radius", 0.84f), ("edgeWidth", 0.10f), ("crackAmount", 0.45f), ("noiseAmount", 0.20f)),
            new VfxVec3(0, 0.055f, 0),
            scale: new VfxVec3(2.5f, 0.04f, 2.5f),
            quality: VfxQualityTier.Performance,
            fadeStyle: VfxMeshFadeStyle.Alpha,
            groundConform: true));

        // Status material under the target name freeze-target, with null as its sixth argument. It
        // uses the same timeline values (0.22, 2.35, 0.12, 0.50) and the same height 1.0 as
        // frost.status.shell. Its uniform scale 0.92 is just under the shell's 1.02.
        effect.Layers.Add(VfxCatalogBuilders.MaterialLayer(
            "frost.status.surface",
            "freeze-target",
            VfxCatalogBuilders.Shader("ForgeStatusSurfaceShader", "status-surface", "Assets/Shaders/ForgeStatusSurfaceShader.sdsl", ("variant", "freeze")),
            new VfxTimeline(0.22f, 2.35f, 0.12f, 0.50f),
            new VfxVec3(0, 1.0f, 0),
            null,
            new VfxVec3(0.92f, 0.92f, 0.92f)));

        // Shell sphere. It forwards the twelve status parameters, which include all four keys the
        // SetParameter events write; of the layers in this effect, only this one forwards those
        // keys. It uses the same shader file as the material above, but with variant freeze-shell.
        effect.Layers.Add(VfxCatalogBuilders.MeshLayer(
            "frost.status.shell",
            VfxMeshKind.Sphere,
            new VfxTimeline(0.22f, 2.35f, 0.12f, 0.50f),
            new VfxColor(0.58f, 0.92f, 1.00f, 0.58f),
            new VfxColor(0.14f, 0.34f, 0.90f, 0.06f),
            VfxBlendMode.Additive,
            VfxCatalogBuilders.WithForwarded(
                VfxCatalogBuilders.Shader("ForgeStatusSurfaceShader", "status-surface", "Assets/Shaders/ForgeStatusSurfaceShader.sdsl", ("variant", "freeze-shell")),
                "variantKind", "phase", "threshold", "edgeWidth", "rimColor", "innerTint", "crackIntensity",
                "glintStrength", "fillOpacity", "noiseScale", "crackScale", "fresnelPower"),
            new VfxVec3(0, 1.0f, 0),
            scale: new VfxVec3(1.02f, 1.02f, 1.02f)));

        // Warning ring on the same ground-sigil shader. It is built with WithParams but not
        // WithForwarded, so it forwards no declared parameter and carries only its shape tuple and
        // four fixed values. Its crackAmount 0.78 and noiseAmount 0.32 are above the glyph's 0.45
        // and 0.20, and its scale 2.2 is below the glyph's 2.5.
        effect.Layers.Add(VfxCatalogBuilders.MeshLayer(
            "frost.warning.ring",
        VfxMeshKind.Plane,
            new VfxTimeline(0.08f, 0.62f, 0.04f, 0.22f),
            new VfxColor(0.55f, 0.82f, 0.95f, 0.40f),
            new VfxColor(0.85f, 0.97f, 1.00f, 0.20f),
            VfxBlendMode.Additive,
            VfxCatalogBuilders.WithParams(VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader", "ground-sigil", "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl", ("shape", "crackDisc")), ("radius", 0.84f), ("edgeWidth", 0.10f), ("crackAmount", 0.78f), ("noiseAmount", 0.32f)),
            new VfxVec3(0, 0.07f, 0),
            scale: new VfxVec3(2.2f, 0.04f, 2.2f),
            quality: VfxQualityTier.Performance,
            fadeStyle: VfxMeshFadeStyle.Alpha,
            groundConform: true));

        // The with expression copies the 16-particle Mote preset and replaces only the listed
        // properties; every other property keeps the preset's value. Shader and MaskShape are both
        // set from DitherMote, so the mask and its shader match. HsvGradient builds the stops from
        // alpha 0.72 down to alpha 0, with a trailing 4.
        effect.Layers.Add(VfxCatalogBuilders.ParticleLayer("frost.anticipation.motes", ParticleEmitterPresets.Mote("frost.anticipation.motes", 16) with
        {
            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.DitherMote),
            MaskShape = VfxParticleMaskShape.DitherMote,
            LifetimeMinSeconds = 0.35f,
            LifetimeMaxSeconds = 0.80f,
            SpawnOffset = new VfxVec3(0, 0.65f, 0),
            PositionJitter = new VfxVec3(1.1f, 0.45f, 1.1f),
            VelocityBase = new VfxVec3(0, 0.10f, 0),
            VelocitySpread = new VfxVec3(0.16f, 0.14f, 0.16f),
            SwirlStrength = 3.0f,
            ColorStops = VfxColorMath.HsvGradient(new VfxColor(0.62f, 0.92f, 1.00f, 0.72f), new VfxColor(0.18f, 0.40f, 1.00f, 0.00f), 4)
        }, VfxLayerPriority.Important, VfxQualityTier.Performance));

        // The color, the peak 4.4 and the radius 14 passed to LightLayer are restated in the
        // LightLayerSpec that with puts in place of the layer's Light. An edit has to touch both
        // places to keep them equal. IntensityCurve dips to 0.20 at key 0.10, peaks at 1.70 at
        // 0.13 (just after the impact events at 0.12) and reaches 0 at 1.0. The braces add these
        // keys to the existing collection rather than assigning a new one.
        effect.Layers.Add(VfxCatalogBuilders.LightLayer("frost.light.arc", new VfxTimeline(0f, 2.45f, 0.04f, 0.90f), new VfxColor(0.55f, 0.86f, 1f, 1f), 4.4f, 14f, new VfxVec3(0, 0.95f, 0.20f)) with
        {
            Light = new LightLayerSpec
            {
                Color = new VfxColor(0.55f, 0.86f, 1f, 1f),
                PeakIntensity = 4.4f,
                Radius = 14f,
                IntensityCurve =
                {
                    new VfxFloatKey(0.00f, 0.35f),
                    new VfxFloatKey(0.10f, 0.20f),
                    new VfxFloatKey(0.13f, 1.70f),
                    new VfxFloatKey(0.34f, 0.45f),
                    new VfxFloatKey(1.00f, 0.00f)
                },
                FlickerAmount = 0.05f,
                EndColor = new VfxColor(0.28f, 0.55f, 1f, 1f)
            }
        });

        // First coverage step, at NormalizedTime 0.09. The dictionary initializer adds four
        // entries keyed by declared parameter names, each within its declared range; for example,
        // glintStrength 1.00 lies in 0 to 2. A misspelt key would match no declared parameter.
        effect.Events.Add(new VfxTimedEventSpec
        {
            Id = "frost.coverage.snap",
            NormalizedTime = 0.09f,
            Action = VfxEventAction.SetParameter,
            Parameters =
            {
                ["phase"] = VfxParameterValue.Float(0.52f),
                ["threshold"] = VfxParameterValue.Float(0.72f),
                ["crackIntensity"] = VfxParameterValue.Float(0.82f),
                ["glintStrength"] = VfxParameterValue.Float(1.00f)
            }
        });
        // Spawns the child whose Id is child.frost.nova-impact, the Id ChildFrostNovaImpact
        // assigns. Renaming either string alone leaves the event naming an Id no catalog entry
        // has. No Offset is set, unlike the shatter event at 0.82.
        effect.Events.Add(new VfxTimedEventSpec { Id = "frost.impact", NormalizedTime = 0.12f, Action = VfxEventAction.SpawnEffect, TargetEffectId = "child.frost.nova-impact" });
        // Camera shake at the same 0.12 as the impact spawn, with magnitude 1.9. GlassPrison pairs
        // its release spawn and shake the same way, with 1.4.
        effect.Events.Add(new VfxTimedEventSpec { Id = "frost.impact.shake", NormalizedTime = 0.12f, Action = VfxEventAction.CameraShake, Magnitude = 1.9f });
        // Second step, at 0.36. It raises phase to 0.92, threshold to 0.96 and crackIntensity to
        // 0.92. It lowers glintStrength from the 1.00 set at 0.09 to 0.72, which is still above
        // the declared 0.70.
        effect.Events.Add(new VfxTimedEventSpec
        {
            Id = "frost.sustain.coverage",
            NormalizedTime = 0.36f,
            Action = VfxEventAction.SetParameter,
            Parameters =
            {
                ["phase"] = VfxParameterValue.Float(0.92f),
                ["threshold"] = VfxParameterValue.Float(0.96f),
                ["crackIntensity"] = VfxParameterValue.Float(0.92f),
                ["glintStrength"] = VfxParameterValue.Float(0.72f)
            }
        });
        // Release at 0.82 spawns child.shatter.shards, the Id ChildShatterShards assigns; VoidRift
        // and AegisWard also target it. The offset's y value 0.95 equals the light's y position
        // and is close to the 1.0 height of the status layers.
        effect.Events.Add(new VfxTimedEventSpec { Id = "frost.release.shatter", NormalizedTime = 0.82f, Action = VfxEventAction.SpawnEffect, TargetEffectId = "child.shatter.shards", Offset = new VfxVec3(0, 0.95f, 0) });

        return effect;
    }

    /// <summary>
    /// Follows FrostNova's layer plan with its own values, and adds a second shell sphere
    /// (glass.shell.flash) and two particle layers. One SetParameter event at 0.08 sets the shell
    /// values, and a spawn-and-shake pair at 0.78 starts child.glass.prison-shatter.
    /// </summary>
    private static VfxEffectSpec GlassPrison()
    {
        // No Budget is assigned here, unlike FrostNova, so the spec keeps VfxEffectSpec's own
        // initial Budget. ChildGlassPrisonShatter uses the same PaletteId, glass-prism.
        var effect = new VfxEffectSpec
        {
            Id = "hero.glass.prison",
            Category = "hero.status",
            DurationSeconds = 3.8f,
            QualityTier = VfxQualityTier.Quality,
            PaletteId = "glass-prism",
            PrimaryColor = new VfxColor(0.70f, 0.92f, 1.00f, 0.86f),
            SecondaryColor = new VfxColor(0.24f, 0.50f, 1.00f, 0.42f),
            IntensityScale = 1.25f
        };

        // variantKind 1 and shapeKind 4 are this effect's values for names FrostNova declares as 0
        // and 5. The whole list uses FrostNova's names and ranges in the same order; only the
        // values differ.
        effect.Parameters.Add(VfxCatalogBuilders.IntParam("variantKind", 1, 0, 6));
        effect.Parameters.Add(VfxCatalogBuilders.IntParam("shapeKind", 4, 0, 5));
        // phase starts at 0.38 and the event at 0.08 raises it to 0.62. At the same moment,
        // threshold goes from 0.45 to 0.72.
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("phase", 0.38f, 0, 1));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("threshold", 0.45f, 0, 1));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("edgeWidth", 0.10f, 0.01f, 0.60f));
        effect.Parameters.Add(VfxCatalogBuilders.ColorParam("rimColor", new VfxColor(0.88f, 0.98f, 1.00f, 1.00f)));
        effect.Parameters.Add(VfxCatalogBuilders.ColorParam("innerTint", new VfxColor(0.42f, 0.78f, 1.00f, 1.00f)));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("crackIntensity", 0.62f, 0, 1));
        // glintStrength 1.05 already starts above FrostNova's 0.70, and the event at 0.08 lifts it
        // to 1.25, inside the 0 to 2 range.
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("glintStrength", 1.05f, 0, 2));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("fillOpacity", 0.58f, 0, 1));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("noiseScale", 1.70f, 0.5f, 5));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("crackScale", 4.20f, 0.5f, 8));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("fresnelPower", 2.00f, 0.5f, 8));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("radius", 0.82f, 0.05f, 1));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("innerRadius", 0.60f, 0, 0.95f));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("runeAmount", 9.00f, 0, 32));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("crackAmount", 0.42f, 0, 1));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("noiseAmount", 0.08f, 0, 1));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("pulse", 0.35f, 0, 1.5f));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("dissolve", 0.00f, 0, 1));
        effect.Parameters.Add(VfxCatalogBuilders.ColorParam("fillColor", new VfxColor(0.18f, 0.64f, 1.00f, 1.00f)));
        effect.Parameters.Add(VfxCatalogBuilders.ColorParam("edgeColor", new VfxColor(0.94f, 1.00f, 1.00f, 1.00f)));

        // Ground glyph with shape runeCircle and palette glass. WithParams fixes runeAmount at
        // 0.70 where FrostNova's glyph fixed crackAmount; the declared runeAmount, which this
        // layer also forwards, is 9.00. Scale 1.85 is smaller than FrostNova's 2.5.
        effect.Layers.Add(VfxCatalogBuilders.MeshLayer(
            "glass.anticipation.glyph",
            VfxMeshKind.Plane,
            new VfxTimeline(0f, 2.8f, 0.2f, 0.9f),
            new VfxColor(0.42f, 0.82f, 1f, 0.45f),
            new VfxColor(0.12f, 0.25f, 0.8f, 0.05f),
            VfxBlendMode.Additive,
            VfxCatalogBuilders.WithParams(VfxCatalogBuilders.WithForwarded(
                    VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader", "ground-sigil", "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl",
                        ("shape", "runeCircle"), ("palette", "glass")),
                    "shapeKind", "radius", "innerRadius", "edgeWidth", "runeAmount", "crackAmount", "noiseAmount",
                    "pulse", "dissolve", "fillColor", "edgeColor"),
                ("radius", 0.82f), ("edgeWidth", 0.09f), ("runeAmount", 0.70f), ("noiseAmount", 0.16f)),
            new VfxVec3(0, 0.055f, 0),
            scale: new VfxVec3(1.85f, 0.04f, 1.85f),
            quality: VfxQualityTier.Performance,
            fadeStyle: VfxMeshFadeStyle.Alpha,
            groundConform: true));

        // Material under the target name glass-target. Its timeline (0, 3.35, 0.20, 0.55) is the
        // same as glass.status.shell's. Its scale 0.86 is below the shell's 1.00 and the flash's
        // 1.12.
        effect.Layers.Add(VfxCatalogBuilders.MaterialLayer(
            "glass.status.surface",
            "glass-target",
            VfxCatalogBuilders.Shader("ForgeStatusSurfaceShader", "status-surface", "Assets/Shaders/ForgeStatusSurfaceShader.sdsl", ("variant", "glass")),
            new VfxTimeline(0f, 3.35f, 0.20f, 0.55f),
            new VfxVec3(0, 1.0f, 0),
            null,
            new VfxVec3(0.86f, 0.86f, 0.86f)));

        // Sustained shell with variant glass-shell-sustain. It forwards the same twelve status
        // names as the flash layer below, and the four keys of the event at 0.08 are among them.
        effect.Layers.Add(VfxCatalogBuilders.MeshLayer(
            "glass.status.shell",
            VfxMeshKind.Sphere,
            new VfxTimeline(0f, 3.35f, 0.20f, 0.55f),
            new VfxColor(0.78f, 0.98f, 1f, 0.50f),
            new VfxColor(0.20f, 0.48f, 1f, 0.05f),
            VfxBlendMode.Additive,
            VfxCatalogBuilders.WithForwarded(
                VfxCatalogBuilders.Shader("ForgeStatusSurfaceShader", "status-surface", "Assets/Shaders/ForgeStatusSurfaceShader.sdsl", ("variant", "glass-shell-sustain")),
                "variantKind", "phase", "threshold", "edgeWidth", "rimColor", "innerTint", "crackIntensity",
                "glintStrength", "fillOpacity", "noiseScale", "crackScale", "fresnelPower"),
            new VfxVec3(0, 1.0f, 0),
            scale: new VfxVec3(1.00f, 1.00f, 1.00f)));

        // Flash shell with a much shorter timeline (0.22, 0.45, 0.03, 0.22) and
        // VfxColor.Transparent as its second color. It uses variant glass-shell and scale 1.12,
        // larger than the sustained shell's 1.00. Both shells forward the same twelve names.
        effect.Layers.Add(VfxCatalogBuilders.MeshLayer(
            "glass.shell.flash",
            VfxMeshKind.Sphere,
            new VfxTimeline(0.22f, 0.45f, 0.03f, 0.22f),
            new VfxColor(0.80f, 0.96f, 1f, 0.70f),
            VfxColor.Transparent,
            VfxBlendMode.Additive,
            VfxCatalogBuilders.WithForwarded(
                VfxCatalogBuilders.Shader("ForgeStatusSurfaceShader", "status-surface", "Assets/Shaders/ForgeStatusSurfaceShader.sdsl", ("variant", "glass-shell")),
                "variantKind", "phase", "threshold", "edgeWidth", "rimColor", "innerTint", "crackIntensity",
                "glintStrength", "fillOpacity", "noiseScale", "crackScale", "fresnelPower"),
            new VfxVec3(0, 1.0f, 0),
            scale: new VfxVec3(1.12f, 1.12f, 1.12f)));

        // Looping copy of the 18-particle Shard preset, moved onto OrbitalCore motion. SpawnRate 6
        // times the longest lifetime 1.9 is 11.4. Spin is 90 degrees per second with
        // SpinSpeedJitter 0.7. AnalogousRamp builds the stops from one base color, with 18 and 4
        // as its other arguments.
        effect.Layers.Add(VfxCatalogBuilders.ParticleLayer("glass.facets.orbit", ParticleEmitterPresets.Shard("glass.facets.orbit", 18) with
        {
            MotionPattern = ParticleMotionPattern.OrbitalCore,
            Looping = true,
            SpawnRate = 6f,
            LifetimeMinSeconds = 1.00f,
            LifetimeMaxSeconds = 1.90f,
            SizeMin = 0.07f,
            SizeMax = 0.22f,
            SpawnOffset = new VfxVec3(0, 1.0f, 0),
            PositionJitter = new VfxVec3(0.92f, 0.68f, 0.92f),
            VelocitySpread = new VfxVec3(0.10f, 0.12f, 0.10f),
            SpinDegreesPerSecond = 90f,
            SpinSpeedJitter = 0.7f,
            ColorStops = VfxColorMath.AnalogousRamp(new VfxColor(0.72f, 0.92f, 1.00f, 0.78f), 18f, 4)
        }, VfxLayerPriority.Accent, VfxQualityTier.Balanced));

        // Ten GlowOrb motes with short lives of 0.18 to 0.55 seconds, spawned around y 1.05. This
        // layer is tagged VfxQualityTier.Quality, while the facet layer above uses Balanced.
        effect.Layers.Add(VfxCatalogBuilders.ParticleLayer("glass.rare.glints", ParticleEmitterPresets.Mote("glass.rare.glints", 10) with
        {
            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.GlowOrb),
            MaskShape = VfxParticleMaskShape.GlowOrb,
            LifetimeMinSeconds = 0.18f,
            LifetimeMaxSeconds = 0.55f,
            SizeMin = 0.05f,
            SizeMax = 0.16f,
            SpawnOffset = new VfxVec3(0, 1.05f, 0),
            PositionJitter = new VfxVec3(0.85f, 0.75f, 0.85f),
            ColorStops = VfxColorMath.HsvGradient(new VfxColor(0.95f, 1.00f, 1.00f, 0.90f), new VfxColor(0.25f, 0.55f, 1.00f, 0.00f), 3)
        }, VfxLayerPriority.Accent, VfxQualityTier.Quality));

        // Restates LightLayer's color, peak 2.8 and radius 10 in the replacement LightLayerSpec.
        // The curve has two peaks, 1.20 at key 0.08 and 1.35 at key 0.78; these are the same
        // values as the crack event at 0.08 and the release events at 0.78. No EndColor is set,
        // unlike FrostNova's light.
        effect.Layers.Add(VfxCatalogBuilders.LightLayer("glass.light.pin", new VfxTimeline(0f, 2.6f, 0.04f, 0.70f), new VfxColor(0.72f, 0.90f, 1f, 1f), 2.8f, 10f, new VfxVec3(0, 1.1f, 0.25f)) with
        {
            Light = new LightLayerSpec
            {
                Color = new VfxColor(0.72f, 0.90f, 1f, 1f),
                PeakIntensity = 2.8f,
                Radius = 10f,
                IntensityCurve =
                {
                    new VfxFloatKey(0.00f, 0.20f),
                    new VfxFloatKey(0.08f, 1.20f),
                    new VfxFloatKey(0.18f, 0.25f),
                    new VfxFloatKey(0.72f, 0.55f),
                    new VfxFloatKey(0.78f, 1.35f),
                    new VfxFloatKey(1.00f, 0.00f)
                },
                FlickerAmount = 0.03f
            }
        });

        // The only SetParameter event here, at 0.08. It writes phase 0.62, threshold 0.72,
        // crackIntensity 0.86 and glintStrength 1.25; no later event in this spec writes them
        // again.
        effect.Events.Add(new VfxTimedEventSpec
        {
            Id = "glass.cracks.form",
            NormalizedTime = 0.08f,
            Action = VfxEventAction.SetParameter,
            Parameters =
            {
                ["phase"] = VfxParameterValue.Float(0.62f),
                ["threshold"] = VfxParameterValue.Float(0.72f),
                ["crackIntensity"] = VfxParameterValue.Float(0.86f),
                ["glintStrength"] = VfxParameterValue.Float(1.25f)
            }
        });
        // Spawns child.glass.prison-shatter, the Id ChildGlassPrisonShatter assigns. Its offset's
        // y value 1.0 equals the height of the status layers.
        effect.Events.Add(new VfxTimedEventSpec { Id = "glass.release", NormalizedTime = 0.78f, Action = VfxEventAction.SpawnEffect, TargetEffectId = "child.glass.prison-shatter", Offset = new VfxVec3(0, 1.0f, 0) });
        // Shake at the same 0.78, with magnitude 1.4 against FrostNova's 1.9.
        effect.Events.Add(new VfxTimedEventSpec { Id = "glass.release.shake", NormalizedTime = 0.78f, Action = VfxEventAction.CameraShake, Magnitude = 1.4f });

        return effect;
    }

    /// <summary>
    /// Reuses the sigil and status parameter set and adds coreColor and intensity for two
    /// ForgeBeamCoreShader beam layers. Alongside them are a cube layer with no shader argument, a
    /// second ground ring and rising motes. The one event, at 0.11, spawns
    /// child.radiant.pillar-burst.
    /// </summary>
    private static VfxEffectSpec RadiantPillar()
    {
        // Quality tier with no Budget assigned. ChildRadiantPillarBurst repeats PaletteId
        // radiant-gold.
        var effect = new VfxEffectSpec
        {
            Id = "hero.radiant.pillar",
            Category = "hero.holy",
            DurationSeconds = 3.4f,
            QualityTier = VfxQualityTier.Quality,
            PaletteId = "radiant-gold",
            PrimaryColor = new VfxColor(1f, 0.88f, 0.42f, 0.94f),
            SecondaryColor = new VfxColor(1f, 0.55f, 0.16f, 0.46f),
            IntensityScale = 1.35f
        };

        // variantKind is 3 here, where FrostNova declares 0 and GlassPrison 1. crackIntensity 0.20
        // and crackAmount 0.18 are far below FrostNova's 0.55 and 0.74.
        effect.Parameters.Add(VfxCatalogBuilders.IntParam("variantKind", 3, 0, 6));
        effect.Parameters.Add(VfxCatalogBuilders.IntParam("shapeKind", 4, 0, 5));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("phase", 0.70f, 0, 1));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("threshold", 0.82f, 0, 1));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("edgeWidth", 0.11f, 0.01f, 0.60f));
        effect.Parameters.Add(VfxCatalogBuilders.ColorParam("rimColor", new VfxColor(1f, 0.96f, 0.72f, 1f)));
        effect.Parameters.Add(VfxCatalogBuilders.ColorParam("innerTint", new VfxColor(1f, 0.70f, 0.26f, 1f)));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("crackIntensity", 0.20f, 0, 1));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("glintStrength", 1.10f, 0, 2));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("fillOpacity", 0.50f, 0, 1));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("noiseScale", 1.40f, 0.5f, 5));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("crackScale", 2.00f, 0.5f, 8));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("fresnelPower", 2.40f, 0.5f, 8));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("radius", 0.86f, 0.05f, 1));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("innerRadius", 0.56f, 0, 0.95f));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("runeAmount", 16.0f, 0, 32));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("crackAmount", 0.18f, 0, 1));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("noiseAmount", 0.06f, 0, 1));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("pulse", 0.58f, 0, 1.5f));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("dissolve", 0.00f, 0, 1));
        effect.Parameters.Add(VfxCatalogBuilders.ColorParam("fillColor", new VfxColor(0.72f, 0.42f, 0.10f, 1.00f)));
        effect.Parameters.Add(VfxCatalogBuilders.ColorParam("edgeColor", new VfxColor(1f, 0.96f, 0.72f, 1f)));
        // The pillar.thread and pillar.main layers forward exactly these two names. intensity 1.15
        // lies within 0.2 to 2.0.
        effect.Parameters.Add(VfxCatalogBuilders.ColorParam("coreColor", new VfxColor(1f, 0.88f, 0.46f, 1f)));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("intensity", 1.15f, 0.2f, 2.0f));

        // Ground glyph with shape runeCircle and palette holy. It forwards the eleven sigil names
        // and fixes radius 0.84, edgeWidth 0.10, runeAmount 0.75 and noiseAmount 0.14. Its scale
        // 2.1 and height 0.055 are below the blessing ring's 2.35 and 0.07.
        effect.Layers.Add(VfxCatalogBuilders.MeshLayer(
            "radiant.ground.glyph",
        VfxMeshKind.Plane,
            new VfxTimeline(0f, 2.9f, 0.22f, 0.95f),
            new VfxColor(1.00f, 0.82f, 0.28f, 0.62f),
            new VfxColor(0.50f, 0.22f, 0.04f, 0.06f),
            VfxBlendMode.Additive,
            VfxCatalogBuilders.WithParams(VfxCatalogBuilders.WithForwarded(
                    VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader", "ground-sigil", "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl",
                        ("shape", "runeCircle"), ("palette", "holy")),
                    "shapeKind", "radius", "innerRadius", "edgeWidth", "runeAmount", "crackAmount", "noiseAmount",
                    "pulse", "dissolve", "fillColor", "edgeColor"),
                ("radius", 0.84f), ("edgeWidth", 0.10f), ("runeAmount", 0.75f), ("noiseAmount", 0.14f)),
            new VfxVec3(0, 0.055f, 0),
            scale: new VfxVec3(2.1f, 0.04f, 2.1f),
            quality: VfxQualityTier.Performance,
            fadeStyle: VfxMeshFadeStyle.Alpha,
            groundConform: true));

        // Material under the target name blessed-target at height 0.95, with the same timeline as
        // the shell (0.08, 2.6, 0.28, 0.65). Its scale 0.76 is under the shell's 0.90.
        effect.Layers.Add(VfxCatalogBuilders.MaterialLayer(
            "radiant.status.blessing",
            "blessed-target",
            VfxCatalogBuilders.Shader("ForgeStatusSurfaceShader", "status-surface", "Assets/Shaders/ForgeStatusSurfaceShader.sdsl", ("variant", "holy")),
            new VfxTimeline(0.08f, 2.6f, 0.28f, 0.65f),
            new VfxVec3(0, 0.95f, 0),
            null,
            new VfxVec3(0.76f, 0.76f, 0.76f)));

        // Holy shell variant that forwards the twelve status names. No SetParameter event in this
        // effect rewrites them.
        effect.Layers.Add(VfxCatalogBuilders.MeshLayer(
            "radiant.status.shell",
            VfxMeshKind.Sphere,
            new VfxTimeline(0.08f, 2.6f, 0.28f, 0.65f),
            new VfxColor(1f, 0.88f, 0.40f, 0.42f),
            new VfxColor(1f, 0.48f, 0.12f, 0.04f),
            VfxBlendMode.Additive,
            VfxCatalogBuilders.WithForwarded(
                VfxCatalogBuilders.Shader("ForgeStatusSurfaceShader", "status-surface", "Assets/Shaders/ForgeStatusSurfaceShader.sdsl", ("variant", "holy-shell")),
                "variantKind", "phase", "threshold", "edgeWidth", "rimColor", "innerTint", "crackIntensity",
                "glintStrength", "fillOpacity", "noiseScale", "crackScale", "fresnelPower"),
            new VfxVec3(0, 0.95f, 0),
            scale: new VfxVec3(0.90f, 0.90f, 0.90f)));

        // Looping rise: SpawnRate 8 times the longest lifetime 1.8 is 14.4, against the Count 18
        // passed to Mote. VelocityBase y 0.85 moves the particles upward from y 0.16, with
        // BendStrength 0.35 and BendFrequency 0.5.
        effect.Layers.Add(VfxCatalogBuilders.ParticleLayer("radiant.motes.rise", ParticleEmitterPresets.Mote("radiant.motes.rise", 18) with
        {
            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.DitherMote),
            MaskShape = VfxParticleMaskShape.DitherMote,
            Looping = true,
            SpawnRate = 8f,
            LifetimeMinSeconds = 1.00f,
            LifetimeMaxSeconds = 1.80f,
            SpawnOffset = new VfxVec3(0, 0.16f, 0),
            PositionJitter = new VfxVec3(0.75f, 0.12f, 0.75f),
            VelocityBase = new VfxVec3(0, 0.85f, 0),
            VelocitySpread = new VfxVec3(0.14f, 0.25f, 0.14f),
            BendStrength = 0.35f,
            BendFrequency = 0.5f,
            ColorStops = VfxColorMath.AnalogousRamp(new VfxColor(1f, 0.82f, 0.36f, 0.70f), 18f, 4)
        }, VfxLayerPriority.Accent, VfxQualityTier.Balanced));

        // Thin beam, 0.09 wide, centred at y 2.4 with y scale 3.4, on a short timeline starting at
        // 0.25. It forwards coreColor and intensity to the beam shader with role radiant-thread
        // and uses the Scale fade style.
        effect.Layers.Add(VfxCatalogBuilders.MeshLayer(
            "radiant.pillar.thread",
            VfxMeshKind.Beam,
            new VfxTimeline(0.25f, 0.60f, 0.04f, 0.24f),
            new VfxColor(1f, 0.95f, 0.62f, 0.58f),
            VfxColor.Transparent,
            VfxBlendMode.Additive,
            VfxCatalogBuilders.WithForwarded(
                VfxCatalogBuilders.Shader("ForgeBeamCoreShader", "beam", "Assets/Shaders/ForgeBeamCoreShader.sdsl", ("role", "radiant-thread")),
                "coreColor", "intensity"),
            new VfxVec3(0, 2.4f, 0),
            scale: new VfxVec3(0.09f, 3.4f, 0.09f),
            quality: VfxQualityTier.Performance,
            fadeStyle: VfxMeshFadeStyle.Scale,
            groundConform: false));

        // Cube with no shader. The named arguments skip the shader parameter, so MeshLayer's
        // default for it applies. Its timeline starts at 0.32, between the thread's 0.25 and the
        // main beam's 0.34.
        effect.Layers.Add(VfxCatalogBuilders.MeshLayer(
            "radiant.pillar.visible-core",
            VfxMeshKind.Cube,
            new VfxTimeline(0.32f, 1.55f, 0.05f, 0.55f),
            new VfxColor(1f, 0.92f, 0.58f, 0.72f),
            VfxColor.Transparent,
            VfxBlendMode.Additive,
            position: new VfxVec3(0, 1.65f, 0),
            scale: new VfxVec3(0.42f, 3.2f, 0.42f),
            quality: VfxQualityTier.Performance,
            fadeStyle: VfxMeshFadeStyle.Scale,
            groundConform: false));

        // Main beam, 0.34 wide against the thread's 0.09, at the same y 2.4 with y scale 3.5. It
        // uses role radiant-main instead of radiant-thread and forwards the same two names.
        effect.Layers.Add(VfxCatalogBuilders.MeshLayer(
            "radiant.pillar.main",
            VfxMeshKind.Beam,
            new VfxTimeline(0.34f, 1.65f, 0.08f, 0.55f),
            new VfxColor(1f, 0.92f, 0.55f, 0.90f),
            new VfxColor(0.85f, 0.45f, 0.08f, 0.06f),
            VfxBlendMode.Additive,
            VfxCatalogBuilders.WithForwarded(
                VfxCatalogBuilders.Shader("ForgeBeamCoreShader", "beam", "Assets/Shaders/ForgeBeamCoreShader.sdsl", ("role", "radiant-main")),
                "coreColor", "intensity"),
            new VfxVec3(0, 2.4f, 0),
            scale: new VfxVec3(0.34f, 3.5f, 0.34f),
            quality: VfxQualityTier.Performance,
            fadeStyle: VfxMeshFadeStyle.Scale,
            groundConform: false));

        // Second ground ring on the sigil shader, with shape runeCircle but no palette tuple (the
        // glyph's is holy). It fixes edgeWidth 0.12 and runeAmount 0.60 and sits at height 0.07,
        // above the glyph's 0.055.
        effect.Layers.Add(VfxCatalogBuilders.MeshLayer(
            "radiant.blessing.ring",
        VfxMeshKind.Plane,
            new VfxTimeline(0.36f, 1.2f, 0.06f, 0.62f),
            new VfxColor(1f, 0.86f, 0.35f, 0.40f),
            new VfxColor(1f, 0.95f, 0.70f, 0.25f),
            VfxBlendMode.Additive,
            VfxCatalogBuilders.WithParams(VfxCatalogBuilders.WithForwarded(
                    VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader", "ground-sigil", "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl", ("shape", "runeCircle")),
                    "shapeKind", "radius", "innerRadius", "edgeWidth", "runeAmount", "crackAmount", "noiseAmount",
                    "pulse", "dissolve", "fillColor", "edgeColor"),
                ("radius", 0.86f), ("edgeWidth", 0.12f), ("runeAmount", 0.60f), ("noiseAmount", 0.12f)),
            new VfxVec3(0, 0.07f, 0),
            scale: new VfxVec3(2.35f, 0.04f, 2.35f),
            quality: VfxQualityTier.Performance,
            fadeStyle: VfxMeshFadeStyle.Alpha,
            groundConform: true));

        // Restates the color, peak 5 and radius 16 in the replacement spec. The curve rises to
        // 1.35 at key 0.16, after the impact event at 0.11. It sets an EndColor but no
        // FlickerAmount.
        effect.Layers.Add(VfxCatalogBuilders.LightLayer("radiant.light", new VfxTimeline(0f, 2.8f, 0.08f, 0.90f), new VfxColor(1f, 0.84f, 0.44f, 1f), 5f, 16f, new VfxVec3(0, 1.35f, 0.25f)) with
        {
            Light = new LightLayerSpec
            {
                Color = new VfxColor(1f, 0.84f, 0.44f, 1f),
                PeakIntensity = 5f,
                Radius = 16f,
                IntensityCurve =
                {
                    new VfxFloatKey(0.00f, 0.28f),
                    new VfxFloatKey(0.10f, 0.55f),
                    new VfxFloatKey(0.16f, 1.35f),
                    new VfxFloatKey(0.38f, 0.72f),
                    new VfxFloatKey(1.00f, 0.00f)
                },
                EndColor = new VfxColor(1f, 0.62f, 0.22f, 1f)
            }
        });
        // The only event: it spawns child.radiant.pillar-burst, the Id ChildRadiantPillarBurst
        // assigns. No camera shake goes with it, unlike FrostNova and GlassPrison.
        effect.Events.Add(new VfxTimedEventSpec { Id = "radiant.impact", NormalizedTime = 0.11f, Action = VfxEventAction.SpawnEffect, TargetEffectId = "child.radiant.pillar-burst" });

        return effect;
    }

    /// <summary>
    /// Six-second looping spec: a spinning beam, two orbiting particle strands half a cycle apart,
    /// looping sparks, a spot light and a box proxy that follows the beam. The only parameter is
    /// power, which both strands bind through controls. There are no events.
    /// </summary>
    private static VfxEffectSpec HelixLance()
    {
        // AmbientLoop budget with no IntensityScale set, so that field keeps VfxEffectSpec's own
        // initial value.
        var effect = new VfxEffectSpec
        {
            Id = "hero.helix.lance",
            Category = "hero.laser",
            DurationSeconds = 6.0f,
            QualityTier = VfxQualityTier.Quality,
            Budget = VfxBudgetSpec.AmbientLoop,
            PaletteId = "helix-violet",
            PrimaryColor = new VfxColor(0.62f, 0.45f, 1.00f, 0.95f),
            SecondaryColor = new VfxColor(0.20f, 0.10f, 0.55f, 0.50f)
        };

        // Declares the power parameter through PowerParam; each strand layer below attaches a
        // Control named power.
        effect.Parameters.Add(VfxCatalogBuilders.PowerParam(1f, 0.3f, 2f));
        // Box proxy following the layer whose id is helix.beam. Its half-extent y of 1.5 is half
        // the beam's 3.0 y scale and equals the beam's 1.5 height. Renaming that layer without
        // changing this string leaves the proxy naming no layer.
        effect.Proxies.Add(new VfxProxyBodySpec { Id = "lance.shaft", Kind = VfxProxyBodyKind.Box, HalfExtents = new VfxVec3(0.09f, 1.5f, 0.09f), FollowLayerId = "helix.beam" });

        // Beam at y 1.5 with y scale 3.0. with adds AngularVelocityDegrees y 288: 288 / 360 = 0.8
        // turns per second, the same figure as each strand's Orbit FrequencyHz of 0.8.
        effect.Layers.Add(VfxCatalogBuilders.MeshLayer(
            "helix.beam",
            VfxMeshKind.Beam,
            new VfxTimeline(0.00f, 5.7f, 0.25f, 0.40f),
            new VfxColor(0.70f, 0.55f, 1.00f, 0.50f),
            new VfxColor(0.30f, 0.15f, 0.70f, 0.05f),
            VfxBlendMode.Additive,
            position: new VfxVec3(0, 1.5f, 0),
            scale: new VfxVec3(0.09f, 3.0f, 0.09f),
            quality: VfxQualityTier.Performance) with
        {
            AngularVelocityDegrees = new VfxVec3(0, 288, 0)
        });

        // Strand a, from HelixStrand with phase 0. WithControls binds power to particle count and
        // parametric amplitude, the two flags combined with |.
        effect.Layers.Add(VfxCatalogBuilders.WithControls(HelixStrand("helix.strand.a", 0.0f, new VfxColor(0.72f, 0.55f, 1.00f, 0.95f)), VfxCatalogBuilders.Control("power", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleParametricAmplitude, 0.6f, 0.4f, 1.8f)));
        // Strand b uses phase MathF.PI, half of a 2π cycle away from strand a, and a bluer tint.
        // Its control is identical to strand a's.
        effect.Layers.Add(VfxCatalogBuilders.WithControls(HelixStrand("helix.strand.b", MathF.PI, new VfxColor(0.50f, 0.80f, 1.00f, 0.95f)), VfxCatalogBuilders.Control("power", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleParametricAmplitude, 0.6f, 0.4f, 1.8f)));

        // Looping sparks at 5 per second, with lives up to 0.9 s and VelocityAligned shapes
        // stretched by 2.6. PositionJitter y 1.3 around y 1.6 spreads the spawns over most of the
        // beam's height. ColorStops is a two-stop collection expression that fades from alpha 0.9
        // to transparent.
        effect.Layers.Add(VfxCatalogBuilders.ParticleLayer("helix.sparks", ParticleEmitterPresets.Spark("helix.sparks", 8) with
        {
            Looping = true,
            SpawnRate = 5f,
            LifetimeMinSeconds = 0.4f,
            LifetimeMaxSeconds = 0.9f,
            SpawnOffset = new VfxVec3(0, 1.6f, 0),
            PositionJitter = new VfxVec3(0.08f, 1.3f, 0.08f),
            VelocityBase = VfxVec3.Zero,
            VelocitySpread = new VfxVec3(1.4f, 0.5f, 1.4f),
            GravityY = -0.8f,
            ShapeKind = VfxParticleShapeKind.VelocityAligned,
            VelocityStretchFactor = 2.6f,
            ColorStops = [new VfxColorStop(0f, new VfxColor(0.8f, 0.7f, 1f, 0.9f)), new VfxColorStop(1f, VfxColor.Transparent)]
        }, VfxLayerPriority.Accent, VfxQualityTier.Balanced));

        // with replaces the Transform with position (0, 3.4, 0), a -90 rotation about x and unit
        // scale; this restates the position passed to LightLayer. It also replaces the Light with
        // Kind Spot and inner and outer angles of 16 and 30 degrees. Peak 14 and radius 6.5 repeat
        // LightLayer's arguments.
        effect.Layers.Add(VfxCatalogBuilders.LightLayer("helix.spot", new VfxTimeline(0f, 5.7f, 0.3f, 0.5f), new VfxColor(0.66f, 0.50f, 1.00f, 1.00f), 14f, 6.5f, new VfxVec3(0, 3.4f, 0)) with
        {
            Transform = new VfxTransformSpec(new VfxVec3(0, 3.4f, 0), new VfxVec3(-90f, 0, 0), VfxVec3.One),
            Light = new LightLayerSpec { Kind = VfxLightKind.Spot, Color = new VfxColor(0.66f, 0.50f, 1.00f, 1.00f), PeakIntensity = 14f, Radius = 6.5f, SpotInnerAngleDegrees = 16f, SpotOuterAngleDegrees = 30f }
        });
        return effect;
    }

    /// <summary>
    /// Builds one strand layer from a new ParticleEmitterSpec rather than a preset, so every
    /// property not set here keeps ParticleEmitterSpec's own default. The id goes to both the layer
    /// and the emitter. phase feeds the Orbit parametric motion, whose PhaseJitter is 0, and tint
    /// colors the first two stops.
    /// </summary>
    private static VfxLayerSpec HelixStrand(string id, float phase, VfxColor tint)
    {
        // Lifetimes of 2.3 to 2.4 are nearly fixed, and SpawnRate 12 times 2.4 is 28.8, just under
        // Count 30. VelocityBase y 1.25 times 2.4 is 3.0, the beam's y scale. ColorStops uses a
        // collection initializer that adds to the existing list: tint, then tint at alpha 0.6 at
        // 0.85, then transparent.
        return VfxCatalogBuilders.ParticleLayer(id, new ParticleEmitterSpec
        {
            Id = id,
            MaskShape = VfxParticleMaskShape.GlowOrb,
            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.GlowOrb),
            BlendMode = VfxBlendMode.Additive,
            AlphaAdditive = 1.0f,
            Looping = true,
            SpawnRate = 12f,
            Count = 30,
            LifetimeMinSeconds = 2.3f,
            LifetimeMaxSeconds = 2.4f,
            SizeMin = 0.07f,
            SizeMax = 0.11f,
            SpawnOffset = new VfxVec3(0, 0.15f, 0),
            PositionJitter = new VfxVec3(0.01f, 0.01f, 0.01f),
            RandomInitialAngle = false,
            VelocityBase = new VfxVec3(0, 1.25f, 0),
            VelocitySpread = VfxVec3.Zero,
            Parametric = new ParametricMotionSpec { Kind = VfxParametricKind.Orbit, Amplitude = 0.35f, FrequencyHz = 0.8f, Phase = phase, PhaseJitter = 0f },
            ColorStops =
            {
                new VfxColorStop(0f, tint),
                new VfxColorStop(0.85f, tint with { A = 0.6f }),
                new VfxColorStop(1f, VfxColor.Transparent)
            }
        }, VfxLayerPriority.Core, VfxQualityTier.Performance);
    }

    /// <summary>
    /// Built as a single object initializer. Parameters and Layers use collection initializers, so
    /// the power parameter and the three layers are added to lists the new spec already holds. Only
    /// the petal layer binds power through a control.
    /// </summary>
    private static VfxEffectSpec RoseBloom()
    {
        // Petals follow Rose parametric motion with FrequencyRatio 5, amplitude 1.1 and
        // PhaseJitter 0.15, and shrink through a smoothed SizeCurve. The lantern light moves on an
        // Orbit of amplitude 1.2 at 0.5 Hz. Its replacement LightLayerSpec carries color 1, 0.75,
        // 0.55, not the 1, 0.72, 0.74 passed to LightLayer.
        return new VfxEffectSpec
        {
            Id = "hero.rose.bloom",
            Category = "hero.nature",
            DurationSeconds = 8f,
            QualityTier = VfxQualityTier.Quality,
            Budget = VfxBudgetSpec.AmbientLoop,
            PaletteId = "rose-gold",
            PrimaryColor = new VfxColor(1f, 0.62f, 0.75f, 0.95f),
            SecondaryColor = new VfxColor(0.6f, 0.2f, 0.35f, 0.4f),
            Parameters = { VfxCatalogBuilders.PowerParam(1f, 0.3f, 2f) },
            Layers =
            {
                VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("rose.petals", new ParticleEmitterSpec
                {
                    Id = "rose.petals",
                    MaskShape = VfxParticleMaskShape.Star,
                    Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.Star),
                    BlendMode = VfxBlendMode.Additive,
                    AlphaAdditive = 0.9f,
                    Looping = true,
                    SpawnRate = 10f,
                    Count = 34,
                    LifetimeMinSeconds = 2.6f,
                    LifetimeMaxSeconds = 4.0f,
                    SizeMin = 0.06f,
                    SizeMax = 0.15f,
                    SpawnOffset = new VfxVec3(0, 0.5f, 0),
                    PositionJitter = new VfxVec3(0.03f, 0.05f, 0.03f),
                    VelocityBase = VfxVec3.Zero,
                    VelocitySpread = new VfxVec3(0.02f, 0.03f, 0.02f),
                    Parametric = new ParametricMotionSpec { Kind = VfxParametricKind.Rose, Amplitude = 1.1f, FrequencyHz = 0.25f, FrequencyRatio = 5f, PhaseJitter = 0.15f },
                    SizeCurveEase = VfxCurveEase.Smooth,
                    SizeCurve = { new VfxFloatKey(0f, 0.2f), new VfxFloatKey(0.3f, 1f), new VfxFloatKey(1f, 0.1f) },
                    ColorStops = VfxColorMath.HsvGradient(new VfxColor(1f, 0.68f, 0.78f, 0.9f), new VfxColor(1f, 0.85f, 0.5f, 0f), 4)
                }, VfxLayerPriority.Core, VfxQualityTier.Performance), VfxCatalogBuilders.Control("power", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleParametricAmplitude, 0.7f, 0.4f, 2f)),
                VfxCatalogBuilders.ParticleLayer("rose.heart", ParticleEmitterPresets.Mote("rose.heart", 6) with
                {
                    MaskShape = VfxParticleMaskShape.GlowOrb,
                    Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.GlowOrb),
                    Looping = true,
                    SpawnRate = 3f,
                    SizeMin = 0.25f,
                    SizeMax = 0.45f,
                    SpawnOffset = new VfxVec3(0, 0.5f, 0),
                    PositionJitter = new VfxVec3(0.08f, 0.08f, 0.08f),
                    VelocityBase = new VfxVec3(0, 0.05f, 0),
                    VelocitySpread = new VfxVec3(0.02f, 0.03f, 0.02f),
                    ColorStops = [new VfxColorStop(0f, new VfxColor(1f, 0.86f, 0.78f, 0.55f)), new VfxColorStop(1f, new VfxColor(1f, 0.55f, 0.55f, 0f))]
                }, VfxLayerPriority.Important, VfxQualityTier.Performance),
                VfxCatalogBuilders.LightLayer("rose.lantern", new VfxTimeline(0f, 7.7f, 0.4f, 0.4f), new VfxColor(1f, 0.72f, 0.74f, 1f), 2.8f, 5.5f, new VfxVec3(0, 0.9f, 0)) with
                {
                    Motion = new VfxMotionCurveSpec { Parametric = VfxParametricKind.Orbit, Amplitude = 1.2f, FrequencyHz = 0.5f },
                    Light = new LightLayerSpec { Color = new VfxColor(1f, 0.75f, 0.55f, 1f), PeakIntensity = 2.8f, Radius = 5.5f }
                }
            }
        };
    }

    /// <summary>
    /// Eight-second loop around one cube slab. The slab orbits at 0.25 Hz while spinning 90 degrees
    /// per second: 360 / 90 = 4 s per turn, and 1 / 0.25 = 4 s per orbit, so it makes one turn per
    /// orbit and two in the 8-second duration. A box proxy follows the slab, and the glints, heart
    /// glow and pulsing light all use its height of 1.1.
    /// </summary>
    private static VfxEffectSpec SpinningWardBlock()
    {
        // AmbientLoop budget, like HelixLance and RoseBloom, with the same PowerParam(1, 0.3, 2)
        // added by a collection initializer.
        var effect = new VfxEffectSpec
        {
            Id = "hero.ward.spinning-block",
            Category = "hero.ward",
            DurationSeconds = 8.0f,
            QualityTier = VfxQualityTier.Quality,
            Budget = VfxBudgetSpec.AmbientLoop,
            PaletteId = "ward-violet",
            PrimaryColor = new VfxColor(0.6f, 0.5f, 1f, 0.9f),
            SecondaryColor = new VfxColor(0.25f, 0.15f, 0.6f, 0.4f),
            Parameters = { VfxCatalogBuilders.PowerParam(1f, 0.3f, 2f) }
        };

        // Box proxy whose HalfExtents (0.55, 0.8, 0.12) equal the slab's scale values exactly.
        // FollowLayerId ward.slab names the cube layer below.
        effect.Proxies.Add(new VfxProxyBodySpec { Id = "ward.block", Kind = VfxProxyBodyKind.Box, HalfExtents = new VfxVec3(0.55f, 0.8f, 0.12f), FollowLayerId = "ward.slab" });

        // Fully positional MeshLayer call. The null after the blend mode stands where other calls
        // pass a shader, and the null after the position stands in the rotation position. Then
        // come scale, quality tier, Linear growth, 0.6, the fade style and groundConform false.
        // with adds the Orbit motion and the y spin.
        effect.Layers.Add(VfxCatalogBuilders.MeshLayer(
            "ward.slab",
            VfxMeshKind.Cube,
            new VfxTimeline(0.00f, 7.7f, 0.3f, 0.5f),
            new VfxColor(0.52f, 0.40f, 1.00f, 0.85f),
            new VfxColor(0.28f, 0.18f, 0.65f, 0.15f),
            VfxBlendMode.Additive,
            null,
            new VfxVec3(0, 1.1f, 0),
            null,
            new VfxVec3(0.55f, 0.8f, 0.12f),
            VfxQualityTier.Performance,
            VfxGrowthEase.Linear,
            0.6f,
            VfxMeshFadeStyle.Scale,
            false) with
        {
            Motion = new VfxMotionCurveSpec { Parametric = VfxParametricKind.Orbit, Amplitude = 1.3f, FrequencyHz = 0.25f },
            AngularVelocityDegrees = new VfxVec3(0, 90, 0)
        });

        // Glints from a new emitter spec: ten DitherMote particles drifting down at y velocity
        // -0.15. Their x and z PositionJitter of 1.3 equals the slab's orbit amplitude.
        effect.Layers.Add(VfxCatalogBuilders.ParticleLayer("ward.glints", new ParticleEmitterSpec
        {
            Id = "ward.glints",
            MaskShape = VfxParticleMaskShape.DitherMote,
            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.DitherMote),
            BlendMode = VfxBlendMode.Additive,
            Looping = true,
            SpawnRate = 6f,
            Count = 10,
            LifetimeMinSeconds = 0.6f,
            LifetimeMaxSeconds = 1.1f,
            SizeMin = 0.05f,
            SizeMax = 0.11f,
            SpawnOffset = new VfxVec3(0, 1.1f, 0),
            PositionJitter = new VfxVec3(1.3f, 0.3f, 1.3f),
            VelocityBase = new VfxVec3(0, -0.15f, 0),
            VelocitySpread = new VfxVec3(0.06f, 0.05f, 0.06f),
            ColorStops = { new VfxColorStop(0f, new VfxColor(0.75f, 0.65f, 1f, 0.6f)), new VfxColorStop(1f, VfxColor.Transparent) }
        }, VfxLayerPriority.Accent, VfxQualityTier.Balanced));

        // Heart glow from the 5-particle Mote preset, switched to the PlasmaLobe mask and its
        // shader. It loops at 3 per second with zero base velocity.
        effect.Layers.Add(VfxCatalogBuilders.ParticleLayer("ward.heart", ParticleEmitterPresets.Mote("ward.heart", 5) with
        {
            MaskShape = VfxParticleMaskShape.PlasmaLobe,
            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.PlasmaLobe),
            Looping = true,
            SpawnRate = 3f,
            SizeMin = 0.18f,
            SizeMax = 0.32f,
            SpawnOffset = new VfxVec3(0, 1.1f, 0),
            PositionJitter = new VfxVec3(0.1f, 0.12f, 0.1f),
            VelocityBase = VfxVec3.Zero,
            VelocitySpread = new VfxVec3(0.04f, 0.05f, 0.04f),
            ColorStops = [new VfxColorStop(0f, new VfxColor(0.6f, 0.5f, 1f, 0.55f)), new VfxColorStop(1f, new VfxColor(0.3f, 0.18f, 0.7f, 0f))]
        }, VfxLayerPriority.Important, VfxQualityTier.Performance));

        // Sine pulse at 0.5 Hz with depth 0.3, so one pulse every 2 s; no IntensityCurve is set.
        // The color, peak 2.2 and radius 6 repeat LightLayer's arguments.
        effect.Layers.Add(VfxCatalogBuilders.LightLayer("ward.light", new VfxTimeline(0f, 7.7f, 0.4f, 0.5f), new VfxColor(0.62f, 0.52f, 1f, 1f), 2.2f, 6f, new VfxVec3(0, 1.1f, 0)) with
        {
            Light = new LightLayerSpec { Color = new VfxColor(0.62f, 0.52f, 1f, 1f), PeakIntensity = 2.2f, Radius = 6f, PulseShape = VfxLightPulse.Sine, PulseFrequencyHz = 0.5f, PulseDepth = 0.3f }
        });

        return effect;
    }

    /// <summary>
    /// Explosion payload spawned by InfernoDetonation and BrazierEternalFlame events. It has five
    /// tuning parameters, escalating levels and thirteen layers. Every layer is wrapped in
    /// WithControls, binding some of power, radius, smoke, heat and shockwaveStrength to
    /// flag-combined targets. It has no events of its own.
    /// </summary>
    private static VfxEffectSpec ChildBlastCore()
    {
        // Quality tier with IntensityScale 1.7 and PaletteId inferno-ember, the palette
        // InfernoDetonation also uses. No Budget is assigned.
        var effect = new VfxEffectSpec
        {
            Id = "child.blast.core",
            Category = "child.payload",
            DurationSeconds = 2.8f,
            QualityTier = VfxQualityTier.Quality,
            PaletteId = "inferno-ember",
            PrimaryColor = new VfxColor(1f, 0.55f, 0.12f, 0.95f),
            SecondaryColor = new VfxColor(0.3f, 0.04f, 0.01f, 0.5f),
            IntensityScale = 1.7f
        };
        // The same five builder calls with the same arguments as InfernoDetonation. The controls
        // below refer to the parameters by the names power, radius, smoke, heat and
        // shockwaveStrength.
        effect.Parameters.Add(VfxCatalogBuilders.PowerParam(1f, 0.1f, 3f));
        effect.Parameters.Add(VfxCatalogBuilders.RadiusParam(1f, 0.3f, 3f));
        effect.Parameters.Add(VfxCatalogBuilders.SmokeParam(1f, 0f, 2.5f));
        effect.Parameters.Add(VfxCatalogBuilders.HeatParam(1f, 0.2f, 2.5f));
        effect.Parameters.Add(VfxCatalogBuilders.ShockwaveParam(1f, 0f, 2.5f));
        // Levels is replaced with EscalatingLevels(), as in InfernoDetonation and
        // SupernovaShockwave.
        effect.Levels = VfxCatalogBuilders.EscalatingLevels();

        // Fireball from a new emitter: 34 FlameTongue particles in a RadialBurst with Gaussian
        // spawn distribution, premultiplied blending with AlphaAdditive 0.12, and six color stops
        // ending transparent. Three controls bind power to count, size, velocity and emission
        // gain; radius to velocity and jitter; heat to size and emission gain.
        effect.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("blast.fireball", new ParticleEmitterSpec
        {
            Id = "blast.fireball",
            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.FlameTongue),
            MaskShape = VfxParticleMaskShape.FlameTongue,
            MotionPattern = ParticleMotionPattern.RadialBurst,
            Count = 34,
            LifetimeMinSeconds = 0.35f,
            LifetimeMaxSeconds = 0.85f,
            SizeMin = 0.28f,
            SizeMax = 0.62f,
            BlendMode = VfxBlendMode.AlphaPremultiplied,
            AlphaAdditive = 0.12f,
            SpawnOffset = new VfxVec3(0, 0.55f, 0),
            SpawnDistribution = VfxSpawnDistribution.Gaussian,
            PositionJitter = new VfxVec3(0.22f, 0.22f, 0.22f),
            VelocitySpread = new VfxVec3(2.2f, 1.9f, 2.2f),
            SpeedVariance = 0.6f,
            Drag = 1.6f,
            DragJitter = 0.5f,
            TurbulenceStrength = 0.5f,
            BendStrength = 0.7f,
            BendFrequency = 1.0f,
            ColorStops =
            {
                new VfxColorStop(0.00f, new VfxColor(1.00f, 0.96f, 0.74f, 0.95f)),
                new VfxColorStop(0.18f, new VfxColor(1.00f, 0.72f, 0.20f, 0.95f)),
                new VfxColorStop(0.42f, new VfxColor(1.00f, 0.42f, 0.08f, 0.88f)),
                new VfxColorStop(0.68f, new VfxColor(0.62f, 0.10f, 0.02f, 0.70f)),
                new VfxColorStop(0.88f, new VfxColor(0.16f, 0.03f, 0.01f, 0.40f)),
                new VfxColorStop(1.00f, VfxColor.Transparent)
            },
            SizeCurve = { new VfxFloatKey(0f, 0.6f), new VfxFloatKey(0.3f, 1.2f), new VfxFloatKey(1f, 0.3f) }
        }, VfxLayerPriority.Important, VfxQualityTier.Performance), VfxCatalogBuilders.Control("power", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleSize | VfxControlTarget.ParticleVelocity | VfxControlTarget.ParticleEmissionGain, 0.75f, 0.25f, 2.5f), VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleVelocity | VfxControlTarget.ParticleJitter, 0.85f, 0.35f, 2.7f), VfxCatalogBuilders.Control("heat", VfxControlTarget.ParticleSize | VfxControlTarget.ParticleEmissionGain, 0.45f, 0.45f, 2f)));

        // Debris from the 24-particle Spark preset, launched upward at y 2.2 under gravity -3.2.
        // TemperatureRamp(1.05, 1.0, 5) supplies the stops. Only power and radius controls apply.
        effect.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("blast.debris", ParticleEmitterPresets.Spark("blast.debris", 24) with
        {
            SpawnOffset = new VfxVec3(0, 0.5f, 0),
            PositionJitter = new VfxVec3(0.30f, 0.25f, 0.30f),
            VelocityBase = new VfxVec3(0, 2.2f, 0),
            VelocitySpread = new VfxVec3(2.6f, 1.6f, 2.6f),
            GravityY = -3.2f,
            LifetimeMinSeconds = 0.5f,
            LifetimeMaxSeconds = 1.4f,
            ColorStops = VfxColorMath.TemperatureRamp(1.05f, 1.0f, 5)
        }, VfxLayerPriority.Important, VfxQualityTier.Performance), VfxCatalogBuilders.Control("power", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleVelocity | VfxControlTarget.ParticleEmissionGain, 0.65f, 0.25f, 2.3f), VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleVelocity | VfxControlTarget.ParticleJitter, 0.75f, 0.35f, 2.6f)));

        // Short-lived glints (0.10 to 0.28 s) with a VelocityAligned stretch of 2.2 and gravity
        // -5. The first stop has red 1.35 and green 1.2, so that color carries values above 1.
        effect.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("blast.glints", new ParticleEmitterSpec
        {
            Id = "blast.glints",
            MaskShape = VfxParticleMaskShape.SparkCross,
            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.SparkCross),
            BlendMode = VfxBlendMode.Additive,
            Count = 12,
            LifetimeMinSeconds = 0.10f,
            LifetimeMaxSeconds = 0.28f,
            SizeMin = 0.06f,
            SizeMax = 0.14f,
            SpawnOffset = new VfxVec3(0, 0.55f, 0),
            PositionJitter = new VfxVec3(0.2f, 0.2f, 0.2f),
            VelocitySpread = new VfxVec3(2.8f, 2.2f, 2.8f),
            GravityY = -5f,
            ShapeKind = VfxParticleShapeKind.VelocityAligned,
            VelocityStretchFactor = 2.2f,
            ColorStops =
            {
                new VfxColorStop(0f, new VfxColor(1.35f, 1.2f, 0.85f, 1f)),
                new VfxColorStop(0.5f, new VfxColor(1f, 0.6f, 0.2f, 0.8f)),
                new VfxColorStop(1f, VfxColor.Transparent)
            }
        }, VfxLayerPriority.Accent, VfxQualityTier.Performance), VfxCatalogBuilders.Control("power", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleVelocity, 0.6f, 0.3f, 2.2f)));

        // Rim ring on the sigil shader with shape ring and fixed radius 0.80 and innerRadius 0.52.
        // Its timeline (0, 0.26, 0.012, 0.20) is the shortest among the ground layers.
        // groundConform is false here, while the floor and scorch planes below set it true. power
        // scales it in XZ and Y; radius and shockwaveStrength scale it in XZ only.
        effect.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer(
            "blast.pressure.floor.rim",
            VfxMeshKind.Plane,
            new VfxTimeline(0.00f, 0.26f, 0.012f, 0.20f),
            new VfxColor(1f, 0.58f, 0.18f, 0.16f),
            new VfxColor(0.45f, 0.07f, 0.015f, 0f),
            VfxBlendMode.Additive,
            VfxCatalogBuilders.WithParams(VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader", "ground-sigil", "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl", ("shape", "ring")),
                ("radius", 0.80f), ("innerRadius", 0.52f), ("edgeWidth", 0.16f), ("noiseAmount", 0.22f)),
            new VfxVec3(0, 0.06f, 0),
            scale: new VfxVec3(0.92f, 0.04f, 0.92f),
            quality: VfxQualityTier.Performance,
            fadeStyle: VfxMeshFadeStyle.Alpha,
            groundConform: false), VfxCatalogBuilders.Control("power", VfxControlTarget.ScaleXz | VfxControlTarget.ScaleY, 0.55f, 0.35f, 2.2f), VfxCatalogBuilders.Control("radius", VfxControlTarget.ScaleXz, 0.9f, 0.35f, 2.8f), VfxCatalogBuilders.Control("shockwaveStrength", VfxControlTarget.ScaleXz, 0.75f, 0.25f, 2.4f)));

        // Pressure floor in Multiply blend with a scorch-palette crackDisc. Its height 0.035
        // differs from the rim's 0.06 and the scorch's 0.02. Its shockwaveStrength Control passes
        // 0.35, 0.7 and 1.8.
        effect.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer(
            "blast.pressure.floor",
            VfxMeshKind.Plane,
            new VfxTimeline(0.02f, 0.74f, 0.04f, 0.48f),
            new VfxColor(0.26f, 0.085f, 0.03f, 0.30f),
            new VfxColor(0.05f, 0.014f, 0.006f, 0.07f),
            VfxBlendMode.Multiply,
            VfxCatalogBuilders.WithParams(VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader", "ground-sigil", "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl", ("shape", "crackDisc"), ("palette", "scorch")),
                ("radius", 0.86f), ("edgeWidth", 0.10f), ("crackAmount", 0.85f), ("noiseAmount", 0.34f)),
            new VfxVec3(0, 0.035f, 0),
            scale: new VfxVec3(1.8f, 0.03f, 1.8f),
            quality: VfxQualityTier.Performance,
            fadeStyle: VfxMeshFadeStyle.Alpha,
            groundConform: true), VfxCatalogBuilders.Control("radius", VfxControlTarget.ScaleXz, 1f, 0.35f, 2.8f), VfxCatalogBuilders.Control("shockwaveStrength", VfxControlTarget.ScaleXz, 0.35f, 0.7f, 1.8f)));

        // Fullscreen distortion layer. requiresDepth is named in its own position, which C# allows
        // while the later arguments stay positional: the timeline, Quality tier, Sphere mesh,
        // Screen blend and 0.04 follow in order. Controls scale it by shockwaveStrength in XZ and
        // Y and by radius in XZ.
        effect.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.FullscreenLayer(
            "blast.impulse.blur",
            VfxCatalogBuilders.Shader("ForgeExplosiveImpulseShader", "distortion", "Assets/Shaders/ForgeExplosiveImpulseShader.sdsl", ("recipe", "fire-blast")),
            requiresDepth: true,
            new VfxTimeline(0f, 0.34f, 0.012f, 0.23f),
            VfxQualityTier.Quality,
            VfxMeshKind.Sphere,
            VfxBlendMode.Screen,
            0.04f), VfxCatalogBuilders.Control("shockwaveStrength", VfxControlTarget.ScaleXz | VfxControlTarget.ScaleY, 0.9f, 0.2f, 2.6f), VfxCatalogBuilders.Control("radius", VfxControlTarget.ScaleXz, 0.8f, 0.35f, 2.6f)));

        // Smoke from the 24-particle Smoke preset, with DelaySeconds 0.35, equal to the fireball's
        // shortest lifetime. The first stop has alpha 0 and alpha peaks at 0.55 at stop 0.22. The
        // smoke control acts on count, size, jitter and emission gain.
        effect.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("blast.smoke", ParticleEmitterPresets.Smoke("blast.smoke", 24) with
        {
            SpawnOffset = new VfxVec3(0, 0.7f, 0),
            PositionJitter = new VfxVec3(0.5f, 0.3f, 0.5f),
            VelocityBase = new VfxVec3(0, 1.1f, 0),
            LifetimeMinSeconds = 1.2f,
            LifetimeMaxSeconds = 2.4f,
            DelaySeconds = 0.35f,
            ColorStops =
            [
                new VfxColorStop(0f, new VfxColor(0.62f, 0.48f, 0.52f, 0f)),
                new VfxColorStop(0.22f, new VfxColor(0.58f, 0.44f, 0.48f, 0.55f)),
                new VfxColorStop(0.60f, new VfxColor(0.30f, 0.24f, 0.27f, 0.45f)),
                new VfxColorStop(1f, VfxColor.Transparent)
            ]
        }, VfxLayerPriority.Accent, VfxQualityTier.Balanced), VfxCatalogBuilders.Control("smoke", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleSize | VfxControlTarget.ParticleJitter | VfxControlTarget.ParticleEmissionGain, 1f, 0.1f, 2.5f), VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleJitter, 0.65f, 0.35f, 2.2f), VfxCatalogBuilders.Control("power", VfxControlTarget.ParticleVelocity, 0.35f, 0.6f, 1.8f)));

        // HeatHaze gives the haze emitter from a position and an extent vector, then with sets
        // Looping false, Count 10 and sizes from 0.8 to 1.8. shockwaveStrength, heat and radius
        // controls apply, and the layer is tagged Quality tier.
        effect.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("blast.haze", VfxCatalogBuilders.HeatHaze("blast.haze", new VfxVec3(0, 0.6f, 0), new VfxVec3(0.7f, 0.4f, 0.7f)) with
        {
            Looping = false,
            Count = 10,
            LifetimeMinSeconds = 0.6f,
            LifetimeMaxSeconds = 1.3f,
            SizeMin = 0.8f,
            SizeMax = 1.8f,
            VelocityBase = new VfxVec3(0, 1.4f, 0)
        }, VfxLayerPriority.Accent, VfxQualityTier.Quality), VfxCatalogBuilders.Control("shockwaveStrength", VfxControlTarget.ParticleSize | VfxControlTarget.ParticleJitter | VfxControlTarget.ParticleEmissionGain, 0.75f, 0.2f, 2.6f), VfxCatalogBuilders.Control("heat", VfxControlTarget.ParticleEmissionGain, 0.55f, 0.4f, 2f), VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleJitter, 0.7f, 0.35f, 2.5f)));

        // Dark smoke chunks in a RadialBurst, delayed 0.12 s, with AlphaAdditive 0 under
        // premultiplied blending. The near-black stops start and end at alpha 0. smoke binds count
        // and size; radius binds jitter.
        effect.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("blast.shadowchunks", new ParticleEmitterSpec
        {
            Id = "blast.shadowchunks",
            MaskShape = VfxParticleMaskShape.SmokeCurl,
            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.SmokeCurl),
            BlendMode = VfxBlendMode.AlphaPremultiplied,
            AlphaAdditive = 0f,
            MotionPattern = ParticleMotionPattern.RadialBurst,
            Count = 14,
            DelaySeconds = 0.12f,
            LifetimeMinSeconds = 0.5f,
            LifetimeMaxSeconds = 1.1f,
            SizeMin = 0.3f,
            SizeMax = 0.65f,
            SpawnOffset = new VfxVec3(0, 0.6f, 0),
            PositionJitter = new VfxVec3(0.25f, 0.2f, 0.25f),
            VelocitySpread = new VfxVec3(1.4f, 1.2f, 1.4f),
            Drag = 2.0f,
            TurbulenceStrength = 0.4f,
            ColorStops =
            {
                new VfxColorStop(0f, new VfxColor(0.05f, 0.045f, 0.05f, 0f)),
                new VfxColorStop(0.25f, new VfxColor(0.055f, 0.05f, 0.06f, 0.62f)),
                new VfxColorStop(0.75f, new VfxColor(0.03f, 0.03f, 0.035f, 0.45f)),
                new VfxColorStop(1f, VfxColor.Transparent)
            }
        }, VfxLayerPriority.Important, VfxQualityTier.Performance), VfxCatalogBuilders.Control("smoke", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleSize, 0.8f, 0.3f, 2.2f), VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleJitter, 0.7f, 0.35f, 2.4f)));

        // Silhouette debris: ten Shard particles launched at y 3.2 under gravity -7, the strongest
        // pull in this effect. They use a VelocityAligned stretch of 1.6 with RandomInitialAngle
        // on, and the dark stops fade to alpha 0.
        effect.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("blast.silhouette.debris", new ParticleEmitterSpec
        {
            Id = "blast.silhouette.debris",
            MaskShape = VfxParticleMaskShape.Shard,
            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.Shard),
            BlendMode = VfxBlendMode.AlphaPremultiplied,
            AlphaAdditive = 0f,
            Count = 10,
            LifetimeMinSeconds = 0.6f,
            LifetimeMaxSeconds = 1.3f,
            SpawnOffset = new VfxVec3(0, 0.5f, 0),
            PositionJitter = new VfxVec3(0.25f, 0.2f, 0.25f),
            VelocityBase = new VfxVec3(0, 3.2f, 0),
            VelocitySpread = new VfxVec3(2.4f, 1.2f, 2.4f),
            GravityY = -7f,
            SizeMin = 0.08f,
            SizeMax = 0.20f,
            ShapeKind = VfxParticleShapeKind.VelocityAligned,
            VelocityStretchFactor = 1.6f,
            RandomInitialAngle = true,
            ColorStops =
            {
                new VfxColorStop(0f, new VfxColor(0.10f, 0.07f, 0.05f, 0.9f)),
                new VfxColorStop(0.6f, new VfxColor(0.03f, 0.025f, 0.02f, 0.85f)),
                new VfxColorStop(1f, new VfxColor(0.02f, 0.02f, 0.02f, 0))
            }
        }, VfxLayerPriority.Accent, VfxQualityTier.Performance), VfxCatalogBuilders.Control("power", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleVelocity, 0.6f, 0.3f, 2.2f), VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleJitter, 0.7f, 0.35f, 2.4f)));

        // Flash sphere on the shortest timeline here (0, 0.16, 0.008, 0.10), with color channels
        // up to 1.6. power scales it in XZ and Y; heat scales it in Y only.
        effect.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer(
            "blast.flash",
            VfxMeshKind.Sphere,
            new VfxTimeline(0f, 0.16f, 0.008f, 0.10f),
            new VfxColor(1.6f, 1.45f, 1.05f, 0.95f),
            new VfxColor(1f, 0.55f, 0.15f, 0.05f),
            VfxBlendMode.Additive,
            position: new VfxVec3(0, 0.55f, 0),
            scale: new VfxVec3(1.5f, 1.5f, 1.5f),
            quality: VfxQualityTier.Performance,
            fadeStyle: VfxMeshFadeStyle.Scale,
            groundConform: false), VfxCatalogBuilders.Control("power", VfxControlTarget.ScaleXz | VfxControlTarget.ScaleY, 0.55f, 0.35f, 2.2f), VfxCatalogBuilders.Control("heat", VfxControlTarget.ScaleY, 0.35f, 0.6f, 1.8f)));

        // Scorch decal in Multiply blend with the same four fixed sigil values as the pressure
        // floor. It has a long timeline (0.1, 2.6, 0.15, 1.2), scale 2.1 and the Balanced tier.
        // radius and smoke widen it in XZ.
        effect.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer(
            "blast.scorch",
            VfxMeshKind.Plane,
            new VfxTimeline(0.1f, 2.6f, 0.15f, 1.2f),
            new VfxColor(0.35f, 0.2f, 0.12f, 0.8f),
            new VfxColor(0.7f, 0.6f, 0.5f, 0.3f),
            VfxBlendMode.Multiply,
            VfxCatalogBuilders.WithParams(VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader", "ground-sigil", "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl", ("shape", "crackDisc"), ("palette", "scorch")),
                ("radius", 0.86f), ("edgeWidth", 0.10f), ("crackAmount", 0.85f), ("noiseAmount", 0.34f)),
            new VfxVec3(0, 0.02f, 0),
            scale: new VfxVec3(2.1f, 0.03f, 2.1f),
            quality: VfxQualityTier.Balanced,
            fadeStyle: VfxMeshFadeStyle.Alpha,
            groundConform: true), VfxCatalogBuilders.Control("radius", VfxControlTarget.ScaleXz, 1f, 0.35f, 3f), VfxCatalogBuilders.Control("smoke", VfxControlTarget.ScaleXz, 0.25f, 0.85f, 1.6f)));

        // The curve goes from 1.6 at 0 to 0.9 at 0.15 and 0 at 1, with flicker 0.22 and an
        // EndColor. The color, peak 8.5 and radius 24 repeat LightLayer's arguments. power drives
        // intensity and radius, radius drives only the light radius, and heat drives only
        // intensity.
        effect.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.LightLayer("blast.light", new VfxTimeline(0f, 1.6f, 0.02f, 0.8f), new VfxColor(1f, 0.62f, 0.2f, 1f), 8.5f, 24f, new VfxVec3(0, 0.9f, 0)) with
        {
            Light = new LightLayerSpec { Color = new VfxColor(1f, 0.62f, 0.2f, 1f), PeakIntensity = 8.5f, Radius = 24f, IntensityCurve = { new VfxFloatKey(0f, 1.6f), new VfxFloatKey(0.15f, 0.9f), new VfxFloatKey(1f, 0f) }, FlickerAmount = 0.22f, EndColor = new VfxColor(0.75f, 0.2f, 0.05f, 1f) }
        }, VfxCatalogBuilders.Control("power", VfxControlTarget.LightIntensity | VfxControlTarget.LightRadius, 0.75f, 0.25f, 2.6f), VfxCatalogBuilders.Control("radius", VfxControlTarget.LightRadius, 0.75f, 0.35f, 2.8f), VfxCatalogBuilders.Control("heat", VfxControlTarget.LightIntensity, 0.45f, 0.45f, 2f)));
        return effect;
    }

    /// <summary>
    /// Small scorch payload: smoke, a ground stain and a glow, 1.6 s long with the CombatFeedback
    /// budget. It declares only smoke and radius, and each is bound by one layer's control.
    /// </summary>
    private static VfxEffectSpec ChildBeamScorch()
    {
        var effect = new VfxEffectSpec
        {
            Id = "child.beam.scorch",
            Category = "child.payload",
            DurationSeconds = 1.6f,
            QualityTier = VfxQualityTier.Balanced,
            Budget = VfxBudgetSpec.CombatFeedback,
            PaletteId = "charred-ember",
            PrimaryColor = new VfxColor(0.34f, 0.29f, 0.28f, 0.5f),
            SecondaryColor = new VfxColor(0.85f, 0.38f, 0.12f, 0.6f)
        };
        effect.Parameters.Add(VfxCatalogBuilders.SmokeParam(1f, 0f, 2.5f));
        effect.Parameters.Add(VfxCatalogBuilders.RadiusParam(1f, 0.3f, 3f));
        // Six SmokeCurl particles rising at 0.7 with CurlStrength 0.45. The SizeCurve grows from
        // 0.5 to 1.4 over life, and the stops rise to alpha 0.34 at 0.28 before ending
        // transparent.
        effect.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("beamscorch.smoke", new ParticleEmitterSpec
        {
            Id = "beamscorch.smoke",
            MaskShape = VfxParticleMaskShape.SmokeCurl,
            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.SmokeCurl),
            BlendMode = VfxBlendMode.AlphaPremultiplied,
            AlphaAdditive = 0f,
            Count = 6,
            LifetimeMinSeconds = 0.5f,
            LifetimeMaxSeconds = 1.1f,
            SizeMin = 0.16f,
            SizeMax = 0.38f,
            SpawnOffset = new VfxVec3(0, 0.18f, 0),
            PositionJitter = new VfxVec3(0.14f, 0.08f, 0.14f),
            VelocityBase = new VfxVec3(0, 0.7f, 0),
            VelocitySpread = new VfxVec3(0.24f, 0.24f, 0.24f),
            Drag = 0.9f,
            CurlStrength = 0.45f,
            ColorStops =
            {
                new VfxColorStop(0f, new VfxColor(0.30f, 0.26f, 0.26f, 0f)),
                new VfxColorStop(0.28f, new VfxColor(0.24f, 0.21f, 0.21f, 0.34f)),
                new VfxColorStop(1f, VfxColor.Transparent)
            },
            SizeCurve = { new VfxFloatKey(0f, 0.5f), new VfxFloatKey(1f, 1.4f) }
        }, VfxLayerPriority.Accent, VfxQualityTier.Balanced), VfxCatalogBuilders.Control("smoke", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleSize, 1f, 0.1f, 2.5f)));
        // Stain decal with scale 0.55, under a third of ChildBlastCore's 1.8 floor, and with wider
        // edgeWidth 0.20 and noiseAmount 0.45. radius scales it in XZ.
        effect.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer(
            "beamscorch.stain",
            VfxMeshKind.Plane,
            new VfxTimeline(0f, 1.5f, 0.08f, 0.9f),
            new VfxColor(0.36f, 0.26f, 0.2f, 0.5f),
            new VfxColor(0.75f, 0.68f, 0.62f, 0.12f),
            VfxBlendMode.Multiply,
            VfxCatalogBuilders.WithParams(VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader", "ground-sigil", "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl", ("shape", "crackDisc"), ("palette", "scorch")),
                ("radius", 0.70f), ("edgeWidth", 0.20f), ("crackAmount", 0.80f), ("noiseAmount", 0.45f)),
            new VfxVec3(0, 0.02f, 0),
            scale: new VfxVec3(0.55f, 0.03f, 0.55f),
            quality: VfxQualityTier.Performance,
            fadeStyle: VfxMeshFadeStyle.Alpha,
            groundConform: true), VfxCatalogBuilders.Control("radius", VfxControlTarget.ScaleXz, 1f, 0.3f, 3f)));
        // Low glow with peak 0.9 and radius 2.4. Its curve goes from 1 to 0.45 at 0.4 to 0, with
        // flicker 0.25; no control is attached.
        effect.Layers.Add(VfxCatalogBuilders.LightLayer("beamscorch.glow", new VfxTimeline(0f, 0.9f, 0.05f, 0.6f), new VfxColor(1f, 0.44f, 0.12f, 1f), 0.9f, 2.4f, new VfxVec3(0, 0.2f, 0)) with
        {
            Light = new LightLayerSpec { Color = new VfxColor(1f, 0.44f, 0.12f, 1f), PeakIntensity = 0.9f, Radius = 2.4f, IntensityCurve = { new VfxFloatKey(0f, 1f), new VfxFloatKey(0.4f, 0.45f), new VfxFloatKey(1f, 0f) }, FlickerAmount = 0.25f, EndColor = new VfxColor(0.6f, 0.16f, 0.03f, 1f) }
        });
        return effect;
    }

    /// <summary>
    /// Four-second aftermath with the AmbientLoop budget: looping smoke and embers, a stain and a
    /// glow. It uses the same palette and the same two parameters as ChildBeamScorch.
    /// </summary>
    private static VfxEffectSpec ChildSmolderAftermath()
    {
        var effect = new VfxEffectSpec
        {
            Id = "child.smolder.aftermath",
            Category = "child.payload",
            DurationSeconds = 4.0f,
            QualityTier = VfxQualityTier.Balanced,
            Budget = VfxBudgetSpec.AmbientLoop,
            PaletteId = "charred-ember",
            PrimaryColor = new VfxColor(0.40f, 0.32f, 0.34f, 0.6f),
            SecondaryColor = new VfxColor(0.9f, 0.4f, 0.1f, 0.7f)
        };
        effect.Parameters.Add(VfxCatalogBuilders.SmokeParam(1f, 0f, 2.5f));
        effect.Parameters.Add(VfxCatalogBuilders.RadiusParam(1f, 0.3f, 3f));
        // Looping smoke at SpawnRate 5 with lives up to 2.8 s; 5 times 2.8 is 14, exactly its
        // Count. The SizeCurve keeps growing to 1.35, and the layer is tagged Core priority.
        effect.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("smolder.smoke", new ParticleEmitterSpec
        {
            Id = "smolder.smoke",
            MaskShape = VfxParticleMaskShape.SmokeCurl,
            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.SmokeCurl),
            BlendMode = VfxBlendMode.AlphaPremultiplied,
            AlphaAdditive = 0f,
            Looping = true,
            SpawnRate = 5f,
            Count = 14,
            LifetimeMinSeconds = 1.5f,
            LifetimeMaxSeconds = 2.8f,
            SizeMin = 0.35f,
            SizeMax = 0.8f,
            SpawnOffset = new VfxVec3(0, 0.3f, 0),
            PositionJitter = new VfxVec3(0.5f, 0.15f, 0.5f),
            VelocityBase = new VfxVec3(0, 0.7f, 0),
            VelocitySpread = new VfxVec3(0.15f, 0.3f, 0.15f),
            Drag = 0.5f,
            TurbulenceStrength = 0.3f,
            ColorStops =
            {
                new VfxColorStop(0f, new VfxColor(0.50f, 0.40f, 0.44f, 0f)),
                new VfxColorStop(0.25f, new VfxColor(0.42f, 0.34f, 0.37f, 0.42f)),
                new VfxColorStop(0.7f, new VfxColor(0.20f, 0.17f, 0.19f, 0.3f)),
                new VfxColorStop(1f, VfxColor.Transparent)
            },
            SizeCurve = { new VfxFloatKey(0f, 0.55f), new VfxFloatKey(0.5f, 1f), new VfxFloatKey(1f, 1.35f) }
        }, VfxLayerPriority.Core, VfxQualityTier.Performance), VfxCatalogBuilders.Control("smoke", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleSize, 1f, 0.1f, 2.5f), VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleJitter, 0.7f, 0.4f, 2.5f)));

        // Embers from the 8-particle Spark preset, looping at 3 per second with upward speed 1.6
        // against gravity -2.5. No controls.
        effect.Layers.Add(VfxCatalogBuilders.ParticleLayer("smolder.embers", ParticleEmitterPresets.Spark("smolder.embers", 8) with
        {
            Looping = true,
            SpawnRate = 3f,
            LifetimeMinSeconds = 0.5f,
            LifetimeMaxSeconds = 1.1f,
            SpawnOffset = new VfxVec3(0, 0.15f, 0),
            PositionJitter = new VfxVec3(0.4f, 0.1f, 0.4f),
            VelocityBase = new VfxVec3(0, 1.6f, 0),
            VelocitySpread = new VfxVec3(0.5f, 0.7f, 0.5f),
            GravityY = -2.5f,
            ColorStops = VfxColorMath.TemperatureRamp(0.9f, 0.85f, 5)
        }, VfxLayerPriority.Accent, VfxQualityTier.Performance));
        // Stain with the longest timeline in this effect (0, 3.8, 0.4, 1.6) and scale 1.4. radius
        // scales it in XZ.
        effect.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer(
            "smolder.stain",
            VfxMeshKind.Plane,
            new VfxTimeline(0f, 3.8f, 0.4f, 1.6f),
            new VfxColor(0.40f, 0.30f, 0.24f, 0.55f),
            new VfxColor(0.75f, 0.68f, 0.62f, 0.2f),
            VfxBlendMode.Multiply,
            VfxCatalogBuilders.WithParams(VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader", "ground-sigil", "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl", ("shape", "crackDisc"), ("palette", "scorch")),
                ("radius", 0.86f), ("edgeWidth", 0.12f), ("crackAmount", 0.8f), ("noiseAmount", 0.4f)),
            new VfxVec3(0, 0.02f, 0),
            scale: new VfxVec3(1.4f, 0.03f, 1.4f),
            quality: VfxQualityTier.Performance,
            fadeStyle: VfxMeshFadeStyle.Alpha,
            groundConform: true), VfxCatalogBuilders.Control("radius", VfxControlTarget.ScaleXz, 1f, 0.35f, 3f)));
        // The curve goes from 1 to 0.5 at the midpoint to 0. Its flicker of 0.3 is above
        // ChildBeamScorch's 0.25.
        effect.Layers.Add(VfxCatalogBuilders.LightLayer("smolder.glow", new VfxTimeline(0f, 3.5f, 0.3f, 1.8f), new VfxColor(1f, 0.42f, 0.1f, 1f), 1.6f, 5f, new VfxVec3(0, 0.3f, 0)) with
        {
            Light = new LightLayerSpec { Color = new VfxColor(1f, 0.42f, 0.1f, 1f), PeakIntensity = 1.6f, Radius = 5f, IntensityCurve = { new VfxFloatKey(0f, 1f), new VfxFloatKey(0.5f, 0.5f), new VfxFloatKey(1f, 0f) }, FlickerAmount = 0.3f, EndColor = new VfxColor(0.6f, 0.15f, 0.03f, 1f) }
        });
        return effect;
    }

    /// <summary>
    /// Spark payload targeted by events in SupernovaShockwave, PrismLance and
    /// TempestChainLightning. It sets no QualityTier, Budget or parameters, so those keep
    /// VfxEffectSpec's initial values. Its three layers are added through the Layers collection
    /// initializer.
    /// </summary>
    private static VfxEffectSpec ChildImpactSpark()
    {
        // The ring uses ShockwaveVector motion with nine Star particles. The light's position is
        // VfxVec3.Zero, as in ChildShatterShards.
        return new VfxEffectSpec
        {
            Id = "child.impact.spark",
            Category = "child.payload",
            DurationSeconds = 1.1f,
            PaletteId = "impact-white",
            PrimaryColor = new VfxColor(1f, 0.9f, 0.7f, 0.9f),
            Layers =
            {
                VfxCatalogBuilders.ParticleLayer("impact.sparks", ParticleEmitterPresets.Spark("impact.sparks", 16) with
                {
                    LifetimeMinSeconds = 0.18f,
                    LifetimeMaxSeconds = 0.55f,
                    PositionJitter = new VfxVec3(0.12f, 0.12f, 0.12f),
                    VelocitySpread = new VfxVec3(2.0f, 1.6f, 2.0f),
                    GravityY = -2.4f,
                    ColorStops = VfxColorMath.HsvGradient(new VfxColor(1f, 0.95f, 0.75f, 1f), new VfxColor(1f, 0.35f, 0.06f, 0f), 3)
                }, VfxLayerPriority.Important, VfxQualityTier.Performance),
                VfxCatalogBuilders.ParticleLayer("impact.ring", new ParticleEmitterSpec
                {
                    Id = "impact.ring",
                    Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.Star),
                    MaskShape = VfxParticleMaskShape.Star,
                    MotionPattern = ParticleMotionPattern.ShockwaveVector,
                    Count = 9,
                    LifetimeMinSeconds = 0.25f,
                    LifetimeMaxSeconds = 0.5f,
                    SizeMin = 0.1f,
                    SizeMax = 0.22f,
                    BlendMode = VfxBlendMode.Additive,
                    AlphaAdditive = 0.8f,
                    PositionJitter = new VfxVec3(0.25f, 0.05f, 0.25f),
                    ColorStops = VfxColorMath.HsvGradient(new VfxColor(1f, 0.9f, 0.6f, 0.8f), new VfxColor(0.8f, 0.3f, 0.05f, 0f), 3)
                }, VfxLayerPriority.Accent, VfxQualityTier.Performance),
                VfxCatalogBuilders.LightLayer("impact.light", new VfxTimeline(0f, 0.7f, 0.02f, 0.4f), new VfxColor(1f, 0.88f, 0.6f, 1f), 3.4f, 8f, VfxVec3.Zero) with
                {
                    Light = new LightLayerSpec { Color = new VfxColor(1f, 0.88f, 0.6f, 1f), PeakIntensity = 3.4f, Radius = 8f, IntensityCurve = { new VfxFloatKey(0f, 1.4f), new VfxFloatKey(0.3f, 0.5f), new VfxFloatKey(1f, 0f) } }
                }
            }
        };
    }

    /// <summary>
    /// Shatter payload spawned by events in FrostNova, VoidRift and AegisWard: 26 shards, 12 glints
    /// and a light, with no QualityTier, Budget or parameters set.
    /// </summary>
    private static VfxEffectSpec ChildShatterShards()
    {
        // Shards launch at y 0.4 with spread 2.2, 1.5 and 2.2 under gravity -2.6. The two-stop
        // collection expression fades them to transparent.
        return new VfxEffectSpec
        {
            Id = "child.shatter.shards",
            Category = "child.payload",
            DurationSeconds = 1.6f,
            PaletteId = "shatter-azure",
            PrimaryColor = new VfxColor(0.55f, 0.8f, 1f, 0.9f),
            Layers =
            {
                VfxCatalogBuilders.ParticleLayer("shatter.shards", ParticleEmitterPresets.Shard("shatter.shards", 26) with
                {
                    LifetimeMinSeconds = 0.4f,
                    LifetimeMaxSeconds = 1.1f,
                    PositionJitter = new VfxVec3(0.6f, 0.6f, 0.6f),
                    VelocityBase = new VfxVec3(0, 0.4f, 0),
                    VelocitySpread = new VfxVec3(2.2f, 1.5f, 2.2f),
                    GravityY = -2.6f,
                    ColorStops = [new VfxColorStop(0f, new VfxColor(0.65f, 0.85f, 1f, 0.95f)), new VfxColorStop(1f, VfxColor.Transparent)]
                }, VfxLayerPriority.Important, VfxQualityTier.Performance),
                VfxCatalogBuilders.ParticleLayer("shatter.glints", ParticleEmitterPresets.Mote("shatter.glints", 12) with
                {
                    Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.GlowOrb),
                    MaskShape = VfxParticleMaskShape.GlowOrb,
                    LifetimeMinSeconds = 0.3f,
                    LifetimeMaxSeconds = 0.8f,
                    PositionJitter = new VfxVec3(0.7f, 0.5f, 0.7f),
                    ColorStops = VfxColorMath.HsvGradient(new VfxColor(0.8f, 0.92f, 1f, 0.8f), new VfxColor(0.3f, 0.5f, 1f, 0f), 3)
                }, VfxLayerPriority.Accent, VfxQualityTier.Performance),
                VfxCatalogBuilders.LightLayer("shatter.light", new VfxTimeline(0f, 1.0f, 0.02f, 0.6f), new VfxColor(0.6f, 0.85f, 1f, 1f), 3f, 9f, VfxVec3.Zero) with
                {
                    Light = new LightLayerSpec { Color = new VfxColor(0.6f, 0.85f, 1f, 1f), PeakIntensity = 3f, Radius = 9f, IntensityCurve = { new VfxFloatKey(0f, 1.3f), new VfxFloatKey(0.4f, 0.4f), new VfxFloatKey(1f, 0f) } }
                }
            }
        };
    }

    /// <summary>
    /// Impact payload spawned by FrostNova at 0.12: a flash sphere, a ground shockwave ring, mist,
    /// shards and a light, with no parameters or controls.
    /// </summary>
    private static VfxEffectSpec ChildFrostNovaImpact()
    {
        var effect = new VfxEffectSpec
        {
            Id = "child.frost.nova-impact",
            Category = "child.payload",
            DurationSeconds = 1.9f,
            QualityTier = VfxQualityTier.Quality,
            PaletteId = "frost-nova",
            PrimaryColor = new VfxColor(0.62f, 0.92f, 1.00f, 0.95f),
            SecondaryColor = new VfxColor(0.18f, 0.42f, 0.95f, 0.50f),
            IntensityScale = 1.45f
        };

        // Flash sphere on a short timeline (0, 0.24, 0.015, 0.16) at y 0.55 with scale 1.25 and
        // the Scale fade style. It is built in one call, with named arguments after the positional
        // ones.
        effect.Layers.Add(VfxCatalogBuilders.MeshLayer("frost-impact.flash", VfxMeshKind.Sphere, new VfxTimeline(0f, 0.24f, 0.015f, 0.16f), new VfxColor(0.92f, 0.98f, 1f, 0.95f), new VfxColor(0.25f, 0.55f, 1f, 0.03f), VfxBlendMode.Additive, position: new VfxVec3(0, 0.55f, 0), scale: new VfxVec3(1.25f, 1.25f, 1.25f), quality: VfxQualityTier.Performance, fadeStyle: VfxMeshFadeStyle.Scale, groundConform: false));

        // Ring of 14 Shard particles on ShockwaveVector motion. They spawn flat (PositionJitter y
        // 0.03 against 0.95 in x and z) and are velocity-aligned with stretch 2.2.
        effect.Layers.Add(VfxCatalogBuilders.ParticleLayer("frost-impact.ring", new ParticleEmitterSpec
        {
            Id = "frost-impact.ring",
            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.Shard),
            MaskShape = VfxParticleMaskShape.Shard,
            MotionPattern = ParticleMotionPattern.ShockwaveVector,
            Count = 14,
            LifetimeMinSeconds = 0.34f,
            LifetimeMaxSeconds = 0.74f,
            SizeMin = 0.10f,
            SizeMax = 0.24f,
            BlendMode = VfxBlendMode.Additive,
            AlphaAdditive = 0.82f,
            SpawnOffset = new VfxVec3(0, 0.04f, 0),
            PositionJitter = new VfxVec3(0.95f, 0.03f, 0.95f),
            GravityY = -3.5f,
            Drag = 0.9f,
            ShapeKind = VfxParticleShapeKind.VelocityAligned,
            VelocityStretchFactor = 2.2f,
            ColorStops = VfxColorMath.HsvGradient(new VfxColor(0.85f, 0.98f, 1f, 0.82f), new VfxColor(0.18f, 0.42f, 1f, 0f), 3)
        }, VfxLayerPriority.Core, VfxQualityTier.Performance));

        // Mist from the 18-particle Smoke preset, switched to SmokeCurl. It is spread 0.9 in x and
        // z but only 0.08 in y and starts at alpha 0.32.
        effect.Layers.Add(VfxCatalogBuilders.ParticleLayer("frost-impact.mist", ParticleEmitterPresets.Smoke("frost-impact.mist", 18) with
        {
            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.SmokeCurl),
            MaskShape = VfxParticleMaskShape.SmokeCurl,
            LifetimeMinSeconds = 0.9f,
            LifetimeMaxSeconds = 1.7f,
            SizeMin = 0.32f,
            SizeMax = 0.95f,
            SpawnOffset = new VfxVec3(0, 0.12f, 0),
            PositionJitter = new VfxVec3(0.9f, 0.08f, 0.9f),
            VelocityBase = new VfxVec3(0, 0.26f, 0),
            VelocitySpread = new VfxVec3(0.28f, 0.16f, 0.28f),
            BendStrength = 0.45f,
            ColorStops = [new VfxColorStop(0f, new VfxColor(0.52f, 0.80f, 1f, 0.32f)), new VfxColorStop(1f, VfxColor.Transparent)]
        }, VfxLayerPriority.Accent, VfxQualityTier.Balanced));

        // Shards from the 20-particle Shard preset, launched upward at 1.15 under gravity -2.3 and
        // spinning 180 degrees per second, with AnalogousRamp stops.
        effect.Layers.Add(VfxCatalogBuilders.ParticleLayer("frost-impact.shards", ParticleEmitterPresets.Shard("frost-impact.shards", 20) with
        {
            LifetimeMinSeconds = 0.45f,
            LifetimeMaxSeconds = 1.15f,
            PositionJitter = new VfxVec3(0.55f, 0.18f, 0.55f),
            VelocityBase = new VfxVec3(0, 1.15f, 0),
            VelocitySpread = new VfxVec3(1.7f, 1.0f, 1.7f),
            GravityY = -2.3f,
            SpinDegreesPerSecond = 180f,
            ColorStops = VfxColorMath.AnalogousRamp(new VfxColor(0.70f, 0.92f, 1f, 0.86f), 18f, 4)
        }, VfxLayerPriority.Important, VfxQualityTier.Performance));

        // Light at y 0.7 with keys 1.55 at 0, 0.62 at 0.18 and 0 at 1. The color, peak 4 and
        // radius 13 repeat LightLayer's arguments.
        effect.Layers.Add(VfxCatalogBuilders.LightLayer("frost-impact.light", new VfxTimeline(0f, 0.82f, 0.015f, 0.5f), new VfxColor(0.72f, 0.94f, 1f, 1f), 4f, 13f, new VfxVec3(0, 0.7f, 0)) with
        {
            Light = new LightLayerSpec { Color = new VfxColor(0.72f, 0.94f, 1f, 1f), PeakIntensity = 4f, Radius = 13f, IntensityCurve = { new VfxFloatKey(0f, 1.55f), new VfxFloatKey(0.18f, 0.62f), new VfxFloatKey(1f, 0f) } }
        });

        return effect;
    }

    /// <summary>
    /// Shatter payload spawned by GlassPrison at 0.78: a flash, 30 shards, 14 glints and a light,
    /// on the glass-prism palette.
    /// </summary>
    private static VfxEffectSpec ChildGlassPrisonShatter()
    {
        var effect = new VfxEffectSpec
        {
            Id = "child.glass.prison-shatter",
            Category = "child.payload",
            DurationSeconds = 1.55f,
            QualityTier = VfxQualityTier.Quality,
            PaletteId = "glass-prism",
            PrimaryColor = new VfxColor(0.80f, 0.96f, 1.00f, 0.92f),
            SecondaryColor = new VfxColor(0.22f, 0.48f, 1.00f, 0.40f),
            IntensityScale = 1.35f
        };

        // Flash sphere with no position argument, so it keeps MeshLayer's default position. The
        // other payload flashes pass y values from 0.35 to 0.55.
        effect.Layers.Add(VfxCatalogBuilders.MeshLayer("glass-shatter.flash", VfxMeshKind.Sphere, new VfxTimeline(0f, 0.25f, 0.015f, 0.16f), new VfxColor(0.95f, 1.00f, 1.00f, 0.82f), VfxColor.Transparent, VfxBlendMode.Additive, scale: new VfxVec3(1.25f, 1.25f, 1.25f), quality: VfxQualityTier.Performance, fadeStyle: VfxMeshFadeStyle.Scale, groundConform: false));
        // Thirty shards with SpeedVariance 0.55, spin 240 degrees per second and SpinSpeedJitter
        // 0.8. HsvGradient with a trailing 4 builds the stops.
        effect.Layers.Add(VfxCatalogBuilders.ParticleLayer("glass-shatter.shards", ParticleEmitterPresets.Shard("glass-shatter.shards", 30) with
        {
            LifetimeMinSeconds = 0.38f,
            LifetimeMaxSeconds = 1.10f,
            PositionJitter = new VfxVec3(0.35f, 0.35f, 0.35f),
            VelocityBase = new VfxVec3(0, 0.25f, 0),
            VelocitySpread = new VfxVec3(2.35f, 1.65f, 2.35f),
            SpeedVariance = 0.55f,
            GravityY = -2.5f,
            SpinDegreesPerSecond = 240f,
            SpinSpeedJitter = 0.8f,
            ColorStops = VfxColorMath.HsvGradient(new VfxColor(0.88f, 1.00f, 1.00f, 0.94f), new VfxColor(0.24f, 0.52f, 1.00f, 0f), 4)
        }, VfxLayerPriority.Core, VfxQualityTier.Performance));
        // Glints from the 14-particle Mote preset, switched to GlowOrb, with spread 1.1, 0.8 and
        // 1.1 and a Balanced tier tag.
        effect.Layers.Add(VfxCatalogBuilders.ParticleLayer("glass-shatter.glints", ParticleEmitterPresets.Mote("glass-shatter.glints", 14) with
        {
            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.GlowOrb),
            MaskShape = VfxParticleMaskShape.GlowOrb,
            LifetimeMinSeconds = 0.18f,
            LifetimeMaxSeconds = 0.62f,
            PositionJitter = new VfxVec3(0.8f, 0.55f, 0.8f),
            VelocitySpread = new VfxVec3(1.1f, 0.8f, 1.1f),
            ColorStops = VfxColorMath.HsvGradient(new VfxColor(1.00f, 1.00f, 1.00f, 0.85f), new VfxColor(0.38f, 0.62f, 1.00f, 0f), 3)
        }, VfxLayerPriority.Accent, VfxQualityTier.Balanced));
        // Light at the zero vector with keys 1.4, then 0.65 at 0.16, then 0.
        effect.Layers.Add(VfxCatalogBuilders.LightLayer("glass-shatter.light", new VfxTimeline(0f, 0.7f, 0.015f, 0.45f), new VfxColor(0.85f, 0.96f, 1f, 1f), 3.3f, 10f, VfxVec3.Zero) with
        {
            Light = new LightLayerSpec { Color = new VfxColor(0.85f, 0.96f, 1f, 1f), PeakIntensity = 3.3f, Radius = 10f, IntensityCurve = { new VfxFloatKey(0f, 1.4f), new VfxFloatKey(0.16f, 0.65f), new VfxFloatKey(1f, 0f) } }
        });

        return effect;
    }

    /// <summary>
    /// Burst payload spawned by RadiantPillar at 0.11: a flash, a ground ring, rising dust and a
    /// light, in the Balanced tier.
    /// </summary>
    private static VfxEffectSpec ChildRadiantPillarBurst()
    {
        var effect = new VfxEffectSpec
        {
            Id = "child.radiant.pillar-burst",
            Category = "child.payload",
            DurationSeconds = 1.35f,
            QualityTier = VfxQualityTier.Balanced,
            PaletteId = "radiant-gold",
            PrimaryColor = new VfxColor(1f, 0.86f, 0.38f, 0.92f),
            SecondaryColor = new VfxColor(1f, 0.55f, 0.14f, 0.40f),
            IntensityScale = 1.30f
        };

        // Flash sphere at y 0.35 with unit scale, smaller than the other payload flashes' 1.25 and
        // 1.5.
        effect.Layers.Add(VfxCatalogBuilders.MeshLayer("radiant-burst.flash", VfxMeshKind.Sphere, new VfxTimeline(0f, 0.28f, 0.015f, 0.18f), new VfxColor(1f, 0.96f, 0.70f, 0.82f), new VfxColor(1f, 0.55f, 0.12f, 0.03f), VfxBlendMode.Additive, position: new VfxVec3(0, 0.35f, 0), scale: new VfxVec3(1f, 1f, 1f), quality: VfxQualityTier.Performance, fadeStyle: VfxMeshFadeStyle.Scale, groundConform: false));
        // Ring of 12 DitherMote particles on ShockwaveVector motion, with flat jitter: 0.65 in x
        // and z against 0.04 in y.
        effect.Layers.Add(VfxCatalogBuilders.ParticleLayer("radiant-burst.ring", new ParticleEmitterSpec
        {
            Id = "radiant-burst.ring",
            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.DitherMote),
            MaskShape = VfxParticleMaskShape.DitherMote,
            MotionPattern = ParticleMotionPattern.ShockwaveVector,
            Count = 12,
            LifetimeMinSeconds = 0.36f,
            LifetimeMaxSeconds = 0.72f,
            SizeMin = 0.10f,
            SizeMax = 0.20f,
            BlendMode = VfxBlendMode.Additive,
            AlphaAdditive = 0.62f,
            PositionJitter = new VfxVec3(0.65f, 0.04f, 0.65f),
            ColorStops = VfxColorMath.HsvGradient(new VfxColor(1f, 0.88f, 0.42f, 0.75f), new VfxColor(1f, 0.58f, 0.16f, 0f), 3)
        }, VfxLayerPriority.Important, VfxQualityTier.Performance));

        // Dust from the 16-particle Mote preset, switched to GlowOrb, rising at 0.65 with
        // BendStrength 0.3 and AnalogousRamp stops.
        effect.Layers.Add(VfxCatalogBuilders.ParticleLayer("radiant-burst.dust", ParticleEmitterPresets.Mote("radiant-burst.dust", 16) with
        {
            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.GlowOrb),
            MaskShape = VfxParticleMaskShape.GlowOrb,
            LifetimeMinSeconds = 0.45f,
            LifetimeMaxSeconds = 1.0f,
            SizeMin = 0.05f,
            SizeMax = 0.14f,
            PositionJitter = new VfxVec3(0.7f, 0.12f, 0.7f),
            VelocityBase = new VfxVec3(0, 0.65f, 0),
            VelocitySpread = new VfxVec3(0.3f, 0.35f, 0.3f),
            BendStrength = 0.3f,
            ColorStops = VfxColorMath.AnalogousRamp(new VfxColor(1f, 0.84f, 0.38f, 0.72f), 18f, 4)
        }, VfxLayerPriority.Accent, VfxQualityTier.Performance));

        // The curve goes from 1.3 to 0.7 at 0.22 to 0, with an EndColor. The color, peak 3.8 and
        // radius 12 repeat LightLayer's arguments.
        effect.Layers.Add(VfxCatalogBuilders.LightLayer("radiant-burst.light", new VfxTimeline(0f, 0.75f, 0.015f, 0.45f), new VfxColor(1f, 0.84f, 0.4f, 1f), 3.8f, 12f, new VfxVec3(0, 0.7f, 0)) with
        {
            Light = new LightLayerSpec { Color = new VfxColor(1f, 0.84f, 0.4f, 1f), PeakIntensity = 3.8f, Radius = 12f, IntensityCurve = { new VfxFloatKey(0f, 1.3f), new VfxFloatKey(0.22f, 0.7f), new VfxFloatKey(1f, 0f) }, EndColor = new VfxColor(1f, 0.62f, 0.2f, 1f) }
        });

        return effect;
    }
}
