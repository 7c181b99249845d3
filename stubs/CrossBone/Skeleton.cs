// Stands in for CrossBone (a 2D skeletal animation runtime; not served by any registry): the skeleton. Bones are
// held parents first; each has a rest transform and a current local transform, and the world pose composes them
// from the roots down.
using System.Numerics;
using CrossBone.Core.Models;

namespace CrossBone.Core.Animation;

/// <summary>A bone's place in world space (the rig's frame: metres, Y up).</summary>
public sealed record BonePoseSnapshot(string Name, string? Parent, Vector2 WorldPosition, float WorldRotation);

public sealed class Skeleton
{
    private readonly BoneData[] _bones;
    private readonly int[] _parents;
    private readonly Vector2[] _localPosition;
    private readonly float[] _localRotation;
    private readonly Dictionary<string, int> _index;

    internal Skeleton(BoneData[] bonesParentsFirst, int[] parents)
    {
        _bones = bonesParentsFirst;
        _parents = parents;
        _localPosition = new Vector2[_bones.Length];
        _localRotation = new float[_bones.Length];
        _index = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < _bones.Length; i++) _index[_bones[i].Name] = i;
        ResetToRest();
    }

    internal int IndexOf(string boneName) =>
        _index.TryGetValue(boneName, out var index)
            ? index
            : throw new KeyNotFoundException($"The skeleton has no bone '{boneName}'.");

    internal void ResetToRest()
    {
        for (var i = 0; i < _bones.Length; i++)
        {
            _localPosition[i] = new Vector2(_bones[i].X, _bones[i].Y);
            _localRotation[i] = _bones[i].Rot;
        }
    }

    /// <summary>Sets a bone's local transform to its rest transform plus the given offsets.</summary>
    internal void SetOffset(int bone, float x, float y, float rotation)
    {
        _localPosition[bone] = new Vector2(_bones[bone].X + x, _bones[bone].Y + y);
        _localRotation[bone] = _bones[bone].Rot + rotation;
    }

    /// <summary>Every bone in world space, parents before children.</summary>
    public IReadOnlyList<BonePoseSnapshot> GetWorldPose()
    {
        var position = new Vector2[_bones.Length];
        var rotation = new float[_bones.Length];
        var pose = new BonePoseSnapshot[_bones.Length];
        for (var i = 0; i < _bones.Length; i++)
        {
            var parent = _parents[i];
            if (parent < 0)
            {
                position[i] = _localPosition[i];
                rotation[i] = _localRotation[i];
            }
            else
            {
                // The offset turns with the parent; rotations add up the chain.
                var radians = rotation[parent] * MathF.PI / 180f;
                var (sin, cos) = MathF.SinCos(radians);
                var local = _localPosition[i];
                position[i] = position[parent] + new Vector2(local.X * cos - local.Y * sin, local.X * sin + local.Y * cos);
                rotation[i] = rotation[parent] + _localRotation[i];
            }

            pose[i] = new BonePoseSnapshot(_bones[i].Name, parent < 0 ? null : _bones[parent].Name, position[i], rotation[i]);
        }

        return pose;
    }
}

public static class SkeletonBuilder
{
    /// <summary>
    /// Orders the project's bones parents first. A repeated bone name, an unknown parent or a parent cycle throws
    /// InvalidDataException.
    /// </summary>
    public static Skeleton BuildFromProject(CrossBoneProject project)
    {
        ArgumentNullException.ThrowIfNull(project);
        var byName = new Dictionary<string, BoneData>(StringComparer.Ordinal);
        foreach (var bone in project.Bones)
        {
            if (!byName.TryAdd(bone.Name, bone))
                throw new InvalidDataException($"Bone '{bone.Name}' is defined twice.");
        }

        var ordered = new List<BoneData>(project.Bones.Count);
        var placed = new Dictionary<string, int>(StringComparer.Ordinal);
        var parents = new List<int>(project.Bones.Count);
        // Each pass places the bones whose parent is already placed; a pass that places none means a cycle.
        while (ordered.Count < project.Bones.Count)
        {
            var before = ordered.Count;
            foreach (var bone in project.Bones)
            {
                if (placed.ContainsKey(bone.Name))
                    continue;
                if (bone.Parent is not null && !byName.ContainsKey(bone.Parent))
                    throw new InvalidDataException($"Bone '{bone.Name}' names an unknown parent '{bone.Parent}'.");
                if (bone.Parent is not null && !placed.ContainsKey(bone.Parent))
                    continue;
                placed[bone.Name] = ordered.Count;
                parents.Add(bone.Parent is null ? -1 : placed[bone.Parent]);
                ordered.Add(bone);
            }

            if (ordered.Count == before)
                throw new InvalidDataException("The bones' parents form a cycle.");
        }

        return new Skeleton(ordered.ToArray(), parents.ToArray());
    }
}
