/*
 * Carries a tower placement request: world coordinates, an optional explicit grid cell, rotation
 * and a fast-build flag, plus fixed tower attack constants. The short constructor chains to the
 * full one with template 3001, grid 0,0, rotation 0 and no explicit cell. The full constructor is
 * the one used for JSON deserialization.
 */
using System.Text.Json.Serialization;

namespace BrileTec.Simulation.Input;

/// <summary>
/// Place a combat tower on the build grid. The short constructor uses the default
/// tower template; the full constructor carries explicit grid cell, rotation and
/// build flags.
/// </summary>
public sealed class PlaceTowerCommand : IOrderedCommand
{
    public const float AttackRange = 10.0f;
    public const float AttackDamage = 15.0f;
    public const int AttackCooldownTicks = 72;

    public int Tick { get; }
    public int PlayerId { get; }
    public float WorldX { get; }
    public float WorldZ { get; }
    public int TemplateId { get; }
    public int GridX { get; }
    public int GridZ { get; }
    public int Rotation { get; }
    /// <summary>
    /// This is false from the short constructor, where GridX and GridZ are only 0 and not a chosen
    /// cell.
    /// </summary>
    public bool HasExplicitGridCell { get; }
    public bool UseFastBuild { get; }
    public int CommandId { get; }
    public int SourceEntityId => PlayerId;

    public PlaceTowerCommand(int tick, int playerId, float worldX, float worldZ, int commandId = 0)
        : this(tick, playerId, 3001, worldX, worldZ, 0, 0, 0, false, false, commandId)
    {
    }

    [JsonConstructor]
    public PlaceTowerCommand(
        int tick,
        int playerId,
        int templateId,
        float worldX,
        float worldZ,
        int gridX,
        int gridZ,
        int rotation,
        bool hasExplicitGridCell,
        bool useFastBuild = false,
        int commandId = 0)
    {
        Tick = tick;
        PlayerId = playerId;
        // A zero or negative template id falls back to 3001, so templateId 0 from JSON gives the
        // same template as the short constructor.
        TemplateId = templateId <= 0 ? 3001 : templateId;
        WorldX = worldX;
        WorldZ = worldZ;
        GridX = gridX;
        GridZ = gridZ;
        Rotation = rotation;
        HasExplicitGridCell = hasExplicitGridCell;
        UseFastBuild = useFastBuild;
        CommandId = commandId;
    }
}
