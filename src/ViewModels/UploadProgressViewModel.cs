/*
 * Drives the upload dialog for one exported file: StartAsync hands the file to UploadService and
 * follows its stage and percent until a link comes back (IsDone) or every host failed (IsError).
 * Failure text is reduced by FormatFailure to one short line per host. While the exported file
 * still exists the dialog offers recovery: retry the upload, show the file in its folder, or go
 * back to the export settings. Closing the dialog cancels a running upload through CancelCommand.
 */
using System.Diagnostics;
using MeltaVik.Core;
using MeltaVik.Models;
using MeltaVik.Services;

namespace MeltaVik.ViewModels;

public sealed class UploadProgressViewModel : ObservableObject
{
    private const int MaxFailureWords = 8;

    private readonly UploadService _uploads;
    private readonly UploadHost _host;
    private CancellationTokenSource? _cts;
    private bool _isDone;
    private bool _isError;
    private UploadStage _stage;
    private double _progressPercent;
    private string _embedUrl = string.Empty;
    private string _statusMessage = string.Empty;
    private string _fallbackNotice = string.Empty;
    private string _localFilePath = string.Empty;
    private bool _showHostSwitchHint;

    public UploadProgressViewModel(UploadService uploads, UploadHost host)
    {
        _uploads = uploads;
        _host = host;
        CopyUrlCommand = new RelayCommand(CopyUrl, () => IsDone);
        CancelCommand = new RelayCommand(() => _cts?.Cancel());
        RetryCommand = new RelayCommand(() => _ = StartAsync(LocalFilePath), () => CanRetry);
        OpenFolderCommand = new RelayCommand(OpenFolder, () => CanOpenFolder);
    }

    /// <summary>Set by the dialog: hides it.</summary>
    public Action? CloseRequested { get; set; }
    public Action? ReopenExport { get; set; }

    public RelayCommand CopyUrlCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand RetryCommand { get; }
    public RelayCommand OpenFolderCommand { get; }

    public bool IsDone
    {
        get => _isDone;
        private set { if (SetProperty(ref _isDone, value)) RaiseStateChanged(); }
    }

    public bool IsError
    {
        get => _isError;
        private set { if (SetProperty(ref _isError, value)) RaiseStateChanged(); }
    }

    public UploadStage Stage
    {
        get => _stage;
        private set { if (SetProperty(ref _stage, value)) OnPropertyChanged(nameof(ShowPercent)); }
    }

    public double ProgressPercent { get => _progressPercent; private set => SetProperty(ref _progressPercent, value); }
    public string EmbedUrl { get => _embedUrl; private set => SetProperty(ref _embedUrl, value); }

    /// <summary>In the error state the text is stored as FormatFailure's compact lines.</summary>
    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, IsError ? FormatFailure(value) : value);
    }

    /// <summary>Names the host that took the file when the chosen one failed; empty otherwise.</summary>
    public string FallbackNotice { get => _fallbackNotice; private set => SetProperty(ref _fallbackNotice, value); }

    public string LocalFilePath
    {
        get => _localFilePath;
        private set { if (SetProperty(ref _localFilePath, value)) RaiseStateChanged(); }
    }

    /// <summary>Set when the hosts failed, so choosing another host in the export settings may help.</summary>
    public bool ShowHostSwitchHint { get => _showHostSwitchHint; private set => SetProperty(ref _showHostSwitchHint, value); }

    public bool CanOpenFolder => File.Exists(LocalFilePath);
    public bool CanRetry => IsError && CanOpenFolder;
    /// <summary>A finished dialog without recovery actions closes from the footer.</summary>
    public bool ShowFooterClose => (IsDone || IsError) && !CanRetry;
    public bool ShowProgressBar => !IsDone && !IsError;
    public bool ShowPercent => ShowProgressBar && Stage == UploadStage.Uploading;

    private void RaiseStateChanged()
    {
        OnPropertyChanged(nameof(CanOpenFolder));
        OnPropertyChanged(nameof(CanRetry));
        OnPropertyChanged(nameof(ShowFooterClose));
        OnPropertyChanged(nameof(ShowProgressBar));
        OnPropertyChanged(nameof(ShowPercent));
        CopyUrlCommand.RaiseCanExecuteChanged();
        RetryCommand.RaiseCanExecuteChanged();
        OpenFolderCommand.RaiseCanExecuteChanged();
    }

    /// <summary>Uploads filePath and ends in IsDone with EmbedUrl, or in IsError; a cancel closes the dialog.</summary>
    public async Task StartAsync(string filePath)
    {
        LocalFilePath = filePath;
        IsDone = false;
        IsError = false;
        ShowHostSwitchHint = false;
        FallbackNotice = string.Empty;
        EmbedUrl = string.Empty;
        ProgressPercent = 0;
        Stage = UploadStage.Preparing;
        StatusMessage = "Preparing upload…";
        _cts = new CancellationTokenSource();
        try
        {
            var progress = new Progress<UploadProgress>(p =>
            {
                Stage = p.Stage;
                ProgressPercent = Math.Round(p.Percent);
                if (p.Stage == UploadStage.Uploading) StatusMessage = $"Uploading to {UploadService.HostName(p.Host)}…";
            });
            var result = await _uploads.UploadAsync(filePath, _host, progress, _cts.Token);
            EmbedUrl = result.Url;
            if (result.UsedFallback) FallbackNotice = $"{UploadService.HostName(result.Host)} (fallback)";
            ProgressPercent = 100;
            StatusMessage = "Link ready";
            IsDone = true;
        }
        // Only the user's cancel closes the dialog; a request cancelled by its timeout is a failure.
        catch (OperationCanceledException) when (_cts.IsCancellationRequested)
        {
            CloseRequested?.Invoke();
        }
        catch (Exception ex)
        {
            IsError = true;
            StatusMessage = ex is OperationCanceledException ? "The account server timed out. Try again." : ex.Message;
            // Only a failure line per host means the hosts failed; sign-in and the daily limit are
            // not the host's fault.
            ShowHostSwitchHint = StatusMessage.Contains('\n');
        }
        finally
        {
            _cts.Dispose();
            _cts = null;
        }
    }

    /// <summary>
    /// One line per failure (split at line breaks and semicolons), each cut to eight words and
    /// without its closing period.
    /// </summary>
    public static string FormatFailure(string message) => string.Join('\n', message
        .Split(['\n', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(line => string.Join(' ', line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(MaxFailureWords)).TrimEnd('.')));

    private void CopyUrl()
    {
        var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
        package.SetText(EmbedUrl);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        StatusMessage = "Link copied";
    }

    private void OpenFolder() =>
        Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{LocalFilePath}\"") { UseShellExecute = true });
}
