namespace BrileTec.Simulation.Core;

/// <summary>
/// Tracks live content-hosting contexts and serializes content reloads against them.
/// A reload is refused while any host other than the caller is registered.
/// </summary>
internal sealed class ContentReloadHostRegistry
{
    /// <summary>
    /// One registry is shared by the whole process, so hosts in every context count against a
    /// reload.
    /// </summary>
    internal static ContentReloadHostRegistry Process { get; } = new();

    /// <summary>
    /// Lock order is always the reload gate before the hosts lock, so the two cannot deadlock.
    /// </summary>
    private readonly object _reloadGate = new();
    private readonly object _hostsLock = new();
    private readonly HashSet<object> _hosts = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Registers <paramref name="host"/> as a live content-hosting context.
    /// Re-registering a reference is a no-op that returns <c>false</c>.
    /// </summary>
    internal bool Register(object host)
    {
        ArgumentNullException.ThrowIfNull(host);

        // Taking the reload gate makes registration wait for a running reload to finish.
        lock (_reloadGate)
        {
            lock (_hostsLock)
            {
                return _hosts.Add(host);
            }
        }
    }

    /// <summary>
    /// Unregister skips the reload gate, so a host may leave mid-reload; removing an absent host
    /// does nothing.
    /// </summary>
    internal void Unregister(object host)
    {
        ArgumentNullException.ThrowIfNull(host);

        lock (_hostsLock)
        {
            _hosts.Remove(host);
        }
    }

    internal bool IsLive(object host)
    {
        lock (_hostsLock)
        {
            return _hosts.Contains(host);
        }
    }

    internal int LiveCount
    {
        get
        {
            lock (_hostsLock)
            {
                return _hosts.Count;
            }
        }
    }

    /// <summary>
    /// Runs <paramref name="reload"/> under the reload gate, refusing it when any
    /// live host other than <paramref name="caller"/> is registered.
    /// </summary>
    internal T RunReload<T>(object caller, Func<T> reload)
    {
        ArgumentNullException.ThrowIfNull(caller);
        ArgumentNullException.ThrowIfNull(reload);

        // The gate is held across the count and the reload, so no host can register in between.
        lock (_reloadGate)
        {
            int otherLiveHosts;
            lock (_hostsLock)
            {
                // The caller is not counted against itself; for example, with 3 hosts including
                // the caller, 2 others remain and the reload is refused.
                otherLiveHosts = _hosts.Count - (_hosts.Contains(caller) ? 1 : 0);
            }
            if (otherLiveHosts > 0)
            {
                throw new ContentReloadRefusedException(otherLiveHosts);
            }
            return reload();
        }
    }

    /// <summary>
    /// Runs <paramref name="create"/> while no content reload can be in progress.
    /// </summary>
    internal T WithStableContent<T>(Func<T> create)
    {
        ArgumentNullException.ThrowIfNull(create);

        // Shares the reload gate, so creation and reload never overlap.
        lock (_reloadGate)
        {
            return create();
        }
    }
}
