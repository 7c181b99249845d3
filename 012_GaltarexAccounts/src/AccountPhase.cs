namespace Galtarex.Accounts;

/// <summary>Where the account panel's sign-in stands.</summary>
public enum AccountPhase
{
    SignedOut,

    /// <summary>A pairing code is being redeemed.</summary>
    Exchanging,

    SignedIn,

    /// <summary>The last redemption failed; the snapshot carries the message.</summary>
    Failed,
}
