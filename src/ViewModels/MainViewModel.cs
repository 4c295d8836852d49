/*
 * The editor's root view model. It owns the timeline, export, effects and feedback view models and
 * joins them to the services: opening a file probes it, puts one segment for the whole clip on
 * the timeline and queues thumbnails, audio peaks and the frame-cache warm-up as background jobs;
 * further clips are appended end to end. The account's Pro state is the effects licence gate.
 * While media is loaded the edit is kept in a session file under AppPaths, so the next start can
 * offer to restore it; an export or a discard removes that file. It also holds the preview
 * overlay flags and the loading overlay the window binds to; while paused with effects applied,
 * the preview shows the playhead's frame as ffmpeg renders it through the preview chain.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using MeltaVik.Core;
using MeltaVik.Diagnostics;
using MeltaVik.Helpers;
using MeltaVik.Models;
using MeltaVik.Services;
using MeltaVik.Theme;
using MeltaVik.Views;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;

namespace MeltaVik.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    private const int ThumbnailCount = 60;
    private const int ThumbnailWidth = 160;
    /// <summary>Cached preview frames are at most this wide; the height keeps the clip's aspect.</summary>
    private const int CacheFrameWidth = 640;
    /// <summary>Edits within this window are written to the session file once.</summary>
    private static readonly TimeSpan SessionSaveDelay = TimeSpan.FromMilliseconds(500);

    private readonly FFmpegService _ffmpeg;
    private readonly SettingsService _settingsService;
    private readonly UpdateService _updateService;
    /// <summary>Every clip on the timeline, in the order added; the first is Clip.</summary>
    private readonly List<ClipProject> _sources = new();
    private CancellationTokenSource _mediaJobs = new();
    private CancellationTokenSource? _pendingSessionSave;
    /// <summary>The paused-preview render in flight; a newer request cancels it.</summary>
    private CancellationTokenSource? _previewRender;
    private bool _exported;
    private ClipProject? _clip;
    private bool _hasMedia;
    private bool _isScrubbing;
    private bool _showScrubCache;
    private bool _showScrubFallbackFrame;
    private ImageSource? _scrubFallbackFrame;
    private bool _suppressVideoSurface;
    private bool _showPausedPreviewFrame;
    private bool _showGapPreview;
    private string _loadingStatus = "";
    private string _loadingDetail = "";
    private double _loadingProgress;
    private bool _isLoadingIndeterminate = true;
    private bool _showLoadingOverlay;

    public MainViewModel(FFmpegService ffmpeg, FilterService filterService, UploadService uploadService,
        AccountService accountService, SettingsService settingsService, UpdateService updateService,
        FeedbackService feedbackService, BackgroundJobService jobs, FrameCachePool frameCachePool)
    {
        _ffmpeg = ffmpeg;
        _settingsService = settingsService;
        _updateService = updateService;
        Account = accountService;
        UploadService = uploadService;
        Jobs = jobs;
        FrameCachePool = frameCachePool;
        Filters = new FiltersViewModel(filterService);
        Feedback = new FeedbackViewModel(feedbackService);
        Timeline = new TimelineViewModel { FrameCachePool = frameCachePool };
        Export = new ExportViewModel(ffmpeg, Filters, uploadService, accountService)
        {
            GetExportContext = () => (TimeSpan.FromSeconds(Timeline.TrackDuration), Timeline.CurrentPosition,
                Clip, Clip?.FilePath, Timeline.OutputFileName, Timeline.Segments, Timeline.GetSource),
        };
        // Only a finished export names the file it wrote; a cancelled or failed one leaves SavedPath null.
        Export.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(ExportViewModel.IsExporting) || Export.IsExporting
                || Export.SavedPath is null)
                return;
            _exported = true;
            ClearSession();
        };
        SignInCommand = new AsyncRelayCommand(SignInAsync, () => !Account.IsSignedIn);
        SignOutCommand = new AsyncRelayCommand(() => Account.SignOutAsync(), () => Account.IsSignedIn);
        CheckForUpdatesCommand = new AsyncRelayCommand(() => CheckForUpdatesAsync(true));

        var settings = settingsService.Load();
        frameCachePool.UpdateBudget(settings.CacheRamPercent);
        if (settings.CacheWarmupMode is { } warmup)
            frameCachePool.ConfigureWarmupMode(warmup);
        frameCachePool.ConfigureRollingCache(settings.RollingCache);

        Account.Changed += OnAccountChanged;
        Filters.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(FiltersViewModel.EffectsStatus))
                OnPropertyChanged(nameof(EffectsButtonText));
        };
        Timeline.Segments.CollectionChanged += (_, _) => OnEdited();
        Timeline.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(TimelineViewModel.TrackDuration) or nameof(TimelineViewModel.OutputFileName))
                OnEdited();
            if (e.PropertyName is nameof(TimelineViewModel.CurrentPosition) or nameof(TimelineViewModel.IsPlaying))
                RenderPausedPreview();
        };
        Filters.FiltersChanged += RenderPausedPreview;
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(IsScrubbing) or nameof(HasMedia))
                RenderPausedPreview();
        };
        OnAccountChanged();
    }

    public TimelineViewModel Timeline { get; }
    public ExportViewModel Export { get; }
    public FiltersViewModel Filters { get; }
    public FeedbackViewModel Feedback { get; }
    public AccountService Account { get; }
    public UploadService UploadService { get; }
    public FrameCachePool FrameCachePool { get; }
    public BackgroundJobService Jobs { get; }
    public AsyncRelayCommand SignInCommand { get; }
    public AsyncRelayCommand SignOutCommand { get; }
    /// <summary>The Settings menu's manual check: it also answers when there is no update or the check fails.</summary>
    public AsyncRelayCommand CheckForUpdatesCommand { get; }

    /// <summary>The project clip, the first one opened; Timeline.GetSource names each segment's source.</summary>
    public ClipProject? Clip { get => _clip; private set => SetProperty(ref _clip, value); }

    public bool HasMedia { get => _hasMedia; private set => SetProperty(ref _hasMedia, value); }

    public bool IsPro => Account.IsPro;
    public bool IsSignedIn => Account.IsSignedIn;
    /// <summary>The licence gate for the effects: only a Pro account can use them.</summary>
    public bool CanUseEffects => Account.IsPro;
    public string EffectsButtonText => Filters.EffectsStatus;

    /// <summary>A loaded edit that has not been exported since its last change.</summary>
    public bool ShouldConfirmClose => HasMedia && !_exported;

    public bool IsScrubbing { get => _isScrubbing; set => SetProperty(ref _isScrubbing, value); }
    public bool ShowScrubCache { get => _showScrubCache; set => SetProperty(ref _showScrubCache, value); }
    public bool ShowScrubFallbackFrame
    {
        get => _showScrubFallbackFrame;
        set => SetProperty(ref _showScrubFallbackFrame, value);
    }
    public ImageSource? ScrubFallbackFrame
    {
        get => _scrubFallbackFrame;
        set => SetProperty(ref _scrubFallbackFrame, value);
    }
    public bool SuppressVideoSurface
    {
        get => _suppressVideoSurface;
        set => SetProperty(ref _suppressVideoSurface, value);
    }
    public bool ShowPausedPreviewFrame
    {
        get => _showPausedPreviewFrame;
        set => SetProperty(ref _showPausedPreviewFrame, value);
    }
    public bool ShowGapPreview { get => _showGapPreview; set => SetProperty(ref _showGapPreview, value); }

    public string LoadingStatus { get => _loadingStatus; private set => SetProperty(ref _loadingStatus, value); }
    public string LoadingDetail { get => _loadingDetail; private set => SetProperty(ref _loadingDetail, value); }
    public double LoadingProgress { get => _loadingProgress; private set => SetProperty(ref _loadingProgress, value); }
    public bool IsLoadingIndeterminate
    {
        get => _isLoadingIndeterminate;
        private set => SetProperty(ref _isLoadingIndeterminate, value);
    }
    public bool ShowLoadingOverlay
    {
        get => _showLoadingOverlay;
        private set => SetProperty(ref _showLoadingOverlay, value);
    }

    /// <summary>
    /// Started by the window beside HandleStartupAsync; it only awaits this to observe it, so a
    /// missing ffmpeg shows up when a file is opened and a failed refresh leaves the account not Pro.
    /// </summary>
    public async Task InitializeAsync()
    {
        Task ffmpeg = _ffmpeg.EnsureFfmpegAvailableAsync();
        await Account.RefreshAsync();
        await ffmpeg;
    }

    /// <summary>
    /// Opens a file given on the command line, or else offers the unsaved session left on disk;
    /// then checks for updates when the settings allow it.
    /// </summary>
    public async Task HandleStartupAsync()
    {
        string? openWith = Environment.GetCommandLineArgs().Skip(1).FirstOrDefault(File.Exists);
        if (openWith is not null)
            await LoadFileAsync(openWith);
        else if (ReadSession() is { } session)
        {
            bool? restore = await DialogService.ConfirmRestoreSessionAsync(
                Path.GetFileName(session.ClipPaths[0]),
                RestoreSessionDialog.FormatSaved(session.SavedAt, DateTime.Now),
                RestoreSessionDialog.FormatSummary(session.Segments, 0));
            // Closing the prompt without a choice keeps the session for the next start.
            if (restore == true)
                await RestoreSessionAsync(session);
            else if (restore == false)
                ClearSession();
        }

        if (_settingsService.Load().AutoCheckUpdates)
            await CheckForUpdatesAsync(false);
    }

    /// <summary>Replaces the timeline with this file as one segment; throws when it cannot be opened.</summary>
    public async Task LoadFileAsync(string path)
    {
        PerfTrace.Mark("media_open_requested", new { path });
        await OpenAsync(new[] { path }, null, Path.GetFileNameWithoutExtension(path));
    }

    /// <summary>
    /// Appends the file's whole clip after the last segment; the first clip opens as LoadFileAsync.
    /// </summary>
    public async Task AddClipToTimelineAsync(string path)
    {
        if (!HasMedia)
        {
            await LoadFileAsync(path);
            return;
        }

        var clip = (await ProbeAllAsync(new[] { path }))[0];
        // Adding a clip is one undo step, as the other edits are.
        Timeline.SaveUndoState();
        Timeline.AddClip(clip);
        AddSource(clip);
        SaveSession();
    }

    public void SetTheme(string name)
    {
        var settings = _settingsService.Load();
        settings.Theme = name;
        _settingsService.Save(settings);
        // Recolouring needs the running app; without its window (as in the tests) the choice is only
        // saved.
        if (App.MainWindowInstance is null)
            return;
        // App.xaml sets no theme, so RequestedTheme is the system's, as at start.
        App.MainWindowInstance.ApplyPaletteTheme(
            ThemePalettes.Apply(name, Application.Current.RequestedTheme == ApplicationTheme.Dark));
    }

    /// <summary>
    /// Probes every path first, so a file that cannot be opened leaves the current edit as it was;
    /// then the timeline gets the saved segments, or one segment per clip end to end.
    /// </summary>
    private async Task OpenAsync(IReadOnlyList<string> paths, IReadOnlyList<SegmentSnapshot>? segments,
        string outputFileName)
    {
        var clips = await ProbeAllAsync(paths);
        PerfTrace.Mark("metadata_done", new { clips = clips.Count });

        _mediaJobs.Cancel();
        _mediaJobs = new CancellationTokenSource();
        _sources.Clear();
        Timeline.Thumbnails.Clear();
        // A new project clip starts a new timeline holding that whole clip.
        Timeline.Clip = Clip = clips[0];
        Filters.SetSourceSize(clips[0].Width, clips[0].Height);
        if (segments is null)
            foreach (var clip in clips.Skip(1))
                Timeline.AddClip(clip);
        else
        {
            var whole = Timeline.Segments[0];
            foreach (var saved in segments)
            {
                var segment = Timeline.AddClip(clips.First(c =>
                    string.Equals(c.FilePath, saved.SourcePath, StringComparison.OrdinalIgnoreCase)));
                segment.SourceIn = TimeSpan.FromSeconds(saved.SourceInSeconds);
                segment.SourceOut = TimeSpan.FromSeconds(saved.SourceOutSeconds);
                segment.TrackPosition = saved.TrackPositionSeconds;
            }
            Timeline.Segments.Remove(whole);
            Timeline.NotifySegmentsChanged();
        }
        Timeline.OutputFileName = outputFileName;
        FrameCachePool.Retain(paths);
        foreach (var clip in clips)
            AddSource(clip);
        HasMedia = true;
        _exported = false;
        SaveSession();
    }

    private async Task<List<ClipProject>> ProbeAllAsync(IReadOnlyList<string> paths)
    {
        var clips = new List<ClipProject>();
        LoadingStatus = paths.Count == 1 ? "Opening " + Path.GetFileName(paths[0]) : "Restoring session";
        IsLoadingIndeterminate = paths.Count == 1;
        ShowLoadingOverlay = true;
        try
        {
            foreach (string path in paths)
            {
                LoadingDetail = paths.Count == 1 ? "Reading media info" : Path.GetFileName(path);
                LoadingProgress = 100.0 * clips.Count / paths.Count;
                clips.Add(await _ffmpeg.ProbeAsync(path, CancellationToken.None));
            }
        }
        finally
        {
            ShowLoadingOverlay = false;
        }
        return clips;
    }

    /// <summary>Queues the clip's background work, once per file.</summary>
    private void AddSource(ClipProject clip)
    {
        if (_sources.Any(c => string.Equals(c.FilePath, clip.FilePath, StringComparison.OrdinalIgnoreCase)))
            return;
        _sources.Add(clip);
        _ = RunMediaJobsAsync(clip, _mediaJobs.Token);
    }

    /// <summary>
    /// Runs on the caller's (UI) context, so the timeline is updated there; a job that fails only
    /// leaves its part (filmstrip, waveform, cache) empty.
    /// </summary>
    private async Task RunMediaJobsAsync(ClipProject clip, CancellationToken ct)
    {
        string name = Path.GetFileName(clip.FilePath);
        // A set on disk is the skimmed one of an earlier open (or the quick one of a clip that could
        // not be skimmed), so it is shown as it is and no skim pass runs.
        bool onDisk = false;
        await RunJobAsync("Generating thumbnails", name, async () =>
        {
            onDisk = ThumbnailCacheService.TryRead(clip.FilePath, ThumbnailCount, out var thumbnails);
            if (!onDisk)
                thumbnails = await _ffmpeg.ExtractThumbnailsAsync(clip, ThumbnailCount, ThumbnailWidth, ct);
            await ShowThumbnailsAsync(clip, thumbnails);
            PerfTrace.Mark("thumbnails_done", new { count = thumbnails.Count });
        }, ct);
        await RunJobAsync("Reading audio", name, async () =>
            Timeline.SetAudioPeaks(clip.FilePath, await _ffmpeg.ComputeAudioPeaksAsync(clip, ct)), ct);
        await RunJobAsync("Preparing preview", name, async () =>
        {
            // The window sizes each source's cache to the preview area; one it has not sized yet
            // is cached at most CacheFrameWidth wide until it does.
            var cache = FrameCachePool.TryGet(clip.FilePath);
            if (cache is not { FrameWidth: > 0 })
            {
                int width = Math.Min(CacheFrameWidth, clip.Width);
                int height = Math.Max(2,
                    (int)Math.Round(width * (double)clip.Height / Math.Max(1, clip.Width) / 2) * 2);
                cache = FrameCachePool.ConfigureMedia(clip.FilePath, clip.Duration, clip.FrameRate, width, height);
            }
            Task warmup = cache.WarmupAsync(ct);
            Task skim = onDisk ? Task.CompletedTask : SkimThumbnailsAsync(clip, cache, warmup, ct);
            await warmup;
            PerfTrace.Mark("framecache_done", new { cache.FrameWidth, cache.FrameHeight });
            await skim;
            PerfTrace.Mark("skim_done");
        }, ct);
    }

    /// <summary>
    /// The skim pass: the filmstrip's positions taken again from the frames the warm-up decodes, at
    /// the size the preview shows them while scrubbing past the cache, then saved to the disk cache
    /// and shown in place of the quick ffmpeg set. A clip the cache cannot hold whole, or a pass
    /// that misses a frame, keeps the quick set.
    /// </summary>
    private async Task SkimThumbnailsAsync(ClipProject clip, FrameCacheService cache, Task warmup,
        CancellationToken ct)
    {
        var bytes = new byte[ThumbnailCount][];
        double Ratio(int i) => ThumbnailCount <= 1 ? 0.5 : (i + 0.5) / ThumbnailCount;
        var targets = Enumerable.Range(0, ThumbnailCount)
            .GroupBy(i => (long)Math.Floor(clip.Duration.TotalSeconds * Ratio(i) * clip.FrameRate))
            .Select(g => (g.Key, g.ToArray())).ToList();
        await CachedThumbnails.GenerateAsync(cache, warmup, targets, false, (pos, bmp) => bytes[pos] = bmp, ct);
        if (bytes.Any(b => b is null))
            return;
        var skimmed = bytes.Select((b, i) => new ThumbnailCacheService.CachedThumbnail(i, Ratio(i), b)).ToList();
        ThumbnailCacheService.Save(clip.FilePath, ThumbnailCount,
            skimmed.Select(t => (t.Index, t.Ratio, t.Bytes)).ToList());
        await ShowThumbnailsAsync(clip, skimmed);
    }

    /// <summary>Replaces the clip's filmstrip; runs on the UI context, as the timeline is bound there.</summary>
    private async Task ShowThumbnailsAsync(ClipProject clip,
        IReadOnlyList<ThumbnailCacheService.CachedThumbnail> thumbnails)
    {
        var items = new List<ThumbnailItem>();
        foreach (var t in thumbnails)
            items.Add(new ThumbnailItem(t.Index, t.Ratio, await ToBitmapAsync(t.Bytes)));
        // The project clip's filmstrip is the timeline's own collection; other sources are kept by path.
        if (ReferenceEquals(clip, Timeline.Clip))
        {
            Timeline.Thumbnails.Clear();
            foreach (var item in items)
                Timeline.Thumbnails.Add(item);
        }
        else
            Timeline.SetSourceThumbnails(clip.FilePath, items);
    }

    private async Task RunJobAsync(string title, string detail, Func<Task> work, CancellationToken ct)
    {
        try
        {
            using (await Jobs.EnqueueAsync(title, ct))
            {
                Jobs.Report(title, detail, 0, true);
                await work();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            PerfTrace.MarkError(title + ": " + ex.Message);
        }
    }

    /// <summary>
    /// While paused (not scrubbing) with a preview chain, renders the playhead's frame through it
    /// into Filters.PreviewFrame and shows it; playing, or an empty chain, hides it. In a gap the
    /// gap preview covers it. The newest request wins.
    /// </summary>
    private async void RenderPausedPreview()
    {
        _previewRender?.Cancel();
        string chain = HasMedia && !Timeline.IsPlaying && Timeline.Segments.Count > 0
            ? Filters.BuildVfChain(forPreview: true)
            : "";
        if (chain.Length == 0)
        {
            ShowPausedPreviewFrame = false;
            return;
        }
        var (segment, sourceTime) = Timeline.MapTrackToSource(Timeline.CurrentPosition);
        double trackSec = Timeline.CurrentPosition.TotalSeconds;
        // Half a millisecond before a clip is in it, as MapTrackToSource counts it.
        if (IsScrubbing || trackSec < segment.TrackPosition - 0.0005 || trackSec >= segment.TrackEnd)
            return;
        var source = Timeline.GetSource(segment) ?? Clip!;
        // No later than the segment's last frame, as the window holds a paused frame.
        var lastFrame = segment.SourceOut - TimeSpan.FromSeconds(1 / source.FrameRate);
        if (sourceTime > lastFrame)
            sourceTime = lastFrame;
        // Other sources are fitted to the project clip's size, as the export does; the chain's time
        // (timed text) is the playhead's track time.
        string fit = ReferenceEquals(source, Clip)
            ? ""
            : FFmpegService.Fit(Clip!.Width, Clip.Height) + ",setsar=1,";
        string vf = fit + $"setpts=PTS+{trackSec.ToString(System.Globalization.CultureInfo.InvariantCulture)}/TB,"
            + chain;
        var render = _previewRender = new CancellationTokenSource();
        try
        {
            var frame = await ToBitmapAsync(
                await _ffmpeg.ExtractFrameAsync(source.FilePath, sourceTime, source.Width, render.Token, vf));
            if (render.IsCancellationRequested)
                return;
            Filters.PreviewFrame = frame;
            ShowPausedPreviewFrame = true;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (!render.IsCancellationRequested)
                ShowPausedPreviewFrame = false;
            PerfTrace.MarkError("Preview frame: " + ex.Message);
        }
    }

    private static async Task<BitmapImage> ToBitmapAsync(byte[] bytes)
    {
        var image = new BitmapImage();
        using var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(bytes.AsBuffer());
        stream.Seek(0);
        await image.SetSourceAsync(stream);
        return image;
    }

    private void OnAccountChanged()
    {
        Filters.IsEnabled = Account.IsPro;
        OnPropertyChanged(nameof(IsPro));
        OnPropertyChanged(nameof(IsSignedIn));
        OnPropertyChanged(nameof(CanUseEffects));
        SignInCommand.RaiseCanExecuteChanged();
        SignOutCommand.RaiseCanExecuteChanged();
    }

    private async Task SignInAsync()
    {
        try
        {
            await Account.SignInAsync();
        }
        catch (Exception ex)
        {
            await DialogService.ShowErrorAsync("Sign-in failed", ex.Message);
        }
    }

    private async Task CheckForUpdatesAsync(bool manual)
    {
        UpdateInfo? update;
        // The automatic check stays quiet whatever makes it fail; the manual one warns.
        try
        {
            update = await _updateService.CheckForUpdateAsync();
        }
        catch (Exception)
        {
            if (manual)
                await DialogService.ShowWarningAsync("Update check failed",
                    "Couldn't check for updates. Try again later.");
            return;
        }
        if (update is null && manual)
            await DialogService.ShowInfoAsync("No updates",
                $"You're on the latest version (v{UpdateService.CurrentVersion}).");
        if (update is null
            || !await DialogService.ConfirmUpdateAsync(UpdateService.CurrentVersion, update.Version, update.Notes))
            return;
        // A failed download or a declined elevation prompt keeps the app running.
        try
        {
            await _updateService.DownloadAndStartInstallerAsync(update);
        }
        catch (Exception)
        {
            await DialogService.ShowWarningAsync("Update failed", "Couldn't install the update. Try again later.");
            return;
        }
        // The installer replaces the app, so the window closes without asking about unsaved work.
        App.MainWindowInstance?.CloseForUpdate();
    }

    // ---- Session recovery ----

    /// <summary>The edit as saved on disk: clip paths in order, the segments and the output name.</summary>
    internal sealed class SavedSession
    {
        public DateTime SavedAt { get; set; }
        public List<string> ClipPaths { get; set; } = new();
        public List<SegmentSnapshot> Segments { get; set; } = new();
        public string OutputFileName { get; set; } = "";
    }

    private static string SessionPath => Path.Combine(AppPaths.LocalAppFolder, "session.json");

    /// <summary>Null when no session was saved or the file cannot be read.</summary>
    internal static SavedSession? ReadSession()
    {
        try
        {
            var session = JsonSerializer.Deserialize<SavedSession>(File.ReadAllText(SessionPath));
            return session is { ClipPaths.Count: > 0 } ? session : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return null;
        }
    }

    internal Task RestoreSessionAsync(SavedSession session) =>
        OpenAsync(session.ClipPaths, session.Segments, session.OutputFileName);

    private async void OnEdited()
    {
        if (!HasMedia)
            return;
        _exported = false;
        _pendingSessionSave?.Cancel();
        var pending = _pendingSessionSave = new CancellationTokenSource();
        try
        {
            await Task.Delay(SessionSaveDelay, pending.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        SaveSession();
    }

    private void SaveSession()
    {
        _pendingSessionSave?.Cancel();
        // Capture runs, like their settings, leave nothing behind.
        if (!HasMedia || UiCaptureMode.Active)
            return;
        var session = new SavedSession
        {
            SavedAt = DateTime.Now,
            ClipPaths = _sources.Select(c => c.FilePath).ToList(),
            Segments = Timeline.Segments.Select(s => new SegmentSnapshot
            {
                SourcePath = (Timeline.GetSource(s) ?? Clip)!.FilePath,
                TrackPositionSeconds = s.TrackPosition,
                SourceInSeconds = s.SourceIn.TotalSeconds,
                SourceOutSeconds = s.SourceOut.TotalSeconds,
            }).ToList(),
            OutputFileName = Timeline.OutputFileName,
        };
        // Recovery is best effort: a write that fails leaves the last saved state for the next one.
        try
        {
            Directory.CreateDirectory(AppPaths.LocalAppFolder);
            File.WriteAllText(SessionPath, JsonSerializer.Serialize(session));
        }
        catch (IOException)
        {
        }
    }

    private void ClearSession()
    {
        _pendingSessionSave?.Cancel();
        File.Delete(SessionPath);
    }
}
