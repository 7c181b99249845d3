namespace Galtarex.Accounts;

/// <summary>Everything an account panel needs to render, in one allocation.</summary>
public sealed record AccountSnapshot(
    AccountPhase Phase,
    PlayerIdentity Identity,
    string? FailureMessage,
    DateTime? ExpiresUtc);
