/*
 * Checks AccountService against a local sign-in service. A paired code moves the account from
 * SignedOut through Exchanging to SignedIn, and an unpaired code ends in Failed while the player
 * stays a guest. A new service opened on the same directory finds the signed-in session, the
 * sign-out and the guest rename that an earlier service saved. A simple session is a separate kind
 * with its own name pattern.
 */
using Galtarex.Accounts;
using Galtarex.Contracts;
using SignInService;

namespace Galtarex.Accounts.Tests;

public sealed class AccountServiceTests : IAsyncLifetime
{
    /// <summary>
    /// Each test instance gets its own temporary directory, so saved sessions never leak between
    /// tests. DisposeAsync deletes it.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "galtarex-accounts-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Created in InitializeAsync; its BaseUrl is what the account config points at.
    /// </summary>
    private SignInServiceStandIn _signIn = null!;

    public Task InitializeAsync()
    {
        _signIn = new SignInServiceStandIn();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await _signIn.DisposeAsync();
        if (Directory.Exists(_directory))
            Directory.Delete(_directory, recursive: true);
    }

    /// <summary>
    /// Each call opens a new service on the same directory, which is how the tests restart the
    /// service and check what it persisted.
    /// </summary>
    private AccountService Service() =>
        new(new GaltarexAccountsConfig { Directory = _directory, BaseUrl = _signIn.BaseUrl });

    /// <summary>
    /// Polls every 10 ms until the exchange ends or 10 seconds pass. It returns the snapshot either
    /// way, so a timeout shows up as a wrong phase in the caller's assertion.
    /// </summary>
    private static AccountSnapshot WaitWhileExchanging(AccountService service)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (service.Snapshot.Phase == AccountPhase.Exchanging && DateTime.UtcNow < deadline)
            Thread.Sleep(10);
        return service.Snapshot;
    }

    [Fact]
    public void APairedCodeSignsInAndTheSessionOutlivesTheServiceUntilSignOut()
    {
        // Registers the code for user u-77, shown as Ranwen, valid for one hour.
        _signIn.Pair("ABCD-1234", "u-77", "Ranwen", DateTime.UtcNow.AddHours(1));
        using (var service = Service())
        {
            Assert.Equal(AccountPhase.SignedOut, service.Snapshot.Phase);
            // The code has surrounding spaces and still signs in, so the service trims it.
            service.BeginSignIn(" ABCD-1234 ");
            // BeginSignIn returns while the exchange is still running, hence the Exchanging phase
            // right away.
            Assert.Equal(AccountPhase.Exchanging, service.Snapshot.Phase);
            var signedIn = WaitWhileExchanging(service);
            Assert.Equal(AccountPhase.SignedIn, signedIn.Phase);
            Assert.Equal(new PlayerIdentity("user", "u-77", "Ranwen"), signedIn.Identity);
        }

        // Nothing is signed in here, so SignedIn can only come from the session the first service
        // saved.
        using (var restarted = Service())
        {
            Assert.Equal(AccountPhase.SignedIn, restarted.Snapshot.Phase);
            restarted.SignOut();
            Assert.Equal(AccountPhase.SignedOut, restarted.Snapshot.Phase);
            Assert.Equal("guest", restarted.Snapshot.Identity.Kind);
        }

        // A third service starts signed out, so the sign-out was saved too.
        using var afterSignOut = Service();
        Assert.Equal(AccountPhase.SignedOut, afterSignOut.Snapshot.Phase);
    }

    [Fact]
    public void AnUnpairedCodeFailsAndLeavesTheGuest()
    {
        using var service = Service();
        service.BeginSignIn("NOPE-0000");
        var failed = WaitWhileExchanging(service);
        Assert.Equal(AccountPhase.Failed, failed.Phase);
        Assert.Equal("guest", failed.Identity.Kind);
        // The failure message from the sign-in service contains "unknown".
        Assert.Contains("unknown", failed.FailureMessage);
    }

    [Fact]
    public void RenameGuestKeepsAValidNameAndRefusesAnEmptyOne()
    {
        using (var service = Service())
        {
            // A new guest is named Guest- followed by four digits.
            Assert.Matches("^Guest-[0-9]{4}$", service.Snapshot.Identity.DisplayName);
            service.RenameGuest("  Brannoc  ");
            Assert.Equal("Brannoc", service.Snapshot.Identity.DisplayName);
            // A name of only spaces is ignored and the earlier name stays.
            service.RenameGuest("   ");
            Assert.Equal("Brannoc", service.Snapshot.Identity.DisplayName);
        }

        using var restarted = Service();
        // The restarted service still has the renamed guest, with a null user id.
        Assert.Equal(new PlayerIdentity("guest", null, "Brannoc"), restarted.Snapshot.Identity);
    }

    [Fact]
    public void SimpleSessionIsAWandererWithNoUserId()
    {
        using var service = Service();
        // The simple session has kind "simple", no user id and a Wanderer- name with four digits.
        var identity = service.StartSimpleSession();
        Assert.Equal(("simple", (string?)null), (identity.Kind, identity.TalnodorUserId));
        Assert.Matches("^Wanderer-[0-9]{4}$", identity.DisplayName);
    }
}
