/*
 * Identifies a content directory by hashing a canonical form of every present table, in contract
 * order, and counting each table's rows. TryReadOrBuild always builds from the files first, then
 * lets string contentVersion and contentHash fields of the manifest file override the built
 * values. The protocol version, the schema version and the counts always come from the code and
 * the files.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace BrileTec.Shared.GameData;

/// <summary>Identity of one content directory: its version label, content hash and row counts.</summary>
public sealed record GameDataContentManifest(
    int ProtocolVersion,
    int SchemaVersion,
    string ContentVersion,
    string ContentHash,
    IReadOnlyDictionary<string, int> Counts);

/// <summary>
/// Reads a directory's content-manifest.json, or builds the manifest from its table files. The
/// content hash is the SHA-256 of the canonical form of every present table, in contract order,
/// so formatting and key order never change it.
/// </summary>
public static class GameDataContentManifestBuilder
{
    private static readonly JsonWriterOptions CanonicalWriterOptions = new()
    {
        Indented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static bool TryReadOrBuild(string directory, out GameDataContentManifest manifest, out string error)
    {
        manifest = null!;
        try
        {
            if (!Directory.Exists(directory))
            {
                error = $"Content directory not found: {directory}";
                return false;
            }
            // Build runs even when a manifest file exists, so the counts and the fallback values
            // always come from the table files.
            var built = Build(directory);
            var manifestPath = Path.Combine(directory, GameDataContentContract.ManifestFileName);
            if (File.Exists(manifestPath))
            {
                // Parsed with default options, so comments or trailing commas in the manifest
                // raise JsonException and the result is false.
                using var document = JsonDocument.Parse(File.ReadAllBytes(manifestPath));
                var root = document.RootElement;
                // A field that is missing or not a string, such as "contentHash": 5, gives null,
                // and the built value is kept.
                string? Text(string name) =>
                    root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                        ? value.GetString()
                        : null;
                built = built with
                {
                    ContentVersion = Text("contentVersion") ?? built.ContentVersion,
                    ContentHash = Text("contentHash") ?? built.ContentHash,
                };
            }
            manifest = built;
            error = string.Empty;
            return true;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            error = ex.Message;
            return false;
        }
    }

    public static GameDataContentManifest Build(string directory)
    {
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var table in GameDataContentContract.Tables)
        {
            var path = Path.Combine(directory, table.FileName.Replace('/', Path.DirectorySeparatorChar));
            // A missing file adds no count entry and contributes nothing to the hash.
            if (!File.Exists(path)) continue;
            using var document = JsonDocument.Parse(File.ReadAllBytes(path), GameDataCatalog.s_jsonDocumentOptions);
            var root = document.RootElement;
            // A root that is not an array counts as 0 rows but is still hashed.
            counts[table.CountField] = root.ValueKind == JsonValueKind.Array ? root.GetArrayLength() : 0;
            // Prefixing the table key ties the content to its table, and the newlines keep the
            // table boundaries apart in the hashed stream.
            sha.AppendData(Encoding.UTF8.GetBytes(table.Key + "\n" + CanonicalizeForHash(root) + "\n"));
        }
        var hash = Convert.ToHexStringLower(sha.GetHashAndReset());
        return new GameDataContentManifest(
            GameDataContentContract.ProtocolVersion,
            GameDataContentContract.SchemaVersion,
            $"v{GameDataContentContract.SchemaVersion}-{hash[..12]}",
            hash,
            counts);
    }

    /// <summary>
    /// Compact JSON with object properties sorted by ordinal name and numbers kept as written, so
    /// two documents with the same content give the same text.
    /// </summary>
    public static string CanonicalizeForHash(JsonElement element)
    {
        using var stream = new MemoryStream();
        // The writer is disposed, which flushes it, before the stream is read; otherwise buffered
        // output could be missing from the text.
        using (var writer = new Utf8JsonWriter(stream, CanonicalWriterOptions))
            Write(writer, element);
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private static void Write(Utf8JsonWriter writer, JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                // Sorting by ordinal name makes key order irrelevant; OrderBy is stable, so
                // repeated names keep their original order.
                foreach (var property in element.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(property.Name);
                    Write(writer, property.Value);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray())
                    Write(writer, item);
                writer.WriteEndArray();
                break;
            default:
                // Numbers keep their written text, so 1 and 1.0 hash differently.
                element.WriteTo(writer);
                break;
        }
    }
}
