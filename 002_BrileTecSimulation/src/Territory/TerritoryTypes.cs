/*
 * Plain mutable records for territory control: a claim stone's territory, owner clan and
 * vulnerability flag, and an attacking clan's capture progress with its last-updated tick.
 */
namespace BrileTec.Simulation.Territory;

public sealed class ClaimStoneComponent
{
    public int TerritoryId { get; set; }
    public int OwnerClanId { get; set; }
    public bool IsVulnerable { get; set; }
}

public sealed class CaptureProgress
{
    public int TerritoryId { get; set; }
    public int AttackerClanId { get; set; }
    public float Progress01 { get; set; }
    public int LastUpdatedTick { get; set; }
}
