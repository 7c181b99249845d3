/*
 * Keeps a registry of effect specs and a list of live effect instances, and drives those instances
 * through an optional rendering host. Spawn resolves a cached level and theme variant of the spec,
 * then applies the per-effect count, distance, visibility, parameter-binding and global budget
 * checks. Next it asks the host to create the effect, and finally records the instance in the
 * active list, the handle index, the per-effect counts and the resource totals. Tick ages each
 * instance and applies LOD, visibility and stop fades. It also fires timeline events, which can
 * spawn nested child effects or change parameters, and despawns instances that have finished.
 * Single-instance removals all go through DespawnAt, and Clear resets the list and both indexes
 * together.
 */
using System.Globalization;
using System.Linq;

namespace StrideVfxForge.Core;

public sealed class VfxRuntime
{
    /// <summary>
    /// Optional renderer; when null the runtime still tracks ages, stops, events and budgets, but
    /// nothing is drawn and every host call is skipped.
    /// </summary>
    private readonly IVfxEffectHost? _host;
    /// <summary>
    /// Depth of a spawn in the child chain: top-level spawns are 0, and FirePendingEvents refuses
    /// to spawn from depth 2, so at most three generations exist (0, 1, 2).
    /// </summary>
    public const int MaxChildDepth = 2;
    /// <summary>
    /// A LetFinish stop despawns once this many seconds have passed since the stop, even if the
    /// effect's duration has not yet run out.
    /// </summary>
    public const float LetFinishGraceSeconds = 2.5f;
    /// <summary>
    /// Ids are matched case-insensitively here and in the per-effect count, recipe and theme-flag
    /// tables, so "Spark" and "spark" are the same effect.
    /// </summary>
    private readonly Dictionary<string, VfxEffectSpec> _effects = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Kept in spawn order; Tick and StopWhere walk it backwards so that RemoveAt(i) does not shift
    /// entries they have not visited yet.
    /// </summary>
    private readonly List<ActiveVfxInstance> _active = new();
    // Handle -> instance is consulted on every update/stop/despawn/query; a linear scan
    // of a node-wide active list there turns total runtime work O(active^2). The index gives
    // O(1) staleness checks (TryGetActiveByHandle is the public handle-resolution path).
    private readonly Dictionary<string, ActiveVfxInstance> _activeByHandle = new(StringComparer.Ordinal);
    /// <summary>
    /// Live instance count per effect id, checked against Budget.MaxActiveInstances in Spawn;
    /// entries are removed when they reach zero.
    /// </summary>
    private readonly Dictionary<string, int> _activeCountByEffect = new(StringComparer.OrdinalIgnoreCase);
    // Per-spawn level-clone + retheme + schedule-build work is avoided by memoizing
    // resolved recipes and sharing them — safe because the pipeline is pure, its output is never mutated
    // downstream, and the only theme-dependent input is the effect's own `theme` parameter.
    private readonly record struct VfxRecipeKey(string EffectId, int Level, VfxTheme Theme);
    /// <summary>
    /// Pairs the level- and theme-resolved spec with its time-sorted event schedule, which is built
    /// once per key and shared by every instance that uses it.
    /// </summary>
    private sealed record VfxRecipe(VfxEffectSpec Effect, VfxTimedEventSpec[] ScheduledEvents);
    private readonly Dictionary<VfxRecipeKey, VfxRecipe> _recipes = new();
    /// <summary>
    /// Records whether each registered effect declares a parameter named "theme"; ResolveRecipe
    /// honours a theme override only when this is true.
    /// </summary>
    private readonly Dictionary<string, bool> _declaresThemeParameter = new(StringComparer.OrdinalIgnoreCase);
    // Reused scratch for stale-recipe invalidation on re-registration — zero cost on steady state.
    private readonly List<VfxRecipeKey> _staleRecipeKeys = new();
    /// <summary>
    /// Cache hit and miss totals, reported by GetDiagnostics and never reset.
    /// </summary>
    private long _recipeCacheHits;
    private long _recipeCacheMisses;

    public VfxRuntime(IVfxEffectHost? host = null)
    {
        _host = host;
    }

