namespace BrileTec.Shared.GameData;

using System;
using System.Collections.Generic;
using System.Text.Json;

/// <summary>
/// Known property sets for strict deserialization, cached per options instance and row type.
/// </summary>
internal static class JsonKnownPropertyNames
{
    /// <summary>
    /// Keys compare the options instance by reference, so each distinct options object builds its
    /// own sets. Entries are never removed.
    /// </summary>
    private static readonly Dictionary<(JsonSerializerOptions, Type), HashSet<string>> s_cache = new();
    private static readonly object s_gate = new();

    /// <summary>Returns the known member names of the row type under the options instance.</summary>
    public static HashSet<string> For(Type rowType, JsonSerializerOptions options)
    {
        lock (s_gate)
        {
            if (s_cache.TryGetValue((options, rowType), out HashSet<string>? cached))
            {
                return cached;
            }

            // Sets a default resolver on the caller's options when none is present, so the type
            // metadata below can be read. This changes the shared options instance.
            options.TypeInfoResolver ??= new System.Text.Json.Serialization.Metadata
                .DefaultJsonTypeInfoResolver();
            // Names that differ only in case count as known.
            HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
            foreach (System.Text.Json.Serialization.Metadata.JsonPropertyInfo member
                     in options.GetTypeInfo(rowType).Properties)
            {
                // The JSON name is used, after renaming and naming policy, not the CLR member
                // name.
                names.Add(member.Name);
            }

            s_cache[(options, rowType)] = names;
            return names;
        }
    }
}
