namespace BrileTec.Shared.Distribution;
/// <summary>One planned copy of a legacy state file.</summary>
public sealed record ClientStateMigrationStep(
    string FileName,
    string SourcePath,
    string DestinationPath,
    bool Conflict);
