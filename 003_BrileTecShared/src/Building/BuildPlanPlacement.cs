using BrileTec.Shared.GameData;

namespace BrileTec.Shared.Building;

/// <summary>
/// An issue reported for a single item of a building plan.
/// </summary>
public sealed record BuildPlanIssue(
    int ItemIndex,
    string Reason
);

/// <summary>
/// Per-item cost summary: how much of an item is required and how
/// much is available.
/// </summary>
public sealed record BuildPlanCost(
    int ItemTemplateId,
    int Required,
    int Available
);

/// <summary>
/// A single (Z row, X-span) of interior cells.
/// </summary>
public readonly record struct BuildInteriorSpan(int Z, int StartX, int EndX);
