/*
 * Lets one CancellationTokenSource be reused across repeated timed operations. Enter resets or
 * replaces the source, links an external token and starts the timer, and the returned Scope stops
 * both when it is disposed. Scope.Token reads whichever source the owner currently holds, so each
 * scope should be disposed before the next Enter.
 */
namespace BrileTec.Shared.Networking;

public sealed partial class ReusableDeadline : IDisposable
{
    public readonly partial struct Scope : IDisposable
    {
        private readonly ReusableDeadline _owner;
        private readonly CancellationTokenRegistration _registration;
        private readonly CancellationToken _external;

        internal Scope(ReusableDeadline owner, CancellationTokenRegistration registration, CancellationToken external)
        {
            _owner = owner;
            _registration = registration;
            _external = external;
        }

        public CancellationToken Token => _owner._source.Token;

        /// <summary>
        /// Ends this deadline: unlinks the external token and stops the timer, so the reused
        /// source is not cancelled after the scope has closed.
        /// </summary>
        public void Dispose()
        {
            _registration.Dispose();
            // This is skipped once the owner is disposed, because CancelAfter on a disposed source
            // throws.
            if (!_owner._disposed)
            {
                _owner._source.CancelAfter(Timeout.InfiniteTimeSpan);
            }
        }
    }

    private CancellationTokenSource _source = new();
    private bool _disposed;

    public Scope Enter(TimeSpan deadline, CancellationToken external)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // TryReset fails once the source has been cancelled, so the source is then disposed and
        // replaced.
        if (!_source.TryReset())
        {
            _source.Dispose();
            _source = new CancellationTokenSource();
        }

        // Passing the source as state to a static lambda avoids capturing a closure. A token that
        // cannot be cancelled needs no registration.
        CancellationTokenRegistration registration = external.CanBeCanceled
            ? external.Register(static state => ((CancellationTokenSource)state!).Cancel(), _source)
            : default;

        _source.CancelAfter(deadline);

        return new Scope(this, registration, external);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _source.Dispose();
    }
}
