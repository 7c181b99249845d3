namespace Galtarex.Net;

/// <summary>The client's first frame ('H'): the wire version it speaks.</summary>
public sealed class ClientHello
{
    public int WireVersion { get; set; }
}

/// <summary>
/// The answer to a hello ('h'): whether the server speaks the client's wire version, and what it
/// is — a match server (with its simulation core and scenario) or a room directory.
/// </summary>
public sealed class ServerHello
{
    public bool Accepted { get; set; }
    public string? Reason { get; set; }
    public int WireVersion { get; set; }
    public string SimCoreToken { get; set; } = string.Empty;
    public string SimCoreVersion { get; set; } = string.Empty;
    public string ScenarioId { get; set; } = string.Empty;
    public int ScenarioRevision { get; set; }

    /// <summary>"match" or "battlefield" (a room directory).</summary>
    public string? ServerKind { get; set; }
}
