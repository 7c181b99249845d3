/*
 * Rewrites electrical beam effects in place. Apply turns the core, glow and identity beam meshes
 * of three specific skills into additive lightning strips, while Laser turns any effect's beam
 * meshes into premultiplied laser beams and adds the shader parameters those beams read. Both walk
 * the layer list once and build a replacement list of copied, modified layers. They then swap it
 * into the same effect instance they return. LightningStripSpec carries the strip settings that
 * LightningStripEvaluator later clamps and samples.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace StrideVfxForge.Core;

/// <summary>
/// Defaults apply unless set, and Apply overrides only Branches, to 3. The evaluator clamps Nodes
/// from 8 up to a per-quality cap and limits Branches by level and quality. It also clamps
/// Displacement to 0 through .4 and RefreshHz to 1 through 60.
/// </summary>
public sealed record LightningStripSpec
{
    public int Nodes { get; init; } = 40;
    public int Branches { get; init; } = 2;
    public float Displacement { get; init; } = .18f;
    public float RefreshHz { get; init; } = 24f;
}

/// <summary>
/// Converts the beam bodies of electrical skills into lightning strips or laser beams.
/// </summary>
internal static class ElectricalStripAuthoring
{
    public static VfxEffectSpec Apply(VfxEffectSpec effect)
    {
        // Any other effect comes back untouched, as the same instance.
        if (effect.Id != "aldeto.skill.arcbeam" && effect.Id != "aldeto.skill.stormlink"
            && effect.Id != "aldeto.skill.stormlink-wire") return effect;
        var layers = new List<VfxLayerSpec>();
        foreach (var layer in effect.Layers)
        {
            // Non-beam layers are kept, except ones whose Id starts with channel.flow, which are
            // dropped.
            if (layer.Mesh is not { MeshKind: VfxMeshKind.Beam } mesh)
            {
                if (!layer.Id.StartsWith("channel.flow", StringComparison.Ordinal)) layers.Add(layer);
                continue;
            }
            bool core = layer.Id is "beam.core" or "storm.core" or "channel.filament0";
            bool glow = layer.Id is "beam.glow" or "storm.glow" or "channel.sheath";
            bool identity = layer.Id.StartsWith("identity.", StringComparison.Ordinal) || layer.Id == "storm.second-filament";
            // Beam layers matching none of the three roles are dropped.
            if (core || glow || identity)
            {
                // Widths are core .020, glow .065 and identity .015; each replaces the X and Z
                // scale.
                float width = core ? .020f : glow ? .065f : .015f;
                var shader = VfxCatalogBuilders.Shader("ForgeLightningStripShader", "beam",
                    "Assets/Shaders/ForgeLightningStripShader.sdsl");
                shader = core ? VfxCatalogBuilders.WithForwarded(shader, "coreColor", "intensity", "hotMix")
                    : VfxCatalogBuilders.WithForwarded(shader, "coreColor", "hotMix");
                if (glow) shader.ShaderParams["intensity"] = .28f;
                // Mesh is rebuilt from scratch, so only the listed mesh fields carry over.
                // MinLevel becomes 1 except for identity layers, which keep their own.
                layers.Add(layer with
                {
                    MinLevel = identity ? layer.MinLevel : 1,
                    Transform = layer.Transform with { Scale = layer.Transform.Scale with { X = width, Z = width } },
                    Mesh = new MeshLayerSpec
                    {
                        MeshKind = VfxMeshKind.LightningStrip,
                        Lightning = new LightningStripSpec { Branches = 3 },
                        StartColor = mesh.StartColor, EndColor = mesh.EndColor, Shader = shader,
                        BlendMode = VfxBlendMode.Additive, FadeStyle = VfxMeshFadeStyle.Alpha,
                        GrowthSeconds = mesh.GrowthSeconds, GrowthEase = mesh.GrowthEase,
                    },
                });
            }
        }
        // The new list is swapped in only after the loop, because the loop enumerates
        // effect.Layers itself.
        effect.Layers.Clear();
        effect.Layers.AddRange(layers);
        return effect;
    }

    /// <summary>
    /// Unlike Apply, this checks no effect Id. coreColor is added only when absent, defaulting to
    /// PrimaryColor, while intensity and hotMix overwrite any existing definitions. pathStart,
    /// pathSpan and startFade are appended with no check.
    /// </summary>
    public static VfxEffectSpec Laser(VfxEffectSpec effect)
    {
        if (!effect.Parameters.Any(p => p.Name == "coreColor")) effect.Parameters.Add(VfxCatalogBuilders.ColorParam("coreColor", effect.PrimaryColor));
        foreach (var (name, value) in new[] {
            ("intensity", VfxCatalogBuilders.FloatParam("intensity", .65f, .2f, 1.4f)),
            ("hotMix", VfxCatalogBuilders.FloatParam("hotMix", .12f, 0, 1)),
        })
        {
            int existing = effect.Parameters.FindIndex(p => p.Name == name);
            if (existing < 0) effect.Parameters.Add(value); else effect.Parameters[existing] = value;
        }
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("pathStart", 0, 0, 1));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("pathSpan", 1, 0, 1));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("startFade", .015f, 0, .1f));
        var layers = new List<VfxLayerSpec>();
        foreach (var layer in effect.Layers)
        {
            if (layer.Mesh is not { MeshKind: VfxMeshKind.Beam } mesh)
            {
                // Non-beam layers survive only as beam.path-light or identity layers.
                if (layer.Id == "beam.path-light" || layer.Id.StartsWith("identity.", StringComparison.Ordinal)) layers.Add(layer);
                continue;
            }
            bool core = layer.Id is "channel.filament0" or "beam.core";
            bool outer = layer.Id is "channel.sheath" or "beam.glow";
            bool identity = layer.Id.StartsWith("identity.", StringComparison.Ordinal);
            if (!core && !outer && !identity) continue;
            var shader = VfxCatalogBuilders.WithForwarded(VfxCatalogBuilders.Shader("ForgeBeamCoreShader", "beam",
                "Assets/Shaders/ForgeBeamCoreShader.sdsl"), "coreColor", "intensity", "hotMix", "pathStart", "pathSpan", "startFade");
            // Core gets .5 opacity and .045 width, outer .08 and .16, identity .035 and .02.
            shader.ShaderParams["opacity"] = core ? .5f : outer ? .08f : .035f;
            shader.ShaderParams["endFadeStart"] = .8f;
            float width = core ? .045f : outer ? .16f : .02f;
            layers.Add(layer with
            {
                MinLevel = identity ? layer.MinLevel : 1,
                Transform = layer.Transform with { Scale = layer.Transform.Scale with { X = width, Z = width } },
                Mesh = new MeshLayerSpec { MeshKind = VfxMeshKind.Beam, Shader = shader, StartColor = mesh.StartColor,
                    EndColor = mesh.EndColor, BlendMode = VfxBlendMode.AlphaPremultiplied, FadeStyle = VfxMeshFadeStyle.Alpha,
                    GrowthSeconds = .035f, GrowthEase = mesh.GrowthEase },
            });
        }
        effect.Layers.Clear();
        effect.Layers.AddRange(layers);
        return effect;
    }
}
