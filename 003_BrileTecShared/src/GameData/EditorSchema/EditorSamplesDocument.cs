using System.Collections.Generic;

namespace BrileTec.Shared.GameData.EditorSchema;

/// <summary>
/// In-memory mirror of the editor samples document. Each table maps a record id to a list of
/// sample records.
/// </summary>
public sealed class EditorSamplesDocument
{
    /// <summary>
    /// Format version of the samples document; nothing in this file sets or checks it, so the value
    /// stays whatever the reader or caller puts there.
    /// </summary>
    public int SamplesFormatVersion { get; set; }

    /// <summary>table key → record id → sample-record list.</summary>
    public Dictionary<string, Dictionary<string, List<object>>> Tables { get; } =
        new Dictionary<string, Dictionary<string, List<object>>>(StringComparer.Ordinal);
}
