namespace Galtarex.Game;

/// <summary>
/// Progresses from browsing to creating to joining a lobby.
/// </summary>
public enum BattlefieldMode
{
    /// <summary>Browsing the battlefield list; no creator active.</summary>
    Browse,
    /// <summary>Player is composing a master army.</summary>
    Create,
    /// <summary>Committed to a lobby.</summary>
    Joining,
}
