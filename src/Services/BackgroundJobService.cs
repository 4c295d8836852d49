/*
 * Runs the editor's background jobs one at a time and shows the running one. EnqueueAsync waits
 * for the previous job's slot to be disposed, then makes the new job current (IsBusy, Title);
 * Report updates its title, detail and progress (0-100, or indeterminate) for the view to bind.
 * Disposing the slot ends the job and lets the next one in.
 */
using MeltaVik.Core;

namespace MeltaVik.Services;

public sealed class BackgroundJobService : ObservableObject
{
    private readonly SemaphoreSlim _slot = new(1, 1);
    private bool _isBusy;
    private string _title = string.Empty;
    private string _detail = string.Empty;
    private double _progress;
    private bool _isIndeterminate = true;

    public bool IsBusy { get => _isBusy; private set => SetProperty(ref _isBusy, value); }
    public string Title { get => _title; private set => SetProperty(ref _title, value); }
    public string Detail { get => _detail; private set => SetProperty(ref _detail, value); }
    public double Progress { get => _progress; private set => SetProperty(ref _progress, value); }
    public bool IsIndeterminate { get => _isIndeterminate; private set => SetProperty(ref _isIndeterminate, value); }

    public async Task<IDisposable> EnqueueAsync(string title, CancellationToken ct)
    {
        await _slot.WaitAsync(ct);
        Report(title, string.Empty, 0, true);
        IsBusy = true;
        return new JobSlot(this);
    }

    public void Report(string title, string detail, double percent, bool indeterminate)
    {
        Title = title;
        Detail = detail;
        Progress = Math.Clamp(percent, 0, 100);
        IsIndeterminate = indeterminate;
    }

    private sealed class JobSlot(BackgroundJobService owner) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            owner.IsBusy = false;
            owner._slot.Release();
        }
    }
}
