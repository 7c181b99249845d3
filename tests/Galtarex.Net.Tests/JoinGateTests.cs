/*
 * Checks JoinGate.Evaluate and SeatIdentity normalization. Server builds a ServerIdentity whose
 * lobby flags and open-seat count each test toggles, and Join builds a request that passes against
 * it by default. Codes reduces the report to its issue codes in order, so each assertion names
 * exactly which rules fired.
 */
using Galtarex.Net;

namespace Galtarex.Net.Tests;

public class JoinGateTests
{
    /// <summary>
    /// Wire version 1 and the same core token as Join's defaults, so only the toggled arguments
    /// cause issues; the offered classes are Warrior and Mage.
    /// </summary>
    private static ServerIdentity Server(bool masterSeated = false, bool started = false, int openSeats = 2) =>
        new(1, "token-abcdefgh", "developer", 1, masterSeated, started, openSeats, ["Warrior", "Mage"]);

    private static JoinRequest Join(string role = "challenger", int wire = 1, string token = "token-abcdefgh", string classId = "mage") =>
        new() { Role = role, Compat = new JoinCompat { WireVersion = wire, SimCoreToken = token }, Loadout = new ChallengerLoadout { ClassId = classId } };

    /// <summary>
    /// Evaluate takes the server by ref; the parameter copy is what gets passed.
    /// </summary>
    private static string[] Codes(JoinRequest request, ServerIdentity server) =>
        JoinGate.Evaluate(request, ref server).Issues.Select(issue => issue.Code).ToArray();

    [Fact]
    public void CompatibleJoinIsAdmitted()
    {
        // The default class id mage is admitted against the listed Mage, while Druid below is
        // refused, so class matching ignores case but still requires a listed class.
        Assert.Empty(Codes(Join(), Server()));
        Assert.Empty(Codes(Join("master"), Server()));
    }

    [Fact]
    public void WrongWireVersionAndSimCoreAreBothReportedWithAFix()
    {
        var server = Server();
        var report = JoinGate.Evaluate(Join(wire: 2, token: "other-core"), ref server);
        // Both compatibility problems are reported together, wire version first, rather than
        // stopping at the first.
        Assert.Equal(["WIRE_VERSION", "SIM_CORE"], report.Issues.Select(issue => issue.Code));
        Assert.All(report.Issues, issue => Assert.NotEmpty(issue.FixHint));
    }

    [Fact]
    public void LobbyRulesRefuseWhatCannotBeSeated()
    {
        Assert.Equal(["MATCH_STARTED"], Codes(Join(), Server(started: true)));
        Assert.Equal(["MASTER_TAKEN"], Codes(Join("master"), Server(masterSeated: true)));
        Assert.Equal(["NO_OPEN_SEAT"], Codes(Join(), Server(openSeats: 0)));
        Assert.Equal(["UNKNOWN_CLASS"], Codes(Join(classId: "Druid"), Server()));
        // A role that is neither challenger nor master is reported as ROLE.
        Assert.Equal(["ROLE"], Codes(Join("observer"), Server()));
    }

    [Fact]
    public void SeatIdentityIsCleanedBeforeSeating()
    {
        // Runs of whitespace, tabs and newlines included, collapse to one space and the ends are
        // trimmed.
        Assert.Equal("Ann Lee", SeatIdentity.NormalizeDisplayName("  Ann \t Lee\n", "challenger"));
        // A blank name falls back to a role default, Master for the master role.
        Assert.Equal("Master", SeatIdentity.NormalizeDisplayName(" ", "master"));
        // A 40-character name is cut to MaxDisplayNameLength.
        Assert.Equal(SeatIdentity.MaxDisplayNameLength, SeatIdentity.NormalizeDisplayName(new string('x', 40), "challenger").Length);
        Assert.Equal(new NormalizedIdentity("user", "u-1"), SeatIdentity.Normalize(new JoinRequest { GolgufusUserId = " u-1 ", IdentityKind = "user" }));
        Assert.Equal(new NormalizedIdentity("simple", null), SeatIdentity.Normalize(new JoinRequest { IdentityKind = "simple" }));
        // Kind user with no user id is downgraded to guest; when an id is present it is trimmed.
        Assert.Equal(new NormalizedIdentity("guest", null), SeatIdentity.Normalize(new JoinRequest { IdentityKind = "user" }));
    }
}
