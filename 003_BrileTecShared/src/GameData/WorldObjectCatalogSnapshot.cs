using BrileTec.Shared.WorldObjects;

namespace BrileTec.Shared.GameData;

// Heavy editable object/arena data.
internal sealed record WorldObjectCatalogSnapshot(
    Dictionary<string, AuthoredObjectDefinition> Objects,
    Dictionary<int, AuthoredObjectPlacement> Placements,
    Dictionary<string, ArenaSceneDefinition> Scenes);