    /// <summary>
    /// Incremented before use, so the first handle is "vfx-000001".
    /// </summary>
    private int _nextHandle;
    /// <summary>
    /// Rejection and host-failure counters, reported by GetDiagnostics; Clear does not reset them.
    /// </summary>
    private int _rejectedByBudget;
    private int _rejectedByDistance;
    private int _rejectedByVisibility;
    private int _hostFailures;
    private VfxRuntimeBudget? _runtimeBudget;
    /// <summary>
    /// Running sum of the ResourceCost of every active instance, maintained by TrackSpawn and
    /// UntrackDespawn and fed to the budget planner as current usage.
    /// </summary>
    private VfxResourceCost _resourceUsage;

    public VfxRuntimeBudget? RuntimeBudget
    {
        get => _runtimeBudget;
        set
        {
            // The planner compares new spawns against the tracked usage, so swapping budgets while
            // instances are live is refused. Setting null removes the global budget check
            // entirely.
            if (_active.Count != 0) throw new InvalidOperationException("Configure runtime budgets before spawning effects.");
            value?.Validate();
            _runtimeBudget = value;
        }
    }

    public VfxResourceCost ResourceUsage => _resourceUsage;

    public VfxDistanceLodSettings? DistanceLod { get; set; }

    /// <summary>
    /// LOD in Tick runs only when this delegate, DistanceLod and a host implementing
    /// IVfxLiveLodHost are all present.
    /// </summary>
    public Func<VfxVec3, float>? MeasureCameraDistance { get; set; }

    public IReadOnlyCollection<VfxEffectSpec> Effects => _effects.Values;

    public IReadOnlyList<ActiveVfxInstance> ActiveInstances => _active;

    public IVfxEventSink? EventSink { get; set; }

    public void Register(VfxEffectSpec effect)
    {
        // Warnings do not block registration; only messages with Error severity are joined, one
        // per line, into the exception text.
        var validation = VfxSpecValidator.Validate(effect);
        if (!validation.IsValid)
            throw new VfxSpecException(string.Join(Environment.NewLine, validation.Messages.Where(m => m.Severity == VfxValidationSeverity.Error).Select(m => m.Message)));

        // Replaces any earlier spec with the same id. Instances already active keep the spec
        // object they were spawned with.
        _effects[effect.Id] = effect;
        _declaresThemeParameter[effect.Id] = effect.Parameters.Any(p => string.Equals(p.Name, "theme", StringComparison.OrdinalIgnoreCase));
        InvalidateRecipes(effect.Id);
    }

    // Re-registering changed spec contents under the same id (hot reload, safeguard
    // shrink): any memoized recipe clone of the old spec must not be served again.
    private void InvalidateRecipes(string effectId)
    {
        if (_recipes.Count == 0) return;
        _staleRecipeKeys.Clear();
        foreach (var key in _recipes.Keys)
            if (string.Equals(key.EffectId, effectId, StringComparison.OrdinalIgnoreCase)) _staleRecipeKeys.Add(key);
        foreach (var key in _staleRecipeKeys)
            _recipes.Remove(key);
        _staleRecipeKeys.Clear();
    }

    public void RegisterRange(IEnumerable<VfxEffectSpec> effects)
    {
        foreach (var effect in effects)
            Register(effect);
    }

    /// <summary>
    /// Instances are despawned immediately, with no fade, from a snapshot array, so removing them
    /// does not disturb the enumeration. The return value reports only whether the id was
    /// registered.
    /// </summary>
    public bool Unregister(string effectId, bool stopInstances = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(effectId);
        if (stopInstances)
            foreach (var instance in GetActiveInstances(effectId))
                Despawn(instance.Handle);

        _declaresThemeParameter.Remove(effectId);
        InvalidateRecipes(effectId);
        return _effects.Remove(effectId);
    }

    public bool TryGetEffect(string id, out VfxEffectSpec effect) => _effects.TryGetValue(id, out effect!);

    public VfxRuntimeSpawnResult Spawn(string effectId, VfxSpawnContext context)
        => Spawn(effectId, context, depth: 0);

    public bool Stop(string handle, VfxStopMode mode = VfxStopMode.FadeOut, float fadeSeconds = 0.6f)
    {
        // Returns false for a null, empty or no-longer-live handle. Only the Immediate mode needs
        // the list index, because it removes the instance at once.
        if (string.IsNullOrEmpty(handle) || !_activeByHandle.TryGetValue(handle, out var instance)) return false;
        return ApplyStop(instance, mode == VfxStopMode.Immediate ? _active.IndexOf(instance) : -1, mode, fadeSeconds);
    }

