namespace Galtarex.Net;

/// <summary>What the match server is and how its lobby stands, as the join checks see it.</summary>
public record struct ServerIdentity(
    int WireVersion,
    string SimCoreToken,
    string ScenarioId,
    int ScenarioRevision,
    bool MasterSeated,
    bool MatchStarted,
    int OpenSeats,
    IReadOnlyList<string> AvailableClasses);

/// <summary>
/// Decides whether a join can be seated. Every failed check is reported, so a refused player
/// learns everything to fix at once; an empty report admits the join.
/// </summary>
public static class JoinGate
{
    public static JoinCompatReport Evaluate(JoinRequest request, ref ServerIdentity server)
    {
        ArgumentNullException.ThrowIfNull(request);
        var issues = new List<JoinIssue>();
        void Add(string code, string message, string fixHint) =>
            issues.Add(new JoinIssue { Code = code, Message = message, FixHint = fixHint });

        // A request without Compat is checked against a new JoinCompat's values, not let through.
        var compat = request.Compat ?? new JoinCompat();
        if (compat.WireVersion != server.WireVersion)
            Add("WIRE_VERSION", $"the client speaks wire version {compat.WireVersion}, the server {server.WireVersion}",
                "run a client and a server from the same release");
        if (!string.Equals(compat.SimCoreToken, server.SimCoreToken, StringComparison.Ordinal))
            Add("SIM_CORE", "the client's simulation core differs from the server's",
                "run a client built from the same simulation as the server");

        var role = request.Role;
        // The seat checks are one chain: a bad role, a started match or a taken Master seat is
        // reported alone, hiding the checks after it. Roles are matched case-sensitively.
        if (role is not ("master" or "challenger"))
        {
            Add("ROLE", $"'{role}' is not a seat role", "join as 'master' or 'challenger'");
        }
        else if (server.MatchStarted)
        {
            Add("MATCH_STARTED", "the match has already started", "wait for the next match");
        }
        else if (role == "master" && server.MasterSeated)
        {
            Add("MASTER_TAKEN", "the Master seat is taken", "join as a challenger");
        }
        else if (role == "challenger")
        {
            // Inside the challenger branch both checks run, so a full room and an unknown class
            // are reported together.
            if (server.OpenSeats <= 0)
                Add("NO_OPEN_SEAT", "every challenger seat is taken", "wait for a seat or join another room");
            var classId = request.Loadout?.ClassId ?? string.Empty;
            // Skipped when the loadout names no class or the server lists none; names compare
            // case-insensitively.
            if (classId.Length > 0 && server.AvailableClasses.Count > 0
                && !server.AvailableClasses.Contains(classId, StringComparer.OrdinalIgnoreCase))
                Add("UNKNOWN_CLASS", $"the server has no class '{classId}'",
                    $"pick one of: {string.Join(", ", server.AvailableClasses)}");
        }
        return new JoinCompatReport { Issues = issues };
    }
}
