namespace BrileTec.Simulation.World;

/// <summary>
/// Environmental theme applied by the arena layout generator. Discriminants
/// are part of the wire and save contract — never reorder.
/// </summary>
public enum ArenaTheme : int
{
    /// <summary>
    /// The values are part of the wire and save contract.
    /// </summary>
    Fortress = 0,
    Forest = 1,
    Ice = 2,
    Lava = 3,
    FortressForest = 4,
    FortressIce = 5,
    WaystoneNeutral = 6,
    ForestLava = 7,
    IceLava = 8,
    ForestIce = 9,
    AldetoHub = 10,
    ArcaneVillage = 11,
    MerchantDock = 12,
    GuildHall = 13
}
