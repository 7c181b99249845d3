/*
 * Immutable value records for housing plots, deeds, interior instances and room buffs, compared
 * field by field and tied together only through shared integer ids.
 */
namespace BrileTec.Simulation.Housing;

public readonly record struct LandPlot(
    int PlotId,
    int RegionId,
    int SizeTier,
    int OwnerCharacterId,
    int LeaseEndTick);

public readonly record struct HousingDeed(int DeedId, int PlotId, int OwnerCharacterId, int IssuedTick);

public readonly record struct InteriorInstanceRef(int PropertyId, int InstanceId, int RegionId);

public readonly record struct RoomBuff(int PropertyId, string RoomType, string BuffId, float Magnitude, int LastUpdatedTick);
