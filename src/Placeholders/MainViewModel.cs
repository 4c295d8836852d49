// PLACEHOLDER: replaced by the real MainViewModel at merge.
using MeltaVik.Core;
using MeltaVik.Models;
using MeltaVik.Services;
using Microsoft.UI.Xaml.Media;
using System.Windows.Input;

namespace MeltaVik.ViewModels;

public class MainViewModel : ObservableObject
{
    public TimelineViewModel Timeline { get; } = null!;
    public ExportViewModel Export { get; } = null!;
    public FiltersViewModel Filters { get; } = null!;
    public FeedbackViewModel Feedback { get; } = null!;
    public AccountService Account { get; } = null!;
    public UploadService UploadService { get; } = null!;
    public FrameCachePool FrameCachePool { get; } = null!;
    public ClipProject? Clip { get; }
    public bool HasMedia { get; set; }
    public bool CanUseEffects { get; }
    /// <summary>Label of the title bar's Effects button (bound in MainWindow.xaml).</summary>
    public string EffectsButtonText { get; } = "";
    public ICommand SignInCommand { get; } = null!;
    public bool ShouldConfirmClose { get; }
    public bool IsScrubbing { get; set; }
    public bool ShowScrubCache { get; set; }
    public bool ShowScrubFallbackFrame { get; set; }
    public bool SuppressVideoSurface { get; set; }
    public bool ShowPausedPreviewFrame { get; set; }
    public bool ShowGapPreview { get; set; }
    public ImageSource? ScrubFallbackFrame { get; set; }
    // Bound by MainWindow.xaml's loading panel; ShowLoadingOverlay is also read by MainWindow.
    public string LoadingStatus { get; } = "";
    public string LoadingDetail { get; } = "";
    public double LoadingProgress { get; }
    public bool IsLoadingIndeterminate { get; }
    public bool ShowLoadingOverlay { get; }
    public void SetTheme(string theme) => throw new NotImplementedException();
    public Task InitializeAsync() => throw new NotImplementedException();
    public Task HandleStartupAsync() => throw new NotImplementedException();
    public Task LoadFileAsync(string path) => throw new NotImplementedException();
    public Task AddClipToTimelineAsync(string path) => throw new NotImplementedException();
    public MainViewModel(FFmpegService ffmpeg, FilterService filterService, UploadService uploadService, AccountService accountService, SettingsService settingsService, UpdateService updateService, FeedbackService feedbackService, BackgroundJobService jobs, FrameCachePool framePool) { }
}
