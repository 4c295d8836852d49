namespace MeltaVik.Services;

/// <summary>
/// Tracks open message boxes so callers can wait until every dialog has closed.
/// </summary>
public static class DialogCoordinator
{
    private static readonly object StateLock = new();
    private static int _activeCount;
    private static TaskCompletionSource? _allClosed;

    public static IDisposable BeginScope()
    {
        return new Scope();
    }

    public static Task WaitForAllClosedAsync()
    {
        lock (StateLock)
        {
            // This is non-null here because Enter creates the source on the 0→1 step under this
            // same lock.
            return _activeCount == 0
                ? Task.CompletedTask
                : _allClosed!.Task;
        }
    }

    private static void Enter()
    {
        lock (StateLock)
        {
            if (_activeCount++ == 0)
            {
                // Continuations run asynchronously so awaiters don't resume inside TrySetResult on
                // the thread closing the dialog.
                _allClosed = new TaskCompletionSource(
                    TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }
    }

    private static void Exit()
    {
        TaskCompletionSource? closed = null;
        lock (StateLock)
        {
            if (--_activeCount == 0)
            {
                closed = _allClosed;
                _allClosed = null;
            }
        }
        // This is completed outside the lock, and later scopes get a fresh source.
        closed?.TrySetResult();
    }

    private sealed class Scope : IDisposable
    {
        private bool _disposed;

        public Scope()
        {
            Enter();
        }

        public void Dispose()
        {
            // A repeated Dispose is a no-op, so each scope decrements once.
            if (_disposed)
                return;
            _disposed = true;
            Exit();
        }
    }
}
