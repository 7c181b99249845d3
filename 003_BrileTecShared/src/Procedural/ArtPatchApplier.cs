namespace BrileTec.Shared.Procedural;

using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

/// <summary>
/// Result of applying a patch — mirrors <see cref="CreatureSpecLintReport"/>'s shape
/// on purpose so callers handle "did it land" identically.
/// </summary>
public sealed record ArtPatchResult(
    bool Ok,
    string? PatchedJson,
    CreatureSpec? Spec,
    IReadOnlyList<string> Errors,
    int ChangesApplied);

/// <summary>
/// Applies a patch onto a live CreatureSpec JSON, then lints the
/// result. Fail-fast: if the patch references an undefined part, would drop or
/// duplicate the root parts[0], or relint errors — nothing is applied and the caller
/// gets the full error list.
///
/// Grammar (mirrors schemas/v0/aldeto-art/creature-spec-patch-v0.json):
/// <code>
/// { "changes": [
///     { "op": "replace", "path": "/parts/3/size/0",       "value": 0.26 },
///     { "op": "replace", "path": "/seed",                 "value": 118 },
///     { "op": "replace", "path": "/parts/5/rotationEuler", "value": [12, 0, -5] },
///     { "op": "replace", "path": "/parts/2/primitive",     "value": "capsule" },
///     { "op": "add",     "path": "/parts/-",               "value": { "id": "extra", "primitive": "box" } },
///     { "op": "remove",  "path": "/parts/9" }
///   ] }
/// </code>
/// Only index-addressed paths are accepted — patch authors address parts by index the
/// same way lint errors do, and id-based paths would not be stable across
/// remove/renumber. A path outside the grammar fails the whole patch.
/// </summary>
public static class ArtPatchApplier
{
    /// <summary>
    /// Every pattern is anchored with ^ and $, so a path with extra trailing segments fails the
    /// grammar instead of matching a prefix.
    /// </summary>
    private static readonly Regex s_scalarField = new(
        @"^/parts/\d+/(id|primitive|bone|colorOffset|bobAmplitude|wiggleDegrees|wigglePhase)$",
        RegexOptions.Compiled);

    private static readonly Regex s_vectorWhole = new(
        @"^/parts/\d+/(size|offset|rotationEuler)$",
        RegexOptions.Compiled);

    /// <summary>
    /// Only axes 0, 1 and 2 match. An axis such as /parts/1/size/3 fails the whole patch at the
    /// grammar check.
    /// </summary>
    private static readonly Regex s_vectorAxis = new(
        @"^/parts/\d+/(size|offset|rotationEuler)/[012]$",
        RegexOptions.Compiled);

    private static readonly Regex s_partIndex = new(@"^/parts/\d+$", RegexOptions.Compiled);

    /// <summary>True iff the op/path pair is inside the fail-fast grammar.</summary>
    public static bool IsAllowedPath(string op, string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        switch (op)
        {
            case "add":
                // Add can only append to the end of parts. There is no insert at an index.
                return path == "/parts/-";
            case "remove":
                return s_partIndex.IsMatch(path);
            case "replace":
                // Root fields are replace-only. Add or remove on /seed or /motionStyle falls
                // through to false.
                return path == "/seed"
                    || path == "/motionStyle"
                    || s_partIndex.IsMatch(path)
                    || s_scalarField.IsMatch(path)
                    || s_vectorWhole.IsMatch(path)
                    || s_vectorAxis.IsMatch(path);
            default:
                return false;
        }
    }

