/*
 * Holds every content table in one snapshot object that readers reach through a single field; a
 * load builds a complete replacement snapshot and swaps it in, raising a revision counter. The
 * defaults come from GameDataDefaults. A directory load goes through the nested TableReader, which
 * reads each table file, copies the default rows for a table whose file is missing, and records
 * that table's key in TablesUsingDefaults. TryLoadFromDirectory validates the candidate content on
 * a separate catalog instance before touching live state, so a failed load leaves this catalog,
 * the item templates and the decision points unchanged. Each property and lookup reads the current
 * snapshot on its own, so two separate reads can straddle a swap and see different snapshots.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using BrileTec.Shared.GameData.Scenario;
using BrileTec.Shared.Items;
using BrileTec.Shared.Procedural;
using BrileTec.Shared.WorldObjects;

namespace BrileTec.Shared.GameData;

/// <summary>
/// The content catalog: every table of game data, held as one immutable snapshot that is swapped
/// whole. <see cref="Shared"/> is the process-wide instance; it is empty until
/// <see cref="EnsureDefaults"/> fills it from <see cref="GameDataDefaults"/> or
/// <see cref="TryLoadFromDirectory"/> loads a content directory (one JSON array per table file,
/// named by <see cref="GameDataContentContract.Tables"/>).
/// </summary>
public sealed class GameDataCatalog
{
    /// <summary>Row options for every catalog table: camelCase names, any case on read, forgiving enums.</summary>
    internal static readonly JsonSerializerOptions s_jsonSerializerOptions = CreateJsonOptions();
    /// <summary>Parse options for every content file: comments and trailing commas are accepted.</summary>
    internal static readonly JsonDocumentOptions s_jsonDocumentOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public static GameDataCatalog Shared { get; } = new();

    /// <summary>
    /// Serializes the writers: the check-and-apply in EnsureDefaults and the swap in
    /// TryLoadFromDirectory. Readers never take it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Starts empty but with the same per-table key comparers as a loaded snapshot, so string-key
    /// matching behaves the same before any load.
    /// </summary>
    private GameDataCatalogSnapshot _snapshot = CreateEmptySnapshot();
    /// <summary>
    /// Raised only by Apply, through Interlocked, and read through Interlocked.Read.
    /// </summary>
    private long _arenaRoutesRevision;

    public IReadOnlyDictionary<string, ClassDefinition> Classes => _snapshot.Classes;
    public IReadOnlyDictionary<int, SkillDefinition> Skills => _snapshot.Skills;
    public IReadOnlyDictionary<int, CreatureDefinition> Creatures => _snapshot.Creatures;
    public IReadOnlyDictionary<int, QuestDefinition> Quests => _snapshot.Quests;
    public IReadOnlyDictionary<int, NpcDefinition> Npcs => _snapshot.Npcs;
    public IReadOnlyDictionary<int, ShopDefinition> Shops => _snapshot.Shops;
    public IReadOnlyDictionary<int, CraftingStationDefinition> CraftingStations => _snapshot.CraftingStations;
    public IReadOnlyDictionary<int, CraftingRecipeDefinition> CraftingRecipes => _snapshot.CraftingRecipes;
    public IReadOnlyDictionary<int, BuildPieceDefinition> BuildPieces => _snapshot.BuildPieces;
    public IReadOnlyDictionary<int, MaterialPickupDefinition> MaterialPickups => _snapshot.MaterialPickups;
    public IReadOnlyDictionary<string, NeutralSpawnAreaDefinition> NeutralSpawnAreas => _snapshot.NeutralSpawnAreas;
    public IReadOnlyDictionary<string, SettlementAreaDefinition> SettlementAreas => _snapshot.SettlementAreas;
    public IReadOnlyDictionary<int, WorldStartScenarioDefinition> Scenarios => _snapshot.Scenarios;
    public IReadOnlyDictionary<string, CreatureSpec> CreatureSpecs => _snapshot.CreatureSpecs;
    public IReadOnlyDictionary<int, ArenaThemeDefinition> ArenaThemes => _snapshot.ArenaThemes;
    /// <summary>Authored world and NPC objects by asset id.</summary>
    public IReadOnlyDictionary<string, AuthoredObjectDefinition> WorldObjects => _snapshot.WorldObjects.Objects;
    public IReadOnlyDictionary<int, AuthoredObjectPlacement> ScenePlacements => _snapshot.WorldObjects.Placements;
    public IReadOnlyDictionary<string, ArenaSceneDefinition> ArenaScenes => _snapshot.WorldObjects.Scenes;
    /// <summary>Keys of the tables that came from the built-in defaults rather than content files.</summary>
    public IReadOnlyList<string> TablesUsingDefaults => _snapshot.TablesUsingDefaults;

    /// <summary>The active tuning row: the one with id "default", else the first row, else built-in values.</summary>
    public GameplayTuningDefinition GameplayTuning =>
        _snapshot.GameplayTuning.TryGetValue("default", out var tuning)
            ? tuning
            : _snapshot.GameplayTuning.Values.FirstOrDefault() ?? DefaultTuning;

    /// <summary>
    /// Used only when the tuning table has no rows at all.
    /// </summary>
    private static readonly GameplayTuningDefinition DefaultTuning = new();

    /// <summary>Rises every time new tables are applied, so road caches built from the arena routes know to rebuild.</summary>
    public long ArenaRoutesRevision => Interlocked.Read(ref _arenaRoutesRevision);

    /// <summary>
    /// A null id becomes an empty string so the dictionary lookup returns false instead of throwing
    /// ArgumentNullException.
    /// </summary>
    public bool TryGetClass(string id, out ClassDefinition definition) => TryGet(_snapshot.Classes, id ?? string.Empty, out definition);
    public bool TryGetSkill(int id, out SkillDefinition definition) => TryGet(_snapshot.Skills, id, out definition);
    public bool TryGetCreature(int id, out CreatureDefinition definition) => TryGet(_snapshot.Creatures, id, out definition);
    public bool TryGetQuest(int id, out QuestDefinition definition) => TryGet(_snapshot.Quests, id, out definition);
    public bool TryGetNpc(int id, out NpcDefinition definition) => TryGet(_snapshot.Npcs, id, out definition);
    public bool TryGetBuildPiece(int id, out BuildPieceDefinition definition) => TryGet(_snapshot.BuildPieces, id, out definition);
    public bool TryGetCraftingRecipe(int id, out CraftingRecipeDefinition definition) => TryGet(_snapshot.CraftingRecipes, id, out definition);
    public bool TryGetCraftingStation(int id, out CraftingStationDefinition definition) => TryGet(_snapshot.CraftingStations, id, out definition);
    public bool TryGetCreatureSpec(string id, out CreatureSpec definition) => TryGet(_snapshot.CreatureSpecs, id ?? string.Empty, out definition);

    /// <summary>
    /// Takes the concrete Dictionary that the snapshot holds, so the out value comes straight from
    /// Dictionary.TryGetValue.
    /// </summary>
    private static bool TryGet<TKey, TValue>(Dictionary<TKey, TValue> table, TKey key, out TValue value) where TKey : notnull
    {
        if (table.TryGetValue(key, out var found))
        {
            value = found;
            return true;
        }
        // On a miss the out value is default (null for reference rows), so callers must check the
        // result.
        value = default!;
        return false;
    }

    /// <summary>Fills the catalog from the built-in defaults when nothing has been loaded yet.</summary>
    public void EnsureDefaults()
    {
        lock (_gate)
        {
            // Counts the catalog as loaded when any of classes, skills or creatures has a row. A
            // loaded snapshot with all three tables empty would still be replaced by the defaults
            // here.
            if (_snapshot.Classes.Count > 0 || _snapshot.Skills.Count > 0 || _snapshot.Creatures.Count > 0)
                return;
            // Apply also raises ArenaRoutesRevision, so route caches rebuild after defaults are
            // installed.
            Apply(BuildDefaultSnapshot());
        }
    }

    /// <summary>
    /// Loads every catalog table found in <paramref name="directory"/> (a missing file keeps that
    /// table's defaults), the items table into <paramref name="itemTemplates"/> and the decision
    /// points into <see cref="DecisionPointCatalog.Shared"/>. The new content is validated first;
    /// on any read or validation error nothing changes and <paramref name="error"/> says why.
    /// </summary>
    public bool TryLoadFromDirectory(string directory, ItemTemplateDatabase itemTemplates, out string error)
    {
        // Throws before any file access, outside the catch filter below.
        ArgumentNullException.ThrowIfNull(itemTemplates);
        try
        {
            if (!Directory.Exists(directory))
            {
                error = $"Content directory not found: {directory}";
                return false;
            }
            // ReadSnapshot throws on duplicate ids, non-array files, creature-spec errors and
            // schema drift. The catch below turns each of these into a false result.
            var reader = new TableReader(directory);
            var snapshot = reader.ReadSnapshot();
            // Items and decision points are not part of the catalog snapshot, so they are read
            // separately and installed into their own stores later.
            var items = reader.ReadRows<ItemTemplateDatabase.ItemTemplateJson>("items");
            var points = reader.ReadRows<DecisionPointDefinition>("decisionPoints");

            // With no items file, the built-in item rows are used and "items" is marked as
            // defaulted, the same way a catalog table would be.
            if (items is null)
            {
                items = ItemTemplateDatabase.ReadDefaults();
                snapshot.TablesUsingDefaults.Add("items");
            }
            // The validator takes a catalog and an item database, so the candidate content goes
            // into fresh instances and the live ones stay as they were. The candidate's Apply
            // raises only its own revision counter.
            var candidateItems = new ItemTemplateDatabase();
            candidateItems.Replace(items);
            var candidate = new GameDataCatalog();
            candidate.Apply(snapshot);
            var errors = GameDataManifestValidator.Validate(candidate, candidateItems);
            if (errors.Count > 0)
            {
                // With seven errors, for example, the message lists the first five joined by
                // spaces and ends with " (+2 more)".
                error = $"Content in {directory} failed validation: {string.Join(" ", errors.Take(5))}" +
                        (errors.Count > 5 ? $" (+{errors.Count - 5} more)" : string.Empty);
                return false;
            }

            // The catalog is swapped first, then the item templates, then the decision points.
            // These are separate steps, and only the first holds the lock.
            lock (_gate) Apply(snapshot);
            itemTemplates.Replace(items);
            // A missing decisionPoints file leaves the current points, revision and generation in
            // place.
            if (points is not null)
                DecisionPointCatalog.Shared.Replace(points, reader.HashOf("decisionPoints"));
            error = string.Empty;
            return true;
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException or SchemaDriftException or UnauthorizedAccessException)
        {
            error = ex.Message;
            return false;
        }
    }

    private void Apply(GameDataCatalogSnapshot snapshot)
    {
        // Volatile.Write publishes the fully built snapshot to other threads; the snapshot is
        // never changed after this point. The counter is raised after the new snapshot is
        // published.
        Volatile.Write(ref _snapshot, snapshot);
        Interlocked.Increment(ref _arenaRoutesRevision);
    }

    /// <summary>
    /// Each string-keyed table gets its own comparer, ordinal or case-insensitive, which fixes how
    /// its ids match on lookup and on duplicate checks.
    /// </summary>
    private static GameDataCatalogSnapshot CreateEmptySnapshot() => new(
        new(StringComparer.OrdinalIgnoreCase), new(), new(), new(), new(), new(), new(), new(), new(), new(),
        new(StringComparer.Ordinal), new(StringComparer.Ordinal), new(), new(StringComparer.Ordinal),
        new(StringComparer.OrdinalIgnoreCase), new(), new List<string>(),
        new WorldObjectCatalogSnapshot(new(StringComparer.Ordinal), new(), new(StringComparer.Ordinal)));

    /// <summary>
    /// Fills only some tables: neutral spawn areas, scenarios, creature specs and the world-object
    /// tables stay empty, and tuning gets a single "default" row with built-in values. It is
    /// rebuilt from scratch for each directory read as well.
    /// </summary>
    private static GameDataCatalogSnapshot BuildDefaultSnapshot()
    {
        var snapshot = CreateEmptySnapshot();
        Fill(snapshot.Classes, GameDataDefaults.BuildClasses(), c => c.Id);
        Fill(snapshot.Skills, GameDataDefaults.BuildSkills(), s => s.Id);
        Fill(snapshot.Creatures, GameDataDefaults.BuildCreatures(), c => c.Id);
        Fill(snapshot.Quests, GameDataDefaults.BuildQuests(), q => q.Id);
        Fill(snapshot.Npcs, GameDataDefaults.BuildNpcs(), n => n.Id);
        Fill(snapshot.Shops, GameDataDefaults.BuildShops(), s => s.Id);
        Fill(snapshot.CraftingStations, GameDataDefaults.BuildCraftingStations(), s => s.Id);
        Fill(snapshot.CraftingRecipes, GameDataDefaults.BuildCraftingRecipes(), r => r.Id);
        Fill(snapshot.BuildPieces, GameDataDefaults.BuildBuildPieces(), p => p.Id);
        Fill(snapshot.MaterialPickups, GameDataDefaults.BuildMaterialPickups(), p => p.Id);
        Fill(snapshot.ArenaThemes, GameDataDefaults.BuildArenaThemes(), t => t.Id);
        Fill(snapshot.SettlementAreas, GameDataDefaults.BuildSettlementAreas(), a => a.Id);
        snapshot.GameplayTuning["default"] = new GameplayTuningDefinition();
        // Marks every contract table key as defaulted, including tables that this method leaves
        // empty.
        snapshot.TablesUsingDefaults.AddRange(GameDataContentContract.Tables.Select(t => t.Key));
        return snapshot;
    }

    /// <summary>Adds rows by key; a repeated key is a content error.</summary>
    private static void Fill<TKey, TValue>(Dictionary<TKey, TValue> table, IEnumerable<TValue> rows, Func<TValue, TKey> key) where TKey : notnull
    {
        // Clears the table first, so it holds only these rows even if it was filled before.
        table.Clear();
        foreach (var row in rows)
        {
            // A JSON null inside a table array deserializes to a null row and is skipped.
            if (row is null) continue;
            // For example, two skills rows with id 7 throw "Duplicate id '7'.", which Table
            // prefixes to "skills: Duplicate id '7'.".
            if (!table.TryAdd(key(row), row))
                throw new InvalidDataException($"Duplicate id '{key(row)}'.");
        }
    }

    private static JsonSerializerOptions CreateJsonOptions()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            // Set here, before first use, because JsonKnownPropertyNames reads type metadata
            // through these options.
            TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
        };
        // Enum values in content go through this factory, not through the default enum handling.
        options.Converters.Add(new ContentEnumJsonConverterFactory());
        return options;
    }

    /// <summary>
    /// Reads the table files of one content directory. Unknown row fields are reported through
    /// <see cref="UnknownFieldObserver"/>; for a table that <see cref="StrictSchemaPolicy"/>
    /// freezes, any new unknown field fails the load with a <see cref="SchemaDriftException"/>.
    /// </summary>
    private sealed class TableReader
    {
        /// <summary>Strict world-object options, shared so their cached type metadata is built once.</summary>
        private static readonly JsonSerializerOptions ObjectOptions = WorldObjectContentJson.CreateOptions();

        private readonly string _directory;

        public TableReader(string directory) => _directory = directory;

        /// <summary>
        /// Builds a fresh default snapshot as the fallback, so the rows copied for missing files
        /// are new objects and not shared with the live catalog.
        /// </summary>
        public GameDataCatalogSnapshot ReadSnapshot()
        {
            var defaults = BuildDefaultSnapshot();
            var snapshot = CreateEmptySnapshot();
            Table(snapshot, "classes", snapshot.Classes, defaults.Classes, (ClassDefinition c) => c.Id);
            Table(snapshot, "skills", snapshot.Skills, defaults.Skills, (SkillDefinition s) => s.Id);
            Table(snapshot, "creatures", snapshot.Creatures, defaults.Creatures, (CreatureDefinition c) => c.Id);
            Table(snapshot, "quests", snapshot.Quests, defaults.Quests, (QuestDefinition q) => q.Id);
            Table(snapshot, "npcs", snapshot.Npcs, defaults.Npcs, (NpcDefinition n) => n.Id);
            Table(snapshot, "shops", snapshot.Shops, defaults.Shops, (ShopDefinition s) => s.Id);
            Table(snapshot, "craftingStations", snapshot.CraftingStations, defaults.CraftingStations, (CraftingStationDefinition s) => s.Id);
            Table(snapshot, "craftingRecipes", snapshot.CraftingRecipes, defaults.CraftingRecipes, (CraftingRecipeDefinition r) => r.Id);
            Table(snapshot, "buildPieces", snapshot.BuildPieces, defaults.BuildPieces, (BuildPieceDefinition p) => p.Id);
            Table(snapshot, "materialPickups", snapshot.MaterialPickups, defaults.MaterialPickups, (MaterialPickupDefinition p) => p.Id);
            Table(snapshot, "neutralSpawnAreas", snapshot.NeutralSpawnAreas, defaults.NeutralSpawnAreas, (NeutralSpawnAreaDefinition a) => a.Id);
            Table(snapshot, "settlementAreas", snapshot.SettlementAreas, defaults.SettlementAreas, (SettlementAreaDefinition a) => a.Id);
            Table(snapshot, "gameplayTuning", snapshot.GameplayTuning, defaults.GameplayTuning, (GameplayTuningDefinition t) => t.Id);
            Table(snapshot, "arenaThemes", snapshot.ArenaThemes, defaults.ArenaThemes, (ArenaThemeDefinition t) => t.Id);
            Table(snapshot, "scenarios", snapshot.Scenarios, defaults.Scenarios, (WorldStartScenarioDefinition s) => s.Id);

            // Creature specs are read as raw elements, so ReadRows skips its unknown-field check
            // and CreatureSpecLoader parses and checks each row itself.
            var specs = ReadRows<JsonElement>("creatureSpecs");
            if (specs is null)
            {
                snapshot.TablesUsingDefaults.Add("creatureSpecs");
            }
            else
            {
                foreach (var row in specs)
                {
                    // The first bad row aborts the load. Its report errors are joined with "; ",
                    // each as code, path and message.
                    if (!CreatureSpecLoader.TryLoad(row.GetRawText(), null, out var spec, out var report))
                        throw new InvalidDataException($"creatureSpecs: {string.Join("; ", report.Errors.Select(e => $"{e.Code} {e.Path}: {e.Message}"))}");
                    // Spec is non-null whenever TryLoad returns true. Ids are checked with the
                    // comparer of the CreatureSpecs table.
                    if (!snapshot.CreatureSpecs.TryAdd(spec!.Id, spec))
                        throw new InvalidDataException($"creatureSpecs: duplicate id '{spec.Id}'.");
                }
            }

            var objectOptions = ObjectOptions;
            var world = snapshot.WorldObjects;
            // Both files fill the same Objects table, so an id that appears in both files is also
            // a duplicate error. A missing file is only marked as defaulted; no rows are copied
            // for it.
            foreach (var key in new[] { "worldObjects", "npcObjects" })
            {
                var objects = ReadRows<AuthoredObjectDefinition>(key, objectOptions);
                if (objects is null) { snapshot.TablesUsingDefaults.Add(key); continue; }
                foreach (var row in objects)
                    if (!world.Objects.TryAdd(row.Id, row))
                        throw new InvalidDataException($"{key}: duplicate id '{row.Id}'.");
            }
            // These go through Fill directly and not through Table, so their duplicate-id errors
            // carry no table-key prefix.
            var placements = ReadRows<AuthoredObjectPlacement>("scenePlacements", objectOptions);
            if (placements is null) snapshot.TablesUsingDefaults.Add("scenePlacements");
            else Fill(world.Placements, placements, p => p.Id);
            var scenes = ReadRows<ArenaSceneDefinition>("arenaScenes", objectOptions);
            if (scenes is null) snapshot.TablesUsingDefaults.Add("arenaScenes");
            else Fill(world.Scenes, scenes, s => s.Id);
            return snapshot;
        }

        private void Table<TKey, TValue>(GameDataCatalogSnapshot snapshot, string key,
            Dictionary<TKey, TValue> target, Dictionary<TKey, TValue> fallback, Func<TValue, TKey> id) where TKey : notnull
        {
            var rows = ReadRows<TValue>(key);
            if (rows is null)
            {
                // A missing file means the table takes every default row for that table and is
                // recorded as defaulted.
                foreach (var pair in fallback) target[pair.Key] = pair.Value;
                snapshot.TablesUsingDefaults.Add(key);
                return;
            }
            try
            {
                Fill(target, rows, id);
            }
            catch (InvalidDataException ex)
            {
                // Adds the table key to the message; the inner exception is not kept.
                throw new InvalidDataException($"{key}: {ex.Message}");
            }
        }

        /// <summary>The rows of one table file, or null when the directory has no such file.</summary>
        public List<T>? ReadRows<T>(string key, JsonSerializerOptions? options = null)
        {
            // The result is null both for a key missing from the contract and for an absent file,
            // and callers treat both as "use defaults".
            var path = PathOf(key);
            if (path is null || !File.Exists(path)) return null;
            // World-object tables pass their own strict options; every other table uses the shared
            // catalog options.
            options ??= s_jsonSerializerOptions;
            var contract = GameDataContentContract.Tables.First(t => t.Key == key);
            // Reads the whole file and parses it with comments and trailing commas allowed; the
            // rows are deserialized from this document before it is disposed.
            using var document = JsonDocument.Parse(File.ReadAllBytes(path), s_jsonDocumentOptions);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException($"{contract.FileName} must hold a JSON array of rows.");
            // Unknown-field tracking needs typed rows, so raw-element reads skip it.
            if (typeof(T) != typeof(JsonElement))
            {
                // The observer's count is taken before and after the report, and the difference is
                // what this file added. For example, 3 before and 5 after gives 2 new fields,
                // which fails the load only for a table that StrictSchemaPolicy freezes.
                var before = UnknownFieldObserver.GetWarningCountForKey(contract.FileName, key);
                UnknownFieldObserver.ReportTableMismatches(contract.FileName, key, root, contract.IdField,
                    JsonKnownPropertyNames.For(typeof(T), options));
                var added = UnknownFieldObserver.GetWarningCountForKey(contract.FileName, key) - before;
                if (added > 0 && StrictSchemaPolicy.IsFrozen(key))
                    throw new SchemaDriftException(key, contract.FileName, added);
            }
            // Deserializing from the parsed element reuses the document instead of reading the
            // file again.
            return root.Deserialize<List<T>>(options) ?? new List<T>();
        }

        /// <summary>Lowercase SHA-256 of a table file, or empty when it is absent.</summary>
        public string HashOf(string key)
        {
            // Gives lowercase hex over the raw file bytes, so a change to formatting alone changes
            // this hash.
            var path = PathOf(key);
            return path is not null && File.Exists(path)
                ? Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)))
                : string.Empty;
        }

        private string? PathOf(string key)
        {
            var contract = GameDataContentContract.Tables.FirstOrDefault(t => t.Key == key);
            // Contract file names use '/' and are mapped to the platform separator under the
            // content directory.
            return contract is null ? null : Path.Combine(_directory, contract.FileName.Replace('/', Path.DirectorySeparatorChar));
        }
    }
}
