using CrossBone.Core.Animation;
using CrossBone.Core.Models;
using CrossBone.Core.Serialization;
using System.Text.Json;
using Galtarex.Match;

namespace Galtarex.Game.Animation;

/// <summary>
/// Headless CrossBone-to-game bridge. Runtime world snapshots select a named player or
/// monster clip; the adapter retains one controller per world actor and never touches the
/// editor's shared playback services.
/// </summary>
public sealed class CrossBoneRigAdapter
{
    /// <summary>
    /// Updates are split into steps of at most 1/180 s, so one long frame advances the controller
    /// in many small updates.
    /// </summary>
    private const float MaxStepSeconds = 1f / 180f;
    /// <summary>
    /// A stall longer than half a second is dropped rather than replayed, bounding the steps per
    /// call to 90.
    /// </summary>
    private const float MaxCatchUpSeconds = 0.5f;

    private readonly CrossBoneProject _project;
    private readonly Dictionary<string, AnimClip> _clips;
    private readonly Dictionary<string, ClipData> _clipData;
    private bool _loggedPoseFailure;
    private readonly Dictionary<int, Actor> _actors = new();

    /// <summary>
    /// Each posed bone's parent index within <see cref="Skeleton.GetWorldPose"/>, resolved by
    /// name. -1 marks a root. Empty until a project is loaded.
    /// </summary>
    public IReadOnlyList<int> ParentIndices { get; private set; } = Array.Empty<int>();

    private CrossBoneRigAdapter(
        CrossBoneProject project,
        Dictionary<string, AnimClip> clips,
        Dictionary<string, ClipData> clipData,
        float spanMetres)
    {
        _project = project;
        _clips = clips;
        _clipData = clipData;
        SpanMetres = spanMetres;
    }

    /// <summary>Vertical span of the pose at rest, in metres (head to feet).</summary>
    public float SpanMetres { get; }

    public IReadOnlyCollection<string> ClipNames => _clips.Keys;

    /// <summary>
    /// Actors currently carrying a retained controller. Reconciliation compares this against
    /// the snapshot's live set: the cache would otherwise grow one entry per EVER-seen entity,
    /// an unbounded leak across a long match's deaths and respawns.
    /// </summary>
    public int TrackedActorCount => _actors.Count;

    public IEnumerable<int> TrackedActorIds => _actors.Keys;

    public static CrossBoneRigAdapter? TryLoad(string projectPath)
    {
        try
        {
            if (!File.Exists(projectPath))
            {
                LoggingBootstrap.Warn($"Rig '{projectPath}' not found; units will draw as primitives.");
                return null;
            }

            CrossBoneProject project = CrossBoneJson.LoadFile(projectPath);
            Skeleton skeleton = SkeletonBuilder.BuildFromProject(project);
            // Clip names match case-insensitively, so a snapshot's clip name need not match the
            // project's casing.
            var clips = new Dictionary<string, AnimClip>(StringComparer.OrdinalIgnoreCase);
            var clipData = new Dictionary<string, ClipData>(StringComparer.OrdinalIgnoreCase);
            foreach ((string name, ClipData data) in project.Clips)
            {
                clips[name] = AnimClipCompiler.Compile(name, project);
                clipData[name] = data;
            }

            // A project with no clips yields null, so the caller draws primitives rather than a
            // rig that can never pose.
            if (clips.Count == 0)
            {
                LoggingBootstrap.Warn($"Rig '{projectPath}' defines no clips; units will draw as primitives.");
                return null;
            }

            IReadOnlyList<BonePoseSnapshot> restPose = skeleton.GetWorldPose();
            float span = 0f;
            foreach (BonePoseSnapshot bone in restPose)
            {
                // Span is twice the furthest bone's height from the origin, assuming a rest pose
                // roughly symmetric about it: a head at 0.9 m gives 1.8 m.
                span = MathF.Max(span, MathF.Abs(bone.WorldPosition.Y));
            }

            // The 0.01 m floor keeps a flat rest pose from producing a zero span, which callers
            // divide by.
            return new CrossBoneRigAdapter(project, clips, clipData, MathF.Max(span * 2f, 0.01f))
            {
                ParentIndices = ResolveParents(restPose),
            };
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException or KeyNotFoundException or JsonException)
        {
            LoggingBootstrap.Warn($"Rig '{projectPath}' failed to load ({exception.Message}); units will draw as primitives.");
            return null;
        }
    }

