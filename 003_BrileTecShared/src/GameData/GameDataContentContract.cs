/*
 * Defines the rules a game-data package must meet: version numbers, size limits, the list of data
 * tables, and which non-table asset paths and byte contents are accepted. The two resolver methods
 * map a file name to a table's key or id field by scanning Tables. IsAllowedAssetPath filters
 * paths. ValidateAssetBytes calls it first, then checks only the header or top-level shape of the
 * bytes according to the file extension, and reports every rejection as InvalidDataException. The
 * class holds no mutable state.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace BrileTec.Shared.GameData;

/// <summary>
/// Versioned network/offline game-data package contract.
/// </summary>
public static class GameDataContentContract
{
    public const int ProtocolVersion = 1;
    public const int SchemaVersion = 7;
    public const string ManifestFileName = "content-manifest.json";
    public const int MaxAssetCount = 4096;
    /// <summary>
    /// 16 MiB, that is 16,777,216 bytes per asset file.
    /// </summary>
    public const long MaxAssetFileBytes = 16L * 1024 * 1024;
    /// <summary>
    /// 64 MiB, that is 67,108,864 bytes for all assets of a package together, four times the
    /// single-file limit.
    /// </summary>
    public const long MaxPackageAssetBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Written with forward slashes and no trailing slash, because IsAllowedAssetPath appends the
    /// slash itself and slices by this length, so changing the value changes which model paths
    /// pass.
    /// </summary>
    public const string RuntimeModelRoot = "RuntimeAssets/Models/Generated";

    /// <summary>
    /// Matches either the full table path or just its last segment, ignoring case, so
    /// "decisionPoints.json" and "scenario/decisionPoints.json" both give "decisionPoints". The
    /// first matching entry in Tables wins, and null means no table has that file.
    /// </summary>
    public static string? ResolveTableKey(string fileName)
    {
        foreach (var table in Tables)
        {
            if (string.Equals(table.FileName, fileName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetFileName(table.FileName), fileName, StringComparison.OrdinalIgnoreCase))
                return table.Key;
        }
        return null;
    }

    /// <summary>
    /// Uses the same lookup as ResolveTableKey but returns the id field, for example "templateId"
    /// for "items.json" and "id" for the other tables, or null when nothing matches.
    /// </summary>
    public static string? ResolveIdField(string fileName)
    {
        foreach (var table in Tables)
        {
            if (string.Equals(table.FileName, fileName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetFileName(table.FileName), fileName, StringComparison.OrdinalIgnoreCase))
                return table.IdField;
        }
        return null;
    }

    /// <summary>Returns true only for the product-safe visual asset families described by the content contract.</summary>
    public static bool IsAllowedAssetPath(string? relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath)) return false;
        // Backslashes become slashes and leading slashes are dropped, so the prefix checks below
        // work with either separator.
        var normalized = relativePath.Replace('\\', '/').TrimStart('/');
        // Any "." or ".." segment rejects the whole path, for example "Icons/../x.png", so
        // relative steps are never accepted.
        if (Path.IsPathRooted(relativePath) || normalized.Split('/', StringSplitOptions.RemoveEmptyEntries).Any(segment => segment == "." || segment == ".."))
            return false;
        // Icons may sit in nested folders under Icons/, as long as the name ends in .png.
        if (normalized.StartsWith("Icons/", StringComparison.OrdinalIgnoreCase))
            return normalized.EndsWith(".png", StringComparison.OrdinalIgnoreCase);
        // The trailing slash keeps a sibling folder such as "RuntimeAssets/Models/GeneratedOld"
        // from matching.
        if (!normalized.StartsWith($"{RuntimeModelRoot}/", StringComparison.OrdinalIgnoreCase)) return false;
        // LMESH 是产品化模型的唯一运行时格式。
        // 旧 OBJ/STL/JSON/PNG 都留在工作区或导出历史中，不能重新进入客户端/服务器内容包。
        var fileName = normalized[(RuntimeModelRoot.Length + 1)..];
        // Model files must sit directly in the root: "RuntimeAssets/Models/Generated/sword.lmesh"
        // passes, while ".../Generated/old/sword.lmesh" is rejected here.
        if (fileName.Contains('/')) return false;
        return fileName.Equals("generated-items.json", StringComparison.OrdinalIgnoreCase)
               || fileName.Equals("generated-weapons.json", StringComparison.OrdinalIgnoreCase)
               || fileName.EndsWith(".lmesh", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Validates the minimum structure required before a client caches a non-table asset.</summary>
    public static void ValidateAssetBytes(string relativePath, ReadOnlySpan<byte> content)
    {
        // The path check comes first, so by the final JSON branch the only allowed names left are
        // the two generated catalogs.
        if (!IsAllowedAssetPath(relativePath)) throw new InvalidDataException($"Runtime asset path is not allowed: {relativePath}.");
        if (relativePath.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
        {
            ReadOnlySpan<byte> signature = new byte[]{137,80,78,71,13,10,26,10};
            // At least 24 bytes are needed to cover the signature and the first chunk header, and
            // the chunk type at offset 12 must be IHDR, as the PNG standard requires of the first
            // chunk.
            if (content.Length < 24 || !content[..8].SequenceEqual(signature) || !content.Slice(12,4).SequenceEqual("IHDR"u8))
                throw new InvalidDataException($"Runtime asset is not a valid PNG: {relativePath}.");
            return;
        }
        if (relativePath.EndsWith(".lmesh", StringComparison.OrdinalIgnoreCase))
        {
            // Eight bytes cover the four-byte magic and the little-endian int32 version read next.
            if (content.Length < 8 || !content[..4].SequenceEqual("LMSH"u8))
                throw new InvalidDataException($"Runtime asset has invalid LMSH magic: {relativePath}.");
            var version = BinaryPrimitives.ReadInt32LittleEndian(content.Slice(4, 4));
            // Only versions 1 and 2 are accepted; any other value, including 0 or a negative
            // number, is rejected.
            if (version is not 1 and not 2)
                throw new InvalidDataException($"Runtime asset has unsupported LMSH version {version}: {relativePath}.");
            return;
        }
        // The catch turns parse errors into InvalidDataException so callers handle one exception
        // type, while the InvalidDataException thrown inside the try is not a JsonException and
        // passes through unchanged.
        try
        {
            using var document = JsonDocument.Parse(content.ToArray());
            var root = document.RootElement;
            // Any name other than generated-items.json here must be generated-weapons.json, since
            // the path check allows no other JSON file.
            var rootName = relativePath.EndsWith("generated-items.json", StringComparison.OrdinalIgnoreCase)
                ? "items" : "weapons";
            // Only the top-level shape is checked: an object with a numeric "version" and an array
            // under "items" or "weapons", while the array's entries are not inspected.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("version", out var version)
                || version.ValueKind != JsonValueKind.Number
                || !root.TryGetProperty(rootName, out var values)
                || values.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException($"Runtime catalog is malformed: {relativePath}.");
        }
        catch (JsonException ex) { throw new InvalidDataException($"Runtime catalog is malformed: {relativePath}.", ex); }
    }

    // Keep ids/files stable.
    public static IReadOnlyList<GameDataTableContract> Tables { get; } =
    [
        new GameDataTableContract("items", "items.json", "templateId", "itemCount"),
        new GameDataTableContract("classes", "classes.json", "id", "classCount"),
        new GameDataTableContract("skills", "skills.json", "id", "skillCount"),
        new GameDataTableContract("creatures", "creatures.json", "id", "creatureCount"),
        new GameDataTableContract("quests", "quests.json", "id", "questCount"),
        new GameDataTableContract("npcs", "npcs.json", "id", "npcCount"),
        new GameDataTableContract("shops", "shops.json", "id", "shopCount"),
        new GameDataTableContract("craftingStations", "craftingStations.json", "id", "craftingStationCount"),
        new GameDataTableContract("craftingRecipes", "craftingRecipes.json", "id", "craftingRecipeCount"),
        new GameDataTableContract("buildPieces", "buildPieces.json", "id", "buildPieceCount"),
        new GameDataTableContract("materialPickups", "materialPickups.json", "id", "materialPickupCount"),
        new GameDataTableContract("neutralSpawnAreas", "neutralSpawnAreas.json", "id", "neutralSpawnAreaCount"),
        new GameDataTableContract("creatureSpecs", "creatureSpecs.json", "id", "specCount"),
        new GameDataTableContract("gameplayTuning", "gameplayTuning.json", "id", "gameplayTuningCount"),
        new GameDataTableContract("arenaThemes", "arenaThemes.json", "id", "arenaThemeCount"),
        new GameDataTableContract("settlementAreas", "settlementAreas.json", "id", "settlementAreaCount"),
        new GameDataTableContract("decisionPoints", "scenario/decisionPoints.json", "id", "decisionPointCount"),
        new GameDataTableContract("agentArchetypes", "agents/agentArchetypes.json", "id", "agentArchetypeCount"),
        new GameDataTableContract("agentRolePacks", "agents/agentRolePacks.json", "id", "agentRolePackCount"),
        new GameDataTableContract("agentRulePacks", "agents/agentRulePacks.json", "id", "agentRulePackCount"),
        new GameDataTableContract("agentPromptPacks", "agents/agentPromptPacks.json", "id", "agentPromptPackCount"),
        new GameDataTableContract("agentSkillPacks", "agents/agentSkillPacks.json", "id", "agentSkillPackCount"),
        new GameDataTableContract("agentReminderPacks", "agents/agentReminderPacks.json", "id", "agentReminderPackCount"),
        new GameDataTableContract("agentUtilityTuning", "agents/agentUtilityTuning.json", "id", "agentUtilityTuningCount"),
        // World-object, scene and world-start tables held by the catalog and described by the
        // editor schema.
        new GameDataTableContract("worldObjects", "worldObjects.json", "id", "worldObjectCount"),
        new GameDataTableContract("npcObjects", "npcObjects.json", "id", "npcObjectCount"),
        new GameDataTableContract("scenePlacements", "scenePlacements.json", "id", "scenePlacementCount"),
        new GameDataTableContract("arenaScenes", "arenaScenes.json", "id", "arenaSceneCount"),
        new GameDataTableContract("scenarios", "scenarios.json", "id", "scenarioCount")
    ];
}
