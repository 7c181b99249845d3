/*
 * Keeps one process-wide set of table keys, compared case-insensitively, behind a single lock, and
 * defines an exception that records a table key, a source file and a warning count.
 * SetFrozenTables replaces the whole set. IsFrozen checks membership. FrozenTables returns a
 * snapshot copy, so callers never walk the live set outside the lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace BrileTec.Shared.GameData;

/// <summary>
/// Tables whose loaders reject unknown source fields. Table keys are matched
/// case-insensitively.
/// </summary>
public static class StrictSchemaPolicy
{
    /// <summary>
    /// Shared static state; each member that reads or writes it takes _gate first.
    /// </summary>
    private static readonly HashSet<string> _frozenTables = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object _gate = new();

    /// <summary>
    /// Builds a new copy under the lock, so a later SetFrozenTables call does not change a set a
    /// caller already holds.
    /// </summary>
    public static IReadOnlySet<string> FrozenTables
    {
        get
        {
            lock (_gate)
                return new HashSet<string>(_frozenTables, StringComparer.OrdinalIgnoreCase);
        }
    }

    public static bool IsFrozen(string? tableKey)
    {
        // Null or empty keys are never frozen, and this check skips the lock.
        if (string.IsNullOrEmpty(tableKey))
            return false;

        lock (_gate)
            return _frozenTables.Contains(tableKey);
    }

    public static void SetFrozenTables(IEnumerable<string>? tables)
    {
        lock (_gate)
        {
            // The set is cleared before the null check, so passing null empties it. Other entries
            // are trimmed and blanks dropped, so ' Items ' and 'items' end up as one key.
            _frozenTables.Clear();
            if (tables is null)
                return;
            foreach (var t in tables)
            {
                if (!string.IsNullOrWhiteSpace(t))
                    _frozenTables.Add(t.Trim());
            }
        }
    }

    public static void ClearForTesting()
    {
        lock (_gate)
            _frozenTables.Clear();
    }
}

/// <summary>
/// Thrown when a frozen table observes new unknown-field warnings. Carries
/// enough context to name the offending file in the message.
/// </summary>
public sealed class SchemaDriftException : Exception
{
    public SchemaDriftException(
        string tableKey,
        string sourceFile,
        int newWarnings,
        string? message = null)
        : base(message ?? $"Frozen schema table '{tableKey}' picked up {newWarnings} unknown-field warning(s) loading '{sourceFile}'.")
    {
        TableKey = tableKey;
        SourceFile = sourceFile;
        NewWarnings = newWarnings;
    }

    public string TableKey { get; }
    public string SourceFile { get; }
    public int NewWarnings { get; }
}
