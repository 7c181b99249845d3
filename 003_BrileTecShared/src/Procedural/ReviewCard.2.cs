/*
 * Converts a review card between an in-memory object and an indented JSON document. ToJson builds
 * a JsonObject tree, rounding each score and evidence number to four decimal places and leaving
 * out optional strings that are null and lists that are empty. TryLoad reads the same shape back
 * and returns false only when the JSON cannot be parsed, the root is not an object, or the asset
 * id is blank; missing scores and unreadable numbers become 0. The token helpers map the status
 * and severity enums to lowercase strings and back, with unrecognized input mapping to NeedsPatch
 * or Warn.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace BrileTec.Shared.Procedural;

/// <summary>
/// Art-review card artifact.
///   status: pass | needs_patch | reject | pending_human
/// <see cref="TryLoad"/> accepts a well-formed card; it does not compare scores to thresholds.
/// </summary>
public sealed class ReviewCard
{
    /// <summary>
    /// ToJson writes this as schemaVersion, but TryLoad does not read that key.
    /// </summary>
    public const string SchemaVersionToken = "art-review/0.1";

    /// <summary>Well-known issue codes.</summary>
    public static readonly IReadOnlyList<string> KnownIssueCodes = new[]
    {
        "FACE_LOW_CONTRAST", "SILHOUETTE_THIN", "TOO_DARK", "MOTION_TOO_WIDE",
        "ACCENT_OVERFLOW", "PART_OVER_BUDGET", "STYLE_TOO_DENSE",
    };

    public required string AssetId { get; init; }
    /// <summary>
    /// TryLoad falls back to the same "auto" when the reviewer key is absent, so a default reviewer
    /// survives a round trip.
    /// </summary>
    public string Reviewer { get; init; } = "auto";
    public string? RunId { get; init; }
    public string? ReviewedAtUtc { get; init; }
    public string? SpecHash { get; init; }
    public string? CaptureDeckHash { get; init; }
    public required ReviewScores Scores { get; init; }
    public IReadOnlyList<ReviewIssue> Issues { get; init; } = Array.Empty<ReviewIssue>();
    public IReadOnlyList<string> RecommendedPatchActions { get; init; } = Array.Empty<string>();
    public required ReviewStatus Status { get; init; }

    /// <summary>Serialize to the JSON file format. Round-trips through <see cref="TryLoad"/>.</summary>
    public string ToJson()
    {
        var issues = new JsonArray();
        foreach (var issue in Issues)
        {
            var node = new JsonObject
            {
                ["code"] = issue.Code,
                ["severity"] = SeverityToken(issue.Severity),
                ["message"] = issue.Message,
            };
            // The evidence key is written only for a non-empty list, and TryLoad turns an absent
            // list back into null, so a null list and an empty list both reload as null.
            if (issue.Evidence is { Count: > 0 })
            {
                var evidence = new JsonArray();
                foreach (var e in issue.Evidence!)
                {
                    var ev = new JsonObject { ["capture"] = e.Capture };
                    if (e.Metric is not null) ev["metric"] = e.Metric;
                    // Value and Threshold are nullable; each key is written only when it has a
                    // value, and it is rounded, e.g. 0.987654 becomes 0.9877.
                    if (e.Value is not null) ev["value"] = Round(e.Value.Value);
                    if (e.Threshold is not null) ev["threshold"] = Round(e.Threshold.Value);
                    evidence.Add(ev);
                }
                node["evidence"] = evidence;
            }
            if (issue.LocalizedTo is { Count: > 0 })
            {
                var lt = new JsonArray();
                foreach (var s in issue.LocalizedTo!) lt.Add(s);
                node["localizedTo"] = lt;
            }
            issues.Add(node);
        }

        var root = new JsonObject
        {
            ["schemaVersion"] = SchemaVersionToken,
            ["assetId"] = AssetId,
        };
        if (RunId is not null) root["runId"] = RunId;
        if (ReviewedAtUtc is not null) root["reviewedAtUtc"] = ReviewedAtUtc;
        // Unlike the other optional strings, reviewer is always written because it has a non-null
        // default.
        root["reviewer"] = Reviewer;
        if (SpecHash is not null) root["specHash"] = SpecHash;
        if (CaptureDeckHash is not null) root["captureDeckHash"] = CaptureDeckHash;
        root["scores"] = new JsonObject
        {
            ["silhouette"] = Round(Scores.Silhouette),
            ["faceReadability"] = Round(Scores.FaceReadability),
            ["contrast"] = Round(Scores.Contrast),
            ["brightness"] = Round(Scores.Brightness),
            ["motion"] = Round(Scores.Motion),
            ["accentBalance"] = Round(Scores.AccentBalance),
            ["styleDensity"] = Round(Scores.StyleDensity),
            ["overall"] = Round(Scores.Overall),
        };
        root["issues"] = issues;

        // recommendedPatchActions is always written, as an empty array when there are no actions.
        var patch = new JsonArray();
        foreach (var p in RecommendedPatchActions) patch.Add(p);
        root["recommendedPatchActions"] = patch;
        root["status"] = StatusToken(Status);

        return root.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>Shape-validate and load. Does not re-check thresholds vs status.</summary>
    public static bool TryLoad(string json, out ReviewCard? card)
    {
        card = null;
        JsonNode? node;
        // Only JsonException is caught, so malformed text yields false rather than an exception.
        try { node = JsonNode.Parse(json); }
        catch (System.Text.Json.JsonException) { return false; }

        // A JSON null literal parses to a null node and fails here, as does an array or scalar
        // root.
        if (node is not JsonObject o) return false;
        var assetId = o["assetId"]?.GetValue<string>() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(assetId)) return false;

        // A missing or non-object scores value becomes an empty object, so every score loads as
        // 0.0.
        var scoresObj = o["scores"] as JsonObject ?? new JsonObject();
        var scores = new ReviewScores(
            Num(scoresObj, "silhouette"),
            Num(scoresObj, "faceReadability"),
            Num(scoresObj, "contrast"),
            Num(scoresObj, "brightness"),
            Num(scoresObj, "motion"),
            Num(scoresObj, "accentBalance"),
            Num(scoresObj, "styleDensity"),
            Num(scoresObj, "overall"));

        var issues = new List<ReviewIssue>();
        if (o["issues"] is JsonArray issuesArr)
        {
            foreach (var it in issuesArr)
            {
                // Array entries that are not objects are skipped rather than failing the whole
                // load.
                if (it is not JsonObject io) continue;
                var evidence = new List<ReviewEvidence>();
                if (io["evidence"] is JsonArray evArr)
                {
                    foreach (var e in evArr)
                    {
                        if (e is not JsonObject eo) continue;
                        evidence.Add(new ReviewEvidence(
                            eo["capture"]?.GetValue<string>() ?? string.Empty,
                            eo["metric"]?.GetValue<string>(),
                            eo.ContainsKey("value") ? Num(eo, "value") : null,
                            eo.ContainsKey("threshold") ? Num(eo, "threshold") : null));
                    }
                }
                var localized = new List<string>();
                if (io["localizedTo"] is JsonArray ltArr)
                {
                    // JSON null entries are dropped from the list.
                    foreach (var l in ltArr)
                        if (l is not null) localized.Add(l.GetValue<string>());
                }
                // A missing code becomes "UNKNOWN" and a missing severity becomes Warn through
                // ParseSeverity.
                issues.Add(new ReviewIssue(
                    io["code"]?.GetValue<string>() ?? "UNKNOWN",
                    ParseSeverity(io["severity"]?.GetValue<string>()),
                    io["message"]?.GetValue<string>() ?? string.Empty,
                    evidence.Count > 0 ? evidence : null,
                    localized.Count > 0 ? localized : null));
            }
        }

        var patch = new List<string>();
        if (o["recommendedPatchActions"] is JsonArray patchArr)
            foreach (var p in patchArr)
                if (p is not null) patch.Add(p.GetValue<string>());

        // Status goes through ParseStatus, so a card with no status key loads as NeedsPatch.
        card = new ReviewCard
        {
            AssetId = assetId,
            RunId = o["runId"]?.GetValue<string>(),
            ReviewedAtUtc = o["reviewedAtUtc"]?.GetValue<string>(),
            Reviewer = o["reviewer"]?.GetValue<string>() ?? "auto",
            SpecHash = o["specHash"]?.GetValue<string>(),
            CaptureDeckHash = o["captureDeckHash"]?.GetValue<string>(),
            Scores = scores,
            Issues = issues,
            RecommendedPatchActions = patch,
            Status = ParseStatus(o["status"]?.GetValue<string>()),
        };
        return true;
    }

    /// <summary>
    /// Midpoints at the fourth decimal round away from zero instead of to even, and ToJson applies
    /// the same rule to every number it writes.
    /// </summary>
    private static double Round(double v) => Math.Round(v, 4, MidpointRounding.AwayFromZero);
    private static double Num(JsonObject o, string key)
    {
        var n = o[key];
        if (n is null) return 0.0;
        // Any exception is swallowed, so a value that cannot be read as a double, such as a quoted
        // string, becomes 0.0, the same as a missing key.
        try { return n.GetValue<double>(); } catch { return 0.0; }
    }

    /// <summary>
    /// The default arm covers integer values cast to ReviewStatus that match no named member.
    /// </summary>
    public static string StatusToken(ReviewStatus s) => s switch
    {
        ReviewStatus.Pass => "pass",
        ReviewStatus.NeedsPatch => "needs_patch",
        ReviewStatus.Reject => "reject",
        ReviewStatus.PendingHuman => "pending_human",
        _ => "needs_patch",
    };

    /// <summary>
    /// Input is trimmed and lowercased, so " PASS " becomes Pass; "needs_patch", null and any other
    /// text become NeedsPatch.
    /// </summary>
    public static ReviewStatus ParseStatus(string? token) => (token ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "pass" => ReviewStatus.Pass,
        "reject" => ReviewStatus.Reject,
        "pending_human" => ReviewStatus.PendingHuman,
        _ => ReviewStatus.NeedsPatch,
    };

    /// <summary>
    /// The default arm writes "warn" for integer values that match no named IssueSeverity member.
    /// </summary>
    public static string SeverityToken(IssueSeverity s) => s switch
    {
        IssueSeverity.Info => "info",
        IssueSeverity.Warn => "warn",
        IssueSeverity.Error => "error",
        _ => "warn",
    };

    /// <summary>
    /// Parsing is trimmed and case-insensitive like ParseStatus; "warn", null and unknown tokens
    /// all become Warn.
    /// </summary>
    public static IssueSeverity ParseSeverity(string? token) => (token ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "info" => IssueSeverity.Info,
        "error" => IssueSeverity.Error,
        _ => IssueSeverity.Warn,
    };
}
