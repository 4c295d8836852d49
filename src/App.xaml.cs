/*
 * Starts the editor. The constructor points UI capture mode at its data folder before anything
 * reads AppPaths, starts perf tracing and records the app_ctor marker. OnLaunched applies the saved
 * theme, creates the services, the main view model and the main window, and shows the window
 * through its staged start, cloaked until its root has loaded (which restores the saved bounds and
 * runs the view model's startup work) and drawn a frame. A perf scenario, when one is set, starts
 * after the window shows.
 */
using MeltaVik.Diagnostics;
using MeltaVik.Services;
using MeltaVik.Theme;
using MeltaVik.ViewModels;
using Microsoft.UI.Xaml;

namespace MeltaVik;

public partial class App : Application
{
    /// <summary>
    /// The window shown at start; UI capture mode sets its own window here.
    /// </summary>
    public static MainWindow? MainWindowInstance { get; set; }

    public App()
    {
        // Capture mode moves the data root, which AppPaths reads only once.
        UiCaptureMode.Configure();
        PerfTrace.Initialize();
        PerfTrace.Mark("app_ctor");
        InitializeComponent();
    }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        var settings = new SettingsService();
        // The brushes exist once InitializeComponent has loaded App.xaml.
        string palette = ThemePalettes.Apply(settings.Load().Theme, RequestedTheme == ApplicationTheme.Dark);
        var ffmpeg = new FFmpegService();
        var account = new AccountService();
        var vm = new MainViewModel(ffmpeg, new FilterService(), new UploadService(ffmpeg, account), account, settings,
            new UpdateService(), new FeedbackService(), new BackgroundJobService(), new FrameCachePool(ffmpeg));
        var window = new MainWindow(vm, settings, ffmpeg);
        window.ApplyPaletteTheme(palette);
        MainWindowInstance = window;
        PickerService.OwnerWindow = window;
        // Cloaked, the window restores its saved bounds before anyone sees it; Reveal then brings
        // it forward (and is the whole start where the cloak cannot be applied).
        if (window.PrepareForFirstPaint())
        {
            await window.WaitForFirstPaintAsync();
            window.ShowForHandoff();
        }
        window.Reveal();
        PerfScenarioRunner.TryStart(window, vm);
    }
}
