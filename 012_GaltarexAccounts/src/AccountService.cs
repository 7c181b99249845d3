using Galtarex.Contracts;

namespace Galtarex.Accounts;

/// <summary>
/// Account state for one game, ownable without a window: GDScript polls
/// <see cref="Snapshot"/> exactly as it polls the launcher's mail store, so the whole
/// flow is testable by handing this a canned handler and watching the snapshot move.
///
/// Layer discipline: this class knows accounts, devices, and disk. It has no idea what
/// a leaderboard is or how an identity gets attached to one — that is
/// <c>game-commons</c>' job, and bolting the competitive roster onto this layer is exactly
/// how an account widget stops being shareable.
/// </summary>
public sealed class AccountService : IDisposable
{
    private readonly TalnodorSessionStore _sessions;
    private readonly GuestProfileStore _guests;
    private readonly DeviceCodeClient _client;
    private readonly object _gate = new();

    private AccountSnapshot _snapshot;
    private GuestProfile _guest;

    // The cancellation source for the one sign-in in flight, if any. Replaced (and the
    // old one disposed) on every sign-in attempt, so a result that arrives for an older
    // attempt can be recognised as stale.
    private CancellationTokenSource? _signInCts;

    public AccountService(
        GaltarexAccountsConfig config,
        HttpMessageHandler? handler = null)
    {
        string dir = config.ResolveDirectory();
        _sessions = new TalnodorSessionStore(dir);
        _guests = new GuestProfileStore(dir);
        _client = new DeviceCodeClient(config.ResolveBaseUrl(), handler);
        _guest = _guests.LoadOrCreate();

        TalnodorSession? stored = _sessions.Load();
        // An expired session is left on disk; only SignOut clears it.
        if (stored is not null && stored.IsActive)
        {
            _snapshot = new AccountSnapshot(
                AccountPhase.SignedIn, UserIdentity(stored), null, stored.ExpiresUtc);
        }
        else if (stored is not null)
        {
            // A session on disk that has lapsed is not "signed out" in the experiential
            // sense: the player was somebody, and the panel should say so and offer to
            // renew rather than quietly becoming a guest.
            _snapshot = new AccountSnapshot(
                AccountPhase.SignedOut, GuestIdentity(), "Your Talnodor session expired — sign in again.", null);
        }
        else
        {
            _snapshot = new AccountSnapshot(AccountPhase.SignedOut, GuestIdentity(), null, null);
        }
    }

    /// <summary>The panel's entire view of the world, under the lock so a phone-driven
    /// rename cannot tear a snapshot mid-copy. An explicit lock rather than an Interlocked
    /// reference swap: state has to change together and then be immediately visible to the
    /// very next poll — swapping one committed reference does not promise either, without
    /// barriers this codebase does not otherwise need.</summary>
    public AccountSnapshot Snapshot
    {
        get { lock (_gate) { return _snapshot; } }
    }

    /// <summary>The web address where a device code is issued.</summary>
    public string DeviceCodeUrl => _client.DeviceCodeWebUrl;

    /// <summary>
    /// Redeem the typed <paramref name="code"/>. Returns immediately; the snapshot moves
    /// to <see cref="AccountPhase.Exchanging"/> and then to a terminal phase when the
    /// worker answers. Starting a second attempt while one is in flight is a no-op, so a
    /// double-tap of "Sign in" cannot fire two exchanges.
    /// </summary>
    public void BeginSignIn(string code)
    {
        CancellationTokenSource cts;
        lock (_gate)
        {
            // This check and the switch to Exchanging share one lock, so two racing calls cannot
            // both start. CancelSignIn does not leave Exchanging, so a new attempt is refused
            // until the cancelled one has reported back.
            if (_snapshot.Phase == AccountPhase.Exchanging)
            {
                return;
            }
            cts = new CancellationTokenSource();
            _signInCts?.Dispose();
            _signInCts = cts;
            _snapshot = _snapshot with { Phase = AccountPhase.Exchanging, FailureMessage = null };
        }

        // The exchange runs without holding the lock, so polls and renames stay responsive. The
        // task carries its own source, and that reference is compared with _signInCts to tell a
        // current result from a stale one.
        _ = RunExchangeAsync(code, cts);
    }

