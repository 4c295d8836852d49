/*
 * Drives the export dialog and the export run. Settings is one instance for the app's lifetime, so
 * reopening the dialog shows the last choices. The window hands in the timeline through
 * GetExportContext; ExportCommand cuts the segments from their sources in track order, applies the
 * Effects chain and lets FFmpegService encode them (or stream-copy them for "Match Source (Remux)")
 * into the output folder, with the progress dialog shown around the run. With EmbedUpload the
 * written file goes on to an UploadProgressViewModel, and while uploading the Discord preset
 * replaces the manual encode choices without changing them. Upload availability and the plan line
 * follow the account's entitlements.
 */
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using MeltaVik.Core;
using MeltaVik.Models;
using MeltaVik.Services;
using ExportContext = (System.TimeSpan Duration, System.TimeSpan Position, MeltaVik.Models.ClipProject? Project,
    string? InputPath, string OutputFileName,
    System.Collections.Generic.IReadOnlyList<MeltaVik.Models.ClipSegment> Segments,
    System.Func<MeltaVik.Models.ClipSegment, MeltaVik.Models.ClipProject?> SourceOf);

namespace MeltaVik.ViewModels;

public sealed class ExportViewModel : ObservableObject
{
    /// <summary>The AAC rate FFmpegService encodes audio at, used by the size estimate.</summary>
    private const int AudioKbps = 192;
    private const int DiscordBitrate = 7500;
    private const int DiscordMaxHeight = 720;

    private readonly FFmpegService _ffmpeg;
    private readonly FiltersViewModel _filters;
    private readonly UploadService _uploadService;
    private readonly AccountService _account;
    private CancellationTokenSource? _exportCts;
    private ClipEntitlements? _entitlements;
    private bool _isExporting;
    private double _exportProgress;
    private string _exportStatus = string.Empty;
    private string _estimatedSize = string.Empty;
    private string _outputDuration = "0:00";
    private string? _outputFolder;

    public ExportViewModel(FFmpegService ffmpeg, FiltersViewModel filters, UploadService uploadService,
        AccountService account)
    {
        _ffmpeg = ffmpeg;
        _filters = filters;
        _uploadService = uploadService;
        _account = account;
        ExportCommand = new AsyncRelayCommand(() => RunAsync(null), () => !IsExporting);
        CancelExportCommand = new RelayCommand(() => _exportCts?.Cancel(), () => IsExporting);
        // Signed in, the command has nothing to do, so the hook is never reached.
        SignInCommand = new RelayCommand(() => SignIn?.Invoke(), () => !_account.IsSignedIn);
        Settings.PropertyChanged += (_, _) =>
        {
            UpdateEstimatedSize();
            OnPropertyChanged(nameof(ShowsDiscordPreset));
            OnPropertyChanged(nameof(DiscordPresetFormat));
            OnPropertyChanged(nameof(ExportActionText));
        };
        _account.Changed += RefreshEntitlements;
        RefreshEntitlements();
    }

    public ExportSettings Settings { get; } = new();

    /// <summary>The upload provider choices, by the name each host's messages use.</summary>
    public UploadHostOption[] UploadHosts { get; } =
        Enum.GetValues<UploadHost>()
            .Select(h => new UploadHostOption(UploadService.HostName(h), h.ToString())).ToArray();

    public AsyncRelayCommand ExportCommand { get; }
    public RelayCommand CancelExportCommand { get; }
    public RelayCommand SignInCommand { get; }

    // Hooks the window sets; a null hook is skipped (the performance runner clears the dialogs).
    public Action? SignIn { get; set; }
    public Func<UploadProgressViewModel, Task>? ShowUploadProgress { get; set; }
    /// <summary>Must return once the progress dialog is open, not when it closes.</summary>
    public Func<Task>? ShowExportProgressAsync { get; set; }
    public Func<Task>? CloseExportProgressAsync { get; set; }
    public Action? ReopenExport { get; set; }
    public Action<string>? SetOutputFileName { get; set; }
    public Func<ExportContext>? GetExportContext { get; set; }

