/*
 * Holds item templates keyed by template id. Read deserializes items.json rows, ToTemplate turns
 * each row into an ItemTemplate with a derived ItemVisualSpec, and Build gathers them into a new
 * dictionary that EnsureDefaults or Replace then swaps in whole under the lock. Readers take no
 * lock and see whichever dictionary was last assigned. A duplicate id throws inside Build before
 * any swap, so a failed load leaves the previous table in use.
 */
using System.Text.Json;
using BrileTec.Shared.GameData;
using CombatCore.Attacks;

namespace BrileTec.Shared.Items;

/// <summary>
/// The process-wide item template table. It starts empty; EnsureDefaults fills it from the
/// built-in items.json shipped inside this assembly, and a content load replaces it with the rows
/// of a content directory's items.json (a JSON array of <see cref="ItemTemplateJson"/> rows).
/// </summary>
public sealed class ItemTemplateDatabase : IItemTemplateProvider
{
    public const string DefaultsResourceName = "ItemTemplateDatabase.items.json";

    public static ItemTemplateDatabase Shared { get; } = new();

    private readonly object _gate = new();
    /// <summary>
    /// Never changed in place after Build returns it; each load assigns a new dictionary, so a
    /// reader holding the old one still sees a whole table.
    /// </summary>
    private Dictionary<int, ItemTemplate> _templates = new();

    public IReadOnlyCollection<ItemTemplate> All => _templates.Values;

    public bool TryGet(int templateId, out ItemTemplate template)
    {
        if (_templates.TryGetValue(templateId, out var found))
        {
            template = found;
            return true;
        }
        // On a miss the out value is null despite its type, so callers must check the return
        // value.
        template = null!;
        return false;
    }

    /// <summary>Loads the built-in templates when the table is still empty.</summary>
    public void EnsureDefaults()
    {
        lock (_gate)
        {
            // Checked inside the lock so two racing callers build the defaults once. A table
            // loaded by Replace is kept, unless Replace was given no rows, which leaves the count
            // at zero and lets the defaults load.
            if (_templates.Count > 0) return;
            _templates = Build(ReadDefaults());
        }
    }

    /// <summary>The rows of the built-in items.json.</summary>
    public static List<ItemTemplateJson> ReadDefaults()
    {
        // The name must match the embedded resource exactly; without it this throws rather than
        // returning an empty table.
        using var stream = typeof(ItemTemplateDatabase).Assembly.GetManifestResourceStream(DefaultsResourceName)
            ?? throw new InvalidOperationException($"Embedded resource '{DefaultsResourceName}' is missing from BrileTec.Shared.");
        return Read(stream);
    }

    /// <summary>Replaces every template with the given rows; a repeated template id is an error.</summary>
    public void Replace(IEnumerable<ItemTemplateJson> rows)
    {
        // Parsing and building run outside the lock and only the reference swap is guarded; of two
        // concurrent calls the later assignment wins.
        var templates = Build(rows);
        lock (_gate) _templates = templates;
    }

    /// <summary>
    /// A top-level JSON null is rejected here; malformed JSON surfaces as the serializer's
    /// JsonException.
    /// </summary>
    public static List<ItemTemplateJson> Read(Stream stream) =>
        JsonSerializer.Deserialize<List<ItemTemplateJson>>(stream, GameDataCatalog.s_jsonSerializerOptions)
        ?? throw new InvalidDataException("Item table is null.");

    private static Dictionary<int, ItemTemplate> Build(IEnumerable<ItemTemplateJson> rows)
    {
        var templates = new Dictionary<int, ItemTemplate>();
        foreach (var row in rows)
        {
            var template = ToTemplate(row);
            // For rows with ids 5, 7, 5 this throws at the third row and nothing is assigned.
            if (!templates.TryAdd(template.TemplateId, template))
                throw new InvalidDataException($"Duplicate item template id {template.TemplateId}.");
        }
        return templates;
    }

    public static ItemTemplate ToTemplate(ItemTemplateJson row)
    {
        ArgumentNullException.ThrowIfNull(row);
        var visual = row.Visual;
        // With no Visual block the shape comes from the weapon type's default and both blade
        // scales are 1. HasWeaponVisual needs an authored shape or a non-blank weapon or blade
        // tint, so a block holding only BladeLengthScale 1.5 gives scale 1.5 with HasWeaponVisual
        // false.
        var spec = new ItemVisualSpec
        {
            ShapeKind = visual?.ShapeKind ?? row.WeaponType.ToDefaultShapeKind(),
            BladeLengthScale = visual?.BladeLengthScale ?? 1f,
            BladeWidthScale = visual?.BladeWidthScale ?? 1f,
            HasWeaponVisual = visual is not null &&
                (visual.ShapeKind is not null || !string.IsNullOrWhiteSpace(visual.WeaponTint) || !string.IsNullOrWhiteSpace(visual.BladeTint)),
        };
        return new ItemTemplate(
            row.TemplateId,
            row.Name,
            row.Description,
            row.Rarity,
            row.Stackable,
            row.MaxStack,
            row.MaxDurability,
            row.Category,
            row.Stats,
            row.EquipSlots,
            row.WeaponType,
            row.BaseValue,
            spec,
            row.SkillBook,
            row.PassiveSkillId);
    }

    /// <summary>One row of items.json.</summary>
    public sealed class ItemTemplateJson
    {
        public int TemplateId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Rarity { get; set; } = "Common";
        public bool Stackable { get; set; }
        public int MaxStack { get; set; } = 1;
        public int MaxDurability { get; set; }
        public string Category { get; set; } = string.Empty;
        public Dictionary<string, int>? Stats { get; set; }
        public EquipmentSlotMask EquipSlots { get; set; }
        public WeaponType WeaponType { get; set; }
        public int BaseValue { get; set; }
        public ItemVisualSpecJson? Visual { get; set; }
        public SkillBookSpec? SkillBook { get; set; }
        public int? PassiveSkillId { get; set; }
    }

    /// <summary>The authored look of an item: weapon silhouette and tints, armor style and icon.</summary>
    public sealed class ItemVisualSpecJson
    {
        public string? WeaponTint { get; set; }
        public string? BladeTint { get; set; }
        public float? BladeLengthScale { get; set; }
        public float? BladeWidthScale { get; set; }
        public WeaponShapeKind? ShapeKind { get; set; }
        public GuardStyle? GuardStyle { get; set; }
        public PommelStyle? PommelStyle { get; set; }
        public float? GripLengthScale { get; set; }
        public string? GuardTint { get; set; }
        public string? IconAsset { get; set; }
        public ArmorStyle? ArmorStyle { get; set; }
        public string? TrimTint { get; set; }
        public string? IconGlyph { get; set; }
        public string? PrimaryTint { get; set; }
        public string? SecondaryTint { get; set; }
    }
}
