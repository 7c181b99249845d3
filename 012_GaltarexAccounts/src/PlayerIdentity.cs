namespace Galtarex.Accounts;

/// <summary>Who the game is talking about right now. Guest, simple, or signed in.</summary>
/// <remarks>
/// Names, not Guids: every game shows identities on its leaderboards, and a readable
/// "Dev-7741" is worth more there than an id nobody wants on screen. On a signed-in
/// identity the display name is the Talnodor user name; the <see cref="TalnodorUserId"/>
/// is what a backend interchange will join on rather than trusting the name.
/// </remarks>
public sealed record PlayerIdentity(
    string Kind,
    string? TalnodorUserId,
    string DisplayName);