    /// <summary>
    /// Applies <paramref name="patchJson"/> onto <paramref name="liveSpecJson"/> and
    /// re-lints. Nothing is applied unless the whole patch is valid.
    /// </summary>
    public static ArtPatchResult Apply(
        string liveSpecJson,
        string patchJson,
        CreatureSpecLintOptions? lintOptions = null)
    {
        var errors = new List<string>();

        // 1. The live spec must already be clean — patching a broken spec is a caller bug.
        if (!CreatureSpecLoader.TryLoad(liveSpecJson, lintOptions, out var baseSpec, out var baseReport))
        {
            errors.Add("E_PATCH_BASE_INVALID: the live spec fails the linter; fix the base before patching.");
            return new ArtPatchResult(false, null, null, errors, 0);
        }

        JsonObject? root;
        try
        {
            // TryLoad succeeded, but a mutable node tree is needed for patching. Every edit goes
            // to this parsed copy, so liveSpecJson itself is never modified.
            root = JsonNode.Parse(liveSpecJson) as JsonObject;
        }
        catch (JsonException ex)
        {
            errors.Add($"E_PATCH_BASE_JSON: {ex.Message}");
            return new ArtPatchResult(false, null, null, errors, 0);
        }

        // The parse succeeds but the cast yields null when the top level is not an object.
        if (root is null)
        {
            errors.Add("E_PATCH_BASE_JSON: live spec is not a JSON object.");
            return new ArtPatchResult(false, null, null, errors, 0);
        }

        JsonNode? patchRoot;
        try
        {
            patchRoot = JsonNode.Parse(patchJson);
        }
        catch (JsonException ex)
        {
            errors.Add($"E_PATCH_JSON: {ex.Message}");
            return new ArtPatchResult(false, null, null, errors, 0);
        }

        if (patchRoot is not JsonObject patch)
        {
            errors.Add("E_PATCH_JSON: patch is not a JSON object.");
            return new ArtPatchResult(false, null, null, errors, 0);
        }

        // Optional stamp that ties the patch to the spec it was reviewed against.
        var baseSpecHash = patch["baseSpecHash"]?.GetValue<string>();
        // A missing or empty stamp skips the staleness check entirely.
        if (!string.IsNullOrEmpty(baseSpecHash))
        {
            var liveHash = ArtSpecHash.SpecHash(baseSpec!);
            // The comparison ignores case, so an uppercase hex stamp still matches the lowercase
            // hex that Sha256Hex returns.
            if (!string.Equals(baseSpecHash, liveHash, StringComparison.OrdinalIgnoreCase))
            {
                // Stale patch: stamped against a different spec — refuse before touching anything.
                errors.Add(
                    $"E_PATCH_STALE: baseSpecHash {Short(baseSpecHash)} != live {Short(liveHash)}; re-review before patching.");
                return new ArtPatchResult(false, null, null, errors, 0);
            }
        }

        // A missing changes key, a non-array value and an empty array are all rejected the same
        // way.
        if (patch["changes"] is not JsonArray changes || changes.Count == 0)
        {
            errors.Add("E_PATCH_EMPTY: no changes.");
            return new ArtPatchResult(false, null, null, errors, 0);
        }

        // Ensure parts[] exists so every path has something to land on.
        if (root["parts"] is not JsonArray)
        {
            // TryApplyOne casts root["parts"] without checking it, and relies on this line to
            // guarantee an array.
            root["parts"] = new JsonArray();
        }

        var applied = 0;
        var changeIndex = 0;
        // Changes are applied in order, and each index refers to parts as left by the changes
        // before it. For example, after "remove /parts/2", a later "replace /parts/2/seed-free
        // field" lands on what was part 3.
        foreach (var node in changes)
        {
            // The label is the zero-based position in changes. It is taken before any check, so it
            // matches the failing entry.
            var label = $"changes[{changeIndex}]";
            changeIndex++;

            if (node is not JsonObject change)
            {
                errors.Add($"E_PATCH_OP: {label} is not an object.");
                return new ArtPatchResult(false, null, null, errors, 0);
            }

            var op = change["op"]?.GetValue<string>() ?? string.Empty;
            var path = change["path"]?.GetValue<string>() ?? string.Empty;

            if (!IsAllowedPath(op, path))
            {
                errors.Add($"E_PATCH_PATH: {label} '{op} {path}' is not in the CreatureSpec patch grammar.");
                return new ArtPatchResult(false, null, null, errors, 0);
            }

            var valueNode = change["value"];
            // A remove ignores any value it carries.
            if (op is "replace" or "add")
            {
                if (valueNode is null)
                {
                    errors.Add($"E_PATCH_VALUE: {label} '{op} {path}' requires a value.");
                    return new ArtPatchResult(false, null, null, errors, 0);
                }
            }

            if (!TryApplyOne(root, op, path, valueNode, out var detail))
            {
                errors.Add($"E_PATCH_APPLY: {label} '{op} {path}': {detail}");
                return new ArtPatchResult(false, null, null, errors, 0);
            }

            applied++;
        }

        // Re-lint the whole patched spec — catches a now-duplicated root, a
        // now-dangling bone, a budget blown by an added part, etc.
        var patchedJson = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        // The serialized text is re-linted, so the loader checks exactly the text that is
        // returned.
        if (!CreatureSpecLoader.TryLoad(patchedJson, lintOptions, out var patchedSpec, out var patchedReport))
        {
            foreach (var lintError in patchedReport.Errors)
            {
                errors.Add($"E_PATCH_RELINT: {lintError.Code} @ {lintError.Path}: {lintError.Message}");
            }
            // This fallback keeps a failed result from ever having an empty error list.
            if (errors.Count == 0)
            {
                errors.Add("E_PATCH_RELINT: patched spec failed validation.");
            }
            // On a relint failure the patched text and the count of applied changes are still
            // returned for inspection, but Ok is false and Spec is null.
            return new ArtPatchResult(false, patchedJson, null, errors, applied);
        }

        return new ArtPatchResult(true, patchedJson, patchedSpec, errors, applied);
    }

