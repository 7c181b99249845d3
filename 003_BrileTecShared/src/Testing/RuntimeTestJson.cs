/*
 * Two shared System.Text.Json option sets, both using camelCase property names and differing only
 * in indentation.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrileTec.Shared.Testing;

public static class RuntimeTestJson
{
    public static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    /// <summary>
    /// Same naming policy as SerializerOptions, but writes JSON on a single line.
    /// </summary>
    public static readonly JsonSerializerOptions CompactSerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };
}
