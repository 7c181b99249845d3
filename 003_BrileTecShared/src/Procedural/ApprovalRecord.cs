namespace BrileTec.Shared.Procedural;

using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// One immutable line of the per-asset approval ledger — the record that says
/// "this frozen capture deck, reviewed against this exact spec, on this exact build,
/// passed its approval contract." The ledger is the project's receipt chain: importer,
/// minimum-sim bar, mcp-codex-fu pilot loop, and art-direction-agent all cite the same
/// fact — this build of this spec was approved here.
///
/// Identity is <c>specHash</c> (see <see cref="ArtSpecHash"/>), never the file path: the
/// same bytes can sit anywhere on disk, and a path is not an identity.
///
/// Records are append-only: there is no Update and no Revoke; a change of
/// mind is a new record (even a "fail" verdict), and the latest record for a
/// (assetId, specHash) pair is the current one. Rewriting history would make the ledger
/// useless as an audit trail.
/// </summary>
public sealed class ApprovalRecord
{
    /// <summary>Pinned by <c>art-record/0.1.schema.json</c>.</summary>
    public const string SchemaVersionToken = "art-record/0.1";

    /// <summary>Stable asset identifier, e.g. <c>"pilot_soldier"</c> or <c>"sk_0042"</c>.</summary>
    public required string AssetId { get; init; }

    /// <summary>
    /// <see cref="ArtSpecHash.SpecHash"/> of the reviewed spec — identity, not path.
    /// </summary>
    public required string SpecHash { get; init; }

    /// <summary>
    /// <see cref="ArtSpecHash.BuildHash"/> of the built asset. Pins the bytes that were
    /// actually reviewed, so a silent rebuild of the same spec is a different asset.
    /// </summary>
    public required string BuildHash { get; init; }

    /// <summary>
    /// <see cref="ArtSpecHash.DeckHash"/> of the capture plan/diff deck, or <c>null</c> if
    /// no deck.
    /// </summary>
    public string? CaptureDeckHash { get; init; }

    /// <summary>The approving surface — agent lane, reviewer, or CI gate. Required.</summary>
    public required string ApprovedBy { get; init; }

    /// <summary>ISO-8601 approval moment, or <c>null</c>. Never use it as identity.</summary>
    public string? ApprovedAtUtc { get; init; }

    /// <summary>Gate result token: <c>"pass"</c>, <c>"fail"</c>, or <c>"needs-review"</c>.</summary>
    public string ReviewStatus { get; init; } = "pass";

    /// <summary>
    /// The capture tuples this record approves. Empty is valid.
    /// </summary>
    public IReadOnlyList<ApprovedScreenshot> ApprovedScreenshots { get; init; } =
        Array.Empty<ApprovedScreenshot>();

    /// <summary>Optional reviewer notes. Never hashed; safe to rephrase.</summary>
    public string? Notes { get; init; }

    /// <summary>
    /// Serializes to the stable text the ledger writes, one record per line. The pinned
    /// member order here backs the "persisted JSON field naming does not drift silently"
    /// contract — renaming a property here is a schema change and must bump
    /// <see cref="SchemaVersionToken"/>.
    /// </summary>
    public string ToJson()
    {
        // Field order is fixed here. schemaVersion comes first so a reader can check the version
        // before reading anything else.
        var root = new JsonObject
        {
            ["schemaVersion"] = SchemaVersionToken,
            ["assetId"] = AssetId,
            ["specHash"] = SpecHash,
            ["buildHash"] = BuildHash,
        };

        // Optional fields are left out when null rather than written as JSON null. TryLoad reads a
        // missing key back as null, so a round trip keeps the same value.
        if (CaptureDeckHash is not null)
        {
            root["captureDeckHash"] = CaptureDeckHash;
        }

        // ReviewStatus is always written, even when it holds the default "pass", so the verdict
        // never depends on a reader's default.
        root["reviewStatus"] = ReviewStatus;

        var shots = new JsonArray();
        foreach (var shot in ApprovedScreenshots)
        {
            var node = new JsonObject { ["capture"] = shot.Capture };
            // A screenshot without a digest is written as just its capture, with no sha256 key.
            if (shot.Sha256 is not null)
            {
                node["sha256"] = shot.Sha256;
            }
            shots.Add(node);
        }
        // The array is written even when empty, so an empty approval stays an explicit part of the
        // record.
        root["approvedScreenshots"] = shots;

        root["approvedBy"] = ApprovedBy;
        if (ApprovedAtUtc is not null)
        {
            root["approvedAtUtc"] = ApprovedAtUtc;
        }
        if (Notes is not null)
        {
            root["notes"] = Notes;
        }

        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
    }

    /// <summary>Loads one ledger line; <c>false</c> for malformed input or missing required fields.</summary>
    public static bool TryLoad(string json, out ApprovalRecord? record)
    {
        // Every false return leaves record null.
        record = null;

        JsonNode? parsed;
        try
        {
            parsed = JsonNode.Parse(json);
        }
        catch (JsonException)
        {
            return false;
        }

        // Valid JSON whose top level is an array, string or number is rejected here.
        if (parsed is not JsonObject root)
        {
            return false;
        }

        // A missing field and a blank or whitespace-only value are treated the same way: both
        // count as absent.
        var assetId = root["assetId"]?.GetValue<string>() ?? string.Empty;
        var specHash = root["specHash"]?.GetValue<string>() ?? string.Empty;
        var buildHash = root["buildHash"]?.GetValue<string>() ?? string.Empty;
        var approvedBy = root["approvedBy"]?.GetValue<string>() ?? string.Empty;
        // Only these four fields are required. Every other field falls back to null or a default.
        if (string.IsNullOrWhiteSpace(assetId) || string.IsNullOrWhiteSpace(specHash)
            || string.IsNullOrWhiteSpace(buildHash) || string.IsNullOrWhiteSpace(approvedBy))
        {
            return false;
        }

        var shots = new List<ApprovedScreenshot>();
        // A missing or non-array approvedScreenshots loads as an empty list rather than failing
        // the record.
        if (root["approvedScreenshots"] is JsonArray shotArray)
        {
            foreach (var node in shotArray)
            {
                // Entries that are not objects, or that have a blank capture, are dropped one by
                // one. The rest of the record still loads.
                if (node is not JsonObject obj) { continue; }
                var capture = obj["capture"]?.GetValue<string>() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(capture)) { continue; }
                shots.Add(new ApprovedScreenshot(capture, obj["sha256"]?.GetValue<string>()));
            }
        }

        // ReviewStatus falls back to "pass" when absent, matching the property's own default.
        record = new ApprovalRecord
        {
            AssetId = assetId,
            SpecHash = specHash,
            BuildHash = buildHash,
            CaptureDeckHash = root["captureDeckHash"]?.GetValue<string>(),
            ReviewStatus = root["reviewStatus"]?.GetValue<string>() ?? "pass",
            ApprovedScreenshots = shots,
            ApprovedBy = approvedBy,
            ApprovedAtUtc = root["approvedAtUtc"]?.GetValue<string>(),
            Notes = root["notes"]?.GetValue<string>(),
        };
        return true;
    }
}
