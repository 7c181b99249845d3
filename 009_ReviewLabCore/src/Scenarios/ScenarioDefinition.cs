/*
 * Defines a scenario record whose defaults give a fixture start, fixed limits and empty step
 * lists, and checks it against a loaded game's capabilities before use. Validate applies its rules
 * in a fixed order: identity and version, build and content hashes, operator and starting state,
 * size bounds, required capabilities, setup and interaction steps, then checks. It throws
 * InvalidDataException at the first failing rule. Each step's arguments first pass the generic
 * limits in ValidateArguments, then the game's per-operation parameter contract if one exists.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;

namespace ReviewLab.Core.Scenarios;

public sealed record ScenarioDefinition
{
    public int SchemaVersion { get; init; } = 1;
    public string Id { get; init; } = "";
    public string Revision { get; init; } = "1";
    public string GameId { get; init; } = "";
    public string Title { get; init; } = "";
    public string Description { get; init; } = "";
    public string BuildSha256 { get; init; } = "";
    public string ContentSha256 { get; init; } = "";
    public int Seed { get; init; }
    public string Operator { get; init; } = "human";
    /// <summary>
    /// The default starting state carries no hash, which passes because a hash is only demanded for
    /// the local-save-copy kind.
    /// </summary>
    public ScenarioStartingState StartingState { get; init; } = new("fixture", "empty", null);
    public ScenarioLimits Limits { get; init; } = new(1800, 268435456L);
    public IReadOnlyList<string> RequiredCapabilities { get; init; } = Array.Empty<string>();
    public IReadOnlyList<ScenarioStep> Setup { get; init; } = Array.Empty<ScenarioStep>();
    public IReadOnlyList<ScenarioStep> Interactions { get; init; } = Array.Empty<ScenarioStep>();
    public IReadOnlyList<ScenarioCheck> Checks { get; init; } = Array.Empty<ScenarioCheck>();

    public void Validate(ScenarioCapabilities capabilities)
    {
        // The null checks sit here so the later blocks can dereference StartingState, Limits and
        // the lists without a NullReferenceException. The title must be 1 to 120 characters.
        if (SchemaVersion != 1 || !ScenarioProtocol.IsId(Id) || !ScenarioProtocol.IsId(Revision) ||
            GameId != capabilities.GameId || Title is not { Length: > 0 and <= 120 } ||
            Description is null || Description.Length > 4000 || StartingState is null ||
            Limits is null || RequiredCapabilities is null || Setup is null || Interactions is null || Checks is null)
        {
            throw new InvalidDataException("Invalid scenario identity or version.");
        }
        // Hash equality ignores case, so a scenario hash differing from the loaded game's only in
        // letter case still matches.
        if (!LabDefinition.IsSha256(BuildSha256) || !LabDefinition.IsSha256(ContentSha256) ||
            !BuildSha256.Equals(capabilities.BuildSha256, StringComparison.OrdinalIgnoreCase) ||
            !ContentSha256.Equals(capabilities.ContentSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Scenario build or content differs from the loaded game.");
        if (Operator is not ("human" or "agent") ||
            StartingState.Kind is not ("fixture" or "local-save-copy") ||
            !ScenarioProtocol.IsId(StartingState.Reference) ||
            (StartingState.Kind == "local-save-copy" &&
                (StartingState.Sha256 is null || !LabDefinition.IsSha256(StartingState.Sha256))))
            throw new InvalidDataException("Invalid operator or starting-state reference.");
        // Both ends of each range are allowed, so a DurationSeconds of 7200 passes and 7201 fails.
        // The property defaults fall inside these ranges.
        if (Limits.DurationSeconds is < 1 or > 7200 || Limits.DiagnosticBytes is < 1024 or > 1073741824L ||
            Setup.Count > 64 || Interactions.Count > 128 || Checks.Count > 64 || RequiredCapabilities.Count > 32)
            throw new InvalidDataException("Scenario exceeds bounded execution limits.");
        if (RequiredCapabilities.Any(c => !capabilities.Capabilities.Contains(c)))
            throw new InvalidDataException("The game does not support a required scenario capability.");
        foreach (var step in Setup.Concat(Interactions))
        {
            // Setup and interaction steps get identical checks, and a human operation is rejected
            // even when the game lists it as supported.
            if (step is null || !capabilities.Operations.Contains(step.Operation) ||
                LabDefinition.IsHumanOperation(step.Operation))
                throw new InvalidDataException("Unsupported scenario operation.");
            ValidateArguments(step.Arguments);
            // When the game supplies no parameter contracts, this block is skipped and only the
            // generic argument limits apply.
            if (capabilities.Parameters is { } parametersByOperation)
            {
                if (!parametersByOperation.TryGetValue(step.Operation, out var parameters))
                    throw new InvalidDataException("Operation parameter contract is missing.");
                // Every argument key must name a declared parameter before each parameter
                // validates the whole argument object.
                if (step.Arguments.Any(a => !parameters.Any(p => p.Name == a.Key)))
                    throw new InvalidDataException("Unknown operation parameter.");
                foreach (var parameter in parameters) parameter.Validate(step.Arguments);
            }
        }
        // Every check needs a non-null Expected value, an observation the game lists, and one of
        // three comparisons.
        foreach (var check in Checks)
            if (check is null || check.Expected is null || !capabilities.Observations.Contains(check.Observation) ||
                check.Comparison is not ("equal" or "at-least" or "at-most"))
                throw new InvalidDataException("Unsupported scenario observation or comparison.");
    }

    private static void ValidateArguments(JsonObject args)
    {
        // The byte limit counts the UTF-8 JSON produced with ScenarioProtocol.Json options, not
        // the in-memory node count.
        if (args is null || args.Count > 32 || JsonSerializer.SerializeToUtf8Bytes(args, ScenarioProtocol.Json).Length > 8192)
            throw new InvalidDataException("Scenario arguments exceed the limit.");
        foreach (var (name, value) in args)
        {
            // A JSON null argument arrives as a null node, which is not a JsonValue, so it fails
            // here just like nested objects and arrays.
            if (!ScenarioProtocol.IsId(name) || value is not JsonValue scalar)
                throw new InvalidDataException("Operations accept named scalar parameters only.");
            // Only string scalars get the character checks; numbers and booleans pass. For
            // example, "a:b" is rejected for its colon.
            if (scalar.TryGetValue<string>(out var text) && (text.Length > 200 ||
                    text.Contains(':') || text.Contains('/') || text.Contains('\\') ||
                    text.Contains('`') || text.Contains('$') || text.Contains(';') ||
                    text.Any(char.IsControl)))
                throw new InvalidDataException("Scenario arguments cannot carry paths or executable text.");
        }
    }
}
