/*
 * Packs a gameplay package and optional companion files into a Studio zip bundle, and unpacks and
 * checks such bundles. Create takes the package's identity from its editor envelope
 * (ReadIdentity), writes the manifest, the package and the companions through Write, and then runs
 * the finished bytes through TryRead so that an inconsistent bundle throws rather than being
 * returned. TryRead checks paths and sizes and rejects links, then checks the manifest's hashes
 * and identity against the package and each declared companion. One byte budget is shared by every
 * entry it reads.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace BrileTec.Shared.GameData;

public static partial class StudioBundle
{
    public const string ManifestPath = "studio-manifest.json";
    public const string PackagePath = "package.zip";
    /// <summary>
    /// 256 MiB is the size cap for a whole bundle and for an inner package, and it is also the
    /// total extraction budget TryRead draws down across all entries.
    /// </summary>
    public const long MaximumBytes = 256L * 1024 * 1024;
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// A fixed entry time, 1980-01-01 being the earliest a zip timestamp can hold, so the same
    /// inputs always produce the same archive bytes.
    /// </summary>
    static readonly DateTimeOffset Timestamp = new(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);

    public static byte[] Create(byte[] package, IReadOnlyDictionary<string, byte[]>? companions = null, StudioBundleManifest? metadata = null)
    {
        ArgumentNullException.ThrowIfNull(package);
        StudioBundleManifest identity = ReadIdentity(package);
        // Player identity and package ledgers always come from the gameplay package.
        // Callers may provide workflow metadata, but cannot substitute a second truth.
        StudioBundleManifest manifest = (metadata ?? new()) with
        {
            PackageId = identity.PackageId,
            LineageId = identity.LineageId,
            Revision = identity.Revision,
            BaselineContentHash = identity.BaselineContentHash,
            ProtocolVersion = identity.ProtocolVersion,
            ContentSchemaVersion = identity.ContentSchemaVersion,
            ContentHash = identity.ContentHash,
            PackageSha256 = Hash(package)
        };
        // The archive is opened with leaveOpen true and disposed before ToArray, because the zip's
        // central directory is only written on dispose; reading the stream earlier would give a
        // truncated archive.
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            Write(zip, ManifestPath, JsonSerializer.SerializeToUtf8Bytes(manifest, Json));
            Write(zip, PackagePath, package);
            // Ordinal key order makes the entry order deterministic; Write runs ValidatePath on
            // each name, so an unsafe companion name makes Create throw.
            foreach (var entry in (companions ?? new Dictionary<string, byte[]>()).OrderBy(p => p.Key, StringComparer.Ordinal))
                Write(zip, entry.Key, entry.Value);
        }
        byte[] result = stream.ToArray();
        // The result is discarded; this call exists for its exceptions, e.g. a companion not
        // declared in metadata.Companions, or declared with a wrong size or hash, fails the
        // undeclared-files or descriptor checks.
        TryRead(result);
        return result;
    }

    public static StudioBundleContents? TryRead(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        if (bytes.Length > MaximumBytes) throw new InvalidDataException("Studio bundle exceeds the archive limit.");
        using var source = new MemoryStream(bytes, false);
        using var zip = new ZipArchive(source, ZipArchiveMode.Read);
        // A missing manifest is the only case that returns null (not a Studio bundle); every other
        // defect throws InvalidDataException.
        if (!zip.Entries.Any(e => e.FullName.Equals(ManifestPath, StringComparison.OrdinalIgnoreCase))) return null;
        // The later count check allows only the manifest, the package and declared companions, so
        // 258 entries leaves room for at most 256 companions.
        if (zip.Entries.Count > 258) throw new InvalidDataException("Studio bundle contains too many entries.");
        // Names are keyed case-insensitively, so "Package.zip" alongside "package.zip" counts as a
        // collision and is rejected.
        var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in zip.Entries)
        {
            ValidatePath(entry.FullName);
            // Only regular files may participate. A symbolic link carries a sentinel
            // target that would otherwise be opened as though it were game content.
            if ((entry.ExternalAttributes >> 16 & 0xF000) == 0xA000 || !entries.TryAdd(entry.FullName, entry)) throw new InvalidDataException("Studio bundle contains linked or colliding entries.");
        }
        // Budget example: a 2,000-byte manifest leaves 268,433,456 bytes for the package, and each
        // companion is then limited to the smaller of what remains and 64 MiB.
        long remainingBytes = MaximumBytes;
        byte[] manifestBytes = Read(entries[ManifestPath], Math.Min(remainingBytes, 1L << 20));
        remainingBytes -= manifestBytes.Length;
        var manifest = JsonSerializer.Deserialize<StudioBundleManifest>(manifestBytes, Json) ?? throw new InvalidDataException("Studio bundle manifest is missing.");
        if (manifest.SchemaVersion != 1 || manifest.Kind != "aldeto-studio" || manifest.Companions is null)
            throw new InvalidDataException("Unsupported Studio bundle format; explicit conversion is required.");
        // Lookup is case-insensitive, so an entry named "PACKAGE.ZIP" is accepted as the package.
        if (!entries.TryGetValue(PackagePath, out var packageEntry)) throw new InvalidDataException("Studio bundle has no gameplay package.");
        byte[] package = Read(packageEntry, remainingBytes);
        remainingBytes -= package.Length;
        // The hash is checked before the package is opened as a zip, so ReadIdentity only parses
        // bytes the manifest vouches for.
        if (!EqualHash(manifest.PackageSha256, Hash(package))) throw new InvalidDataException("Studio gameplay archive hash mismatch.");
        StudioBundleManifest packageIdentity = ReadIdentity(package);
        if (manifest.PackageId != packageIdentity.PackageId ||
            manifest.LineageId != packageIdentity.LineageId ||
            manifest.Revision != packageIdentity.Revision ||
            manifest.BaselineContentHash != packageIdentity.BaselineContentHash ||
            manifest.ContentSchemaVersion != packageIdentity.ContentSchemaVersion ||
            manifest.ProtocolVersion != packageIdentity.ProtocolVersion ||
            !EqualHash(manifest.ContentHash, packageIdentity.ContentHash))
            throw new InvalidDataException("Studio bundle identity disagrees with its gameplay package.");
        var companions = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var descriptor in manifest.Companions)
        {
            if (descriptor is null) throw new InvalidDataException("Empty Studio companion descriptor.");
            ValidatePath(descriptor.Path);
            // Requiring the "companions/" prefix keeps a descriptor from pointing at the manifest
            // or the package, which the final count check relies on.
            if (!descriptor.Path.StartsWith("companions/", StringComparison.Ordinal) ||
                descriptor.Lifecycle is not ("authoring-source" or "review-evidence" or "animation-package" or "package-emblem") ||
                string.IsNullOrWhiteSpace(descriptor.ContentType) || descriptor.ByteSize < 0 ||
                !entries.TryGetValue(descriptor.Path, out var entry) || companions.ContainsKey(descriptor.Path))
                throw new InvalidDataException("Studio companion descriptor is invalid or missing.");
            byte[] content = Read(entry, Math.Min(remainingBytes, 64L << 20));
            remainingBytes -= content.Length;
            if (descriptor.ByteSize != content.Length || !EqualHash(descriptor.Sha256, Hash(content))) throw new InvalidDataException("Studio companion content differs from its manifest.");
            companions.Add(descriptor.Path, content);
        }
        // Example: five entries with three valid descriptors gives 5 != 3 + 2, so the stray file
        // is rejected.
        if (entries.Count != companions.Count + 2) throw new InvalidDataException("Studio bundle contains undeclared files.");
        return new StudioBundleContents(manifest, package, companions);
    }

    private static StudioBundleManifest ReadIdentity(byte[] package)
    {
        if (package.Length > MaximumBytes) throw new InvalidDataException("Studio package exceeds the archive limit.");
        using var source = new MemoryStream(package, false);
        using var zip = new ZipArchive(source, ZipArchiveMode.Read);
        var envelopes = zip.Entries.Where(e => e.FullName.Equals("envelope.json", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (envelopes.Length != 1) throw new InvalidDataException("Studio requires a full gameplay package with one editor envelope.");
        using var document = JsonDocument.Parse(Read(envelopes[0], MaximumBytes));
        // Missing properties, wrong JSON value kinds and malformed GUID text throw the three
        // exception types caught below, which are rethrown as InvalidDataException.
        try
        {
            var root = document.RootElement; var p = root.GetProperty("package");
            Guid id = p.GetProperty("id").GetGuid();
            // A package with no string lineageId is its own lineage, so its lineage equals its
            // package id.
            Guid lineage = p.TryGetProperty("lineageId", out var line) && line.ValueKind == JsonValueKind.String ? line.GetGuid() : id;
            string hash = root.GetProperty("contentHash").GetString() ?? "", revision = p.GetProperty("version").GetString() ?? "";
            // An absent parentContentHash and a JSON null both give null, which marks the package
            // as having no baseline.
            string? baseline = root.TryGetProperty("parentContentHash", out var baselineHash) ? baselineHash.GetString() : null;
            int protocol = root.GetProperty("protocolVersion").GetInt32(), schema = root.GetProperty("schemaVersion").GetInt32();
            if (id == Guid.Empty || lineage == Guid.Empty || !IsHash(hash) || root.GetProperty("envelopeVersion").GetInt32() != 2)
                throw new InvalidDataException("Invalid Studio package identity.");
            if (string.IsNullOrWhiteSpace(revision) || revision.Length > 120 ||
                (baseline is not null && !IsHash(baseline)) || protocol < 1 || schema < 1) throw new InvalidDataException("Studio revision or compatibility identity is invalid.");
            return new() { PackageId = id, LineageId = lineage, Revision = revision, ContentHash = hash, BaselineContentHash = baseline, ProtocolVersion = protocol, ContentSchemaVersion = schema };
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or FormatException) { throw new InvalidDataException("Studio gameplay envelope is malformed.", ex); }
    }

    /// <summary>
    /// Paths are split on '/' and every segment is checked, so "a//b", a trailing '/', "." or "..",
    /// a segment ending in a dot or space, control or reserved characters, or a device name all
    /// throw.
    /// </summary>
    public static void ValidatePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Length > 240 || path.Contains('\\') || path.StartsWith('/') ||
            path.Split('/').Any(p => string.IsNullOrWhiteSpace(p) || p is "." or ".." || p.EndsWith('.') || p.EndsWith(' ') ||
                p.Any(c => c < 32 || "<>:\"|?*".Contains(c)) || IsDeviceName(p))) throw new InvalidDataException("Studio bundle path is unsafe.");
    }

    /// <summary>
    /// Only the text before the first dot counts: "companions/con.txt" is rejected as CON, while
    /// "COM0" passes because the fourth character must be 1 through 9.
    /// </summary>
    private static bool IsDeviceName(string part) { string root = part.Split('.')[0].ToUpperInvariant(); return root is "CON" or "PRN" or "AUX" or "NUL" || (root.Length == 4 && (root.StartsWith("COM", StringComparison.Ordinal) || root.StartsWith("LPT", StringComparison.Ordinal)) && root[3] is >= '1' and <= '9'); }

    private static byte[] Read(ZipArchiveEntry entry, long limit)
    {
        // The declared length is checked first to fail fast, but the loop below still counts real
        // inflated bytes against the same limit.
        if (entry.Length < 0 || entry.Length > limit) throw new InvalidDataException("Studio entry exceeds its size limit.");
        using var stream = entry.Open(); using var memory = new MemoryStream(); byte[] buffer = new byte[81920]; int read;
        // The declared Length is attacker-controlled metadata; cap actual output.
        while ((read = stream.Read(buffer)) > 0) { if (memory.Length + read > limit) throw new InvalidDataException("Studio entry inflates beyond its size limit."); memory.Write(buffer, 0, read); }
        return memory.ToArray();
    }

    private static void Write(ZipArchive archive, string name, byte[] data)
    {
        // Entries are stored uncompressed with the fixed timestamp, so output depends only on
        // names, order and data.
        ValidatePath(name); var entry = archive.CreateEntry(name, CompressionLevel.NoCompression); entry.LastWriteTime = Timestamp;
        using var stream = entry.Open(); stream.Write(data);
    }
    /// <summary>
    /// The first argument must pass IsHash, so a blank or malformed manifest value never matches,
    /// even against an equal string.
    /// </summary>
    private static bool EqualHash(string first, string second) => IsHash(first) && string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Lowercase hex of SHA-256, always 64 characters; comparisons via EqualHash ignore case
    /// anyway.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
}