    public IReadOnlyList<BonePoseSnapshot>? TryPose(
        int actorId,
        string clipName,
        float durationSeconds,
        float deltaSeconds)
    {
        if (!_clips.TryGetValue(clipName, out AnimClip? clip))
        {
            return null;
        }

        // Each actor gets its own skeleton and controller, so units never share playback state.
        if (!_actors.TryGetValue(actorId, out Actor? actor))
        {
            Skeleton skeleton = SkeletonBuilder.BuildFromProject(_project);
            actor = new Actor(skeleton, new AnimController(skeleton));
            _actors[actorId] = actor;
        }

        try
        {
            // Play restarts only when the clip changes; repeating the same clip every frame keeps
            // the cycle running.
            if (!ReferenceEquals(actor.Clip, clip))
            {
                float clipLength = _clipData.TryGetValue(clipName, out ClipData? data) ? data.TotalDur : 1f;
                // A zero, negative or non-finite duration falls back to the clip's authored
                // length, or 1 s when that is unknown.
                float cycleDuration = durationSeconds > 0f && float.IsFinite(durationSeconds)
                    ? durationSeconds
                    : clipLength;
                actor.Controller.Play(clip, cycleDuration);
                actor.Clip = clip;
            }

            Advance(actor.Controller, deltaSeconds);
            actor.LastPose = actor.Skeleton.GetWorldPose();
        }
        catch (Exception exception) when (
            exception is KeyNotFoundException or InvalidOperationException or ArgumentException)
        {
            // Only the first pose failure is logged, so one broken clip does not log every frame
            // for every unit.
            if (!_loggedPoseFailure)
            {
                _loggedPoseFailure = true;
                LoggingBootstrap.Warn($"Rig pose failed for clip '{clipName}' ({exception.Message}); holding the last pose.");
            }
        }

        // After a failure this returns the previous pose, which is null if the actor has never
        // posed successfully.
        return actor.LastPose;
    }

    public void Forget(int actorId)
    {
        _actors.Remove(actorId);
    }

    public void Clear()
    {
        _actors.Clear();
    }

    private static void Advance(AnimController controller, float deltaSeconds)
    {
        // Zero, negative, NaN or infinite deltas leave the animation frozen instead of corrupting
        // controller time.
        if (!float.IsFinite(deltaSeconds) || deltaSeconds <= 0f)
        {
            return;
        }

        float remaining = MathF.Min(deltaSeconds, MaxCatchUpSeconds);
        while (remaining > 0f)
        {
            float step = MathF.Min(remaining, MaxStepSeconds);
            controller.Update(step);
            remaining -= step;
        }
    }

    /// <summary>
    /// Maps each posed bone to its parent's index by looking the parent up by name; a bone
    /// without a known parent maps to -1.
    /// </summary>
    private static int[] ResolveParents(IReadOnlyList<BonePoseSnapshot> pose)
    {
        var indexByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < pose.Count; i++)
        {
            // With duplicate bone names the last index wins.
            indexByName[pose[i].Name] = i;
        }

        var parents = new int[pose.Count];
        for (int i = 0; i < pose.Count; i++)
        {
            // A parent name absent from the pose also maps to -1, so that bone draws no segment.
            parents[i] = pose[i].Parent is not null && indexByName.TryGetValue(pose[i].Parent!, out int parent)
                ? parent
                : -1;
        }

        return parents;
    }

    /// <summary>
    /// Presentation-only state retained for one world actor. Never placed in a simulation
    /// snapshot or dependency module, so rigs cannot influence authority or replay inputs.
    /// </summary>
    private sealed class Actor
    {
        public Actor(Skeleton skeleton, AnimController controller)
        {
            Skeleton = skeleton;
            Controller = controller;
        }

        public Skeleton Skeleton { get; }

        public AnimController Controller { get; }

        public AnimClip? Clip { get; set; }

        public IReadOnlyList<BonePoseSnapshot>? LastPose { get; set; }
    }
}