    public int StopAll(VfxStopMode mode = VfxStopMode.FadeOut, float fadeSeconds = 0.6f, string? effectId = null)
        => StopWhere(effectId is null ? _ => true
            : instance => string.Equals(instance.Effect.Id, effectId, StringComparison.OrdinalIgnoreCase), mode, fadeSeconds);

    /// <summary>
    /// Stops every instance carrying the control tag. Lets callers silence an owner's
    /// continuous effects when the owner side disappears (disconnect, end of round) without
    /// tracking individual handles.
    /// </summary>
    public int StopByTag(string tag, VfxStopMode mode = VfxStopMode.FadeOut, float fadeSeconds = 0.6f)
        => StopWhere(instance => string.Equals(instance.Tag, tag, StringComparison.OrdinalIgnoreCase), mode, fadeSeconds);

    /// <summary>
    /// Stops every instance attached to an owner id. Used when an owner disconnects so its
    /// effects never outlive it.
    /// </summary>
    public int StopByOwner(long ownerId, VfxStopMode mode = VfxStopMode.FadeOut, float fadeSeconds = 0.6f)
        => ownerId == -1L
            ? 0
            : StopWhere(instance => instance.OwnerId == ownerId, mode, fadeSeconds);

    private int StopWhere(Func<ActiveVfxInstance, bool> predicate, VfxStopMode mode, float fadeSeconds)
    {
        int stopped = 0;
        // Backwards, because an Immediate stop removes index i. Instances that were already
        // stopping still count towards the returned total, since ApplyStop reports true for them.
        for (int i = _active.Count - 1; i >= 0; i--)
        {
            if (predicate(_active[i]) && ApplyStop(_active[i], i, mode, fadeSeconds)) stopped++;
        }
        return stopped;
    }

    private bool ApplyStop(ActiveVfxInstance instance, int index, VfxStopMode mode, float fadeSeconds)
    {
        if (mode == VfxStopMode.Immediate)
        {
            DespawnAt(instance, index);
            return true;
        }

        // Already winding down: the first stroke keeps control. Calling StopEmitting again
        // would overwrite the captured start age (restarting the fade) and, for LetFinish,
        // cut the requested tail short.
        if (instance.StopState is not null) return true;

        // The fade length is floored at 0.05 s, and a NaN or infinite value also becomes 0.05 s;
        // for example, 0.01 gives 0.05. The current age is captured so Tick can measure time since
        // the stop.
        instance.StopState = new VfxStopState(mode, instance.AgeSeconds, float.IsFinite(fadeSeconds) ? Math.Max(0.05f, fadeSeconds) : 0.05f);
        if (_host is not null && instance.HostHandle is not null)
            _host.StopEmitting(instance.HostHandle);

        return true;
    }

    private void DespawnAt(ActiveVfxInstance instance, int index)
    {
        if (_host is not null && instance.HostHandle is not null) _host.Despawn(instance.HostHandle);
        // A negative index means the caller has no position, so the instance is removed by
        // reference instead.
        if (index >= 0) _active.RemoveAt(index);
        else _active.Remove(instance);
        UntrackDespawn(instance);
    }

