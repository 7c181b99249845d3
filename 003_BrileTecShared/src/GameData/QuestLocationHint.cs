/*
 * Marks a quest spot as a circle on an arena's X/Z plane, plus a scaled far-highlight radius.
 */
namespace BrileTec.Shared.GameData;

public sealed class QuestLocationHint
{
    public const float DefaultFarHighlightScale = 1.5f;
    public const float MinimumFarHighlightScale = 1f;
    public const float MaximumFarHighlightScale = 3f;

    public int ArenaIndex { get; set; }
    public float X { get; set; }
    public float Z { get; set; }
    public float Radius { get; set; } = 8f;
    public float? FarHighlightScale { get; set; }
    public string Note { get; set; } = string.Empty;

    /// <summary>
    /// Example: default Radius 8 with no scale gives 8 × 1.5 = 12.
    /// </summary>
    public float ResolveFarRadius() =>
        Radius * (FarHighlightScale ?? DefaultFarHighlightScale);
}
