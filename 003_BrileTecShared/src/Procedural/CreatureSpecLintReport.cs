/*
 * Result of linting a creature spec, with errors and warnings kept apart; Ok is true whenever
 * there are no errors, however many warnings there are.
 */
namespace BrileTec.Shared.Procedural;

public sealed class CreatureSpecLintReport
{
    public CreatureSpecLintReport(
        IReadOnlyList<CreatureSpecLintError> errors,
        IReadOnlyList<CreatureSpecLintError> warnings)
    {
        Errors = errors;
        Warnings = warnings;
    }

    public IReadOnlyList<CreatureSpecLintError> Errors { get; }
    public IReadOnlyList<CreatureSpecLintError> Warnings { get; }
    public bool Ok => Errors.Count == 0;

    /// <summary>
    /// Builds a report with one error and no warnings, as the loader does for JSON it cannot parse.
    /// </summary>
    public static CreatureSpecLintReport SingleError(string code, string path, string message)
    {
        return new CreatureSpecLintReport(
            new[] { new CreatureSpecLintError(code, path, message) },
            Array.Empty<CreatureSpecLintError>());
    }
}
