/*
 * A shared counter under one lock tracks open dialogs. Each scope increments it once when created
 * and decrements it once when disposed, and the steps between zero and one create or complete the
 * task that waiters receive.
 */
namespace MeltaVik.Services;

// Counts open modal dialogs across view instances so callers can wait
// until none is open.
public static class DialogCoordinator
{
    private static readonly object StateLock = new();
    private static int _activeCount;
    private static TaskCompletionSource? _allClosed;

    // Counts a modal dialog as open until the returned scope is disposed.
    public static IDisposable BeginScope() => new Scope();

    // Completes once no registered dialog is open.
    public static Task WaitForAllClosedAsync()
    {
        lock (StateLock)
        {
            return _activeCount == 0 ? Task.CompletedTask : _allClosed!.Task;
        }
    }

    private static void Enter()
    {
        lock (StateLock)
        {
            // Only the step from 0 to 1 creates a task, so _allClosed is non-null whenever the
            // count is above zero.
            if (_activeCount++ == 0)
            {
                _allClosed = new TaskCompletionSource(
                    TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }
    }

    private static void Exit()
    {
        TaskCompletionSource? drained = null;
        lock (StateLock)
        {
            if (--_activeCount == 0)
            {
                // Detach here; completing waiters synchronously would
                // run their continuations inside a dialog's close path.
                drained = _allClosed;
                _allClosed = null;
            }
        }
        // For example, with two scopes open the count is 2. Disposing one leaves a waiter pending,
        // and disposing the second completes it outside the lock.
        drained?.TrySetResult();
    }

    private sealed class Scope : IDisposable
    {
        private bool _disposed;

        public Scope() => Enter();

        public void Dispose()
        {
            // Repeated Dispose calls are ignored, so each scope lowers the count exactly once.
            if (_disposed) return;
            _disposed = true;
            Exit();
        }
    }
}
