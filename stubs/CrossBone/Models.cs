// Stands in for CrossBone (a 2D skeletal animation runtime; not served by any registry): the project model as it
// is stored in a rig file: bones with a parent and a rest transform, and named clips of keyframes per bone.
namespace CrossBone.Core.Models;

public sealed class CrossBoneProject
{
    public string Name { get; set; } = string.Empty;

    /// <summary>The bones; a bone without a parent is a root.</summary>
    public List<BoneData> Bones { get; set; } = [];

    public Dictionary<string, ClipData> Clips { get; set; } = [];
}

/// <summary>A bone's rest transform relative to its parent: offset in metres (Y up) and rotation in degrees.</summary>
public sealed class BoneData
{
    public string Name { get; set; } = string.Empty;
    public string? Parent { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Rot { get; set; }
}

public sealed class ClipData
{
    /// <summary>The clip's authored length in seconds.</summary>
    public float TotalDur { get; set; }

    /// <summary>A looping clip wraps; otherwise it holds its last pose.</summary>
    public bool Loop { get; set; } = true;

    /// <summary>Keyframes per bone name.</summary>
    public Dictionary<string, List<KeyData>> Tracks { get; set; } = [];
}

/// <summary>A bone's offset from its rest transform at time T (seconds).</summary>
public sealed class KeyData
{
    public float T { get; set; }
    public float Rot { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
}