    private VfxRuntimeSpawnResult Spawn(string effectId, VfxSpawnContext context, int depth)
    {
        // Ids are looked up case-insensitively. Gate order matters: each rejection increments only
        // its own counter, and a parameter-binding failure increments none.
        if (!_effects.TryGetValue(effectId, out var registered))
            return VfxRuntimeSpawnResult.Failed($"Effect '{effectId}' is not registered.");

        // Level signatures and themes are variants of one authored design:
        // resolve both before budget math so scaled particle/light costs apply to what will spawn.
        var recipe = ResolveRecipe(registered, context);
        var effect = recipe.Effect;
        var currentCount = _activeCountByEffect.TryGetValue(effect.Id, out var active) ? active : 0;
        // Compares against the resolved variant's budget, so a level or theme variant can carry
        // its own MaxActiveInstances and MaxDistance.
        if (currentCount >= effect.Budget.MaxActiveInstances)
        {
            _rejectedByBudget++;
            return VfxRuntimeSpawnResult.Failed($"Effect '{effectId}' exceeded MaxActiveInstances={effect.Budget.MaxActiveInstances}.");
        }

        if (context.CameraDistance > effect.Budget.MaxDistance)
        {
            _rejectedByDistance++;
            return VfxRuntimeSpawnResult.Failed($"Effect '{effectId}' is beyond MaxDistance={effect.Budget.MaxDistance}.");
        }

        if (effect.Budget.RespectVisibility && !context.IsVisible)
        {
            _rejectedByVisibility++;
            return VfxRuntimeSpawnResult.Failed($"Effect '{effectId}' was rejected by visibility policy.");
        }

        // A live policy is queried again per frame, which is what lets effects hide behind an
        // overlay/minimap without the normal visibility flag changing.
        var visible = true;
        var policy = context.VisibilityPolicy;
        if (policy is not null)
        {
            visible = policy.IsVisible(context.Position);
            // With any other hide mode the instance is still spawned, but it is created hidden,
            // further down.
            if (!visible && context.VisibilityHideMode == VfxVisibilityHideMode.Despawn)
            {
                _rejectedByVisibility++;
                return VfxRuntimeSpawnResult.Failed($"Effect '{effectId}' was rejected by visibility policy.");
            }
        }

        VfxParameterBinding binding;
        try
        {
            // Binding failures become a failed result rather than an exception. Nothing has been
            // counted or created on the host at this point.
            binding = VfxParameterBinder.Bind(effect.Parameters, context.ParameterOverrides);
        }
        catch (VfxSpecException ex)
        {
            return VfxRuntimeSpawnResult.Failed(ex.Message);
        }

        var resourceCost = default(VfxResourceCost);
        IReadOnlyList<VfxTimedEventSpec> scheduled = recipe.ScheduledEvents;
        if (_runtimeBudget is not null)
        {
            // The planner receives the current active count and summed usage, and may return a
            // cheaper, degraded spec along with its resource cost.
            var selection = VfxBudgetPlanner.Select(
                effect,
                context,
                binding,
                _runtimeBudget,
                _active.Count,
                _resourceUsage);
            if (!selection.Success)
            {
                _rejectedByBudget++;
                return VfxRuntimeSpawnResult.Failed(selection.Error!);
            }

            // Degradation trimmed the spec: rebuild the schedule against what will actually spawn.
            if (!ReferenceEquals(effect, selection.Effect))
                scheduled = BuildScheduledEvents(selection.Effect);

            effect = selection.Effect;
            resourceCost = selection.Cost;
        }

        string? hostHandle = null;
        if (_host is not null)
        {
            // Hosts that implement IVfxBoundEffectHost also receive the resolved parameter
            // binding; other hosts get only the spec and context.
            var accepted = _host is IVfxBoundEffectHost bound
                ? bound.SpawnBound(effect, context, binding, out hostHandle, out var reason)
                : _host.Spawn(effect, context, out hostHandle, out reason);
            if (!accepted)
            {
                _hostFailures++;
                return VfxRuntimeSpawnResult.Failed(reason);
            }
        }

        // The handle is allocated only after the host accepts the spawn, so rejected spawns
        // consume no numbers. D6 pads to six digits and grows past 999999; for example, 42 becomes
        // "vfx-000042".
        var handle = "vfx-" + Interlocked.Increment(ref _nextHandle).ToString("D6", CultureInfo.InvariantCulture);
        var instance = new ActiveVfxInstance(handle, hostHandle, effect, context, binding, depth, scheduled)
        {
            ResourceCost = resourceCost
        };

        if (!visible)
        {
            instance.IsCurrentlyVisible = false;
            if (_host is not null && hostHandle is not null)
                _host.SetVisible(hostHandle, false);
        }

        // Only now does the instance enter the list and the indexes, so every earlier failure path
        // leaves runtime state untouched.
        _active.Add(instance);
        TrackSpawn(instance);

        return VfxRuntimeSpawnResult.Spawned(handle);
    }

