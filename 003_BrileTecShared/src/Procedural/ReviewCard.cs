/*
 * Turns a machine review of one asset package into indented JSON and reads that JSON back
 * leniently. ToJson writes the optional string fields only when they are set and rounds every
 * score and evidence number to four decimals. It always emits the issues and
 * recommendedPatchActions arrays, even when they are empty. TryLoad returns false for text that
 * does not parse, a root that is not an object, or a missing or blank assetId. Otherwise it fills
 * gaps with defaults: scores become zero, severity becomes warn and status becomes needs_patch.
 * The static token helpers give the lower-case strings used in both directions.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrileTec.Shared.Procedural;

/// <summary>Machine review of one asset package (manifest §11) — scores + issue codes, never pixels.</summary>
public sealed class ReviewCard
{
    /// <summary>
    /// Written as schemaVersion in every ToJson output, but TryLoad never reads or checks it.
    /// </summary>
    public const string SchemaVersionToken = "art-review/0.1";

    public required string AssetId { get; init; }
    public string? RunId { get; init; }
    public string? ReviewedAtUtc { get; init; }
    public string Reviewer { get; init; } = "auto";
    public string? SpecHash { get; init; }
    public string? CaptureDeckHash { get; init; }
    public required ReviewScores Scores { get; init; }
    /// <summary>
    /// These lists default to empty arrays, so ToJson can loop over them without null checks.
    /// </summary>
    public IReadOnlyList<ReviewIssue> Issues { get; init; } = Array.Empty<ReviewIssue>();
    public IReadOnlyList<string> RecommendedPatchActions { get; init; } = Array.Empty<string>();
    public required ReviewStatus Status { get; init; }

    /// <summary>Known issue codes (manifest §11.3). Anything else still parses.</summary>
    public static readonly IReadOnlyList<string> KnownIssueCodes = new[]
    {
        "FACE_LOW_CONTRAST", "SILHOUETTE_THIN", "TOO_DARK", "MOTION_TOO_WIDE",
        "ACCENT_OVERFLOW", "PART_OVER_BUDGET", "STYLE_TOO_DENSE"
    };

    public string ToJson()
    {
        var root = new JsonObject
        {
            ["schemaVersion"] = SchemaVersionToken,
            ["assetId"] = AssetId
        };
        // Unset optional fields are left out rather than written as JSON null, so TryLoad's
        // null-conditional reads give null back for them.
        if (RunId is not null) root["runId"] = RunId;
        if (ReviewedAtUtc is not null) root["reviewedAtUtc"] = ReviewedAtUtc;
        root["reviewer"] = Reviewer;
        if (SpecHash is not null) root["specHash"] = SpecHash;
        if (CaptureDeckHash is not null) root["captureDeckHash"] = CaptureDeckHash;

        // Each score is passed through Round, so 0.12345678 is written as 0.1235.
        root["scores"] = new JsonObject
        {
            ["silhouette"] = Round(Scores.Silhouette),
            ["faceReadability"] = Round(Scores.FaceReadability),
            ["contrast"] = Round(Scores.Contrast),
            ["brightness"] = Round(Scores.Brightness),
            ["motion"] = Round(Scores.Motion),
            ["accentBalance"] = Round(Scores.AccentBalance),
            ["styleDensity"] = Round(Scores.StyleDensity),
            ["overall"] = Round(Scores.Overall)
        };

        var issues = new JsonArray();
        foreach (var issue in Issues)
        {
            var obj = new JsonObject
            {
                ["code"] = issue.Code,
                ["severity"] = SeverityToken(issue.Severity),
                ["message"] = issue.Message
            };
            // The evidence and localizedTo keys are written only for non-empty lists. TryLoad
            // turns empty lists back into null, so a round trip keeps the same shape.
            if (issue.Evidence is { Count: > 0 })
            {
                var ev = new JsonArray();
                foreach (var e in issue.Evidence)
                {
                    var ej = new JsonObject { ["capture"] = e.Capture };
                    if (e.Metric is not null) ej["metric"] = e.Metric;
                    // Value and Threshold are written only when they have a value, and TryLoad
                    // uses ContainsKey to keep them absent.
                    if (e.Value is not null) ej["value"] = Round(e.Value.Value);
                    if (e.Threshold is not null) ej["threshold"] = Round(e.Threshold.Value);
                    ev.Add(ej);
                }
                obj["evidence"] = ev;
            }
            if (issue.LocalizedTo is { Count: > 0 })
            {
                var l = new JsonArray();
                foreach (var s in issue.LocalizedTo) l.Add(s);
                obj["localizedTo"] = l;
            }
            issues.Add(obj);
        }
        root["issues"] = issues;

        var actions = new JsonArray();
        foreach (var a in RecommendedPatchActions) actions.Add(a);
        root["recommendedPatchActions"] = actions;

        root["status"] = StatusToken(Status);
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>Tolerant load; unknown fields ignored; malformed → <c>false</c>.</summary>
    public static bool TryLoad(string json, out ReviewCard? card)
    {
        // Card is cleared first, so it is null whenever the method returns false.
        card = null;
        JsonNode? node;
        // Only JsonException is caught here; any other exception from parsing propagates.
        try { node = JsonNode.Parse(json); }
        catch (JsonException) { return false; }
        if (node is not JsonObject o) return false;

        // AssetId is the one required field, and whitespace-only text counts as missing.
        string? assetId = o["assetId"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(assetId)) return false;

        // A missing or non-object scores value is treated as an empty object, so all eight scores
        // read as 0.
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
        if (o["issues"] is JsonArray ia)
        {
            foreach (var inode in ia)
            {
                // Issue entries that are not objects are skipped without error, and the same holds
                // for evidence entries.
                if (inode is not JsonObject io) continue;
                var evidence = new List<ReviewEvidence>();
                if (io["evidence"] is JsonArray ei)
                {
                    foreach (var enode in ei)
                    {
                        if (enode is not JsonObject eo) continue;
                        evidence.Add(new ReviewEvidence(
                            eo["capture"]?.GetValue<string>() ?? string.Empty,
                            eo["metric"]?.GetValue<string>(),
                            eo.ContainsKey("value") ? Num(eo, "value") : null,
                            eo.ContainsKey("threshold") ? Num(eo, "threshold") : null));
                    }
                }
                var localizedTo = new List<string>();
                if (io["localizedTo"] is JsonArray la)
                {
                    foreach (var lnode in la)
                    {
                        if (lnode is not null) localizedTo.Add(lnode.GetValue<string>());
                    }
                }

                // A missing code becomes "UNKNOWN". Codes are never checked against
                // KnownIssueCodes, so any string is kept.
                issues.Add(new ReviewIssue(
                    io["code"]?.GetValue<string>() ?? "UNKNOWN",
                    ParseSeverity(io["severity"]?.GetValue<string>()),
                    io["message"]?.GetValue<string>() ?? string.Empty,
                    evidence.Count > 0 ? evidence : null,
                    localizedTo.Count > 0 ? localizedTo : null));
            }
        }

        var actions = new List<string>();
        if (o["recommendedPatchActions"] is JsonArray ar)
        {
            foreach (var anode in ar)
            {
                if (anode is not null) actions.Add(anode.GetValue<string>());
            }
        }

        // The whitespace check above has already returned for a null assetId, so the
        // null-forgiving operator only satisfies the compiler.
        card = new ReviewCard
        {
            AssetId = assetId!,
            RunId = o["runId"]?.GetValue<string>(),
            ReviewedAtUtc = o["reviewedAtUtc"]?.GetValue<string>(),
            Reviewer = o["reviewer"]?.GetValue<string>() ?? "auto",
            SpecHash = o["specHash"]?.GetValue<string>(),
            CaptureDeckHash = o["captureDeckHash"]?.GetValue<string>(),
            Scores = scores,
            Issues = issues,
            RecommendedPatchActions = actions,
            Status = ParseStatus(o["status"]?.GetValue<string>())
        };
        return true;
    }

    /// <summary>
    /// Rounds to four decimals with halves rounded away from zero.
    /// </summary>
    private static double Round(double v) => Math.Round(v, 4, MidpointRounding.AwayFromZero);

    /// <summary>
    /// A missing key or JSON null gives 0. A value that GetValue cannot read as a double throws,
    /// and the catch also turns that into 0. An absent score therefore cannot be told apart from a
    /// real 0.
    /// </summary>
    private static double Num(JsonObject o, string key)
    {
        var n = o[key];
        if (n is null) return 0d;
        try { return n.GetValue<double>(); }
        catch { return 0d; }
    }

    /// <summary>
    /// The default arm covers enum values outside the four named ones and writes them as
    /// needs_patch.
    /// </summary>
    public static string StatusToken(ReviewStatus s) => s switch
    {
        ReviewStatus.Pass => "pass",
        ReviewStatus.NeedsPatch => "needs_patch",
        ReviewStatus.Reject => "reject",
        ReviewStatus.PendingHuman => "pending_human",
        _ => "needs_patch"
    };

    /// <summary>
    /// The token is trimmed and lower-cased, so " PASS " parses as Pass. "needs_patch", null and
    /// any unrecognised token such as "approved" all fall to the default arm, NeedsPatch.
    /// </summary>
    public static ReviewStatus ParseStatus(string? token) => (token ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "pass" => ReviewStatus.Pass,
        "reject" => ReviewStatus.Reject,
        "pending_human" => ReviewStatus.PendingHuman,
        _ => ReviewStatus.NeedsPatch
    };

    /// <summary>
    /// Undefined enum values are written as warn.
    /// </summary>
    public static string SeverityToken(IssueSeverity s) => s switch
    {
        IssueSeverity.Info => "info",
        IssueSeverity.Warn => "warn",
        IssueSeverity.Error => "error",
        _ => "warn"
    };

    /// <summary>
    /// Parsing is trimmed and case-insensitive. "warn" has no arm of its own, so it reaches Warn
    /// through the default, as null and any unknown token do.
    /// </summary>
    public static IssueSeverity ParseSeverity(string? token) => (token ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "info" => IssueSeverity.Info,
        "error" => IssueSeverity.Error,
        _ => IssueSeverity.Warn
    };
}