    public bool IsExporting
    {
        get => _isExporting;
        private set
        {
            if (!SetProperty(ref _isExporting, value))
                return;
            ExportCommand.RaiseCanExecuteChanged();
            CancelExportCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>0-100.</summary>
    public double ExportProgress { get => _exportProgress; private set => SetProperty(ref _exportProgress, value); }
    public string ExportStatus { get => _exportStatus; private set => SetProperty(ref _exportStatus, value); }
    /// <summary>
    /// The file the last export wrote; null while exporting and after a failed or cancelled export.
    /// </summary>
    public string? SavedPath { get; private set; }
    public string EstimatedSize { get => _estimatedSize; private set => SetProperty(ref _estimatedSize, value); }
    /// <summary>Length of the exported clip as m:ss, the sum of the segment spans.</summary>
    public string OutputDuration { get => _outputDuration; private set => SetProperty(ref _outputDuration, value); }

    /// <summary>
    /// The file name without extension; kept on the timeline so it survives a session restore.
    /// </summary>
    public string OutputFileName
    {
        get => GetExportContext?.Invoke().OutputFileName ?? string.Empty;
        set
        {
            SetOutputFileName?.Invoke(value);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The folder the export writes into: the one picked in the dialog, else the first source's.
    /// </summary>
    public string OutputFolder
    {
        get => _outputFolder ?? (GetExportContext?.Invoke().InputPath is { } input
            ? Path.GetDirectoryName(Path.GetFullPath(input))! : "");
        set => SetProperty(ref _outputFolder, value);
    }

    public bool CanUpload => _account.IsSignedIn && _entitlements?.UploadsRemaining is not 0;

    /// <summary>The daily allowance of a limited plan; empty when signed out or unlimited.</summary>
    public string PlanLimitText => _entitlements is { DailyUploadLimit: int limit } e
        ? $"{e.UploadsRemaining ?? limit} of {limit} uploads left today"
        : string.Empty;

    public bool ShowsDiscordPreset => Settings.EmbedUpload && Settings.DiscordOptimized;
    public string ExportActionText => Settings.EmbedUpload ? "Export and upload" : "Export";

    public string DiscordPresetFormat
    {
        get
        {
            var preset = CreateDiscordOptimizedSettings();
            return $"{preset.Container.ToUpperInvariant()} · H.264 · AAC";
        }
    }

    public string DiscordPresetQuality
    {
        get
        {
            var preset = CreateDiscordOptimizedSettings();
            return $"{preset.Bitrate / 1000.0:0.##} Mbps {preset.BitrateMode.ToString().ToUpperInvariant()}" +
                $" · up to {preset.MaxHeight}p";
        }
    }

    /// <summary>
    /// The encode used when uploading with the Discord preset: H.264 in MP4 at 720p and constant
    /// bitrate.
    /// </summary>
    private ExportSettings CreateDiscordOptimizedSettings()
    {
        return new ExportSettings
        {
            Container = "mp4",
            VideoCodec = "libx264",
            BitrateMode = BitrateMode.Cbr,
            Bitrate = DiscordBitrate,
            MaxHeight = DiscordMaxHeight,
            DiscordOptimized = true,
            EmbedUpload = true,
        };
    }

    private ExportSettings EffectiveSettings => ShowsDiscordPreset ? CreateDiscordOptimizedSettings() : Settings;

    private static TimeSpan OutputSpan(ExportContext? context) => context is { } c
        ? c.Segments.Count == 0
            ? c.Duration
            : c.Segments.Aggregate(TimeSpan.Zero, (sum, s) => sum + (s.SourceOut - s.SourceIn))
        : TimeSpan.Zero;

    public void UpdateEstimatedSize()
    {
        var context = GetExportContext?.Invoke();
        var span = OutputSpan(context);
        OutputDuration = $"{(int)span.TotalMinutes}:{span.Seconds:00}";
        var settings = EffectiveSettings;
        double bytes;
        if (settings.VideoCodec == FFmpegService.RemuxCodec)
        {
            // Copied streams keep the source's rate, so the size scales with the kept share.
            var input = context?.InputPath;
            var duration = context?.Project?.Duration ?? context?.Duration ?? TimeSpan.Zero;
            bytes = input is not null && File.Exists(input) && duration > TimeSpan.Zero
                ? new FileInfo(input).Length * (span / duration)
                : 0;
        }
        else
        {
            double kbps;
            if (settings.BitrateMode == BitrateMode.Cbr)
            {
                kbps = settings.Bitrate;
            }
            else
            {
                // Rough x264 figure: 0.1 bit per pixel per frame at CRF 23, halving every 6 steps.
                var project = context?.Project;
                double height = project is { Height: > 0 } ? project.Height : 1080;
                double width = project is { Width: > 0 } ? project.Width : 1920;
                if (settings.MaxHeight is int max && height > max)
                {
                    width = width * max / height;
                    height = max;
                }
                var fps = project is { FrameRate: > 0 } ? project.FrameRate : 30;
                kbps = width * height * fps * 0.1 * Math.Pow(2, (23 - settings.Crf) / 6.0) / 1000;
            }
            bytes = (kbps + AudioKbps) * 1000 / 8 * span.TotalSeconds;
        }
        EstimatedSize = "~" + FormatSize(bytes);
    }

    private static string FormatSize(double bytes) => bytes >= 1e9
        ? (bytes / 1e9).ToString("0.0# GB", CultureInfo.InvariantCulture)
        : (bytes / 1e6).ToString("0.0 MB", CultureInfo.InvariantCulture);

    /// <summary>One line for the failure dialog and the progress status.</summary>
    public static string FormatExportFailure(Exception ex)
    {
        var detail = ex.Message.Split('\n')[0].Trim();
        return ex is IOException or UnauthorizedAccessException
            ? $"The video could not be saved. {detail}"
            : $"The video could not be exported. {detail}";
    }

    /// <summary>Exports into folder with no dialogs; a failure is thrown to the runner.</summary>
    public Task RunExportForScenarioAsync(string folder) => RunAsync(folder);

    private async Task RunAsync(string? scenarioFolder)
    {
        var context = GetExportContext?.Invoke();
        if (context is not { InputPath: { } input, Project: { } project } c || c.Segments.Count == 0)
        {
            if (scenarioFolder is not null)
                throw new InvalidOperationException("No media loaded.");
            await DialogService.ShowWarningAsync("Nothing to export",
                "No media loaded. Open a video, then export again.");
            return;
        }

        var ordered = c.Segments.OrderBy(s => s.TrackPosition).ToList();
        var parts = ordered.Select(s => (c.SourceOf(s)?.FilePath ?? input, s)).ToList();
        var settings = EffectiveSettings;
        var filter = _filters.BuildVfChain();
        if (settings.VideoCodec == FFmpegService.RemuxCodec &&
            (parts.Select(p => p.Item1).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1 ||
             filter.Length > 0 || ordered.Any(s => s.EffectiveAudioGain != 1 || s.HasAudioEdits)))
        {
            // Copied streams cannot carry effects, gain changes or a second source's format.
            if (!await DialogService.ConfirmAsync("Remux unavailable",
                    "Remux only works on a single clip with no effects or audio edits.\n\nRe-encode instead?",
                    "Re-encode", "Cancel"))
                return;
            // A copy, so the dialog keeps the user's choice.
            settings = JsonSerializer.Deserialize<ExportSettings>(JsonSerializer.Serialize(settings))!;
            settings.VideoCodec = "libx264";
        }

        var folder = scenarioFolder ?? OutputFolder;
        var output = UniquePath(folder, OutputFileName, settings.Container, input);

        _exportCts = new CancellationTokenSource();
        Exception? failure = null;
        ExportProgress = 0;
        SavedPath = null;
        ExportStatus = settings.VideoCodec == FFmpegService.RemuxCodec ? "Copying streams…" : "Encoding…";
        IsExporting = true;
        try
        {
            if (ShowExportProgressAsync is not null)
                await ShowExportProgressAsync();
            await _ffmpeg.ExportAsync(parts, project, filter, settings, output,
                new Progress<double>(p => ExportProgress = p), _exportCts.Token);
            ExportProgress = 100;
            SavedPath = output;
            ExportStatus = "Saved " + Path.GetFileName(output);
            PerfTrace.Mark("export_done", new { output });
        }
        catch (OperationCanceledException)
        {
            ExportStatus = "Export cancelled";
        }
        catch (Exception ex)
        {
            failure = ex;
            ExportStatus = FormatExportFailure(ex);
        }
        finally
        {
            IsExporting = false;
            _exportCts.Dispose();
            _exportCts = null;
            if (CloseExportProgressAsync is not null)
                await CloseExportProgressAsync();
        }

        if (failure is not null)
        {
            if (scenarioFolder is not null)
                ExceptionDispatchInfo.Throw(failure);
            if (await DialogService.ConfirmAsync("Export failed", ExportStatus, "Back to export", "Close"))
                ReopenExport?.Invoke();
            return;
        }
        if (!File.Exists(output) || !Settings.EmbedUpload)
            return;

        var upload = new UploadProgressViewModel(_uploadService, Enum.Parse<UploadHost>(Settings.UploadHost))
        {
            ReopenExport = ReopenExport
        };
        var run = upload.StartAsync(output);
        if (ShowUploadProgress is not null)
            await ShowUploadProgress(upload);
        await run;
        // The upload used one of today's allowance.
        RefreshEntitlements();
    }

    /// <summary>
    /// name.container in folder, numbered " (2)", " (3)"... past existing files, so neither an
    /// earlier export nor the source itself is overwritten.
    /// </summary>
    private static string UniquePath(string folder, string name, string container, string input)
    {
        var stem = string.Concat((string.IsNullOrWhiteSpace(name)
                ? Path.GetFileNameWithoutExtension(input) + " export"
                : name.Trim())
            .Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
        if (stem.EndsWith("." + container, StringComparison.OrdinalIgnoreCase))
            stem = stem[..^(container.Length + 1)];
        var path = Path.Combine(folder, $"{stem}.{container}");
        for (var n = 2; File.Exists(path); n++)
            path = Path.Combine(folder, $"{stem} ({n}).{container}");
        return path;
    }

    private async void RefreshEntitlements()
    {
        _entitlements = null;
        OnPropertyChanged(nameof(CanUpload));
        OnPropertyChanged(nameof(PlanLimitText));
        SignInCommand.RaiseCanExecuteChanged();
        if (!_account.IsSignedIn)
            return;
        try
        {
            _entitlements = await _account.GetEntitlementsAsync();
        }
        catch
        {
            // without an answer the plan line stays empty and the upload itself reports the problem
            return;
        }
        OnPropertyChanged(nameof(CanUpload));
        OnPropertyChanged(nameof(PlanLimitText));
    }
}
