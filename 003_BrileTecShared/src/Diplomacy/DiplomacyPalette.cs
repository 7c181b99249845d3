namespace BrileTec.Shared.Diplomacy;

/// <summary>
/// Display contract for the diplomacy teams: a soft RGB and a display name per team,
/// plus each colour team's coalition partner.
/// </summary>
public static class DiplomacyPalette
{
    /// <summary>
    /// Any team outside the five named cases, including None, falls through to the grey neutral
    /// colour. Monster's red is close to Red's, so the two differ only slightly on screen.
    /// </summary>
    public static (byte R, byte G, byte B) TeamRgb(DiplomacyTeam team) => team switch
    {
        DiplomacyTeam.Red => (224, 70, 70),
        DiplomacyTeam.Yellow => (232, 200, 64),
        DiplomacyTeam.Blue => (74, 124, 232),
        DiplomacyTeam.Green => (72, 200, 96),
        DiplomacyTeam.Monster => (200, 80, 80),
        _ => (165, 168, 178), // Neutral
    };

    /// <summary>
    /// Labels are upper-case and mirror the colour switch above: any unlisted value reads as
    /// "NEUTRAL".
    /// </summary>
    public static string DisplayName(DiplomacyTeam team) => team switch
    {
        DiplomacyTeam.Red => "RED",
        DiplomacyTeam.Yellow => "YELLOW",
        DiplomacyTeam.Blue => "BLUE",
        DiplomacyTeam.Green => "GREEN",
        DiplomacyTeam.Monster => "MONSTER",
        _ => "NEUTRAL",
    };

    /// <summary>
    /// The other team in the same coalition (Red↔Yellow, Blue↔Green).
    /// <c>null</c> for No-Team and Monster.
    /// </summary>
    public static DiplomacyTeam? CoalitionPartner(DiplomacyTeam team) => team switch
    {
        DiplomacyTeam.Red => DiplomacyTeam.Yellow,
        DiplomacyTeam.Yellow => DiplomacyTeam.Red,
        DiplomacyTeam.Blue => DiplomacyTeam.Green,
        DiplomacyTeam.Green => DiplomacyTeam.Blue,
        _ => null,
    };
}
