/*
 * Yields roadway routes by flattening every theme's routes from the given or shared catalog, or
 * from the built-in default themes.
 */
namespace BrileTec.Shared.GameData;

// Server-owned roadways: the loaded catalog's routes, or the embedded defaults.
public static class ArenaRouteCatalog
{
    private static readonly Lazy<IReadOnlyList<ArenaRouteDefinition>> Embedded = new(() =>
        Array.AsReadOnly(GameDataDefaults.BuildArenaThemes().SelectMany(t => t.Routes).ToArray()));

    public static IEnumerable<ArenaRouteDefinition> Resolve(GameDataCatalog? catalog = null)
    {
        catalog ??= GameDataCatalog.Shared;
        // With zero themes it falls back to the defaults, which Lazy builds on first use only.
        return catalog.ArenaThemes.Count > 0
            ? catalog.ArenaThemes.Values.SelectMany(t => t.Routes)
            : Embedded.Value;
    }
}
