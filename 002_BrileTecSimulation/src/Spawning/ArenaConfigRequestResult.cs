/*
 * Reports whether a wave config request was accepted and converts to bool, so callers can test the
 * result directly with if or !.
 */
namespace BrileTec.Simulation.Spawning;

public readonly record struct ArenaConfigRequestResult(bool Accepted, string RejectionMessage)
{
    public static ArenaConfigRequestResult AcceptedResult { get; } = new(true, string.Empty);

    public static ArenaConfigRequestResult Rejected(string message)
        => new(false, string.IsNullOrWhiteSpace(message) ? "Wave config request not accepted." : message);

    public static implicit operator bool(ArenaConfigRequestResult result)
        => result.Accepted;

    public static bool operator !(ArenaConfigRequestResult result)
        => !result.Accepted;
}
