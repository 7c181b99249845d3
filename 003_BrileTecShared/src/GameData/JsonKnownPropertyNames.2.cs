using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrileTec.Shared.GameData;

/// <summary>Case-insensitive set of the property names a row type declares. The known-name
/// set is memoized behind a lock, since validation may run off several threads at once.</summary>
internal static class JsonKnownPropertyNames
{
    /// <summary>
    /// Keyed by the options instance as well as the type, since different options can expose
    /// different property names for the same row type.
    /// </summary>
    private static readonly Dictionary<(JsonSerializerOptions Options, Type RowType), HashSet<string>> s_cache = [];
    private static readonly object s_gate = new();

    public static HashSet<string> For(Type rowType, JsonSerializerOptions options)
    {
        // One lock covers lookup and insert, because Dictionary is not safe for concurrent writes.
        lock (s_gate)
        {
            if (s_cache.TryGetValue((options, rowType), out var cached)) return cached;
            // GetTypeInfo needs a resolver; this assigns one to the caller's options when none is
            // set, which must happen before the options are first used for serialization.
            options.TypeInfoResolver ??= new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver();
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in options.GetTypeInfo(rowType).Properties)
                names.Add(property.Name);
            // The cached set is returned to every caller, so callers must treat it as read-only.
            s_cache[(options, rowType)] = names;
            return names;
        }
    }
}