    /// <summary>
    /// Abandon the sign-in attempt in flight, if any. Used by the panel's Cancel button.
    /// </summary>
    public void CancelSignIn()
    {
        lock (_gate)
        {
            CancellationTokenSource? cts = _signInCts;
            if (cts is null)
            {
                return;
            }

            // Cancel but leave _signInCts in place: the exchange task stays authoritative
            // and still writes its result into the snapshot when it finishes.
            cts.Cancel();
        }
    }

    /// <summary>Forget the Talnodor session and go back to being a guest.</summary>
    public void SignOut()
    {
        lock (_gate)
        {
            _signInCts?.Cancel();
            _signInCts = null;
            // Once _signInCts is null, a result that arrives later fails the identity check and is
            // neither saved nor shown.
            _sessions.Clear();
            _snapshot = new AccountSnapshot(AccountPhase.SignedOut, GuestIdentity(), null, null);
        }
    }

    /// <summary>
    /// Play a session with no identity at all. This is handed back to the game exactly
    /// like a signed-in one — there is no second code path to keep correct — it just
    /// carries no user id, so anything downstream can see how trustworthy it is.
    ///
    /// The wanderer name is drawn once per process and reused for every simple session.
    /// </summary>
    public PlayerIdentity StartSimpleSession() =>
        new("simple", null, SimpleSessionName);

    /// <summary>The name the guest chose for this device. Persisted at once — it is
    /// something the player decided, and losing it to a crash would feel arbitrary.</summary>
    public void RenameGuest(string name)
    {
        lock (_gate)
        {
            _guest = _guests.SetName(name);
            // A signed-in snapshot keeps its user name, but _guest is still updated so the new
            // name appears after sign-out.
            if (_snapshot.Identity.Kind == "guest")
            {
                _snapshot = _snapshot with { Identity = GuestIdentity() };
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Nulling the source after cancelling it makes any result still in flight stale.
            _signInCts?.Cancel();
            _signInCts?.Dispose();
            _signInCts = null;
        }
        _client.Dispose();
    }

    private async Task RunExchangeAsync(string code, CancellationTokenSource cts)
    {
        // ConfigureAwait(false) lets the rest of this method resume on a pool thread, so every
        // state change after the await must happen under _gate.
        DeviceCodeClient.ExchangeResult result =
            await _client.ExchangeAsync(code, cts.Token).ConfigureAwait(false);

        lock (_gate)
        {
            // Superseded (the player started over) or signed out in the meantime — the
            // result is stale and must not overwrite whatever is current now.
            if (_signInCts != cts)
            {
                return;
            }

            switch (result)
            {
                case DeviceCodeClient.ExchangeResult.Success success:
                    // The session is written to disk before it is published, so a restart straight
                    // after success reloads it in the constructor.
                    _sessions.Save(success.Session);
                    _snapshot = new AccountSnapshot(
                        AccountPhase.SignedIn,
                        UserIdentity(success.Session),
                        null,
                        success.Session.ExpiresUtc);
                    break;

                default:
                    // Any result that is not a Success must be a Failure; another subtype would
                    // throw here.
                    var failure = (DeviceCodeClient.ExchangeResult.Failure)result;
                    // A refresh failure with a session still on disk leaves the
                    // player exactly where they were — signed in, just with an error to
                    // surface — rather than logging them out on a network blip.
                    TalnodorSession? existing = _sessions.Load();
                    // Only a session that is still active keeps the user identity. An expired one
                    // falls back to the guest name with no expiry, and the phase is Failed in both
                    // cases.
                    _snapshot = existing is not null && existing.IsActive
                        ? new AccountSnapshot(
                            AccountPhase.Failed, UserIdentity(existing), failure.Message, existing.ExpiresUtc)
                        : new AccountSnapshot(
                            AccountPhase.Failed, GuestIdentity(), failure.Message, null);
                    break;
            }
        }
    }

    private static PlayerIdentity UserIdentity(TalnodorSession session) =>
        new(
            "user",
            session.UserId,
            string.IsNullOrWhiteSpace(session.DisplayName) ? "Talnodor User" : session.DisplayName);

    private PlayerIdentity GuestIdentity() =>
        new("guest", null, _guest.Name);

    /// <summary>
    /// Next returns 0 to 9999 and D4 pads it, so 7 becomes "Wanderer-0007". Being static, it is
    /// shared by every instance in the process.
    /// </summary>
    private static readonly string SimpleSessionName = $"Wanderer-{Random.Shared.Next(0, 10_000):D4}";
}
