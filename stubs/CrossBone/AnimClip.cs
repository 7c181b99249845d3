// Stands in for CrossBone (a 2D skeletal animation runtime; not served by any registry): compiled clips and the
// controller that plays one on a skeleton. A clip samples each bone track by linear interpolation between its
// keyframes; the controller plays it over the cycle length it is asked for, looping or holding the end.
using CrossBone.Core.Models;

namespace CrossBone.Core.Animation;

public sealed class AnimClip
{
    internal AnimClip(string name, float length, bool loop, IReadOnlyList<(string Bone, KeyData[] Keys)> tracks)
    {
        Name = name;
        Length = length;
        Loop = loop;
        Tracks = tracks;
    }

    public string Name { get; }

    /// <summary>Authored length in seconds.</summary>
    public float Length { get; }

    public bool Loop { get; }

    internal IReadOnlyList<(string Bone, KeyData[] Keys)> Tracks { get; }

    /// <summary>A track's offsets at <paramref name="time"/>: held before the first key and after the last.</summary>
    internal static (float X, float Y, float Rot) Sample(KeyData[] keys, float time)
    {
        if (time <= keys[0].T)
            return (keys[0].X, keys[0].Y, keys[0].Rot);
        for (var i = 1; i < keys.Length; i++)
        {
            if (time > keys[i].T)
                continue;
            var a = keys[i - 1];
            var b = keys[i];
            var span = b.T - a.T;
            var f = span > 0f ? (time - a.T) / span : 1f;
            return (a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f, a.Rot + (b.Rot - a.Rot) * f);
        }

        var last = keys[^1];
        return (last.X, last.Y, last.Rot);
    }
}

public static class AnimClipCompiler
{
    /// <summary>
    /// Compiles the project's clip <paramref name="name"/>: keys sorted by time, every track's bone checked. An
    /// unknown clip or bone throws KeyNotFoundException; a non-positive length, an empty track or a key outside the
    /// clip throws InvalidDataException.
    /// </summary>
    public static AnimClip Compile(string name, CrossBoneProject project)
    {
        ArgumentNullException.ThrowIfNull(project);
        if (!project.Clips.TryGetValue(name, out var data))
            throw new KeyNotFoundException($"The project has no clip '{name}'.");
        if (!(data.TotalDur > 0f) || !float.IsFinite(data.TotalDur))
            throw new InvalidDataException($"Clip '{name}' has no positive length.");

        var bones = project.Bones.Select(bone => bone.Name).ToHashSet(StringComparer.Ordinal);
        var tracks = new List<(string, KeyData[])>();
        foreach (var (bone, keys) in data.Tracks)
        {
            if (!bones.Contains(bone))
                throw new KeyNotFoundException($"Clip '{name}' animates an unknown bone '{bone}'.");
            if (keys is not { Count: > 0 })
                throw new InvalidDataException($"Clip '{name}' has no keys for bone '{bone}'.");
            if (keys.Any(key => key.T < 0f || key.T > data.TotalDur))
                throw new InvalidDataException($"Clip '{name}' has a key for '{bone}' outside 0..{data.TotalDur} s.");
            tracks.Add((bone, keys.OrderBy(key => key.T).ToArray()));
        }

        return new AnimClip(name, data.TotalDur, data.Loop, tracks);
    }
}

public sealed class AnimController
{
    private readonly Skeleton _skeleton;
    private AnimClip? _clip;
    private int[] _trackBones = [];
    private float _time;
    private float _speed;

    public AnimController(Skeleton skeleton)
    {
        _skeleton = skeleton ?? throw new ArgumentNullException(nameof(skeleton));
    }

    /// <summary>
    /// Starts <paramref name="clip"/> from its beginning so that one pass lasts <paramref name="durationSeconds"/>.
    /// A clip animating a bone this skeleton lacks throws KeyNotFoundException; a non-positive duration throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public void Play(AnimClip clip, float durationSeconds)
    {
        ArgumentNullException.ThrowIfNull(clip);
        if (!(durationSeconds > 0f) || !float.IsFinite(durationSeconds))
            throw new ArgumentOutOfRangeException(nameof(durationSeconds), "A clip plays over a positive duration.");
        _trackBones = clip.Tracks.Select(track => _skeleton.IndexOf(track.Bone)).ToArray();
        _clip = clip;
        _speed = clip.Length / durationSeconds;
        _time = 0f;
        Apply();
    }

    /// <summary>Advances the playing clip and poses the skeleton; nothing happens before Play.</summary>
    public void Update(float deltaSeconds)
    {
        if (_clip is null)
            return;
        _time += deltaSeconds * _speed;
        _time = _clip.Loop ? _time % _clip.Length : Math.Min(_time, _clip.Length);
        Apply();
    }

    private void Apply()
    {
        _skeleton.ResetToRest();
        for (var i = 0; i < _trackBones.Length; i++)
        {
            var (x, y, rot) = AnimClip.Sample(_clip!.Tracks[i].Keys, _time);
            _skeleton.SetOffset(_trackBones[i], x, y, rot);
        }
    }
}
