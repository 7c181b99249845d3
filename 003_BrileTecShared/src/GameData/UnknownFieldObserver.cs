/*
 * Warns about JSON properties a loader does not recognise, row by row within each table array.
 * Each warning is counted under a "sourceFile|tableKey" key in a shared dictionary guarded by one
 * lock. After 8 warnings a key gets one suppression notice and then stays silent until
 * ResetForTesting clears the counts. SnapshotCounts and GetWarningCountForKey read those counters
 * back.
 */
using System.Text.Json;

namespace BrileTec.Shared.GameData;

public static class UnknownFieldObserver
{
    public const int MaxWarningsPerTable = 8;
    private static readonly object _gate = new();
    private static readonly Dictionary<string, int> _warningCounts = new(StringComparer.OrdinalIgnoreCase);

    public static void ReportRowMismatch(
        string sourceFile,
        string tableKey,
        string entityIdentifier,
        IEnumerable<string> jsonPropertyNames,
        IEnumerable<string> knownPropertyNames)
    {
        // Null name lists return without warning or counting.
        if (jsonPropertyNames is null || knownPropertyNames is null) return;

        // Both sets ignore case, so "Name" in the JSON matches a known "name", and repeated names
        // give one warning per row.
        var known = new HashSet<string>(knownPropertyNames, StringComparer.OrdinalIgnoreCase);
        var json = new HashSet<string>(jsonPropertyNames, StringComparer.OrdinalIgnoreCase);

        foreach (var name in json)
        {
            if (!known.Contains(name))
            {
                EmitWarning(
                    sourceFile,
                    tableKey,
                    entityIdentifier,
                    $"unknown JSON property '{name}' ignored by loader");
            }
        }
    }

    public static void ReportLoadCompleted(string sourceFile, string tableKey, int rowCount) =>
        BrileTec.Shared.Logging.GameLogger.Debug(
            BrileTec.Shared.Logging.LogCategory.System,
            $"[UnknownFieldObserver] {sourceFile} ({tableKey}) loaded {rowCount} row(s)");

    public static void ResetForTesting()
    {
        lock (_gate) _warningCounts.Clear();
    }

    public static IReadOnlyDictionary<string, int> SnapshotCounts()
    {
        var copy = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Counts are regrouped by the text after the first '|', so "a.json|items" = 3 and
        // "b.json|items" = 2 yield "items" = 5; a key whose only '|' is last is kept whole.
        lock (_gate) foreach (var (key, count) in _warningCounts)
        {
            var separator = key.IndexOf('|');
            var tablePart = separator >= 0 && separator < key.Length - 1
                ? key[(separator + 1)..]
                : key;
            copy[tablePart] = copy.TryGetValue(tablePart, out var c) ? c + count : count;
        }
        return copy;
    }

    public static int GetWarningCountForKey(string sourceFile, string tableKey)
    {
        var warningKey = $"{sourceFile}|{tableKey}";
        lock (_gate)
        {
            _warningCounts.TryGetValue(warningKey, out var c);
            return c;
        }
    }

    public static void ReportTableMismatches(
        string sourceFile,
        string tableKey,
        JsonElement arrayElement,
        string idPropertyName,
        ISet<string> knownPropertyNames)
    {
        // Anything other than an array, or a null known-name set, logs nothing, not even the
        // load-completed line.
        if (arrayElement.ValueKind != JsonValueKind.Array || knownPropertyNames is null) return;

        var rowIndex = 0;
        foreach (var row in arrayElement.EnumerateArray())
        {
            // Non-object rows are skipped but still advance rowIndex, so fallback ids and the
            // reported row count include them.
            if (row.ValueKind != JsonValueKind.Object)
            {
                rowIndex++;
                continue;
            }

            // Without a readable id, the row's zero-based position is used, e.g. "#4".
            var id = TryReadIdentifier(row, idPropertyName) ?? $"#{rowIndex}";
            var names = new List<string>();
            foreach (var p in row.EnumerateObject()) names.Add(p.Name);
            ReportRowMismatch(sourceFile, tableKey, id, names, knownPropertyNames);
            rowIndex++;
        }

        ReportLoadCompleted(sourceFile, tableKey, rowIndex);
    }

    private static string? TryReadIdentifier(JsonElement row, string idPropertyName)
    {
        if (string.IsNullOrEmpty(idPropertyName)) return null;
        foreach (var property in row.EnumerateObject())
        {
            // The id property must match case exactly, unlike the case-insensitive known-name
            // check; the first match wins, and non-string values give raw JSON text such as 42,
            // true or null.
            if (!string.Equals(property.Name, idPropertyName, StringComparison.Ordinal)) continue;
            return property.Value.ValueKind switch
            {
                JsonValueKind.String => property.Value.GetString(),
                JsonValueKind.Number => property.Value.GetRawText(),
                _ => property.Value.GetRawText(),
            };
        }
        return null;
    }

    private static void EmitWarning(string sourceFile, string tableKey, string entityId, string message)
    {
        var warningKey = $"{sourceFile}|{tableKey}";
        int count;
        // The increment happens under the lock, while logging happens outside it, so concurrent
        // callers each get a distinct count.
        lock (_gate)
        {
            _warningCounts.TryGetValue(warningKey, out count);
            count++;
            _warningCounts[warningKey] = count;
        }

        // With a budget of 8, warning nine logs the suppression notice instead, and the tenth and
        // later return silently while still being counted.
        if (count > MaxWarningsPerTable)
        {
            if (count == MaxWarningsPerTable + 1)
            {
                BrileTec.Shared.Logging.GameLogger.Warn(
                    BrileTec.Shared.Logging.LogCategory.System,
                    $"[UnknownFieldObserver] {sourceFile} ({tableKey}): warning budget ({MaxWarningsPerTable}) exhausted; further mismatches suppressed this process lifetime");
            }
            return;
        }

        BrileTec.Shared.Logging.GameLogger.Warn(
            BrileTec.Shared.Logging.LogCategory.System,
            $"[UnknownFieldObserver] {sourceFile} ({tableKey}) entity '{entityId}': {message}");
    }
}
