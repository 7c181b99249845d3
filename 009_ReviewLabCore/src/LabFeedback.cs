/*
 * Immutable data record tying a decision string, optional notes and a timestamp to a session, lab,
 * subject and revision.
 */
namespace ReviewLab.Core;

/// <summary>
/// As a record, two instances are equal only when all nine values match, including Notes and
/// RecordedAt.
/// </summary>
public sealed record LabFeedback(
    string SessionId,
    string LabId,
    string BuildSha256,
    string SubjectId,
    string Revision,
    string ContentSha256,
    string Decision,
    string? Notes,
    DateTimeOffset RecordedAt);
