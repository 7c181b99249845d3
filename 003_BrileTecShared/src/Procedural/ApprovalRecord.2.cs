/*
 * Serializes an approval record for a procedural art asset to a single-line JSON object, and
 * parses one back. ToJson always writes the required members and the screenshot array, but writes
 * optional members only when they are non-null. TryLoad returns false for malformed JSON, a
 * non-object root, or any missing or blank required string. Otherwise it rebuilds the record with
 * defaults for the optional members.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrileTec.Shared.Procedural;

/// <summary>
/// The human approval gate for a procedural art row: binds the asset to its
/// spec and build hashes and records who approved it and which screenshots
/// were reviewed.
/// </summary>
public sealed class ApprovalRecord
{
    /// <summary>
    /// ToJson writes this as schemaVersion, but TryLoad neither reads nor checks it.
    /// </summary>
    public const string SchemaVersionToken = "art-record/0.1";

    public required string AssetId { get; init; }
    public required string SpecHash { get; init; }
    public required string BuildHash { get; init; }
    public string? CaptureDeckHash { get; init; }
    public string ReviewStatus { get; init; } = "pass";
    public IReadOnlyList<ApprovedScreenshot> ApprovedScreenshots { get; init; } = System.Array.Empty<ApprovedScreenshot>();
    public required string ApprovedBy { get; init; }
    public string? ApprovedAtUtc { get; init; }
    public string? Notes { get; init; }

    /// <summary>
    /// Canonical record JSON. Optional members are written only when set.
    /// </summary>
    public string ToJson()
    {
        // JsonObject keeps insertion order, so equal records always serialize to identical strings
        // with the same key order.
        var obj = new JsonObject
        {
            ["schemaVersion"] = SchemaVersionToken,
            ["assetId"] = AssetId,
            ["specHash"] = SpecHash,
            ["buildHash"] = BuildHash,
        };
        // Only null omits the key; an empty string is still written.
        if (CaptureDeckHash is not null)
        {
            obj["captureDeckHash"] = CaptureDeckHash;
        }
        obj["reviewStatus"] = ReviewStatus;
        var shots = new JsonArray();
        // List order is kept, and each entry gets sha256 only when one is present.
        foreach (var shot in ApprovedScreenshots)
        {
            var entry = new JsonObject { ["capture"] = shot.Capture };
            if (shot.Sha256 is not null)
            {
                entry["sha256"] = shot.Sha256;
            }
            shots.Add(entry);
        }
        obj["approvedScreenshots"] = shots;
        obj["approvedBy"] = ApprovedBy;
        if (ApprovedAtUtc is not null)
        {
            obj["approvedAtUtc"] = ApprovedAtUtc;
        }
        if (Notes is not null)
        {
            obj["notes"] = Notes;
        }
        // Unindented, so each record stays on one ledger line.
        return obj.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
    }

    public static bool TryLoad(string json, out ApprovalRecord? record)
    {
        // The record stays null on every false return.
        record = null;
        JsonNode? node;
        try
        {
            node = JsonNode.Parse(json);
        }
        catch (JsonException)
        {
            return false;
        }
        if (node is not JsonObject obj)
        {
            return false;
        }
        // A missing key and an explicit JSON null both become an empty string, so both fail the
        // required check below.
        var assetId = obj["assetId"]?.GetValue<string>() ?? string.Empty;
        var specHash = obj["specHash"]?.GetValue<string>() ?? string.Empty;
        var buildHash = obj["buildHash"]?.GetValue<string>() ?? string.Empty;
        var approvedBy = obj["approvedBy"]?.GetValue<string>() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(assetId)
            || string.IsNullOrWhiteSpace(specHash)
            || string.IsNullOrWhiteSpace(buildHash)
            || string.IsNullOrWhiteSpace(approvedBy))
        {
            return false;
        }
        var shots = new List<ApprovedScreenshot>();
        if (obj["approvedScreenshots"] is JsonArray arr)
        {
            foreach (var item in arr)
            {
                if (item is JsonObject entry)
                {
                    var capture = entry["capture"]?.GetValue<string>() ?? string.Empty;
                    // Bad entries are dropped instead of failing the load. For example,
                    // [{"capture":"a"},{},"x"] yields one screenshot.
                    if (!string.IsNullOrWhiteSpace(capture))
                    {
                        shots.Add(new ApprovedScreenshot(capture, entry["sha256"]?.GetValue<string>()));
                    }
                }
            }
        }
        // Absent optional members stay null and reviewStatus falls back to "pass". Reserializing
        // therefore adds reviewStatus and an approvedScreenshots array even when the source JSON
        // had neither.
        record = new ApprovalRecord
        {
            AssetId = assetId,
            SpecHash = specHash,
            BuildHash = buildHash,
            CaptureDeckHash = obj["captureDeckHash"]?.GetValue<string>(),
            ReviewStatus = obj["reviewStatus"]?.GetValue<string>() ?? "pass",
            ApprovedScreenshots = shots,
            ApprovedBy = approvedBy,
            ApprovedAtUtc = obj["approvedAtUtc"]?.GetValue<string>(),
            Notes = obj["notes"]?.GetValue<string>(),
        };
        return true;
    }
}
