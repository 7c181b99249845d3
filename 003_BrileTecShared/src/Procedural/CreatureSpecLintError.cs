namespace BrileTec.Shared.Procedural;

/// <summary>One linter finding: a stable E_*/W_* code, the JSON path it points at and a readable message.</summary>
public sealed record CreatureSpecLintError(string Code, string Path, string Message);
