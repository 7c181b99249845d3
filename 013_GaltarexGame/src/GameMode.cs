namespace Galtarex.Game;

/// <summary>
/// Launch mode chosen once before the SFML window opens.
/// </summary>
public enum GameMode
{
    /// <summary>Default: open the window on the in-game battlefield list.</summary>
    Battlefield,

    /// <summary>Run a full match in-process and render it (no network).</summary>
    LocalMatch,

    /// <summary>Join an already-running authoritative session over TCP.</summary>
    Join,

    /// <summary>Print <c>--help</c> text and exit.</summary>
    Help,

    /// <summary>Print <c>--version</c> and exit.</summary>
    Version,
}
