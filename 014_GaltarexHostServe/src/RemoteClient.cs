using System;
using Galtarex.Net;

namespace Galtarex.Host.Serve;

/// <summary>
/// One connected peer as the server sees it: the connection plus what the
/// server learned about it since. That covers what it claimed, which seat it
/// drives and how much it has sent.
/// </summary>
public sealed class RemoteClient(PeerConnection connection)
{
    /// <summary>
    /// The null check runs at construction, so Connection is never null afterwards.
    /// </summary>
    public PeerConnection Connection { get; } = connection
        ?? throw new ArgumentNullException(nameof(connection));

    public ClientPhase Phase { get; set; }

    /// <summary>
    /// The claimed role: "field", "master" or "observer". It is meaningful once
    /// the hello arrives. Until then it is empty.
    /// </summary>
    public string Role { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    /// <summary>The declared class id this peer played as (e.g. "guard").</summary>
    public string ClassId { get; set; } = string.Empty;

    /// <summary>Who this is. It starts as a guest identity.</summary>
    public NormalizedIdentity Identity { get; set; } = new NormalizedIdentity("guest", null);

    /// <summary>The simulated seat this peer drives.</summary>
    public int SeatId { get; set; }

    /// <summary>
    /// This is an exact, case-sensitive comparison, so only the lowercase "master" role counts.
    /// </summary>
    public bool IsMaster => Role == "master";

    /// <summary>Inputs received this tick.</summary>
    public int InputsThisTick { get; set; }

    /// <summary>
    /// This counter is independent of InputsThisTick, which counts only the current tick.
    /// </summary>
    public int DroppedInputs { get; set; }

    public long ConnectedAtTick { get; set; }

    public long LastSeenTick { get; set; }
}
