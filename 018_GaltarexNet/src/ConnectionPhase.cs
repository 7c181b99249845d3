namespace Galtarex.Net;

/// <summary>Where a client's connection stands.</summary>
public enum ConnectionPhase
{
    /// <summary>Connecting and exchanging hellos.</summary>
    Handshaking,

    /// <summary>The hello was accepted; the join is on its way.</summary>
    Joining,

    /// <summary>Seated; no snapshot yet.</summary>
    Joined,

    /// <summary>Snapshots are arriving: in the match (or its lobby).</summary>
    Matching,

    /// <summary>Refused, unreachable or lost.</summary>
    Failed,

    /// <summary>A room directory answered with its room list.</summary>
    Listed,
}

public static class ConnectionPhaseText
{
    /// <summary>The status line for <paramref name="phase"/> against <paramref name="host"/>:<paramref name="port"/>.</summary>
    public static string Describe(ConnectionPhase phase, string host, int port) => phase switch
    {
        ConnectionPhase.Handshaking => $"connecting to {host}:{port}…",
        ConnectionPhase.Joining => $"joining the match at {host}:{port}…",
        ConnectionPhase.Joined => "seated — waiting for the first snapshot…",
        ConnectionPhase.Matching => "in the match",
        ConnectionPhase.Failed => $"the connection to {host}:{port} failed",
        ConnectionPhase.Listed => $"rooms listed by {host}:{port}",
        _ => phase.ToString(),
    };
}
