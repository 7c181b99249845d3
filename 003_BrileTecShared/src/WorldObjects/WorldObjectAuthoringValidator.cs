/*
 * Checks a full set of authored object definitions, standalone placements and arena scenes,
 * throwing on the first violation found. Row counts are capped first. Definitions are then indexed
 * by ordinal id, and scenes are checked for unique ids and arena indices, per-scene inventory
 * sizes and wall roles. Total wall/spawn bytes and combined placement counts are then tested
 * against the layout and wire limits. Every placement, standalone or from a scene, must have a
 * unique id and resolve against a known definition, and the resolved list is finally passed to the
 * section serializer's size computation.
 */
using BrileTec.Shared.Networking;
using BrileTec.Shared.World;

namespace BrileTec.Shared.WorldObjects;

public static class WorldObjectAuthoringValidator
{
    public const int MaximumRows = 8192;
    public const int MaximumPlacements = 4096;

    public static void Validate(
        IEnumerable<AuthoredObjectDefinition> definitions,
        IEnumerable<AuthoredObjectPlacement> placements,
        IEnumerable<ArenaSceneDefinition> scenes)
    {
        ArgumentNullException.ThrowIfNull(definitions);
        ArgumentNullException.ThrowIfNull(placements);
        ArgumentNullException.ThrowIfNull(scenes);
        // Materializing each sequence once lets the later Sum, Concat and SelectMany passes reuse
        // the same rows instead of enumerating the caller's source again.
        var definitionRows = Bounded(definitions);
        var placementRows = Bounded(placements);
        var sceneRows = Bounded(scenes);
        var byId = new Dictionary<string, AuthoredObjectDefinition>(StringComparer.Ordinal);
        foreach (var definition in definitionRows)
        {
            ObjectColliderMath.Validate(definition);
            // Ids compare ordinally, so "Crate" and "crate" count as different definitions.
            if (!byId.TryAdd(definition.Id, definition)) throw new ArgumentException($"Duplicate object id '{definition.Id}'.");
        }

        var sceneIds = new HashSet<string>(StringComparer.Ordinal);
        var sceneIndices = new HashSet<int>();
        foreach (var scene in sceneRows)
        {
            ObjectColliderMath.Validate(scene);
            if (!WorldArenaIndices.IsValid(scene.ArenaIndex) || !sceneIds.Add(scene.Id) || !sceneIndices.Add(scene.ArenaIndex))
                throw new ArgumentException("Scene arena is outside the world, or its identity/arena is duplicated.");
            if (scene.Placements.Length > MaximumRows ||
                (scene.Walls?.Length ?? 0) > MaximumRows ||
                (scene.SpawnPoints?.Length ?? 0) > MaximumRows)
                throw new ArgumentException("Scene placement, wall or spawn inventory exceeds the authoring limit.");
            if (scene.Walls?.Any(wall => wall.Role > 3) == true)
                throw new ArgumentException("Scene wall role is outside the runtime's supported 0..3 range.");
        }

        // Totals are summed as long across all scenes, so the byte check covers the whole world
        // rather than any single scene.
        ObjectWorldLayoutAdmission.RequireAuthoredGeometryFits(
            sceneRows.Sum(scene => (long)(scene.Walls?.Length ?? 0)),
            sceneRows.Sum(scene => (long)(scene.SpawnPoints?.Length ?? 0)));

        // Standalone placements share the 4096 cap with scene placements; for example, 4000
        // standalone plus 100 in scenes fails.
        if (placementRows.Length + sceneRows.Sum(scene => (long)scene.Placements.Length) >
            MaximumPlacements)
        {
            throw new ArgumentException("Combined scene placement inventory exceeds the wire limit.");
        }

        var ids = new HashSet<int>();
        var resolved = new List<ResolvedObjectPlacement>();
        // Standalone placements come first, then scene placements in scene order; all ids share
        // one set, so a scene cannot reuse a standalone placement id.
        foreach (var placement in placementRows.Concat(sceneRows.SelectMany(scene => scene.Placements)))
        {
            ObjectColliderMath.Validate(placement);
            if (!WorldArenaIndices.IsValid(placement.ArenaIndex) || !ids.Add(placement.Id))
                throw new ArgumentException(
                    $"Placement {placement.Id} is outside the world or duplicated.");

            if (!byId.TryGetValue(placement.AssetId, out var definition))
                throw new ArgumentException(
                    $"Placement {placement.Id} references missing object '{placement.AssetId}'.");
            resolved.Add(ObjectColliderMath.Resolve(definition, placement, ObjectIntactState.Intact));
        }

        // The size itself is unused; the call only matters for whatever it throws on the resolved
        // plan.
        _ = ResolvedObjectPlanSectionSerializer.GetEncodedSize(resolved);
    }

    private static T[] Bounded<T>(IEnumerable<T> rows)
    {
        // Taking one extra row detects an oversized source without reading it in full: 8193 rows
        // taken means the limit was exceeded.
        var values = rows.Take(MaximumRows + 1).ToArray();
        if (values.Length > MaximumRows)
            throw new ArgumentException("Object content table exceeds the authoring row limit.");
        return values;
    }
}
