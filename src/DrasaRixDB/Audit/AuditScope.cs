/*
 * Begin puts a source in an AsyncLocal slot that flows into code awaited or started from this
 * flow, and returns a handle whose Dispose puts back the value that was there before, so nested
 * using blocks restore each outer source in turn.
 */
namespace DrasaRixDB.Audit;

// An ambient AuditSource for the current async flow; it overrides the request-derived one.
public static class AuditScope
{
    private static readonly AsyncLocal<AuditSource> CurrentSource = new AsyncLocal<AuditSource>();

    public static AuditSource Current => CurrentSource.Value;

    public static IDisposable Begin(AuditSource source)
    {
        var previous = CurrentSource.Value;
        CurrentSource.Value = source;
        return new Restore(previous);
    }

    private sealed class Restore : IDisposable
    {
        private readonly AuditSource _previous;
        private bool _disposed;

        public Restore(AuditSource previous)
        {
            _previous = previous;
        }

        public void Dispose()
        {
            // A repeated Dispose is ignored rather than restoring an old value over a later scope.
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            CurrentSource.Value = _previous;
        }
    }
}
