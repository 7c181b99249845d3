/*
 * Checks a VFX effect spec and collects findings into one VfxValidationResult. Each finding has a
 * severity, a code, a message and usually a dotted path such as "layers[2].particle.count".
 * Validate walks the whole spec. It first rejects null structure in a single pass and returns
 * early, so the later helpers can dereference lists and nested curves without their own guards. It
 * then checks effect fields, intent, budget, parameters, each layer, proxies and events, in that
 * order. The private helpers share no state: each appends to the result it is given and builds
 * child paths from the parent path. ResolveParticleCapacity applies the same 48-particle burst cap
 * that ValidateParticle warns about.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace StrideVfxForge.Core;

public static class VfxSpecValidator
{
    public static VfxValidationResult Validate(VfxEffectSpec spec)
    {
        // The result is created before any check, so a null spec still returns a result holding
        // one error instead of throwing.
        var result = new VfxValidationResult();
        if (spec is null)
        {
            result.Add(VfxValidationSeverity.Error, "effect.null", "Effect spec is null.");
            return result;
        }

        // One guard covers every reference that later code dereferences without checking: the four
        // top-level lists, each layer and its Controls entries, and the curves of whichever
        // Motion, Particle or Light payloads are present. It also covers parameter defaults, event
        // parameter values and proxy scale curves. If any of these is null, the method returns
        // with this single error and skips every other check. Mesh, material, fullscreen and
        // shader payloads are not covered here; ValidateLayerPayload and ValidateShader test those
        // for null themselves.
        if (spec.Layers is null ||
            spec.Parameters is null ||
            spec.Events is null ||
            spec.Proxies is null ||
            spec.Layers.Any(static l => !(
                l is not null &&
                l.Controls is not null &&
                !l.Controls.Any(static c => c is null) &&
                (l.Motion is null || l.Motion.Waypoints is not null) &&
                (l.Particle is null || (l.Particle.ColorStops is not null && l.Particle.SizeCurve is not null && l.Particle.SpinCurve is not null)) &&
                (l.Light is null || l.Light.IntensityCurve is not null))) ||
            spec.Parameters.Any(static p => p is null || p.DefaultValue is null) ||
            spec.Events.Any(static e => e is null || e.Parameters is null || e.Parameters.Values.Any(static v => v is null)) ||
            spec.Proxies.Any(static p => p is null || p.ScaleCurve is null))
        {
            result.Add(VfxValidationSeverity.Error, "effect.structure.null", "Required collections and entries cannot be null.");
            return result;
        }

        if (string.IsNullOrWhiteSpace(spec.Id))
        {
            result.Add(VfxValidationSeverity.Error, "effect.id.empty", "Effect id is required.", "id");
        }

        // Only schema version 1 is accepted; any other number is an error, but checking continues
        // so other findings are still reported.
        if (spec.SchemaVersion != 1)
        {
            result.Add(VfxValidationSeverity.Error, "effect.schema.unsupported", "Effect schema is unsupported.", "schemaVersion");
        }

        // The IsFinite test is needed because NaN <= 0 is false, so a NaN duration would pass the
        // plain comparison alone.
        if (!float.IsFinite(spec.DurationSeconds) || spec.DurationSeconds <= 0f)
        {
            result.Add(VfxValidationSeverity.Error, "effect.duration.invalid", "Effect duration must be a finite value greater than zero.", "durationSeconds");
        }

        // Intent checks compare against DurationSeconds even when the duration was just flagged; a
        // negative duration makes any non-negative peak fall outside it.
        ValidateIntent(spec, result);

        ValidateBudget(spec.Budget, result);
        ValidateParameters(spec.Parameters, result, "parameters");
        // An empty layer list is only a warning: the effect still validates and the loop below
        // does nothing.
        if (spec.Layers.Count == 0)
        {
            result.Add(VfxValidationSeverity.Warning, "effect.layers.empty", "Effect has no layers.", "layers");
        }

        // Layer ids are compared case-insensitively, so "Glow" and "glow" count as duplicates;
        // ValidateProxies resolves FollowLayerId with the same ordinal-ignore-case rule.
        var layerIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < spec.Layers.Count; index++)
        {
            var layer = spec.Layers[index];
            var path = $"layers[{index}]";
            // A blank id is reported as empty and never enters the set, so several blank ids give
            // several "empty" errors and no "duplicate" error.
            if (string.IsNullOrWhiteSpace(layer.Id))
            {
                result.Add(VfxValidationSeverity.Error, "layer.id.empty", "Layer id is required.", path + ".id");
            }
            else if (!layerIds.Add(layer.Id))
            {
                result.Add(VfxValidationSeverity.Error, "layer.id.duplicate", $"Duplicate layer id '{layer.Id}'.", path + ".id");
            }

            // Each layer timeline duration is checked on its own and is not compared with the
            // effect duration.
            if (layer.Timeline.DurationSeconds <= 0f)
            {
                result.Add(VfxValidationSeverity.Error, "layer.timeline.duration.invalid", "Layer duration must be greater than zero.", path + ".timeline.durationSeconds");
            }

            // Payload and control checks run for every layer even when its id failed, so one layer
            // can collect findings from several helpers.
            ValidateLayerPayload(layer, result, path);
            ValidateLayerControls(layer, result, path + ".controls");
            // Motion is optional; when present, its Waypoints are already known to be non-null
            // from the structural guard.
            if (layer.Motion is not null)
            {
                ValidateMotion(layer.Motion, result, path + ".motion");
            }

            // All three axes share one error whose path names the vector, not the failing
            // component.
            if (!float.IsFinite(layer.AngularVelocityDegrees.X) || !float.IsFinite(layer.AngularVelocityDegrees.Y) || !float.IsFinite(layer.AngularVelocityDegrees.Z))
            {
                result.Add(VfxValidationSeverity.Error, "layer.angularVelocity.invalid", "AngularVelocityDegrees must be finite.", path + ".angularVelocityDegrees");
            }
        }

        // ValidateProxies finds layers itself instead of using layerIds, so a proxy following a
        // duplicated layer id resolves to the first matching layer in list order.
        ValidateProxies(spec, result);

        // Event ids are only checked for blankness; unlike layers, parameters and proxies,
        // duplicates are not detected.
        for (var index = 0; index < spec.Events.Count; index++)
        {
            var timedEvent = spec.Events[index];
            var path = $"events[{index}]";
            if (string.IsNullOrWhiteSpace(timedEvent.Id))
            {
                result.Add(VfxValidationSeverity.Error, "event.id.empty", "Event id is required.", path + ".id");
            }

            // Both ends are inclusive: 0 and 1 pass, while -0.01 or 1.01 fail.
            if (timedEvent.NormalizedTime is < 0f or > 1f)
            {
                result.Add(VfxValidationSeverity.Error, "event.time.invalid", "Event NormalizedTime must be within [0, 1].", path + ".normalizedTime");
            }

            // A target is required only for SpawnEffect, and only its presence is checked, not
            // whether it names a known effect.
            if (timedEvent.Action == VfxEventAction.SpawnEffect && string.IsNullOrWhiteSpace(timedEvent.TargetEffectId))
            {
                result.Add(VfxValidationSeverity.Error, "event.target.missing", "SpawnEffect events require TargetEffectId.", path + ".targetEffectId");
            }
        }

        return result;
    }

    /// <summary>
    /// Intent fields are advisory, never load-blocking: a non-conforming cast must
    /// still open (documents are stakeholder input). The valid-e2e corpus is the
    /// backstop that keeps these warnings off the catalog.
    /// </summary>
    private static void ValidateIntent(VfxEffectSpec spec, VfxValidationResult result)
    {
        // A missing Intent skips both intent rules, so specs without one never get the peak error
        // or the contact-beat warning.
        if (spec.Intent is null)
        {
            return;
        }

        // The range is inclusive: with DurationSeconds 2, a peak of 0 or exactly 2 passes and 2.1
        // fails.
        if (spec.Intent.PeakSeconds < 0f || spec.Intent.PeakSeconds > spec.DurationSeconds)
        {
            result.Add(VfxValidationSeverity.Error, "effect.intent.peak.invalid", "Intent peak must fall within the effect duration.", "intent.peakSeconds");
        }

        // Definition of done: a contact beat is REQUIRED at Strike+ importance,
        // which in the data is an authored contact-timed ChildEffect layer (the
        // round's flash) — not an expand-to-peak hit proxy, which reads only when it
        // is far smaller than the strike burst and is absent on escalated variants
        // whose peak timeline differs. Advisory warning, never load-blocking:
        // ultimates have no round flash by design; the corpus is the backstop.
        if (spec.Intent.Importance >= VfxImportanceTier.NormalHit &&
            !spec.Layers.Any(static layer => layer.Beat == VfxBeatKind.Contact))
        {
            // The tier test relies on the enum's numeric order. Any layer whose Beat is Contact
            // clears the warning, whatever its Kind.
            result.Add(VfxValidationSeverity.Warning, "effect.intent.contact.missing", "Combat effects should include an explicit contact beat.", "layers");
        }
    }

    /// <summary>
    /// Burst (non-looping) emitters have Count clamped into [1, 48], so 0 becomes 1 and 120 becomes
    /// 48. Looping emitters only get a floor of 1, so 500 stays 500 and -3 becomes 1. The 48
    /// matches the threshold of the "particle.count.clamped" warning in ValidateParticle.
    /// </summary>
    public static int ResolveParticleCapacity(ParticleEmitterSpec spec)
    {
        if (!spec.Looping)
        {
            return Math.Clamp(spec.Count, 1, 48);
        }

        return Math.Max(1, spec.Count);
    }

    private static void ValidateBudget(VfxBudgetSpec budget, VfxValidationResult result)
    {
        // Zero active instances is rejected, while layer budgets below accept zero and fail only
        // when negative.
        if (budget.MaxActiveInstances <= 0)
        {
            result.Add(VfxValidationSeverity.Error, "budget.maxActive.invalid", "MaxActiveInstances must be greater than zero.", "budget.maxActiveInstances");
        }

        // Both layer budgets share one error and the plain "budget" path, so the finding does not
        // say which limit was negative.
        if (budget.MaxParticleLayers < 0 || budget.MaxMeshLayers < 0)
        {
            result.Add(VfxValidationSeverity.Error, "budget.layers.invalid", "Layer budgets cannot be negative.", "budget");
        }

        if (budget.MaxDistance <= 0f)
        {
            result.Add(VfxValidationSeverity.Error, "budget.distance.invalid", "MaxDistance must be greater than zero.", "budget.maxDistance");
        }
    }

    /// <summary>
    /// Serves both the effect parameters and each shader's ParameterSchema, and the path prefix
    /// tells them apart, e.g. "layers[0].mesh.shader.parameterSchema[2]". Names are unique
    /// case-insensitively within one call only, so an effect parameter and a shader parameter may
    /// share a name. The index is counted by hand because the input is any IEnumerable.
    /// </summary>
    private static void ValidateParameters(IEnumerable<VfxParameterDefinition> parameters, VfxValidationResult result, string path)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var index = 0;
        foreach (var parameter in parameters)
        {
            var itemPath = $"{path}[{index}]";
            if (string.IsNullOrWhiteSpace(parameter.Name))
            {
                result.Add(VfxValidationSeverity.Error, "parameter.name.empty", "Parameter name is required.", itemPath + ".name");
            }
            else if (!names.Add(parameter.Name))
            {
                result.Add(VfxValidationSeverity.Error, "parameter.name.duplicate", $"Duplicate parameter '{parameter.Name}'.", itemPath + ".name");
            }

            // DefaultValue is non-null here because both callers guard it first: Validate's
            // structural check and ValidateShader's own guard.
            if (parameter.DefaultValue.Type != parameter.Type)
            {
                result.Add(VfxValidationSeverity.Error, "parameter.default.type", $"Default value type must be {parameter.Type}.", itemPath + ".defaultValue");
            }

            // Min and Max are nullable, and the pattern binds a value only when one is set, so an
            // unset bound is never an error.
            if (parameter.Min is { } minimum && !float.IsFinite(minimum))
            {
                result.Add(VfxValidationSeverity.Error, "parameter.range.invalid", $"Parameter '{parameter.Name}' Min must be finite.", itemPath + ".min");
            }

            if (parameter.Max is { } maximum && !float.IsFinite(maximum))
            {
                result.Add(VfxValidationSeverity.Error, "parameter.range.invalid", $"Parameter '{parameter.Name}' Max must be finite.", itemPath + ".max");
            }

            // Ordering is compared only when both bounds are set and finite, so an infinite bound
            // yields just its own error above. Min 5 with Max 2 fails at ".min"; Min 2 with Max 2
            // passes.
            if (parameter is { Min: { } lo, Max: { } hi } && float.IsFinite(lo) && float.IsFinite(hi) && lo > hi)
            {
                result.Add(VfxValidationSeverity.Error, "parameter.range.invalid", $"Parameter '{parameter.Name}' Min ({lo}) must not exceed Max ({hi}).", itemPath + ".min");
            }

            index++;
        }
    }

    private static void ValidateLayerPayload(VfxLayerSpec layer, VfxValidationResult result, string path)
    {
        // Each handled Kind requires its matching payload; payloads belonging to other kinds on
        // the same layer are not examined. Any Kind not listed, and a ChildEffect layer with a
        // non-blank id, add nothing.
        switch (layer.Kind)
        {
            case VfxLayerKind.Particle:
                if (layer.Particle is null)
                {
                    result.Add(VfxValidationSeverity.Error, "layer.particle.missing", "Particle layer requires Particle spec.", path + ".particle");
                }
                else
                {
                    ValidateParticle(layer.Particle, result, path + ".particle");
                }
                break;
            case VfxLayerKind.Mesh:
                if (layer.Mesh is null)
                {
                    result.Add(VfxValidationSeverity.Error, "layer.mesh.missing", "Mesh layer requires Mesh spec.", path + ".mesh");
                }
                else
                {
                    // The mesh shader is optional, so it is validated only when set. Material and
                    // fullscreen shaders below are passed in unconditionally, and ValidateShader
                    // reports a null one as a structural error.
                    if (layer.Mesh.Shader is not null)
                    {
                        ValidateShader(layer.Mesh.Shader, result, path + ".mesh.shader");
                    }

                    // Alpha fade without a shader is only a warning, whereas the Multiply/Screen
                    // case below is an error.
                    if (layer.Mesh.FadeStyle == VfxMeshFadeStyle.Alpha && layer.Mesh.Shader is null)
                    {
                        result.Add(VfxValidationSeverity.Warning, "layer.mesh.fadeStyle.noShader", "FadeStyle.Alpha needs a shader with a Dissolve member to fade smoothly; a shaderless mesh only steps through its material ladder.", path + ".mesh.fadeStyle");
                    }

                    // The "or" pattern tests BlendMode against both values; any other blend mode
                    // is allowed on a shaderless mesh.
                    if (layer.Mesh.Shader is null &&
                        layer.Mesh.BlendMode is VfxBlendMode.Multiply or VfxBlendMode.Screen)
                    {
                        result.Add(VfxValidationSeverity.Error, "layer.mesh.blendMode.needsShader", "A Multiply/Screen mesh needs a shader: without a per-pixel mask it darkens or brightens its entire primitive silhouette as a hard-edged blob.", path + ".mesh.blendMode");
                    }

                    // Runs for every mesh layer, including ones with GroundConform off, which can
                    // still receive the suggestion warning.
                    ValidateGroundConform(layer, layer.Mesh, result, path);
                }
                break;
            case VfxLayerKind.Material:
                if (layer.Material is null)
                {
                    result.Add(VfxValidationSeverity.Error, "layer.material.missing", "Material layer requires Material spec.", path + ".material");
                }
                else
                {
                    ValidateShader(layer.Material.Shader, result, path + ".material.shader");
                    // A material layer that can neither reach a renderer nor fall
                    // back to a mesh is dead authoring: it draws nothing.
                    if (string.IsNullOrWhiteSpace(layer.Material.TargetTag) && layer.Material.FallbackMeshKind is null)
                    {
                        // A non-blank TargetTag or any FallbackMeshKind value is enough to clear
                        // this warning.
                        result.Add(VfxValidationSeverity.Warning, "layer.material.unreachable", "Material layer has neither a TargetTag to bind to nor a fallback mesh, so it can never draw anything.", path + ".material.targetTag");
                    }

                    // Inclusive on both ends: a scale of 0 or 1 passes, -0.1 or 1.1 fails.
                    if (layer.Material.FallbackOpacityScale is < 0f or > 1f)
                    {
                        result.Add(VfxValidationSeverity.Error, "layer.material.fallbackOpacity.invalid", "Material fallback opacity scale must be between 0 and 1.", path + ".material.fallbackOpacityScale");
                    }
                }
                break;
            case VfxLayerKind.Fullscreen:
                if (layer.Fullscreen is null)
                {
                    result.Add(VfxValidationSeverity.Error, "layer.fullscreen.missing", "Fullscreen layer requires Fullscreen spec.", path + ".fullscreen");
                }
                else
                {
                    ValidateShader(layer.Fullscreen.Shader, result, path + ".fullscreen.shader");
                    if (layer.Fullscreen.FallbackOpacityScale is < 0f or > 1f)
                    {
                        result.Add(VfxValidationSeverity.Error, "layer.fullscreen.fallbackOpacity.invalid", "Fullscreen fallback opacity scale must be between 0 and 1.", path + ".fullscreen.fallbackOpacityScale");
                    }
                }
                break;
            case VfxLayerKind.Light:
                if (layer.Light is null)
                {
                    result.Add(VfxValidationSeverity.Error, "layer.light.missing", "Light layer requires Light spec.", path + ".light");
                }
                else
                {
                    ValidateLight(layer.Light, result, path + ".light");
                }
                break;
            // The when clause makes this case match only a blank ChildEffectId; the id is never
            // checked against other effects.
            case VfxLayerKind.ChildEffect when string.IsNullOrWhiteSpace(layer.ChildEffectId):
                result.Add(VfxValidationSeverity.Error, "layer.child.missing", "Child effect layer requires ChildEffectId.", path + ".childEffectId");
                break;
        }
    }

    private static void ValidateLayerControls(VfxLayerSpec layer, VfxValidationResult result, string path)
    {
        // Controls and their entries are non-null here, guaranteed by Validate's structural guard.
        for (var index = 0; index < layer.Controls.Count; index++)
        {
            var control = layer.Controls[index];
            var itemPath = $"{path}[{index}]";
            if (string.IsNullOrWhiteSpace(control.ParameterName))
            {
                result.Add(VfxValidationSeverity.Error, "layer.control.parameter.missing", "Layer control requires ParameterName.", itemPath + ".parameterName");
            }

            // Only the None value is rejected; any other Targets value passes.
            if (control.Targets == VfxControlTarget.None)
            {
                result.Add(VfxValidationSeverity.Error, "layer.control.target.missing", "Layer control requires at least one target.", itemPath + ".targets");
            }

            // Both multipliers must be strictly positive and Min may equal Max. Examples: 0.5..2
            // and 1..1 pass; 2..0.5 and 0..1 fail. All report at the control's own path.
            if (control.MinMultiplier <= 0f || control.MaxMultiplier <= 0f || control.MinMultiplier > control.MaxMultiplier)
            {
                result.Add(VfxValidationSeverity.Error, "layer.control.multiplier.invalid", "Layer control multipliers must be positive and ordered.", itemPath);
            }
        }
    }

    private static void ValidateParticle(ParticleEmitterSpec particle, VfxValidationResult result, string path)
    {
        if (string.IsNullOrWhiteSpace(particle.Id))
        {
            result.Add(VfxValidationSeverity.Error, "particle.id.empty", "Particle emitter id is required.", path + ".id");
        }

        if (particle.BlendMode is VfxBlendMode.Multiply or VfxBlendMode.Screen or VfxBlendMode.AlphaStraight)
        {
            // Three blend modes are rejected for particles; the message tells the author how such
            // a layer will render instead.
            result.Add(VfxValidationSeverity.Error, "layer.particle.blendMode.unsupported", $"Particle layers cannot honour BlendMode.{particle.BlendMode} — the particle path only lerps between premultiplied and additive. It will render as AlphaPremultiplied. Declare Additive or AlphaPremultiplied, or use a mesh layer.", path + ".blendMode");
        }

        if (particle.Count <= 0)
        {
            result.Add(VfxValidationSeverity.Error, "particle.count.invalid", "Particle count must be greater than zero.", path + ".count");
        }

        // Uses the same 48 cap as ResolveParticleCapacity: a burst Count of 49 warns and 48 does
        // not. A non-positive count has already errored above.
        if (!particle.Looping && particle.Count > 48)
        {
            result.Add(VfxValidationSeverity.Warning, "particle.count.clamped", $"Burst particle count will be clamped to {48}.", path + ".count");
        }

        // SpawnRate is checked only for looping emitters; a burst emitter may leave it at 0.
        if (particle.Looping && particle.SpawnRate <= 0f)
        {
            result.Add(VfxValidationSeverity.Error, "particle.spawnRate.invalid", "Looping particles require SpawnRate > 0.", path + ".spawnRate");
        }

        if (particle.LifetimeMinSeconds <= 0f || particle.LifetimeMaxSeconds < particle.LifetimeMinSeconds)
        {
            // The minimum lifetime must be strictly positive and the maximum may equal it. Both
            // fields share one error at ".lifetime", as sizes below share ".size".
            result.Add(VfxValidationSeverity.Error, "particle.lifetime.invalid", "Particle lifetime range is invalid.", path + ".lifetime");
        }

        if (particle.SizeMin <= 0f || particle.SizeMax < particle.SizeMin)
        {
            result.Add(VfxValidationSeverity.Error, "particle.size.invalid", "Particle size range is invalid.", path + ".size");
        }

        if (particle.Stretch <= 0f)
        {
            result.Add(VfxValidationSeverity.Error, "particle.stretch.invalid", "Particle Stretch must be greater than zero.", path + ".stretch");
        }

        if (particle.NoiseScale <= 0f)
        {
            result.Add(VfxValidationSeverity.Error, "particle.noiseScale.invalid", "Particle NoiseScale must be greater than zero.", path + ".noiseScale");
        }

        if (particle.EmissionGain < 0f)
        {
            result.Add(VfxValidationSeverity.Error, "particle.emissionGain.invalid", "Particle EmissionGain cannot be negative.", path + ".emissionGain");
        }

        // Shape and parametric rules append their own findings and do not stop the checks that
        // follow.
        ValidateEmitShape(particle, result, path);
        ValidateParametric(particle, result, path);

        if (particle.InitialAngleMinDegrees.HasValue != particle.InitialAngleMaxDegrees.HasValue)
        {
            // A half-set pair is caught here, and the else keeps the ordering test below to pairs
            // where both are set, so each pair gets at most one error.
            result.Add(VfxValidationSeverity.Error, "particle.initialAngle.invalid", "InitialAngleMinDegrees and InitialAngleMaxDegrees must be set together.", path + ".initialAngle");
        }
        else if (particle.InitialAngleMinDegrees is { } initialMin &&
                 particle.InitialAngleMaxDegrees is { } initialMax &&
                 initialMin > initialMax)
        {
            result.Add(VfxValidationSeverity.Error, "particle.initialAngle.invalid", "InitialAngleMinDegrees must not exceed InitialAngleMaxDegrees.", path + ".initialAngle");
        }

        if (particle.SpinCurve.Any(static key => key.Key is < 0f or > 1f))
        {
            // Out-of-range spin keys only warn, since the message says they are clamped at build;
            // out-of-range motion waypoints are errors in ValidateMotion.
            result.Add(VfxValidationSeverity.Warning, "particle.spinCurve.key.invalid", "SpinCurve keys outside [0, 1] are clamped at build.", path + ".spinCurve");
        }

        if (particle.Shader is not null)
        {
            ValidateShader(particle.Shader, result, path + ".shader");
        }
    }

    private static void ValidateEmitShape(ParticleEmitterSpec particle, VfxValidationResult result, string path)
    {
        if (particle.EmitShape == VfxParticleEmitShape.Point)
        {
            // A Point emitter skips every shape rule, so its shell thickness, radii, axis and cone
            // settings are never examined.
            return;
        }

        if (particle.EmitPlacement == VfxEmitPlacement.Shell && particle.EmitShellThickness is <= 0f or > 1f)
        {
            // Half-open interval, checked only for Shell placement: 0 fails, while 0.001 and 1
            // pass.
            result.Add(VfxValidationSeverity.Error, "particle.emitShellThickness.invalid", "Shell placement requires EmitShellThickness in (0, 1].", path + ".emitShellThickness");
        }

        if (particle.EmitInnerRadius < 0f)
        {
            // A negative inner radius always fails. For Ring and Torus the inner radius must also
            // stay below EmitRadius, which is floored at 1e-3 for this comparison. With EmitRadius
            // 0 the limit is 0.001, so inner 0 passes and 0.001 fails; with EmitRadius 2, an inner
            // radius of 2 fails.
            result.Add(VfxValidationSeverity.Error, "particle.emitInnerRadius.invalid", "EmitInnerRadius cannot be negative.", path + ".emitInnerRadius");
        }
        else if ((particle.EmitShape == VfxParticleEmitShape.Ring || particle.EmitShape == VfxParticleEmitShape.Torus) &&
                 particle.EmitInnerRadius >= MathF.Max(1e-3f, particle.EmitRadius))
        {
            result.Add(VfxValidationSeverity.Error, "particle.emitInnerRadius.invalid", "Ring/Torus EmitInnerRadius must stay below EmitRadius.", path + ".emitInnerRadius");
        }

        if (particle.EmitShape is VfxParticleEmitShape.Line or VfxParticleEmitShape.Ring or VfxParticleEmitShape.Torus or VfxParticleEmitShape.Disc or VfxParticleEmitShape.Cone &&
            particle.EmitAxis.LengthSquared <= 1e-6f)
        {
            // The or-pattern covers five shapes as a single is-test, and the && then requires a
            // squared axis length above 1e-6, i.e. a length above 0.001.
            result.Add(VfxValidationSeverity.Error, "particle.emitAxis.invalid", "This emit shape needs a non-zero EmitAxis.", path + ".emitAxis");
        }

        if (particle.EmitShape == VfxParticleEmitShape.Cone &&
            (particle.EmitConeAngleDegrees is <= 0f or >= 89f || particle.EmitHeight < 0f))
        {
            // The cone angle interval is open, so both 0 and 89 fail. EmitHeight may be exactly 0.
            result.Add(VfxValidationSeverity.Error, "particle.emitCone.invalid", "Cone shape requires EmitConeAngleDegrees in (0, 89) and a non-negative EmitHeight.", path + ".emitCone");
        }
    }

    private static void ValidateParametric(ParticleEmitterSpec particle, VfxValidationResult result, string path)
    {
        var parametric = particle.Parametric;
        if (parametric is null)
        {
            // Parametric motion is optional; without it, none of these rules apply.
            return;
        }

        if (parametric.Amplitude < 0f || !float.IsFinite(parametric.Amplitude) || parametric.FrequencyHz < 0f || !float.IsFinite(parametric.FrequencyHz))
        {
            // Sign tests alone would let NaN through, hence the IsFinite checks. Zero amplitude or
            // zero frequency is allowed.
            result.Add(VfxValidationSeverity.Error, "particle.parametric.invalid", "Parametric Amplitude and FrequencyHz must be finite and non-negative.", path + ".parametric");
        }

        // PhaseJitter outside [0..1] is clamped at build, so this is only a
        // warning that tells the author their intent got modified.
        if (parametric.PhaseJitter is < 0f or > 1f)
        {
            // Shares its code with the error above, so severity and path are what distinguish the
            // two findings.
            result.Add(VfxValidationSeverity.Warning, "particle.parametric.invalid", "Parametric PhaseJitter outside [0, 1] is clamped at build.", path + ".parametric.phaseJitter");
        }
    }

    private static void ValidateMotion(VfxMotionCurveSpec motion, VfxValidationResult result, string path)
    {
        if (motion.Waypoints.Any(static key => key.Key is < 0f or > 1f))
        {
            // One error covers any number of bad keys; keys must lie in [0, 1] inclusive.
            result.Add(VfxValidationSeverity.Error, "layer.motion.invalid", "Motion waypoint keys must be within [0, 1] (normalized layer age).", path + ".waypoints");
        }

        if (motion.FrequencyHz < 0f || !float.IsFinite(motion.FrequencyHz) || !float.IsFinite(motion.Amplitude))
        {
            // Amplitude may be negative; only FrequencyHz has a sign rule.
            result.Add(VfxValidationSeverity.Error, "layer.motion.invalid", "Motion FrequencyHz/Amplitude must be finite (frequency non-negative).", path);
        }
    }

    private static void ValidateProxies(VfxEffectSpec spec, VfxValidationResult result)
    {
        // Proxy ids are unique case-insensitively among proxies only; a proxy may share an id with
        // a layer.
        var proxyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < spec.Proxies.Count; index++)
        {
            var proxy = spec.Proxies[index];
            var path = $"proxies[{index}]";
            if (string.IsNullOrWhiteSpace(proxy.Id))
            {
                result.Add(VfxValidationSeverity.Error, "proxy.id.empty", "Proxy id is required.", path + ".id");
            }
            else if (!proxyNames.Add(proxy.Id))
            {
                result.Add(VfxValidationSeverity.Error, "proxy.id.duplicate", $"Duplicate proxy id '{proxy.Id}'.", path + ".id");
            }

            // Dimensions are checked only for Box and Sphere; other body kinds pass. A Box needs
            // all three half-extents positive.
            if ((proxy.Kind == VfxProxyBodyKind.Box && (proxy.HalfExtents.X <= 0f || proxy.HalfExtents.Y <= 0f || proxy.HalfExtents.Z <= 0f)) ||
                (proxy.Kind == VfxProxyBodyKind.Sphere && proxy.Radius <= 0f))
            {
                result.Add(VfxValidationSeverity.Error, "proxy.dimensions.invalid", "Proxy dimensions must be positive for the chosen body kind.", path);
            }

            // IsNullOrEmpty, not IsNullOrWhiteSpace, is used here, so a whitespace-only
            // FollowLayerId is looked up and reported missing.
            if (!string.IsNullOrEmpty(proxy.FollowLayerId))
            {
                var followed = spec.Layers.FirstOrDefault(layer => string.Equals(layer.Id, proxy.FollowLayerId, StringComparison.OrdinalIgnoreCase));
                if (followed is null)
                {
                    result.Add(VfxValidationSeverity.Error, "proxy.followLayer.missing", $"Proxy FollowLayerId '{proxy.FollowLayerId}' does not exist in Layers.", path + ".followLayerId");
                }
                else if (followed.MinLevel > 1)
                {
                    // Because of the else-if chain, a gated layer that also has an AnchorKey gets
                    // only this warning, not the anchor error below. A MinLevel of 1 or less
                    // raises nothing here.
                    result.Add(VfxValidationSeverity.Warning, "proxy.followLayer.gated", $"Proxy follows '{proxy.FollowLayerId}' which is gated at MinLevel {followed.MinLevel} — the proxy is inactive below that level.", path + ".followLayerId");
                }
                else if (!string.IsNullOrEmpty(followed.AnchorKey))
                {
                    // ResolveTransform cannot see a per-part registered anchor, so
                    // the proxy would stay at the impact origin and the volume gate
                    // would never fire — an unsatisfiable contract the pure
                    // evaluator must not be allowed to guess its way past.
                    result.Add(VfxValidationSeverity.Error, "proxy.followLayer.missing", $"Proxy FollowLayerId '{proxy.FollowLayerId}' targets a per-part anchored layer — live anchor positions are invisible to the pure evaluator.", path + ".followLayerId");
                }
            }

            if ((proxy.EndSeconds > 0f && proxy.EndSeconds <= proxy.StartSeconds) ||
                proxy.StartSeconds < 0f ||
                proxy.StartSeconds >= spec.DurationSeconds)
            {
                // An EndSeconds of 0 or less counts as unset. With duration 1.5: Start 0 and End 0
                // pass; Start 0.5 with End 0.5 fails; Start 1.5 fails.
                result.Add(VfxValidationSeverity.Error, "proxy.window.invalid", "Proxy active window must satisfy 0 ≤ StartSeconds < duration and EndSeconds (when set) > StartSeconds.", path);
            }

            foreach (var key in proxy.ScaleCurve)
            {
                if (key.Key is < 0f or > 1f || !float.IsFinite(key.Value) || key.Value <= 0f)
                {
                    result.Add(VfxValidationSeverity.Error, "proxy.scaleCurve.invalid", "Proxy ScaleCurve keys need Time in [0, 1] and a finite positive Value.", path + ".scaleCurve");
                    // The break stops after the first bad key, so each proxy gets at most one
                    // scale-curve error.
                    break;
                }
            }

            // The name must match a declared effect parameter case-insensitively and that
            // parameter must be Float. A same-named parameter of another type fails, and shader
            // schema parameters do not count.
            if (!string.IsNullOrEmpty(proxy.ScaleParameter) &&
                !spec.Parameters.Any(parameter =>
                    string.Equals(parameter.Name, proxy.ScaleParameter, StringComparison.OrdinalIgnoreCase) &&
                    parameter.Type == VfxParameterType.Float))
            {
                result.Add(VfxValidationSeverity.Error, "proxy.scaleParameter.missing", $"Proxy ScaleParameter '{proxy.ScaleParameter}' is not a declared Float effect parameter.", path + ".scaleParameter");
            }
        }
    }

    private static void ValidateLight(LightLayerSpec light, VfxValidationResult result, string path)
    {
        // The negated comparisons also reject NaN, because any comparison with NaN is false. Inner
        // 20 with outer 45 passes; inner 50 with outer 45 fails; outer 90 fails.
        if (light.Kind == VfxLightKind.Spot &&
            (!(light.SpotInnerAngleDegrees > 0f) || !(light.SpotInnerAngleDegrees <= light.SpotOuterAngleDegrees) || !(light.SpotOuterAngleDegrees <= 89f)))
        {
            result.Add(VfxValidationSeverity.Error, "light.spot.angles.invalid", "Spot light needs 0 < inner ≤ outer ≤ 89 degrees.", path + ".spotAngles");
        }

        // Pulse settings are checked only when a pulse shape is set; depth is inclusive of 0 and
        // 1.
        if (light.PulseShape != VfxLightPulse.None &&
            (light.PulseDepth is < 0f or > 1f || light.PulseFrequencyHz <= 0f))
        {
            result.Add(VfxValidationSeverity.Error, "light.pulse.invalid", "Light pulse needs PulseDepth in [0, 1] and PulseFrequencyHz > 0.", path + ".pulse");
        }
    }

    /// <summary>
    /// Rules that keep <see cref="VfxGroundConformer"/>'s contract true: the drape
    /// replaces the layer's own geometry with terrain-conforming vertices, a
    /// tessellated grid that only reads as a soft decal with a masking shader and
    /// alpha fade, and none of it moves with a spawn.
    /// </summary>
    private static void ValidateGroundConform(VfxLayerSpec layer, MeshLayerSpec mesh, VfxValidationResult result, string path)
    {
        // Only Disc and Plane count as ground primitives, and both branches below depend on this.
        var isGroundPrimitive = mesh.MeshKind is VfxMeshKind.Disc or VfxMeshKind.Plane;

        // The non-conforming branch returns early, so the rules after it apply only when
        // GroundConform is on.
        if (!mesh.GroundConform)
        {
            // The non-conforming trap: a planar ground patch whose own flat shape
            // the drape would drape. Suggestion only — a deliberately grounded flat
            // patch is legitimate when it clears the relief.
            if (isGroundPrimitive &&
                mesh.Shader is not null &&
                MathF.Abs(layer.Transform.RotationDegrees.X) <= 1f &&
                MathF.Abs(layer.Transform.RotationDegrees.Z) <= 1f &&
                MathF.Abs(layer.Transform.Position.Y) <= 0.3f)
            {
                // Every condition must hold for this warning. Pitch and roll within ±1°,
                // Position.Y 0.25 and a shader present warn; Position.Y 0.5 does not.
                result.Add(VfxValidationSeverity.Warning, "layer.mesh.groundConform.suggested", "Flat shader-backed ground primitive without GroundConform: it will not follow terrain relief. Set groundConform (or say why not).", path + ".mesh.groundConform");
            }

            return;
        }

        if (!isGroundPrimitive)
        {
            // With GroundConform on, each rule below is independent, so one layer can collect
            // several findings at the same path.
            result.Add(VfxValidationSeverity.Error, "layer.mesh.groundConform.meshKind", "GroundConform only applies to Disc/Plane ground primitives; it is ignored for any other mesh kind.", path + ".mesh.groundConform");
        }

        if (mesh.Shader is null)
        {
            result.Add(VfxValidationSeverity.Error, "layer.mesh.groundConform.noShader", "GroundConform needs a shader: the drape is a tessellated grid, so without a per-pixel mask it paints a hard square patch.", path + ".mesh.groundConform");
        }

        if (mesh.FadeStyle != VfxMeshFadeStyle.Alpha)
        {
            result.Add(VfxValidationSeverity.Warning, "layer.mesh.groundConform.fadeStyle", "A draped decal holds its footprint, so it fades through the shader rather than by shrinking; use FadeStyle.Alpha.", path + ".mesh.fadeStyle");
        }

        if (layer.Motion is not null || !string.IsNullOrEmpty(layer.AnchorKey))
        {
            // Either a Motion payload or a non-empty AnchorKey is enough to raise this warning.
            result.Add(VfxValidationSeverity.Warning, "layer.mesh.groundConform.moves", "GroundConform is ignored for layers that move (Motion / AnchorKey): the drape bakes the terrain under its spawn footprint and cannot carry it.", path + ".mesh.groundConform");
        }

        // A pitched or rolled layer is not apparent terrain conforming — the
        // drape destroys that placement outright. An upright wall is the
        // repeated authoring mistake: without the teaching the author
        // "fixed" it to PitchDegrees=90 and walked into the flat-floor
        // result. Error for both axes.
        if (MathF.Abs(layer.Transform.RotationDegrees.X) > 1f ||
            MathF.Abs(layer.Transform.RotationDegrees.Z) > 1f)
        {
            // Uses the same 1° tolerance as the suggestion rule above, so a layer level enough for
            // that warning is also clear of this error.
            result.Add(VfxValidationSeverity.Error, "layer.mesh.groundConform.rotated", "GroundConform cannot be used on a pitched or rolled layer: the drape zeroes rotation and Y, so a vertical backdrop would be flattened onto the ground.", path + ".mesh.groundConform");
        }
    }

    private static void ValidateShader(ShaderEffectSpec? shader, VfxValidationResult result, string path)
    {
        // A null shader or any null collection or schema entry gives one error and an early
        // return, so the loops below can iterate freely. VariantKeys is only null-checked.
        if (shader is null || shader.ParameterSchema is null || shader.ParameterSchema.Any(static p => p is null || p.DefaultValue is null) || shader.ShaderParams is null || shader.VariantKeys is null)
        {
            result.Add(VfxValidationSeverity.Error, "shader.structure.null", "Shader collections and entries cannot be null.", path);
            return;
        }

        if (string.IsNullOrWhiteSpace(shader.EffectName))
        {
            result.Add(VfxValidationSeverity.Error, "shader.effectName.empty", "Shader EffectName is required.", path + ".effectName");
        }

        // Schema entries follow the same rules as effect parameters, but names are checked for
        // duplicates in a separate set.
        ValidateParameters(shader.ParameterSchema, result, path + ".parameterSchema");
        foreach (var (name, value) in shader.ShaderParams)
        {
            // Each bad entry adds its own error at the same path, so one shader can report this
            // code several times.
            if (string.IsNullOrWhiteSpace(name) || !float.IsFinite(value))
            {
                result.Add(VfxValidationSeverity.Error, "shader.params.invalid", "ShaderParams keys must be non-empty and values finite.", path + ".shaderParams");
            }
            else if (shader.ParameterSchema.Any(parameter => string.Equals(parameter.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                // Shadowing is matched case-insensitively against schema names; it is a warning
                // because the constant is overwritten at bind time, not rejected.
                result.Add(VfxValidationSeverity.Warning, "shader.params.shadowed", $"ShaderParams '{name}' is also a forwarded parameter — the live binding overwrites the authored constant.", path + ".shaderParams");
            }
        }
    }
}
