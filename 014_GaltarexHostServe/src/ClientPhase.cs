namespace Galtarex.Host.Serve;

/// <summary>How far a connected peer has come through the handshake: hello, then join, then seated.</summary>
public enum ClientPhase
{
    /// <summary>Connected; the server waits for the 'H' ClientHello frame.</summary>
    AwaitingHello,

    /// <summary>The hello was accepted; the server waits for the JoinRequest envelope.</summary>
    AwaitingJoin,

    /// <summary>The join was admitted and a seat granted; match envelopes are accepted.</summary>
    Joined,
}
