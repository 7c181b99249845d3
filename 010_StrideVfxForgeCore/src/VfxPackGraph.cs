/*
 * Derives and checks the dependency graph of a set of effects, where an effect depends on the ids
 * named by its child-effect layers and spawn-effect events. Validate walks that graph depth-first
 * and reports duplicate ids, cycles and missing targets as error codes. Closure gathers every
 * effect reachable from some root ids, runs Validate on that selection and throws if anything is
 * wrong. ReadManifest loads a pack manifest file, checks its fields and records the outcome in the
 * caller's result list.
 */
using System.Text.Json;

namespace StrideVfxForge.Core;

public static class VfxPackGraph
{
    /// <summary>
    /// Ids are compared ignoring case, so a layer naming "Spark" and an event naming "spark" yield
    /// one dependency; blank ids are skipped.
    /// </summary>
    public static IEnumerable<string> Dependencies(VfxEffectSpec effect)
        => effect.Layers.Where(l => l.Kind == VfxLayerKind.ChildEffect && !string.IsNullOrWhiteSpace(l.ChildEffectId)).Select(l => l.ChildEffectId!)
            .Concat(effect.Events.Where(e => e.Action == VfxEventAction.SpawnEffect && !string.IsNullOrWhiteSpace(e.TargetEffectId)).Select(e => e.TargetEffectId!))
            .Distinct(StringComparer.OrdinalIgnoreCase);

    public static IReadOnlyList<string> Validate(IEnumerable<VfxEffectSpec> effects, IEnumerable<string>? externalIds = null)
    {
        var errors = new List<string>();
        var map = new Dictionary<string, VfxEffectSpec>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in effects)
            if (!map.TryAdd(e.Id, e)) errors.Add($"pack.effect.duplicate:{e.Id}");
        var external = new HashSet<string>(externalIds ?? [], StringComparer.OrdinalIgnoreCase);
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var visiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Depth-first search where visiting holds the ids on the current path, so reaching one of
        // them again means a cycle. For A→B→A, Visit(A) enters B, B reaches A while A is still
        // visiting, and "pack.dependency.cycle:A" is added once.
        void Visit(string id) {
            if (visiting.Contains(id)) { errors.Add($"pack.dependency.cycle:{id}"); return; }
            if (visited.Contains(id)) return;
            // Ids outside the pack are accepted if listed as external. They are never marked
            // visited, so a missing id reached from two effects is reported twice and collapsed by
            // the Distinct at the end.
            if (!map.TryGetValue(id, out var e)) { if (!external.Contains(id)) errors.Add($"pack.dependency.missing:{id}"); return; }
            visiting.Add(id); foreach (var d in Dependencies(e)) Visit(d); visiting.Remove(id); visited.Add(id);
        }
        foreach (var id in map.Keys) Visit(id);
        return errors.Distinct(StringComparer.Ordinal).ToArray();
    }

    public static IReadOnlyList<VfxEffectSpec> Closure(IEnumerable<VfxEffectSpec> catalog, IEnumerable<string> roots)
    {
        var map = catalog.ToDictionary(e => e.Id, StringComparer.OrdinalIgnoreCase); var selected = new Dictionary<string, VfxEffectSpec>(StringComparer.OrdinalIgnoreCase);
        // The id is added before its dependencies are walked, so a cycle stops at the
        // already-selected id instead of recursing forever, and a missing id throws at once.
        // ToDictionary above throws if the catalog holds two ids equal ignoring case.
        void Include(string id) { if (selected.ContainsKey(id)) return; if (!map.TryGetValue(id, out var e)) throw new VfxSpecException($"pack.dependency.missing:{id}"); selected.Add(id, e); foreach (var d in Dependencies(e)) Include(d); }
        foreach (var id in roots) Include(id);
        // By now every dependency is in the selection, so Validate, called without external ids,
        // is left to catch cycles.
        var errors = Validate(selected.Values); if (errors.Count > 0) throw new VfxSpecException(string.Join("; ", errors));
        return selected.Values.OrderBy(e => e.Id, StringComparer.Ordinal).ToArray();
    }

    internal static VfxPackManifest? ReadManifest(string path, List<VfxEffectPackFileResult> files)
    {
        if (!File.Exists(path)) return null;
        // IO, JSON and argument failures are caught below, recorded as one invalid file result,
        // and yield an empty manifest rather than null.
        try {
            string raw = File.ReadAllText(path); using var doc = JsonDocument.Parse(raw);
            // A JSON file without a schemaVersion property returns null and adds no file result,
            // so it is not treated as a manifest at all.
            if (!doc.RootElement.TryGetProperty("schemaVersion", out _)) return null;
            var m = JsonSerializer.Deserialize<VfxPackManifest>(raw, VfxJson.CreateOptions(strict: true))!;
            if (m == null || m.Effects == null || m.Dependencies == null || m.Effects.Any(e => e == null)) throw new JsonException("Manifest lists must be present.");
            var errors = new List<string>();
            if (m.SchemaVersion != 1) errors.Add("pack.schema.unsupported");
            if (string.IsNullOrWhiteSpace(m.Id)) errors.Add("pack.identity.required");
            if (!Version.TryParse(m.Version, out _)) errors.Add("pack.version.invalid");
            // The minimum library version must parse and be no higher than 0.1.0; "0.2" fails this
            // check.
            if (!Version.TryParse(m.MinimumLibraryVersion, out var min) || min > Version.Parse("0.1.0")) errors.Add("pack.library.incompatible");
            if (m.EffectSchemaVersion != 1) errors.Add("pack.effect_schema.incompatible");
            if (m.Effects.Count == 0) errors.Add("pack.effects.empty");
            foreach (var e in m.Effects) if (string.IsNullOrWhiteSpace(e.Id) || !SafeRelativeFile(e.File) || (e.Preview != null && !SafeRelativeFile(e.Preview))) errors.Add("pack.entry.invalid");
            if (m.Effects.Select(e => e.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != m.Effects.Count) errors.Add("pack.effect.duplicate");
            if (m.Dependencies.Any(string.IsNullOrWhiteSpace)) errors.Add("pack.dependency.invalid");
            // The manifest is returned even when errors were found; the validity flag on the file
            // result carries the verdict.
            files.Add(new(path, null, errors.Count == 0, errors)); return m;
        } catch (Exception ex) when (ex is IOException or JsonException or ArgumentException) { files.Add(new(path, null, false, [$"pack.manifest.invalid:{ex.Message}"])); return new(); }
    }
    /// <summary>
    /// Splits on both slash kinds and rejects rooted paths, colons and any empty, "." or ".."
    /// segment: "fx/a.json" passes, while "fx//a.json" and "../a.json" fail.
    /// </summary>
    private static bool SafeRelativeFile(string? path) => !string.IsNullOrWhiteSpace(path) && !Path.IsPathRooted(path) && !path.Contains(':') && path.Split('/', '\\').All(p => p is not ".." and not "." and not "");
}
