namespace BrileTec.Simulation.Core;

/// <summary>
/// Thrown when a content reload is requested while other content-hosting
/// contexts are still live.
/// </summary>
internal sealed class ContentReloadRefusedException : InvalidOperationException
{
    /// <summary>
    /// The message comes from the base exception; only the count of blocking hosts is kept.
    /// </summary>
    internal ContentReloadRefusedException(int otherLiveHosts)
    {
        OtherLiveHosts = otherLiveHosts;
    }

    internal int OtherLiveHosts { get; }
}
