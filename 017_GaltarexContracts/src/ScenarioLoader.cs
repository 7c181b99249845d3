using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galtarex.Contracts;

/// <summary>
/// Reads scenario files. A scenario is found by name: the production scenario is
/// <c>Content/Definitions/scenario.json</c>, and each content pack is a folder under
/// <c>Content/Definitions/Scenarios/</c> (<c>developer</c>, <c>tutorial</c>, <c>advanced</c>)
/// holding its own <c>scenario.json</c>; names match case-insensitively. The content root is the
/// program's own folder unless one is given.
/// </summary>
public static class ScenarioLoader
{
    public const string DefinitionsFolder = "Content/Definitions";
    public const string ScenariosFolder = "Content/Definitions/Scenarios";
    public const string FileName = "scenario.json";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        // A misspelt key is an error, not a silently ignored setting.
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    /// <summary>The content pack names under <see cref="ScenariosFolder"/>, sorted.</summary>
    public static IReadOnlyList<string> ListNames(string? contentRoot = null)
    {
        var folder = Path.Combine(contentRoot ?? AppContext.BaseDirectory, ScenariosFolder);
        if (!Directory.Exists(folder))
            return [];
        // Only folders holding a scenario.json count as packs; others are neither listed nor
        // loadable by name.
        return Directory.GetDirectories(folder)
            .Where(pack => File.Exists(Path.Combine(pack, FileName)))
            .Select(pack => Path.GetFileName(pack))
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>Loads the scenario named <paramref name="name"/>; null loads the production one.</summary>
    public static ScenarioDefinition LoadNamed(string? name, string? contentRoot = null)
    {
        var root = contentRoot ?? AppContext.BaseDirectory;
        // Only null picks the production file; an empty or blank name trims to nothing, matches no
        // pack and throws.
        if (name is null)
            return LoadFile(Path.Combine(root, DefinitionsFolder, FileName));
        // The folder's own spelling is kept so the path below also works where the file system is
        // case-sensitive.
        var pack = ListNames(root).FirstOrDefault(known => string.Equals(known, name.Trim(), StringComparison.OrdinalIgnoreCase));
        // The message lists every known pack so a typo can be corrected from it; with no packs the
        // list is empty.
        if (pack is null)
            throw new ScenarioFormatException(
                $"no scenario named '{name}' under {Path.Combine(root, ScenariosFolder)}; "
                + $"known: {string.Join(", ", ListNames(root))}");
        return LoadFile(Path.Combine(root, ScenariosFolder, pack, FileName));
    }

    public static ScenarioDefinition LoadFile(string path)
    {
        string text;
        try
        {
            text = File.ReadAllText(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Read failures come out as ScenarioFormatException like format errors, with the
            // original as the inner exception.
            throw new ScenarioFormatException($"cannot read scenario file {path}: {exception.Message}", exception);
        }
        return Parse(text, path);
    }

    /// <summary>Reads and checks one scenario document; <paramref name="source"/> names it in errors.</summary>
    public static ScenarioDefinition Parse(string json, string source = "scenario")
    {
        ScenarioDefinition? scenario;
        try
        {
            scenario = JsonSerializer.Deserialize<ScenarioDefinition>(json, Json);
        }
        catch (JsonException exception)
        {
            throw new ScenarioFormatException($"{source}: {exception.Message}", exception);
        }
        // Deserialize gives null only for a JSON null document; empty text throws JsonException
        // above.
        if (scenario is null)
            throw new ScenarioFormatException($"{source}: the document is empty");
        // All problems are gathered and reported in one message joined by "; ", rather than
        // stopping at the first.
        var problems = Validate(scenario);
        if (problems.Count > 0)
            throw new ScenarioFormatException($"{source}: {string.Join("; ", problems)}");
        return scenario;
    }

    private static List<string> Validate(ScenarioDefinition s)
    {
        var problems = new List<string>();
        void Check(bool ok, string problem)
        {
            if (!ok) problems.Add(problem);
        }

        Check(s.Id.Trim().Length > 0, "id is missing");
        Check(s.Name.Trim().Length > 0, "name is missing");
        Check(s.Challengers.Slots >= 1, "challengers.slots must be at least 1");
        Check(s.Waves.Count > 0, "waves is empty");
        Check(s.Budgets.MaxLiveTraps >= 0 && s.Budgets.LivePoints >= 0, "budgets must not be negative");
        Check(s.PrizePolicy.BurnPercent is >= 0 and <= 100, "prizePolicy.burnPercent must be 0..100");
        // GroupBy uses default string equality, so keys that differ only in case are not reported
        // here. A key defined three times is still reported once.
        foreach (var duplicate in s.Units.GroupBy(u => u.Key).Where(g => g.Count() > 1))
            problems.Add($"unit '{duplicate.Key}' is defined twice");
        foreach (var unit in s.Units)
            Check(unit.Key.Length > 0 && unit.CreatureId > 0, $"unit '{unit.Key}' needs a key and a creatureId");
        foreach (var trap in s.Traps)
            Check(trap.Kind.Length > 0 && trap.RadiusMeters > 0, $"trap '{trap.Kind}' needs a kind and a radiusMeters above 0");

        void CheckSpawn(ScenarioSpawn spawn, string where)
        {
            Check(s.FindUnit(spawn.Unit) is not null, $"{where} names unknown unit '{spawn.Unit}'");
            Check(spawn.Count >= 1, $"{where} spawns {spawn.Count} units");
        }

        foreach (var wave in s.Waves)
        {
            foreach (var spawn in wave.Spawns)
                CheckSpawn(spawn, $"wave {wave.Index}");
            // A null or empty boss means the wave has none and is not checked.
            if (wave.BossUnit is { Length: > 0 } boss)
                Check(s.FindUnit(boss) is not null, $"wave {wave.Index} names unknown boss unit '{boss}'");
            Check(wave.BreatherSeconds >= 0, $"wave {wave.Index} has a negative breather");
        }
        foreach (var trigger in s.Triggers)
        {
            Check(trigger.On.Trim().Length > 0, "a trigger has no 'on' event");
            foreach (var action in trigger.Do)
            {
                // An action may carry both a spawn and a trap; each is checked on its own.
                if (action.Spawn is { } spawn)
                    CheckSpawn(spawn, $"trigger '{trigger.On}'");
                if (action.Trap is { } trap)
                    Check(s.FindTrap(trap.Kind) is not null, $"trigger '{trigger.On}' names unknown trap '{trap.Kind}'");
            }
        }
        return problems;
    }
}
