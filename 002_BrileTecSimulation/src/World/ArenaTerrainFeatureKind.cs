namespace BrileTec.Simulation.World;

/// <summary>
/// Named authored ground pockets. The kind is only a dispatch tag: the tint and blend
/// radius come from the feature's own fields and are identical for every pocket of a kind.
///
/// Values are persisted in the instance-terrain snapshot. Append only; never renumber.
/// </summary>
public enum ArenaTerrainFeatureKind : int
{
    /// <summary>
    /// The values are persisted, so add new kinds only at the end.
    /// </summary>
    ForestGrove = 0,
    GlossyIce = 1,
    ScorchedGround = 2,
    CampFireGround = 3,
    CastleCourtyard = 4,
    PackedSnow = 5,
    RuneGlow = 6,
    ObsidianFloor = 7,
    DampStone = 8,
    VioletRuneChamber = 9,
    MoltenDais = 10,
    TroddenPath = 11,
    CobbledRoad = 12,
}
