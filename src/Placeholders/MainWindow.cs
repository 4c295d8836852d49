// PLACEHOLDER: replaced by the real MainWindow at merge.
using MeltaVik.Services;
using MeltaVik.ViewModels;
using Microsoft.UI.Xaml;

namespace MeltaVik;

public sealed partial class MainWindow : Window
{
    public MainWindow(MainViewModel vm, SettingsService settingsService, FFmpegService ffmpeg) { }
    public void Reveal() { }
}
