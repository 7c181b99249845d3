/*
 * Reports whether a runtime command was accepted, with a message and an optional error code.
 */
namespace BrileTec.Shared.Testing;

public sealed record RuntimeCommandDispatchResult(
    bool Accepted,
    string Message,
    string? ErrorCode = null);