    private VfxRecipe ResolveRecipe(VfxEffectSpec registered, VfxSpawnContext context)
    {
        // Levels outside 1–4 are clamped before keying the cache: level 0 resolves as 1 and level
        // 7 as 4, so they share those recipes.
        var level = Math.Clamp(context.Level, 1, 4);
        var theme = VfxTheme.Neutral;
        // A theme applies only when the override is an Int above zero and the effect declares a
        // theme parameter. Otherwise the key uses Neutral, so unthemed spawns all share one recipe
        // per level.
        if (context.ParameterOverrides is not null
            && context.ParameterOverrides.TryGetValue("theme", out var themeOverride)
            && themeOverride.Type == VfxParameterType.Int
            && themeOverride.IntValue > 0
            && _declaresThemeParameter.TryGetValue(registered.Id, out var declares)
            && declares)
        {
            // Values above the recolor maximum are clamped to it, so oversized ids fall onto the
            // last theme instead of creating new cache keys.
            theme = (VfxTheme)Math.Clamp(themeOverride.IntValue, 0, VfxThemeRecolor.MaxThemeValue);
        }

        var key = new VfxRecipeKey(registered.Id, level, theme);
        if (_recipes.TryGetValue(key, out var cached))
        {
            _recipeCacheHits++;
            return cached;
        }

        _recipeCacheMisses++;
        // On a miss, the spec is first generated at the requested level and then recolored, and
        // the schedule is built from that final spec.
        var resolved = VfxThemeRecolor.Apply(VfxLevelGenerator.AtLevel(registered, level), theme);
        var recipe = new VfxRecipe(resolved, BuildScheduledEvents(resolved));
        _recipes[key] = recipe;
        return recipe;
    }

    private void TrackSpawn(ActiveVfxInstance instance)
    {
        _resourceUsage = new VfxResourceCost(_resourceUsage.Particles + instance.ResourceCost.Particles,
            _resourceUsage.Lights + instance.ResourceCost.Lights);
        _activeByHandle[instance.Handle] = instance;
        // Keyed by the spawned spec's Id, which is what UntrackDespawn decrements.
        _activeCountByEffect[instance.Effect.Id] =
            _activeCountByEffect.TryGetValue(instance.Effect.Id, out var current) ? current + 1 : 1;
    }

    private void UntrackDespawn(ActiveVfxInstance instance)
    {
        _resourceUsage = new VfxResourceCost(_resourceUsage.Particles - instance.ResourceCost.Particles,
            _resourceUsage.Lights - instance.ResourceCost.Lights);
        _activeByHandle.Remove(instance.Handle);
        if (_activeCountByEffect.TryGetValue(instance.Effect.Id, out var current))
        {
            // Dropping the entry at zero keeps EffectInstanceIndexCount equal to the number of
            // effects that have live instances.
            if (current <= 1) _activeCountByEffect.Remove(instance.Effect.Id);
            else _activeCountByEffect[instance.Effect.Id] = current - 1;
        }
    }

    internal bool IsHandleAlive(string handle) => _activeByHandle.ContainsKey(handle);

    internal bool TryGetActiveByHandle(string handle, out ActiveVfxInstance instance)
        => string.IsNullOrEmpty(handle) ? (instance = null!, false).Item2 : _activeByHandle.TryGetValue(handle, out instance!);

    private static VfxTimedEventSpec[] BuildScheduledEvents(VfxEffectSpec effect)
    {
        // Effects with no authored events and no child-effect layers all share the empty array, so
        // FirePendingEvents exits at once for them.
        if (effect.Events.Count == 0 && !effect.Layers.Any(layer => layer.Kind == VfxLayerKind.ChildEffect))
            return Array.Empty<VfxTimedEventSpec>();

        var combined = new List<VfxTimedEventSpec>(effect.Events);
        foreach (var layer in effect.Layers)
        {
            if (layer.Kind != VfxLayerKind.ChildEffect || string.IsNullOrWhiteSpace(layer.ChildEffectId)) continue;
            combined.Add(new VfxTimedEventSpec
            {
                Id = layer.Id,
                NormalizedTime = Math.Clamp(layer.Timeline.DelaySeconds / Math.Max(0.001f, effect.DurationSeconds), 0f, 1f),
                Action = VfxEventAction.SpawnEffect,
                TargetEffectId = layer.ChildEffectId,
                Offset = layer.Transform.Position
            });
        }

        // OrderBy is stable, so when two times are equal, authored events stay ahead of child
        // layers and keep their relative order.
        return combined.OrderBy(e => e.NormalizedTime).ToArray();
    }

