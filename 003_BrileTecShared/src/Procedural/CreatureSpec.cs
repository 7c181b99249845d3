/*
 * Defines immutable creature body descriptions. PartSpec holds one primitive shape attached to a
 * named bone, with its size, offset, rotation, color shift and motion hints. CreatureSpec groups a
 * version, id, seed, part list, motion style and rig id. Both constructors repair their inputs
 * instead of rejecting them: they trim strings, give blank ids a fallback, clamp each numeric part
 * value into a fixed range and replace non-finite numbers with a fallback. PartSpec compares by
 * value over all ten fields.
 */
using System.Numerics;

namespace BrileTec.Shared.Procedural;

/// <summary>
/// One decorative part attached to the rig by bone name + local offset.
/// Components vary size, coarse color tint, and optional bobbing/wiggle phase.
/// </summary>
public readonly struct PartSpec : IEquatable<PartSpec>
{
    public PartSpec(
        string id,
        PartPrimitive primitive,
        string bone,
        Vector3 size,
        Vector3 offset,
        Vector3 rotationEuler,
        int colorOffset,
        float bobAmplitude = 0f,
        float wiggleDegrees = 0f,
        float wigglePhase = 0f)
    {
        // A null or whitespace id becomes "part"; otherwise it is trimmed, so " arm " and "arm"
        // give equal parts.
        Id = string.IsNullOrWhiteSpace(id) ? "part" : id.Trim();
        Primitive = primitive;
        // Bone is never null: a missing bone becomes the empty string.
        Bone = bone?.Trim() ?? string.Empty;
        // Each axis is clamped on its own, and a non-finite axis falls back to the minimum 0.01,
        // so NaN never yields a zero-sized part; e.g. (2, 0.5, -1) becomes (1.5, 0.5, 0.01).
        Size = Clamp(size, 0.01f, 1.5f, 0.01f);
        Offset = Clamp(offset, -1.5f, 1.5f, 0f);
        RotationEuler = Clamp(rotationEuler, -360f, 360f, 0f);
        ColorOffset = Math.Clamp(colorOffset, -120, 120);
        // Same ranges the linter warns about; NaN or infinity becomes 0, e.g. a bob of 0.4 is
        // stored as 0.25.
        BobAmplitude = C(bobAmplitude, 0f, 0.25f, 0f);
        WiggleDegrees = C(wiggleDegrees, 0f, 30f, 0f);
        WigglePhase = C(wigglePhase, 0f, 1f, 0f);
    }

    public string Id { get; }
    public PartPrimitive Primitive { get; }
    /// <summary>Rig bone name (e.g. "head", "l_hand").</summary>
    public string Bone { get; }
    public Vector3 Size { get; }
    public Vector3 Offset { get; }
    public Vector3 RotationEuler { get; }
    public int ColorOffset { get; }
    public float BobAmplitude { get; }
    public float WiggleDegrees { get; }
    public float WigglePhase { get; }

    private static Vector3 Clamp(Vector3 v, float min, float max, float fallback) =>
        new(C(v.X, min, max, fallback), C(v.Y, min, max, fallback), C(v.Z, min, max, fallback));

    /// <summary>
    /// Finiteness is tested first because Math.Clamp passes NaN through unchanged; C(NaN, 0, 1, 0)
    /// returns 0, while C(3, 0, 1, 0) returns 1.
    /// </summary>
    private static float C(float v, float min, float max, float fallback)
    {
        if (!float.IsFinite(v)) return fallback;
        return Math.Clamp(v, min, max);
    }

    /// <summary>
    /// Id and Bone compare ordinally, so "Head" and "head" make different parts.
    /// </summary>
    public bool Equals(PartSpec other) =>
        Primitive == other.Primitive &&
        string.Equals(Id, other.Id, StringComparison.Ordinal) &&
        string.Equals(Bone, other.Bone, StringComparison.Ordinal) &&
        Size.Equals(other.Size) &&
        Offset.Equals(other.Offset) &&
        RotationEuler.Equals(other.RotationEuler) &&
        ColorOffset == other.ColorOffset &&
        BobAmplitude.Equals(other.BobAmplitude) &&
        WiggleDegrees.Equals(other.WiggleDegrees) &&
        WigglePhase.Equals(other.WigglePhase);

    public override bool Equals(object? obj) => obj is PartSpec other && Equals(other);

    /// <summary>
    /// HashCode.Combine takes at most eight values, so seven fields are hashed first and that hash
    /// is combined with the three motion hints.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(
            HashCode.Combine(Id, Primitive, Bone, Size, Offset, RotationEuler, ColorOffset),
            BobAmplitude, WiggleDegrees, WigglePhase);

    public static bool operator ==(PartSpec left, PartSpec right) => left.Equals(right);
    public static bool operator !=(PartSpec left, PartSpec right) => !left.Equals(right);
}

/// <summary>
/// Deterministic body-plan description: seed + per-bone primitive parts + motion style.
/// Same seed ⇒ same creature; variation is applied by <see cref="CreatureVariation"/>.
/// </summary>
public sealed class CreatureSpec
{
    public CreatureSpec(
        int specVersion,
        string id,
        int seed,
        IReadOnlyList<PartSpec> parts,
        CreatureMotionStyle motionStyle = CreatureMotionStyle.Humanoid,
        string rigId = "")
    {
        SpecVersion = specVersion;
        Id = string.IsNullOrWhiteSpace(id) ? "creature" : id.Trim();
        Seed = seed;
        // A null list becomes an empty array, so Parts is never null.
        Parts = parts ?? Array.Empty<PartSpec>();
        MotionStyle = motionStyle;
        // Blank rig ids collapse to the empty string, unlike Id, which gets the fallback
        // "creature".
        RigId = string.IsNullOrWhiteSpace(rigId) ? string.Empty : rigId.Trim();
    }

    public int SpecVersion { get; }
    public string Id { get; }
    public int Seed { get; }
    public IReadOnlyList<PartSpec> Parts { get; }
    public CreatureMotionStyle MotionStyle { get; }
    public string RigId { get; }
}