    private static bool TryApplyOne(
        JsonObject root,
        string op,
        string path,
        JsonNode? value,
        out string? error)
    {
        error = null;
        // SplitPointer returns an empty array for a path without a leading '/'. That empty array
        // reaches the unhandled-path-shape branch below.
        var segments = SplitPointer(path);

        // This cast cannot fail because Apply always creates parts before calling here.
        var parts = (JsonArray)root["parts"]!;

        // Root field: /seed, /motionStyle (replace only).
        if (segments.Length == 1)
        {
            switch (segments[0])
            {
                case "seed":
                    // Each value is cloned because a JsonNode can have only one parent. Attaching
                    // the node that still belongs to the patch tree would throw.
                    root["seed"] = value!.DeepClone();
                    return true;
                case "motionStyle":
                    root["motionStyle"] = value!.DeepClone();
                    return true;
                default:
                    error = "unsupported root field.";
                    return false;
            }
        }

        if (segments.Length < 2 || segments[0] != "parts")
        {
            error = "unhandled path shape.";
            return false;
        }

        // /parts/- add.
        if (op == "add" && segments[1] == "-")
        {
            if (value is not JsonObject)
            {
                error = "added part must be an object.";
                return false;
            }
            parts.Add(value.DeepClone());
            return true;
        }

        // The grammar accepts any run of digits. TryParse fails on a run beyond int range, and
        // that case is reported as out of range too.
        if (!int.TryParse(segments[1], out var index) || index < 0 || index >= parts.Count)
        {
            error = $"part index {segments[1]} out of range (0..{parts.Count - 1}).";
            return false;
        }

        // Remove is handled before the object check, so a part that is not an object can still be
        // removed.
        if (op == "remove" && segments.Length == 2)
        {
            parts.RemoveAt(index);
            return true;
        }

        if (parts[index] is not JsonObject part)
        {
            error = $"part {index} is not an object.";
            return false;
        }

        if (op == "replace" && segments.Length == 2)
        {
            parts[index] = value!.DeepClone();
            return true;
        }

        // Three segments cover both the scalar fields and a whole-vector replace such as
        // /parts/5/rotationEuler. The field name is already limited by the grammar.
        if (segments.Length == 3)
        {
            // /parts/{n}/{scalarField}
            part[segments[2]] = value!.DeepClone();
            return true;
        }

        if (segments.Length == 4)
        {
            // /parts/{n}/{size|offset|rotationEuler}/{0|1|2}
            if (part[segments[2]] is not JsonArray vector || vector.Count != 3)
            {
                error = $"{segments[2]} on part {index} is not a 3-element array.";
                return false;
            }
            if (!int.TryParse(segments[3], out var axis) || axis is < 0 or > 2)
            {
                error = "vector axis must be 0, 1 or 2.";
                return false;
            }
            vector[axis] = value!.DeepClone();
            return true;
        }

        error = "unhandled path shape.";
        return false;
    }

    private static string[] SplitPointer(string path)
    {
        if (string.IsNullOrEmpty(path) || path[0] != '/')
        {
            return Array.Empty<string>();
        }
        // RFC 6901: `~1` is '/', `~0` is '~'. None of our grammar needs escapes,
        // but unescaping keeps the parser honest against real pointers.
        var segments = path[1..].Split('/');
        for (var i = 0; i < segments.Length; i++)
        {
            // ~1 must be unescaped before ~0. With that order, "~01" becomes "~1", whereas the
            // opposite order would turn it into "/".
            segments[i] = segments[i].Replace("~1", "/").Replace("~0", "~");
        }
        return segments;
    }

    private static string Short(string hash)
    {
        // Only the first 12 characters are kept, for error messages only. Hashes are always
        // compared in full.
        return hash.Length > 12 ? hash[..12] : hash;
    }
}
