namespace BrileTec.Shared.Procedural;

using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrileTec.Shared.GameData;

/// <summary>
/// Content hashing for the art-approval ledger (<see cref="ApprovalRecord"/>,
/// <see cref="ArtPatchApplier"/>).
///
/// Two layers, deliberately:
/// <list type="number">
/// <item>Canonicalization — reuses
/// <see cref="GameDataContentManifestBuilder"/> so this layer
/// can never disagree with the manifest layer about what "canonical" means.</item>
/// <item>Hashing — <see cref="SpecHash"/> and <see cref="BuildHash"/> serialize the
/// in-memory model to canonical JSON text rather than hashing a file's raw bytes, so
/// identity is never papered over by comparing paths or timestamps.</item>
/// </list>
///
/// Identity is always content (this hash), never a filesystem path.
/// </summary>
public static class ArtSpecHash
{
    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 bytes of <paramref name="content"/>
    /// (<c>null</c> hashes as empty text).
    /// </summary>
    public static string Sha256Hex(string content)
    {
        var bytes = Encoding.UTF8.GetBytes(content ?? string.Empty);
        // Convert.ToHexString produces uppercase, so lowering it here keeps every stored hash as
        // 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    /// <summary>
    /// Hash of the spec identity for authority workflows: canonical JSON of the
    /// <b>loaded + normalized</b> <see cref="CreatureSpec"/> — SpecVersion, Id, Seed,
    /// MotionStyle, RigId and parts. Path/line provenance is deliberately excluded:
    /// moving the bytes between folders must not change identity.
    /// </summary>
    public static string SpecHash(CreatureSpec spec)
        => Sha256Hex(Canonicalize(WriteSpecJson(spec)));

    /// <summary>
    /// Hash of the built asset's geometry-relevant fields: builder token,
    /// <paramref name="tessellation"/>, RigId, and per part its primitive, bone, size,
    /// offset, rotation and color offset, in JSON part order. Pass the same
    /// <paramref name="tessellation"/> the importer uses.
    /// </summary>
    public static string BuildHash(CreatureSpec spec, int tessellation = 12)
        => Sha256Hex(Canonicalize(WriteBuildJson(spec, tessellation)));

    /// <summary>
    /// Hash of the capture plan/diff deck: canonical JSON of ordered
    /// <c>{ capture, metricsDigest }</c> entries. Entries are
    /// in the order supplied; never sorted by path. Path-only duplicates in the same
    /// deck are legal; do not dedupe by path here.
    /// </summary>
    public static string DeckHash(IEnumerable<(string Capture, string MetricsDigest)> entries)
        => Sha256Hex(Canonicalize(WriteDeckJson(entries)));

    // One canonicalizer for every hash above — the only way the layers can ever
    // disagree about "canonical" is by calling two different canonicalizers.
    private static string Canonicalize(string rawJson)
    {
        // Every writer below is funnelled through this single canonicalizer. Two serializations of
        // the same model therefore hash identically however the writer formats them.
        using var document = JsonDocument.Parse(rawJson);
        return GameDataContentManifestBuilder.CanonicalizeForHash(document.RootElement);
    }

    private static string WriteSpecJson(CreatureSpec spec)
    {
        using var ms = new MemoryStream();
        using (var writer = new Utf8JsonWriter(ms))
        {
            writer.WriteStartObject();
            writer.WriteNumber("specVersion", spec.SpecVersion);
            writer.WriteString("id", spec.Id);
            writer.WriteNumber("seed", spec.Seed);
            // Any style other than Creature hashes as "humanoid".
            writer.WriteString("motionStyle", MotionStyleToken(spec.MotionStyle));
            writer.WriteString("rigId", spec.RigId);
            writer.WriteStartArray("parts");
            // Parts are written in list order, so reordering parts is an identity change.
            foreach (var part in spec.Parts)
            {
                WritePart(writer, part);
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        // The inner using block disposes the writer, which flushes it, before the buffer is read.
        // Reading inside that block could return incomplete JSON.
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    private static void WritePart(Utf8JsonWriter w, PartSpec p)
    {
        w.WriteStartObject();
        w.WriteString("id", p.Id);
        // The enum name is lowercased, so Capsule hashes as "capsule". Renaming an enum member
        // changes every SpecHash and BuildHash that uses it.
        w.WriteString("primitive", p.Primitive.ToString().ToLowerInvariant());
        w.WriteString("bone", p.Bone);
        WriteVec(w, "size", p.Size);
        WriteVec(w, "offset", p.Offset);
        WriteVec(w, "rotationEuler", p.RotationEuler);
        w.WriteNumber("colorOffset", p.ColorOffset);
        w.WriteNumber("bobAmplitude", p.BobAmplitude);
        w.WriteNumber("wiggleDegrees", p.WiggleDegrees);
        w.WriteNumber("wigglePhase", p.WigglePhase);
        w.WriteEndObject();
    }

    // Build hash excludes SourcePath/SourceLine, part ids and motion fields.
    private static string WriteBuildJson(CreatureSpec spec, int tessellation)
    {
        using var ms = new MemoryStream();
        using (var writer = new Utf8JsonWriter(ms))
        {
            writer.WriteStartObject();
            // This token is part of every build hash. Changing it invalidates all existing
            // BuildHash values at once.
            writer.WriteString("builder", "procedural-part-factory/0.1");
            // The same spec at a different tessellation produces a different BuildHash.
            writer.WriteNumber("tessellation", tessellation);
            writer.WriteString("rigId", spec.RigId);
            writer.WriteStartArray("parts");
            // Renaming a part or editing its bob or wiggle values changes SpecHash but leaves
            // BuildHash unchanged.
            foreach (var p in spec.Parts)
            {
                writer.WriteStartObject();
                writer.WriteString("primitive", p.Primitive.ToString().ToLowerInvariant());
                writer.WriteString("bone", p.Bone);
                WriteVec(writer, "size", p.Size);
                WriteVec(writer, "offset", p.Offset);
                WriteVec(writer, "rotationEuler", p.RotationEuler);
                writer.WriteNumber("colorOffset", p.ColorOffset);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    private static string WriteDeckJson(IEnumerable<(string Capture, string MetricsDigest)> entries)
    {
        using var ms = new MemoryStream();
        using (var writer = new Utf8JsonWriter(ms))
        {
            // The top level is an array kept in supplied order. Duplicate entries stay as separate
            // elements.
            writer.WriteStartArray();
            foreach (var (capture, digest) in entries)
            {
                writer.WriteStartObject();
                // A null capture or digest is written as empty text, so (null, d) and ("", d) hash
                // the same.
                writer.WriteString("capture", capture ?? string.Empty);
                writer.WriteString("metricsDigest", digest ?? string.Empty);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    private static void WriteVec(Utf8JsonWriter w, string name, System.Numerics.Vector3 v)
    {
        w.WriteStartArray(name);
        // Components are written as float values in X, Y, Z order.
        w.WriteNumberValue(v.X);
        w.WriteNumberValue(v.Y);
        w.WriteNumberValue(v.Z);
        w.WriteEndArray();
    }

    private static string MotionStyleToken(CreatureMotionStyle style)
        => style == CreatureMotionStyle.Creature ? "creature" : "humanoid";
}