    public void Tick(float deltaTimeSeconds)
    {
        // NaN, infinite or negative steps are ignored entirely, including the frame begin.
        if (!float.IsFinite(deltaTimeSeconds) || deltaTimeSeconds < 0) return;

        // Flush queued batches even when time has not advanced: spawns requested while the
        // clock is frozen still need their renderer item, or the effect only shows up the
        // next moment something different happens.
        if (_host is IVfxFrameHost frameHost) frameHost.BeginFrame();

        if (deltaTimeSeconds == 0f) return;

        // Iterate backwards so despawn on lifetime completion is safe.
        for (int i = _active.Count - 1; i >= 0; i--)
        {
            var instance = _active[i];
            // Instances spawned by child events during this loop are appended past index i, so
            // they start ageing on the next Tick.
            instance.AgeSeconds += deltaTimeSeconds;

            // Follow the spawn anchor while the effect lives so a despawn for a target that
            // expired in the meantime still lands where the effect was last seen. A stale
            // retained target keeps the edge position: the host queries positions post-tick.
            if (instance.SpawnContext.Anchor is { } anchor && anchor.TryGetWorldPosition(out var anchored))
                instance.LastKnownPosition = anchored;

            // 4. LOD from the measured camera distance. Skipped while stopping so the
            //    fade/let-finish tail is never chewed into by a late tier change.
            if (!instance.IsStopping && (instance.Effect.DurationSeconds >= 10f || instance.Effect.Layers.Any(layer => layer.Particle?.Looping == true)))
            {
                if (DistanceLod is not null && MeasureCameraDistance is not null && _host is IVfxLiveLodHost liveLod && instance.HostHandle is not null)
                {
                    var scale = DistanceLod.Resolve(MeasureCameraDistance(instance.LastKnownPosition), instance.EmissionScale);
                    if (scale != instance.EmissionScale)
                    {
                        liveLod.SetEmissionScale(instance.HostHandle, scale);
                        instance.EmissionScale = scale;
                    }
                }
            }

            // 2. Visibility policy may flip every frame.
            if (instance.SpawnContext.VisibilityPolicy is { } policy)
            {
                // A change is acted on only when the state flips, so the host receives one
                // SetVisible per transition rather than one per frame.
                var visible = policy.IsVisible(instance.LastKnownPosition);
                if (visible != instance.IsCurrentlyVisible)
                {
                    instance.IsCurrentlyVisible = visible;
                    if (!visible && instance.SpawnContext.VisibilityHideMode == VfxVisibilityHideMode.Despawn)
                    {
                        DespawnAt(instance, i);
                        continue;
                    }

                    if (_host is not null && instance.HostHandle is not null)
                        _host.SetVisible(instance.HostHandle, visible);
                }
            }

            // 3. Stop-mode tail handling.
            if (instance.StopState is { } stop)
            {
                var sinceStop = instance.AgeSeconds - stop.StartAge;
                if (stop.Mode == VfxStopMode.FadeOut)
                {
                    // Alpha falls linearly from 1 to 0 over the fade; for example, 0.3 s into a
                    // 0.6 s fade gives 0.5. The host receives the final value of 0 on the same
                    // tick that despawns the instance.
                    var alpha = 1f - Math.Clamp(sinceStop / stop.FadeSeconds, 0f, 1f);
                    if (_host is not null && instance.HostHandle is not null) _host.SetFade(instance.HostHandle, alpha);
                    if (sinceStop >= stop.FadeSeconds) { DespawnAt(instance, i); continue; }
                }
                else if (stop.Mode == VfxStopMode.LetFinish && sinceStop >= LetFinishGraceSeconds)
                {
                    DespawnAt(instance, i);
                    continue;
                }
            }

            // 6. Event choreography: timeline-scaled events fire first so a child spawn shares
            //    the parent's seed discipline and theme/level context instead of falling back to
            //    the baked parent layer.
            if (instance.StopState is null) FirePendingEvents(instance);

            // 5. Natural completion.
            if (instance.AgeSeconds >= instance.Effect.DurationSeconds)
            {
                DespawnAt(instance, i);
            }
            else if (_host is not null && instance.HostHandle is not null)
            {
                _host.Tick(instance.HostHandle, deltaTimeSeconds, instance.AgeSeconds);
            }
        }
    }

