namespace BrileTec.Shared.GameData;

using System;

/// <summary>
/// Thrown when a table registered via <see cref="StrictSchemaPolicy.FrozenTables"/> receives at
/// least one unknown-field warning during a load.
/// </summary>
public sealed class SchemaDriftException : Exception
{
    /// <summary>The table whose import pass emitted the unknown-field warning.</summary>
    public string TableKey { get; }
    /// <summary>The JSON file that introduced the drift.</summary>
    public string SourceFile { get; }
    /// <summary>Count of unknown-field warnings emitted.</summary>
    public int NewWarnings { get; }

    /// <summary>
    /// A supplied message replaces the generated text, but the three properties are set either way.
    /// For example, table "items" with 2 warnings from "items.json" reads "picked up 2
    /// unknown-field warning(s)".
    /// </summary>
    public SchemaDriftException(string tableKey, string sourceFile, int newWarnings, string? message = null)
        : base(message ?? $"Frozen schema table '{tableKey}' picked up {newWarnings} unknown-field warning(s) loading '{sourceFile}'.")
    {
        TableKey = tableKey;
        SourceFile = sourceFile;
        NewWarnings = newWarnings;
    }
}
