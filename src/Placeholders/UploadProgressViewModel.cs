// PLACEHOLDER: replaced by the real UploadProgressViewModel at merge.
using MeltaVik.Core;

namespace MeltaVik.ViewModels;

public sealed class UploadProgressViewModel : ObservableObject
{
    public Action? CloseRequested { get; set; }
    public Action? ReopenExport { get; set; }
    public RelayCommand CopyUrlCommand { get; } = new(() => { });
    public RelayCommand CancelCommand { get; } = new(() => { });
    public RelayCommand RetryCommand { get; } = new(() => { });
    public RelayCommand OpenFolderCommand { get; } = new(() => { });
    public bool IsDone => false;
    public bool IsError => false;
    public double ProgressPercent => 0;
    public string EmbedUrl => "";
    public string StatusMessage => "";
    public string FallbackNotice => "";
    public bool CanOpenFolder => false;
    public bool CanRetry => false;
    public bool ShowFooterClose => false;
    public bool ShowProgressBar => false;
    public bool ShowPercent => false;
}