    private void FirePendingEvents(ActiveVfxInstance instance)
    {
        var scheduled = instance.ScheduledEvents;
        if (instance.NextEventIndex >= scheduled.Count) return;

        // Progress through the effect, capped at 1. Every scheduled event at or before it fires in
        // this call, so a large time step can fire several events at once.
        var interpolationAlpha = Math.Min(1f, instance.AgeSeconds / Math.Max(0.001f, instance.Effect.DurationSeconds));
        while (instance.NextEventIndex < scheduled.Count && scheduled[instance.NextEventIndex].NormalizedTime <= interpolationAlpha)
        {
            var evt = scheduled[instance.NextEventIndex];
            instance.NextEventIndex++;

            switch (evt.Action)
            {
                case VfxEventAction.SpawnEffect when !string.IsNullOrWhiteSpace(evt.TargetEffectId):
                    // An event beyond the depth limit is still consumed: the index has already
                    // advanced, so it is not retried.
                    if (instance.Depth >= MaxChildDepth) break;
                    var childContext = instance.SpawnContext with
                    {
                        Position = instance.LastKnownPosition + evt.Offset,
                        Intensity = instance.SpawnContext.Intensity * evt.Magnitude,
                        // Per-event offset keeps each spawn event's derived seed distinct.
                        // Seed 0 is the internal "unseeded" choreography marker.
                        Seed = instance.SpawnContext.Seed == 0 ? 0 : instance.SpawnContext.Seed + instance.NextEventIndex,
                        ParameterOverrides = BuildChildParameterOverrides(instance.Binding, evt.Parameters),
                        // The parent instance's anchor and per-layer multi-anchor set must not
                        // leak into the child: its host resolves whichever multi-anchor set the
                        // context carries first and would bind the child to the parent's anchor.
                        Anchor = null,
                        Anchors = null
                    };
                    // The child's spawn result is ignored; a rejected child does not affect the
                    // parent.
                    Spawn(evt.TargetEffectId, childContext, instance.Depth + 1);
                    break;
                case VfxEventAction.SetParameter when evt.Parameters.Count > 0:
                    // Goes through the public path with the parent's handle, so only this instance
                    // is rebound, not other instances of the same effect.
                    UpdateParameters(instance.Handle, evt.Parameters);
                    break;
                default:
                    // Any other action, including a SpawnEffect with no target or a SetParameter
                    // with no values, is handed to the event sink if one is set.
                    EventSink?.OnEffectEvent(instance, evt);
                    break;
            }
        }
    }

    public VfxParameterUpdateResult UpdateParameters(string target, IReadOnlyDictionary<string, VfxParameterValue> overrides)
    {
        if (string.IsNullOrWhiteSpace(target)) return VfxParameterUpdateResult.Failed("Target handle or effect id is required.");

        // Handles are unique, so resolution is index lookup + scan; effect-id fan-out keeps
        // its explicit (bounded) scan. Whole-list snapshots are what made update loops O(n^2).
        var handleMode = _activeByHandle.ContainsKey(target);
        int count = 0;
        for (int i = 0; i < _active.Count; i++)
        {
            var instance = _active[i];
            bool match = handleMode
                ? string.Equals(instance.Handle, target, StringComparison.Ordinal)
                : string.Equals(instance.Effect.Id, target, StringComparison.OrdinalIgnoreCase);
            if (!match) continue;

            VfxParameterBinding binding;
            try
            {
                // New values are layered over the instance's current ones, so parameters not named
                // in overrides keep their present values.
                binding = VfxParameterBinder.Bind(instance.Effect.Parameters, MergeOverInstanceValues(instance.Binding, overrides));
            }
            catch (VfxSpecException ex)
            {
                // Returns on the first bind failure. Instances already processed in this call keep
                // their new bindings.
                return VfxParameterUpdateResult.Failed(ex.Message);
            }

            if (_host is not null && instance.HostHandle is not null)
                _host.UpdateParameters(instance.HostHandle, binding);
            instance.Binding = binding;
            count++;
        }

        return count == 0
            ? VfxParameterUpdateResult.Failed($"No active instance matches '{target}'.")
            : new VfxParameterUpdateResult(true, count);
    }

    public bool Despawn(string handle)
    {
        if (string.IsNullOrEmpty(handle) || !_activeByHandle.TryGetValue(handle, out var hit)) return false;

        // The instance came from the handle index, so -1 makes DespawnAt remove it by reference.
        DespawnAt(hit, -1);
        return true;
    }

    public IReadOnlyList<ActiveVfxInstance> GetActiveInstances(string effectId)
        => _active.Where(instance => string.Equals(instance.Effect.Id, effectId, StringComparison.OrdinalIgnoreCase)).ToArray();

    public void Clear()
    {
        // Registrations, the recipe cache and the diagnostic counters survive; only live instances
        // and their tracking are reset.
        if (_host is not null)
        {
            foreach (var instance in _active)
            {
                if (instance.HostHandle is not null) _host.Despawn(instance.HostHandle);
            }
        }

        _resourceUsage = default;
        _active.Clear();
        _activeByHandle.Clear();
        _activeCountByEffect.Clear();
    }

