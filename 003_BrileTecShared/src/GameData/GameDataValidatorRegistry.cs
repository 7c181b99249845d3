/*
 * Immutable records that hold game data validation results, one finding at a time or as a whole
 * report.
 */
using System.Collections.Generic;

namespace BrileTec.Shared.GameData;

/// <summary>
/// Severity is a plain string, so the record enforces no fixed set of levels.
/// </summary>
public sealed record GameDataValidationFinding(
    string TableKey,
    string EntityId,
    string FieldPath,
    string RuleCode,
    string Severity,
    string Message);

public sealed record GameDataValidationReport(
    IReadOnlyList<string> Errors,
    IReadOnlyList<GameDataValidationFinding> Findings);
