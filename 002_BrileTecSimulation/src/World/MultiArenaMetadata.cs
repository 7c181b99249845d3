/*
 * Builds the default layout of nine arenas placed on a three-by-three grid. A static table gives
 * each arena its grid cell, center, size and theme. CreateDefault copies each entry into the
 * layout's per-arena arrays and adds that arena's teleport pads to one shared list.
 */
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.World;

public static class MultiArenaMetadata
{
    /// <summary>
    /// Each ArenaId equals its array position, and CreateDefault relies on this because it indexes
    /// by loop position. Centers follow x = (GridX - 1) * 204 and z = (1 - GridZ) * 204; for
    /// example, GridX 2 and GridZ 0 give (204, 0, 204).
    /// </summary>
    public static readonly ArenaLayoutConfig[] DefaultArenaConfigs =
    {
        new ArenaLayoutConfig(ArenaId: 0, GridX: 0, GridZ: 0, Center: new Vector3(-204, 0, 204), Size: 200, Theme: ArenaTheme.Fortress),
        new ArenaLayoutConfig(ArenaId: 1, GridX: 2, GridZ: 0, Center: new Vector3(204, 0, 204), Size: 200, Theme: ArenaTheme.Forest),
        new ArenaLayoutConfig(ArenaId: 2, GridX: 0, GridZ: 2, Center: new Vector3(-204, 0, -204), Size: 200, Theme: ArenaTheme.Ice),
        new ArenaLayoutConfig(ArenaId: 3, GridX: 2, GridZ: 2, Center: new Vector3(204, 0, -204), Size: 200, Theme: ArenaTheme.Lava),
        new ArenaLayoutConfig(ArenaId: 4, GridX: 1, GridZ: 0, Center: new Vector3(0, 0, 204), Size: 200, Theme: ArenaTheme.FortressForest),
        new ArenaLayoutConfig(ArenaId: 5, GridX: 0, GridZ: 1, Center: new Vector3(-204, 0, 0), Size: 200, Theme: ArenaTheme.FortressIce),
        new ArenaLayoutConfig(ArenaId: 6, GridX: 1, GridZ: 1, Center: new Vector3(0, 0, 0), Size: 200, Theme: ArenaTheme.WaystoneNeutral),
        new ArenaLayoutConfig(ArenaId: 7, GridX: 2, GridZ: 1, Center: new Vector3(204, 0, 0), Size: 200, Theme: ArenaTheme.ForestLava),
        new ArenaLayoutConfig(ArenaId: 8, GridX: 1, GridZ: 2, Center: new Vector3(0, 0, -204), Size: 200, Theme: ArenaTheme.IceLava)
    };

    public static MultiArenaLayout CreateDefault()
    {
        var layout = new MultiArenaLayout();

        // Reads exactly nine entries, so the table and the layout arrays must each hold at least
        // nine.
        for (int i = 0; i < 9; i++)
        {
            var cfg = DefaultArenaConfigs[i];
            layout.ArenaCenters[i] = cfg.Center;
            layout.ArenaSizes[i] = cfg.Size;
            layout.ArenaThemes[i] = cfg.Theme;
            // Passes each arena's center, size and index, with a fixed 6f for every arena.
            layout.TeleportPads.AddRange(MultiArenaLayout.CreateTeleportPads(cfg.Center, cfg.Size, i, 6f));
        }

        return layout;
    }
}