    private static IReadOnlyDictionary<string, VfxParameterValue> MergeOverInstanceValues(
        VfxParameterBinding currentBinding,
        IReadOnlyDictionary<string, VfxParameterValue> overrides)
    {
        // With no current values, the overrides are returned as they are and bound directly.
        if (currentBinding.Values.Count == 0) return overrides;
        var merged = new Dictionary<string, VfxParameterValue>(currentBinding.Values, StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in overrides) merged[name] = value;
        return merged;
    }

    private static Dictionary<string, VfxParameterValue>? BuildChildParameterOverrides(
        VfxParameterBinding parentBinding,
        Dictionary<string, VfxParameterValue> eventParameters)
    {
        // Null tells the child that nothing was overridden. Otherwise the parent's bound values
        // are copied, and event parameters win on name clashes.
        if (parentBinding.Values.Count == 0 && eventParameters.Count == 0) return null;

        var merged = new Dictionary<string, VfxParameterValue>(parentBinding.Values, StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in eventParameters) merged[name] = value;
        return merged;
    }

    public VfxPrewarmReport Prewarm(IEnumerable<string>? effectIds = null)
    {
        // With no id list, every registered effect is prewarmed. Unknown ids are reported as
        // failures, and without a host every known id counts as prewarmed.
        var ids = effectIds?.ToArray() ?? _effects.Keys.ToArray();
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var failures = new List<string>();
        var prewarmed = 0;

        foreach (var id in ids)
        {
            if (!_effects.TryGetValue(id, out var effect))
            {
                failures.Add($"Unknown effect '{id}'.");
                continue;
            }

            if (_host is null || _host.Prewarm(effect, out var reason))
                prewarmed++;
            else
                failures.Add(reason);
        }

        watch.Stop();
        return new VfxPrewarmReport(ids.Length, prewarmed, failures.Count, watch.Elapsed, failures);
    }

    public VfxDiagnostics GetDiagnostics()
    {
        var particleLayers = 0;
        var meshLayers = 0;
        var fullscreen = 0;
        var layerCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Layers above each instance's quality tier are skipped. Per-effect totals sum over
        // instances; for example, two instances with three eligible layers each give 6.
        foreach (var instance in _active)
        {
            int qualityFilteredLayerCount = 0;
            foreach (var layer in instance.Effect.Layers)
            {
                // Layers above the spawn's quality tier are excluded. particleLayers counts
                // particle layers, not individual particles.
                if (layer.MinQualityTier > instance.SpawnContext.QualityTier) continue;
                qualityFilteredLayerCount++;
                if (layer.Kind == VfxLayerKind.Particle) particleLayers++;
                else if (layer.Kind == VfxLayerKind.Mesh) meshLayers++;
                else if (layer.Kind == VfxLayerKind.Fullscreen) fullscreen++;
            }

            layerCounts[instance.Effect.Id] = layerCounts.TryGetValue(instance.Effect.Id, out var current)
                ? current + qualityFilteredLayerCount
                : qualityFilteredLayerCount;
        }

        var host = _host as IVfxDiagnosticHost;
        // Hosts without the diagnostic interface report zeros and false flags, so the result has
        // the same shape either way.
        var hostResources = host?.GetHostDiagnostics() ?? new VfxHostDiagnostics(0, false, false, false, 0, 0, 0);
        return new VfxDiagnostics(
            _effects.Count,
            _active.Count,
            particleLayers,
            meshLayers,
            _rejectedByBudget,
            _rejectedByDistance,
            _rejectedByVisibility,
            _hostFailures,
            fullscreen,
            hostResources.FallbackLayers,
            hostResources.ShaderPreviewEnabled,
            hostResources.FullscreenCompositeActive,
            hostResources.ParticleShaderEnabled,
            hostResources.ParticleShaderFallbacks,
            hostResources.ActiveShaderParticleEmitters,
            hostResources.AttachedMeshLayers)
        {
            ActiveEffectLayerCounts = layerCounts,
            HostResources = hostResources,
            RecipeCacheHits = _recipeCacheHits,
            RecipeCacheMisses = _recipeCacheMisses,
            RecipeCacheCount = _recipes.Count,
            HandleIndexCount = _activeByHandle.Count,
            EffectInstanceIndexCount = _activeCountByEffect.Count
        };
    }
}
