namespace BrileTec.Shared.Networking;

/// <summary>
/// Totals for one snapshot section type, as SnapshotSectionTelemetry.CaptureTop reports them.
/// </summary>
public readonly record struct SnapshotSectionTelemetryRow(
    string Name,
    int SectionType,
    long Frames,
    long Bytes,
    long MaxBytes,
    long Failures);
