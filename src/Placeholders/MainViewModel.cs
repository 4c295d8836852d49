// PLACEHOLDER: replaced by the real MainViewModel at merge.
using MeltaVik.Core;
using MeltaVik.Models;
using MeltaVik.Services;

namespace MeltaVik.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    public MainViewModel(FFmpegService ffmpeg, FilterService filterService, UploadService uploadService, AccountService accountService, SettingsService settingsService, UpdateService updateService, FeedbackService feedbackService, BackgroundJobService jobs, FrameCachePool framePool) { }
    public FiltersViewModel Filters { get; } = new(new FilterService());
    public ClipProject? Clip { get; }
    public bool HasMedia { get; set; }
}
