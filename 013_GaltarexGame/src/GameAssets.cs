using GolgedarEngine;

namespace Galtarex.Game;

/// <summary>Asset references for the battlefield UI running on GolgedarEngine.</summary>
public static class GameAssets
{
    /// The font for all on-screen text, rendered through GolgedarEngine's TextLabel.
    public static readonly FontAsset MainFont = new("GaltarexFont.ttf");
}
