namespace BrileTec.Shared.Networking;

/// <summary>
/// Compatibility identity a server may append to its handshake response: its build, the oldest
/// client build it accepts, its environment and its storage mode.
/// </summary>
public sealed record HandshakeServerIdentity(
    string Build,
    string MinimumClientBuild,
    string Environment,
    string StorageMode);
