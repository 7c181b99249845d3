/*
 * Carries the outcome of a build plan. IsBounded rejects any result with null, oversized or
 * non-finite fields, and Rejected builds a minimal failed result.
 */
using System;

namespace BrileTec.Shared.Building;

public sealed record BuildPlanResult(Guid PlanId, int Revision, bool IsApproval, bool Accepted,
    string Reason, BuildPlanIssue[] Issues, BuildPlanCost[] Costs, float OriginX, float OriginZ,
    float CellSize, BuildInteriorSpan[] Interior, long[] StructureIds)
{
    public bool IsBounded()
    {
        // The `is not { Length: … }` patterns fail on null as well as on arrays and strings that
        // are too long.
        if (PlanId == Guid.Empty || Revision < 1 || Reason is not { Length: <= 4096 } ||
            Issues is not { Length: <= 128 } || Costs is not { Length: <= 2048 } ||
            Interior is not { Length: <= 1024 } || StructureIds is not { Length: <= 128 } ||
            !float.IsFinite(OriginX) || !float.IsFinite(OriginZ) || !float.IsFinite(CellSize) ||
            CellSize <= 0 || CellSize > 4096)
        {
            return false;
        }
        foreach (var issue in Issues)
            if (issue is null || issue.ItemIndex is < -1 or >= 128 || issue.Reason is not { Length: <= 4096 }) return false;
        foreach (var cost in Costs)
            if (cost is null || cost.ItemTemplateId < 1 || cost.Required < 0 || cost.Available < 0) return false;
        int interiorCells = 0;
        foreach (var span in Interior)
        {
            if (span.Z is < -4096 or > 4096 || span.StartX < -4096 || span.EndX > 4096 || span.EndX < span.StartX)
                return false;
            // Spans include both ends, so StartX −2 to EndX 2 counts five cells. The running total
            // caps the whole interior at 4096 cells.
            interiorCells += span.EndX - span.StartX + 1;
            if (interiorCells > 4096) return false;
        }
        return true;
    }

    /// <summary>
    /// Builds a failed result with one issue at item index −1 and a cell size of 1, which passes
    /// IsBounded when the id, revision and reason do.
    /// </summary>
    public static BuildPlanResult Rejected(Guid id, int revision, bool approval, string reason) =>
        new(id, revision, approval, false, reason, [new BuildPlanIssue(-1, reason)], [],
            0, 0, 1, [], []);
}
